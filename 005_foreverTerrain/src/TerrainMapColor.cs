/*
 * Colours terrain for map display by painting liquid over the surface colour without altering the
 * sample's height. Sample picks a liquid level: a lava lake's level if one is found, otherwise the
 * higher of sea level and any water lake. ColorSurface recolours the sample only where that level
 * lies above the ground. Raster calls Sample at every latitude and longitude cell centre and packs
 * the colours as RGB bytes, starting at the most negative latitude.
 */
using System;

namespace forever.Terrain
{
    /// <summary>Pure colour projection for the terrain map and its raster.
    /// It adds classified liquid contact on top of the terrain surface; it does not modify
    /// height, collision or the persisted world.</summary>
    public static class TerrainMapColor
    {
        public static TerrainSample Sample(PlanetTerrain terrain, Vec3d direction)
        {
            if (terrain == null) throw new ArgumentNullException(nameof(terrain));
            direction = direction.Normalized();
            TerrainSample sample = terrain.Sample(direction);
            double level = terrain.Parameters.SeaLevel;
            LiquidKind kind = LiquidKind.Water;
            HydrologyMap hydrology = terrain.Hydrology;
            if (hydrology != null)
            {
                StandingWater standing = terrain.StandingWater;
                int cell = hydrology.CellAt(direction);
                // Lava is tried first; if found, its level replaces sea level even when lower.
                Lake lava = standing?.LakeAt(terrain, hydrology, cell, direction, sample.Height, LiquidKind.Lava);
                if (lava != null)
                {
                    level = lava.Level;
                    kind = LiquidKind.Lava;
                }
                else
                {
                    Lake water = standing?.LakeAt(terrain, hydrology, cell, direction, sample.Height, LiquidKind.Water);
                    if (water != null) level = Math.Max(level, water.Level);
                }
            }
            return ColorSurface(sample, level, kind);
        }

        public static byte[] Raster(PlanetTerrain terrain, int width, int height)
        {
            if (terrain == null) throw new ArgumentNullException(nameof(terrain));
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            // Three bytes per pixel in R, G, B order, rows laid out one after another.
            byte[] rgb = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
            {
                // Cell centres, never a boundary pixel that duplicates its neighbour.
                double latitude = ((y + 0.5) / height - 0.5) * Math.PI;
                for (int x = 0; x < width; x++)
                {
                    // Longitude runs from -π to π; longitude 0 maps to +Z and +π/2 to +X.
                    double longitude = ((x + 0.5) / width - 0.5) * Math.PI * 2.0;
                    TerrainSample sample = Sample(terrain, new Vec3d(
                        Math.Cos(latitude) * Math.Sin(longitude),
                        Math.Sin(latitude),
                        Math.Cos(latitude) * Math.Cos(longitude)));
                    int offset = (y * width + x) * 3;
                    rgb[offset] = Channel(sample.R);
                    rgb[offset + 1] = Channel(sample.G);
                    rgb[offset + 2] = Channel(sample.B);
                }
            }
            return rgb;
        }

        static byte Channel(float value)
        {
            // Rounds to nearest with ties to even, then clamps; 0.5 gives 127.5, which rounds to
            // 128.
            return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(value * 255f)));
        }

        public static TerrainSample ColorSurface(TerrainSample sample, double liquidLevel, LiquidKind kind)
        {
            double depth = liquidLevel - sample.Height;
            // Dry ground, or ground exactly at the level, keeps its own colour.
            if (depth <= 0.0) return sample;
            if (kind == LiquidKind.Lava)
            {
                // Lava is one flat colour at any depth.
                sample.R = 0.75f; sample.G = 0.16f; sample.B = 0.025f;
            }
            else
            {
                // Water darkens with depth; at 20 units the blend is about 0.63, giving roughly
                // (0.060, 0.271, 0.423), with deep water approaching (0.025, 0.15, 0.32).
                float blend = (float)(1.0 - Math.Exp(-depth / 20.0));
                sample.R = 0.12f - blend * 0.095f;
                sample.G = 0.48f - blend * 0.33f;
                sample.B = 0.60f - blend * 0.28f;
            }
            return sample;
        }
    }
}
