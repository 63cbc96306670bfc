using System;
using System.Threading;

namespace forever.Terrain;

/// <summary>Blend of surface colour, material and vegetation coefficients; materials are normalized when written out.</summary>
internal struct SurfaceMix
{
	/// <summary>
	/// Colour and vegetation sum linearly. The four material weights are scaled down in WriteTo
	/// only when their total exceeds 1.
	/// </summary>
	public double R, G, B;
	public double Soil, Sand, Stone, Snow;
	public double Trees, Bushes, Grass;

	public void Add(BiomeDefinition biome, double weight)
	{
		R += biome.R * weight;
		G += biome.G * weight;
		B += biome.B * weight;
		Soil += biome.Soil * weight;
		Sand += biome.Sand * weight;
		Stone += biome.Stone * weight;
		Snow += biome.Snow * weight;
		Trees += biome.TreeDensity * weight;
		Bushes += biome.BushDensity * weight;
		Grass += biome.GrassDensity * weight;
	}

	public static SurfaceMix Of(BiomeDefinition biome)
	{
		var mix = new SurfaceMix();
		mix.Add(biome, 1.0);
		return mix;
	}

	/// <summary>
	/// t is not clamped. t = 0 returns a and t = 1 returns b.
	/// </summary>
	public static SurfaceMix Lerp(in SurfaceMix a, in SurfaceMix b, double t)
	{
		double s = 1.0 - t;
		return new SurfaceMix
		{
			R = a.R * s + b.R * t,
			G = a.G * s + b.G * t,
			B = a.B * s + b.B * t,
			Soil = a.Soil * s + b.Soil * t,
			Sand = a.Sand * s + b.Sand * t,
			Stone = a.Stone * s + b.Stone * t,
			Snow = a.Snow * s + b.Snow * t,
			Trees = a.Trees * s + b.Trees * t,
			Bushes = a.Bushes * s + b.Bushes * t,
			Grass = a.Grass * s + b.Grass * t,
		};
	}

	public void WriteTo(ref TerrainSample sample)
	{
		sample.R = (float)R;
		sample.G = (float)G;
		sample.B = (float)B;
		// Totals at or below 1 pass through unscaled. Soil 0.9 and Stone 0.6 (total 1.5) are
		// written as 0.6 and 0.4.
		double total = Soil + Sand + Stone + Snow;
		double inv = total > 1.0 ? 1.0 / total : 1.0;
		sample.Soil = (float)(Soil * inv);
		sample.Sand = (float)(Sand * inv);
		sample.Stone = (float)(Stone * inv);
		sample.Snow = (float)(Snow * inv);
		sample.TreeDensity = (float)Trees;
		sample.BushDensity = (float)Bushes;
		sample.GrassDensity = (float)Grass;
	}
}

/// <summary>
/// Determines the surface height of the terrain for a direction on a sphere.
/// Terrain elevation, biome, moisture, temperature and texture are functions of
/// (seed, direction-on-sphere), independent of any tile subdivision used for meshing.
/// </summary>
public sealed class PlanetTerrain
{
	/// <summary>Bumped whenever generated geometry changes, so cached tiles rebuild.</summary>
	public const int GeneratorVersion = 2;

	private const double LandRise = 30.0;          // continental interiors rise above sea level
	private const double OceanDepth = 250.0;       // the ocean floor sits this far below it
	private const double SeaFloorAmplitude = 8.0;
	private const double MicroAmplitude = 0.15;
	private const double CanyonDepth = 35.0;
	private const double CrustWeight = 0.45;
	private const double FoldMountainHeight = 220.0;
	private const double CoastalRangeHeight = 140.0;
	private const double IslandArcHeight = 60.0;
	private const double TransformRoughness = 25.0;
	private const int BiasSamples = 4096;          // Fibonacci directions for water-target calibration
	private readonly SimplexNoise continental, continentalDetail, temperature, moisture, seaFloor, micro;
	private readonly SimplexNoise canyon, canyonMask, tectonicRidges, tectonicVariation, landform;
	private readonly double continentalBias;  // shifts the field so the target area lands below sea level
	private readonly SimplexNoise[] biomeNoise;
	private readonly int[] regionBiome;

