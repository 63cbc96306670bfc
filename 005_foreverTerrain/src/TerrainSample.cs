/*
 * Holds the result of one terrain query: height and climate fields, region and biome ids, colour,
 * material layer weights and vegetation densities.
 */
using System;

namespace forever.Terrain;

public struct TerrainSample
{
	public double Height, Temperature, Moisture, Continental, Canyon, TectonicUplift, Volcanic;
	public int Biome, RegionBiome, Region, Plate, Volcano;
	public float R, G, B;
	public float Soil, Sand, Stone, Snow;
	public float TreeDensity, BushDensity, GrassDensity;
	// Grass takes whatever weight the other layers leave.
	public float Grass => Math.Max(0f, 1 - Soil - Sand - Stone - Snow);
}