	public PlanetTerrain(WorldParameters parameters, BiomeCatalog? catalog = null)
	{
		parameters.Validate();
		Parameters = parameters;
		Catalog = catalog
			?? (parameters.TerrainDetails?.HasClimateBiomes == true
				? BiomeCatalog.CreateWithClimateBiomes(parameters.TerrainDetails.HasTemperaturePalette)
				: BiomeCatalog.CreateDefault());
		// With climate biomes on, a supplied catalog must end with exactly the ClimateBiomes
		// block, starting at Count - ClimateBiomes.Count.
		if (parameters.TerrainDetails?.HasClimateBiomes == true
			&& Catalog.IndexOf(ClimateBiomes.Selection[0]) != Catalog.Count - ClimateBiomes.Count)
			throw new ArgumentException("Explicit ecology requires the matching appended biome catalog.",
				nameof(catalog));

		Radius = parameters.Radius;
		int seed = parameters.Seed;
		// Stream numbers fix each feature's pattern for a seed, so renumbering one changes every
		// generated world.
		continental = new SimplexNoise(seed, 1);
		continentalDetail = new SimplexNoise(seed, 2);
		temperature = new SimplexNoise(seed, 3);
		moisture = new SimplexNoise(seed, 4);
		seaFloor = new SimplexNoise(seed, 5);
		micro = new SimplexNoise(seed, 6);
		canyon = new SimplexNoise(seed, 7);
		canyonMask = new SimplexNoise(seed, 8);
		landform = new SimplexNoise(seed, 9);
		// Biome streams are 100 + i, so they stay distinct from 200 and 201 only while the catalog
		// has at most 100 entries.
		tectonicRidges = new SimplexNoise(seed, 200);
		tectonicVariation = new SimplexNoise(seed, 201);
		Plates = new TectonicPlates(seed, Radius, parameters.PlateCount, parameters.OceanFraction,
			parameters.BoundaryWidth);
		// This must follow Plates and precede any Continental call, because Continental adds
		// continentalBias. Region classification below relies on it.
		continentalBias = CalibrateBias(Plates.TargetOceanFraction);
		Volcanoes = new VolcanoField(seed, Radius, Plates, parameters.TectonicStrength, parameters.ReliefScale);

		biomeNoise = new SimplexNoise[Catalog.Count];
		for (int i = 0; i < Catalog.Count; i++)
			biomeNoise[i] = new SimplexNoise(seed, 100 + i);

		Regions = new SphereRegions(seed, Radius, parameters.RegionSize, parameters.RegionBlend);
		regionBiome = new int[Regions.Count];
		for (int i = 0; i < Regions.Count; i++)
		{
			var site = Regions.Site(i);
			// Sites are classified at height 0, so the lapse-rate cooling in Temperature plays no
			// part here.
			regionBiome[i] = Catalog.ClassifyLand(Temperature(site, 0.0), Moisture(site),
				Continental(site), Landform(site));
		}

		double scale = parameters.ReliefScale;
		// 245 matches the load clamp in RawContinental. Weathering there stays within [0.55, 1],
		// so uplift never exceeds this term.
		double tectonicUplift = parameters.TectonicStrength * scale * 245.0;
		MaxHeight = LandRise + scale * (Catalog.MaxLandRelief() + MicroAmplitude) + tectonicUplift
			+ Volcanoes.MaxHeight + 1.0;
		double deepestLandBiome = 0.0;
		for (int i = 0; i < Catalog.Count; i++)
			deepestLandBiome = Math.Max(deepestLandBiome, Catalog[i].Amplitude);
		// The ocean floor sits at c = -1 (-250 m), plus sea-floor noise and the largest biome
		// amplitude with a 2 m and 1 m margin.
		MinHeight = -(OceanDepth + SeaFloorAmplitude)
			- scale * (deepestLandBiome + 2.0) - 1.0;
	}

	public WorldParameters Parameters { get; }

	/// <summary>
	/// Rainfall and flow derived from this generator. Null until a world loader computes it.
	/// </summary>
	/// <remarks>
	/// Deliberately not an init property: the map is computed from this very instance (climate reads
	/// the elevation field), so it cannot exist when the instance is constructed.
	///
	/// This property is written while other threads may already hold the instance, so the write goes
	/// through a volatile field rather than relying on safe publication of a plain one.
	/// </remarks>
	public HydrologyMap? Hydrology
	{
		get => Volatile.Read(ref hydrology);
		set => Volatile.Write(ref hydrology, value);
	}

	private HydrologyMap? hydrology;

	/// <summary>Inland seas and lakes once hydrology is attached; materialized on demand.</summary>
	public StandingWater? StandingWater => Hydrology is { } map
		? Volatile.Read(ref standingWater) ?? BuildStandingWater(map) : null;

	private StandingWater? standingWater;
	private readonly object standingWaterLock = new();

	/// <summary>Publishes both maps under one lock.</summary>
	public void AttachHydrology(HydrologyMap map, StandingWater standing)
	{
		if (map == null || standing == null)
			throw new ArgumentNullException(map == null ? nameof(map) : nameof(standing));
		lock (standingWaterLock)
		{
			// standingWater is written before hydrology. A reader that sees the new map through
			// the volatile read then also sees its standing water.
			Volatile.Write(ref standingWater, standing);
			Volatile.Write(ref hydrology, map);
		}
	}

	private StandingWater BuildStandingWater(HydrologyMap map)
	{
		lock (standingWaterLock)
			return standingWater ??= StandingWater.Build(this, map);
	}

	public VolcanoField Volcanoes { get; }

	public BiomeCatalog Catalog { get; }

	public SphereRegions Regions { get; }

	public TectonicPlates Plates { get; }

	/// <summary>Planet radius in metres.</summary>
	public double Radius { get; }

	/// <summary>The highest terrain elevation above the sphere surface, for bounding calculations.</summary>
	public double MaxHeight { get; }

	/// <summary>The lowest terrain elevation above the sphere surface, for bounding calculations.</summary>
	public double MinHeight { get; }

	/// <summary>
	/// Highest terrain elevation above the sphere surface. Unlike <see cref="MaxHeight"/>
	/// (an enveloping bound, computed from settings alone), this is sampled from the world,
	/// so it may sit well below the bound. Computed lazily.
	/// </summary>
	public double PeakHeight
	{
		get
		{
			double value = Volatile.Read(ref peakHeight);
			// NaN marks "not yet computed". Concurrent first reads may both compute, but Height
			// here does not read hydrology, so both write the same value.
			if (double.IsNaN(value))
			{
				value = EstimatePeakHeight();
				Volatile.Write(ref peakHeight, value);
			}
			return value;
		}
	}

	private double peakHeight = double.NaN;

	/// <summary>Highest land elevation on a Fibonacci sweep of the sphere, 10% guard band added.</summary>
	private double EstimatePeakHeight()
	{
		const int Samples = 16384;
		// This is the golden angle π(3 − √5), about 2.4 rad, which spreads successive points
		// evenly in longitude.
		const double Golden = Math.PI * (3.0 - 2.2360679774997896);
		double highest = 0.0;
		for (int i = 0; i < Samples; i++)
		{
			// Equal steps in y give equal-area bands. The half-step offset keeps the first and
			// last points off the poles.
			double y = 1.0 - (i + 0.5) * 2.0 / Samples;
			double ring = Math.Sqrt(Math.Max(0.0, 1.0 - y * y));
			double theta = i * Golden;
			highest = Math.Max(highest, Height(new Vec3d(Math.Cos(theta) * ring, y,
				Math.Sin(theta) * ring)));
		}
		// The sweep can miss narrow cone spikes, so each volcano is sampled directly.
		for (int i = 0; i < Volcanoes.Count; i++)
		{
			var volcano = Volcanoes[i];
			var axis = volcano.Direction;
			var tangent = Vec3d.Cross(axis,
				Math.Abs(axis.Y) < 0.9
					? new Vec3d(0.0, 1.0, 0.0)
					: new Vec3d(1.0, 0.0, 0.0)).Normalized();
			highest = Math.Max(highest, Height(axis));
			// A point one crater radius from the axis, as an angle of CraterRadius / Radius,
			// catches the rim.
			highest = Math.Max(highest, Height((axis + tangent * (volcano.CraterRadius / Radius))
				.Normalized()));
		}
		// A 10% plus 5 m guard band is capped at MaxHeight. A highest sample of 200 m gives 225 m.
		return Math.Min(MaxHeight, highest * 1.1 + 5.0);
	}

	public int RegionBiome(int region) => regionBiome[region];

	/// <summary>
	/// Signed continental field in [-1, 1]. Positive values are land, negative values are ocean.
	/// </summary>
	public double Continental(Vec3d dir)
	{
		Span<PlateEdge> edges = stackalloc PlateEdge[16];
		return Continental(dir.Normalized(), edges, out _, out _, out _);
	}

	/// <summary>
	/// The continental field together with edge count, plate sample and uplift in one pass.
	/// The result carries the land/ocean bias, so Continental and Height agree.
	/// </summary>
	private double Continental(Vec3d dir, Span<PlateEdge> edges, out int edgeCount,
		out PlateSample plate, out double uplift)
		=> Clamp(RawContinental(dir, edges, out edgeCount, out plate, out uplift)
			+ continentalBias, -1.0, 1.0);

	/// <summary>
	/// The unbiased field, used by <see cref="CalibrateBias"/> to measure where the target area falls.
	/// </summary>
	private double RawContinental(Vec3d dir, Span<PlateEdge> edges, out int edgeCount,
		out PlateSample plate, out double uplift)
	{
		plate = Plates.Sample(dir, edges, out edgeCount);

		// Scaling a unit direction by Radius / 500 makes one noise unit span 500 m of surface,
		// whatever the planet size.
		double coastal = 0.85 * continental.Fbm(dir * 1.6, 5)
			+ MicroAmplitude * continentalDetail.Fbm(dir * (Radius / 500.0), 3);

		double field = 1.5 * (0.55 * coastal + CrustWeight * plate.Crust);

		uplift = 0.0;
		double strength = Parameters.TectonicStrength;
		// Without tectonics or nearby edges, uplift stays 0 and the plain field is returned.
		if (strength <= 0.0 || edgeCount == 0)
			return field;

		double halfWidth = 0.5 * Plates.BoundaryWidth;

		double variation = 0.6 + 0.4 * tectonicVariation.Fbm(dir * 6.0, 2);
		double weathering = 0.55 + CrustWeight * tectonicRidges.Ridged(dir * (Radius / 1500.0), 4);

		double load = 0.0, continentalLoad = 0.0;

		for (int e = 0; e < edgeCount; e++)
		{
			var edge = edges[e];
			// p is the distance across the boundary in half-widths. Bell(p / w) is 1 on the
			// boundary and 0 beyond w half-widths.
			double p = edge.Across / halfWidth;
			double convergent = SmoothStep(0.05, 0.4, edge.Convergence);
			double divergent = SmoothStep(0.05, 0.4, -edge.Convergence);
			// Shear only counts where the edge is neither clearly convergent nor divergent.
			double transform = Clamp(2.0 * edge.Shear, 0.0, 1.0) * (1.0 - Math.Max(convergent, divergent));

			double u = edge.Envelope * variation;

			if (!edge.OceanicA && !edge.OceanicB)
			{
				// Continental collision folds mountains; a rift sinks a valley.
				continentalLoad += u * convergent * FoldMountainHeight * Bell(p / 0.7);
				load -= u * divergent * 0.35 * Bell(p / 0.25);
			}
			else if (edge.OceanicA && edge.OceanicB)
			{
				load += u * convergent * 0.6 * Bell(p / 0.22);
				continentalLoad += u * convergent * IslandArcHeight * Bell(p / 0.3);
				load += u * divergent * 0.2 * Bell(p / 0.5);
			}
			else
			{
				// The sign is flipped so positive trench values are always continental. The
				// coastal range peaks 0.35 inland and the trench 0.2 seaward.
				double trench = edge.OceanicA ? -p : p; // negative on the oceanic side
				continentalLoad += u * convergent * CoastalRangeHeight * Bell((trench - 0.35) / 0.4);
				load -= u * convergent * 0.35 * Bell((trench + 0.2) / 0.25);
				load -= u * divergent * MicroAmplitude * Bell(p / 0.3);
			}

			// With weathering in [0.55, 1], the factor 2w − 1.1 lies in [0, 0.9], so transform
			// roughness never lowers the ground.
			continentalLoad += u * transform * TransformRoughness * Bell(p / 0.4) * (2.0 * weathering - 1.1);
		}

		// load shifts the land/ocean field itself. continentalLoad becomes metres of uplift,
		// clamped to the 245 used by MaxHeight.
		uplift = strength * Parameters.ReliefScale * Clamp(continentalLoad, 0.0, 245.0) * weathering;
		return field + strength * load;
	}

	/// <summary>
	/// Shifts the field so the target ocean fraction of the sphere lies below zero, measured on a
	/// Fibonacci sweep of the unbiased field.
	/// </summary>
	private double CalibrateBias(double targetWater)
	{
		var samples = new double[BiasSamples];
		Span<PlateEdge> edges = stackalloc PlateEdge[16];
		const double Golden = Math.PI * (3.0 - 2.2360679774997896);
		for (int i = 0; i < BiasSamples; i++)
		{
			double y = 1.0 - (i + 0.5) * 2.0 / BiasSamples;
			double ring = Math.Sqrt(Math.Max(0.0, 1.0 - y * y));
			double theta = i * Golden;
			samples[i] = RawContinental(new Vec3d(Math.Cos(theta) * ring, y,
				Math.Sin(theta) * ring), edges, out _, out _, out _);
		}
		Array.Sort(samples);
		// For a target of 0.25, k = round(1023.75) = 1024. The midpoint of samples 1024 and 1025
		// becomes zero, so 1025 of 4096 directions (about 25%) end up as ocean.
		int k = (int)Math.Round(targetWater * (BiasSamples - 1));
		double boundary = k + 1 < BiasSamples ? 0.5 * (samples[k] + samples[k + 1]) : samples[k];
		return -boundary;
	}

	private static double Bell(double x)
	{
		// Bell equals 1 at x = 0 and falls smoothly to 0 at |x| ≥ 1.
		double falloff = 1.0 - SmoothStep(0.0, 1.0, Math.Abs(x));
		return falloff * falloff;
	}

	public double Temperature(Vec3d dir, double height)
	{
		double latitude = Math.Abs(dir.Y);
		// Equator base is 30, poles about −28 before noise. Cooling is 6.5 per km above 0 only, so
		// 1000 m at the equator gives about 23.5.
		return LandRise - 58.0 * Math.Pow(latitude, 1.25)
			+ 5.0 * temperature.Fbm(dir * 3.0, 3) + 6.0 * temperature.Fbm(dir * 9.0 + new Vec3d(11.3, 5.1, 7.7), 2)
			- 0.0065 * Math.Max(0.0, height);
	}

	public double Landform(Vec3d dir)
		=> Clamp(1.7 * landform.Fbm(dir * 5.0, 3) + 0.5 * landform.Fbm(dir * 17.0 + new Vec3d(2.1, 8.3, 4.9), 2),
			-1.0, 1.0);

	public double Moisture(Vec3d dir)
		=> Clamp(0.5 + 0.6 * moisture.Fbm(dir * 2.3, 4) + 0.55 * moisture.Fbm(dir * 8.0 + new Vec3d(3.7, 9.2, 1.4), 3), 0.0, 1.0);

	public double Height(Vec3d direction)
	{
		var dir = direction.Normalized();
		Span<RegionWeight> regions = stackalloc RegionWeight[SphereRegions.MaxBlendRegions];
		return Evaluate(dir, regions, out _, out _, out _, out _, out _, out _, out _);
	}

	public Vec3d SurfacePoint(Vec3d direction)
	{
		var dir = direction.Normalized();
		return dir * (Radius + Height(dir));
	}

	public double SurfaceRadius(Vec3d direction) => Radius + Height(direction);

	/// <summary>Evaluates the terrain once for the visual and physical properties at a direction.</summary>
	public TerrainSample Sample(Vec3d direction)
	{
		var dir = direction.Normalized();
		Span<RegionWeight> regions = stackalloc RegionWeight[SphereRegions.MaxBlendRegions];
		double elevation = Evaluate(dir, regions, out int count, out double continental, out double carve,
			out int plate, out double uplift, out int volcano, out double volcanic);
		var sample = new TerrainSample
		{
			Height = elevation,
			Region = regions[0].Region,
			RegionBiome = regionBiome[regions[0].Region],
			Continental = continental,
			Canyon = carve,
			Plate = plate,
			TectonicUplift = uplift,
			Volcano = volcano,
			Volcanic = volcanic,
			Temperature = Temperature(dir, elevation),
			Moisture = Moisture(dir),
		};

		double sea = Parameters.SeaLevel;
		if (elevation < sea)
		{
			sample.Biome = Catalog.ClassifyWater(sea - elevation);
		}
		else if (elevation < sea + 2.5)
		{
			sample.Biome = Catalog.Beach;
		}
		else
		{
			sample.Biome = sample.RegionBiome;
			// Deep canyons, strong tectonic relief and volcanic ground override the region biome
			// with rock.
			if (carve >= 3.0 || uplift >= 120.0 || volcanic >= 0.4)
				sample.Biome = Catalog.Rock;
		}

		// Land colour and materials blend the overlapping region biomes, then rock, lava and snow.
		SurfaceMix mix = default;
		// Below sea + 0.5 the mix stays zero. The final blend gives it no weight below sea + 1.5,
		// so the zero mix never shows.
		if (elevation > sea + 0.5)
		{
			for (int i = 0; i < count; i++)
				mix.Add(Catalog[regionBiome[regions[i].Region]], regions[i].Weight);

			if (Parameters.TerrainDetails?.HasClimateBiomes == true)
			{
				mix = ClimateBiomes.Mix(Catalog, sample.Temperature, sample.Moisture,
					out int pick);
				// The climate pick replaces only land biomes above the beach band that were not
				// forced to rock.
				if (sample.Biome != Catalog.Rock && elevation >= sea + 2.5)
					sample.Biome = pick;
			}

			// Canyon walls and high tectonic relief are bare rock.
			var rock = SurfaceMix.Of(Catalog[Catalog.Rock]);
			// Rock reaches full weight at 6 m of carve (3 m gives 0.5). Tectonic uplift can make
			// the surface at most 85% rock.
			mix = SurfaceMix.Lerp(in mix, in rock, Math.Max(Clamp(carve / 6.0, 0.0, 1.0),
				0.85 * SmoothStep(40.0, 160.0, uplift)));

			if (volcanic > 0.0)
			{
				// The flow starts from rock so its materials stay rock. Only colour and vegetation
				// change.
				var flow = rock;
				flow.R = 0.27; flow.G = 0.25; flow.B = 0.24; // dark lava flow
				flow.Trees = flow.Bushes = flow.Grass = 0.0; // nothing grows on a flow
				mix = SurfaceMix.Lerp(in mix, in flow, SmoothStep(MicroAmplitude, 0.55, volcanic));
			}

			// Snow covers the ground where it is cold enough.
			double snow = SmoothStep(-1.0, -9.0, sample.Temperature);
			if (snow > 0.0)
			{
				var ice = mix;
				ice.Snow = Math.Max(mix.Snow, 0.95);
				ice.R = 0.92; ice.G = 0.94; ice.B = 0.97;
				mix = SurfaceMix.Lerp(in mix, in ice, snow);
			}
		}

		// Water is built for every point because the beach and land blends below fade out of it.
		double depth = sea - elevation;
		var water = SurfaceMix.Of(Catalog[Catalog.CoastalSea]);
		var ocean = SurfaceMix.Of(Catalog[Catalog.Ocean]);
		water = SurfaceMix.Lerp(in water, in ocean, SmoothStep(8.0, 40.0, depth));
		var deepOcean = SurfaceMix.Of(Catalog[Catalog.DeepOcean]);
		water = SurfaceMix.Lerp(in water, in deepOcean, SmoothStep(100.0, 200.0, depth));

		var hydrologyMap = Hydrology;
		if (hydrologyMap != null && elevation < sea + 0.5)
			TintWater(ref water, hydrologyMap.Query(dir).Class);

		var beach = SurfaceMix.Of(Catalog[Catalog.Beach]);
		// Water fades to beach between sea − 3 and sea + 0.5. Beach fades to the land mix between
		// sea + 1.5 and sea + 4.
		var land = SurfaceMix.Lerp(in water, in beach, SmoothStep(sea - 3.0, sea + 0.5, elevation));
		var final = SurfaceMix.Lerp(in land, in mix, SmoothStep(sea + 1.5, sea + 4.0, elevation));
		if (elevation < sea)
			final.Trees = final.Bushes = final.Grass = 0.0;
		final.WriteTo(ref sample);
		return sample;
	}

	/// <summary>Water-body tint applied to colour only.</summary>
	private static void TintWater(ref SurfaceMix water, WaterBodyClass waterClass)
	{
		double tr = 1.0, tg = 1.0, tb = 1.0;
		const double MarginalSeaTintR = 0.95, MarginalSeaTintG = 1.0, MarginalSeaTintB = 1.06;
		const double InlandSeaTintR = 1.12, InlandSeaTintG = 1.05, InlandSeaTintB = 0.92;
		const double FreshWaterR = 1.0, FreshWaterG = 1.22, FreshWaterB = 0.86;
		switch (waterClass)
		{
			case WaterBodyClass.Ocean: return;
			case WaterBodyClass.MarginalSea:
				tr = MarginalSeaTintR; tg = MarginalSeaTintG; tb = MarginalSeaTintB; break;
			case WaterBodyClass.InlandSea:
				tr = InlandSeaTintR; tg = InlandSeaTintG; tb = InlandSeaTintB; break;
			default:
				tr = FreshWaterR; tg = FreshWaterG; tb = FreshWaterB; break;
		}
		// Tints scale colour only and are clamped to [0, 1]. Any class not listed gets the
		// fresh-water tint.
		water.R = Clamp(water.R * tr, 0.0, 1.0);
		water.G = Clamp(water.G * tg, 0.0, 1.0);
		water.B = Clamp(water.B * tb, 0.0, 1.0);
	}

	/// <summary>Terrain elevation of one direction above the sphere surface.</summary>
	private double Evaluate(Vec3d dir, Span<RegionWeight> regions, out int count, out double c, out double carve,
		out int plate, out double uplift, out int volcano, out double volcanic)
	{
		Span<PlateEdge> edges = stackalloc PlateEdge[16];
		// Sea floor everywhere the continental field is negative, land everywhere it is positive.
		c = Continental(dir, edges, out _, out var sample, out uplift);
		plate = sample.Plate;
		// Biome relief fades in over c from 0 to 0.12. Sea-floor texture takes the remaining
		// weight.
		double mix = SmoothStep(0.0, 0.12, c);
		// The coast is asymmetric: c = 1 gives 30 m of land, c = −1 gives 250 m of depth.
		double height = c >= 0.0 ? c * LandRise : c * OceanDepth;
		count = Regions.Query(dir, regions);
		double reliefSum = 0.0;
		if (mix > 0.0)
		{
			for (int i = 0; i < count; i++)
			{
				int region = regionBiome[regions[i].Region];
				var biome = Catalog[region];
				reliefSum += regions[i].Weight * (biome.Uplift + biome.Amplitude * Relief(region, biome, dir));
			}
			// Absorbs visible creases where neighbouring region profiles meet.
			reliefSum += MicroAmplitude
				* micro.Fbm(dir * (Radius / 4.0), 3);
			reliefSum *= mix;
		}
		if (mix < 1.0)
			height += (1.0 - mix) * 8.0 * seaFloor.Fbm(dir * (Radius / 600.0), 4);
		height += Parameters.ReliefScale * reliefSum;

		// Fade the tectonic relief in on its own side of the coast.
		uplift = uplift * SmoothStep(-0.08, 0.1, c);
		height += uplift;
		// Volcano cones stand on the seafloor too.
		height += Volcanoes.HeightAt(dir, out volcano, out volcanic);
		carve = 0.0;

		// Carving runs after uplift and volcanoes so its sea-level limit sees the final height.
		if (mix > 0.0)
		{
			double canyons = SmoothStep(0.35, 0.55, canyonMask.Fbm(dir * (Radius / 2500.0), 3));
			if (canyons > 0.0)
			{
				double valley = Math.Abs(canyon.Fbm(dir * (Radius / 700.0), 3));
				double crease = 1.0 - SmoothStep(0.0, 0.06, valley);
				carve = CanyonDepth * Parameters.ReliefScale * canyons * mix * crease;

				// Canyons never cut below 3 m above sea level.
				carve = Math.Min(carve, Math.Max(0.0, height - Parameters.SeaLevel - 3.0));
				height -= carve;
			}
		}
		return height;
	}

	/// <summary>A relief kind's value in [-1, 1]; the kind sets shape, the coefficients set scale.</summary>
	private double Relief(int biomeIndex, BiomeDefinition biome, Vec3d dir)
	{
		if (biome.Amplitude == 0.0)
			return 0.0;
		// One noise unit spans the biome's Wavelength in metres.
		var p = dir * (Radius / biome.Wavelength);
		var noise = biomeNoise[biomeIndex];
		switch (biome.Relief)
		{
			case ReliefKind.Hills:
				return noise.Billow(p, biome.Octaves);
			case ReliefKind.Ridged:
				return noise.Ridged(p, biome.Octaves);
			case ReliefKind.Dunes:
				return noise.Warped(p, biome.Octaves, 0.8);
			case ReliefKind.Mesa:
			{
				// Quantized strata with smoothed risers between the flat steps.
				double ν = 0.5 + 0.5 * noise.Fbm(p, biome.Octaves);
				double steps = 3.0, riser = 0.22;
				double level = Math.Floor(ν * steps)
					+ SmoothStep(0.0, riser, ν * steps - Math.Floor(ν * steps));
				return Clamp(level / steps * 2.0 - 1.0, -1.0, 1.0) + 0.06 * noise.Fbm(p * 8.0, 2);
			}
			default:
				return noise.Fbm(p, biome.Octaves);
		}
	}

	/// <summary>
	/// Nearest land direction within <paramref name="maxSearchMetres"/> that is high enough above sea
	/// level and level enough. Falls back to the preferred direction when none is found.
	/// </summary>
	public Vec3d FindLandDirection(Vec3d preferred, double minAboveSea = 3.0, double maxSlope = 0.6,
		double maxSearchMetres = double.PositiveInfinity)
	{
		var origin = preferred.Normalized();
		if (IsGoodSpawn(origin, minAboveSea, maxSlope))
			return origin;

		var axis = Math.Abs(origin.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1, 0, 0);
		var eastward = Vec3d.Cross(origin, axis).Normalized();
		var northward = Vec3d.Cross(origin, eastward);

		// The search moves in rings at least 20 m apart, or 10% of the region size, expressed as
		// an angle.
		double step = Math.Max(20.0, Parameters.RegionSize * 0.1) / Radius;
		// Capped at π, the antipode, beyond which rings would repeat.
		double maxAngle = Math.Min(Math.PI, maxSearchMetres / Radius);
		for (double angle = step; angle <= maxAngle; angle += step)
		{
			// About one sample per step of ring circumference, and never fewer than 8.
			int samples = Math.Max(8, (int)(2 * Math.PI * Math.Sin(angle) / step));
			for (int i = 0; i < samples; i++)
			{
				double bearing = 2 * Math.PI * i / samples;
				var tangent = eastward * Math.Cos(bearing) + northward * Math.Sin(bearing);
				var dir = (origin * Math.Cos(angle) + tangent * Math.Sin(angle)).Normalized();
				if (IsGoodSpawn(dir, minAboveSea, maxSlope))
					return dir;
			}
		}
		// When nothing qualifies, the normalized preferred direction is returned even though it
		// failed the test.
		return origin;
	}

	private bool IsGoodSpawn(Vec3d dir, double minAboveSea, double maxSlope)
	{
		double here = Height(dir);
		if (here < Parameters.SeaLevel + minAboveSea)
			return false;

		var axis = Math.Abs(dir.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1, 0, 0);
		var eastward = Vec3d.Cross(dir, axis).Normalized();
		var northward = Vec3d.Cross(dir, eastward);
		double offset = 2.0; // metres over which to gauge local tilt

		// Height normalizes its input, so this offset samples the ground 2 m east along the
		// tangent plane.
		double east = Height(dir * Radius + eastward * offset);
		double north = Height(dir * Radius + northward * offset);
		// Slope is rise over run. The default 0.6 allows about 31 degrees.
		return Math.Abs(east - here) / offset <= maxSlope
			&& Math.Abs(north - here) / offset <= maxSlope;
	}

	public static double Clamp(double v, double min, double max)
		=> v < min ? min : (v > max ? max : v);

	public static double Lerp(double a, double b, double t) => a + (b - a) * t;

	public static double SmoothStep(double edge0, double edge1, double x)
	{
		double t = Clamp((x - edge0) / (edge1 - edge0), 0.0, 1.0);
		return t * t * (3.0 - 2.0 * t);
	}
}
