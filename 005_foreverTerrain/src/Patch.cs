/*
 * Turns a terrain chunk into plain mesh arrays. Build samples a triangular grid of directions
 * inside the chunk's icosphere triangle and sets each vertex at radius plus height, relative to an
 * origin. It can also add normals, slope-blended colours and material layers, and a skirt hung
 * around the rim. Water and lava options pass to BuildWater, which lays flat surfaces at sea or
 * lake level, refines triangles where bodies meet and clips each body by bisection. VertexIndex
 * and GridDirection define the grid layout that both paths share.
 */
using System;
using System.Collections.Generic;
using static System.Math;

namespace forever.Terrain;

// Patch mesh as plain arrays, free of engine types.
public sealed class PatchMeshData
{
	public ChunkKey Key;
	/// <summary>
	/// Flat xyz triples, relative to Origin.
	/// </summary>
	public float[] Vertices = Array.Empty<float>();
	public int[] Triangles = Array.Empty<int>();
	public Vec3d Origin;
	/// <summary>
	/// On land, Colors hold rgb and Layers hold soil, sand, stone and snow per vertex. On liquids,
	/// Colors hold flow, speed and foam, and Layers hold depth followed by three zeros. Each array
	/// is null when it was not requested.
	/// </summary>
	public float[] Normals, Colors, Layers;
	/// <summary>
	/// SurfaceVertexCount excludes skirt vertices, which follow the surface vertices.
	/// </summary>
	public int VertexCount, SurfaceVertexCount;
	// Bounds use the actual sampled heights.
	public double MinRadius, MaxRadius;
}

public struct PatchBuildOptions
{
	public bool Normals, Colors;
	public double SkirtDepth; // metres below the surface rim, hides LOD cracks
	public bool WorldSpace; // vertices relative to WorldOrigin instead of the patch centre
	public Vec3d WorldOrigin;
	/// <summary>
	/// Water or Lava overrides every other option, and Lava wins if both are set.
	/// </summary>
	public bool Water, Lava;

	public static PatchBuildOptions LavaPatch => new() { Lava = true };
	public static PatchBuildOptions WaterPatch => new() { Water = true };
	public static PatchBuildOptions Collider => new() { WorldSpace = true };
	public static PatchBuildOptions Render(double skirtDepth) => new() { Normals = true, Colors = true, SkirtDepth = skirtDepth };
}

public static class PatchBuilder
{
	private const double WaterMargin = 6;

	// Indexing: vertex (i, j) lies on the curved grid with weights segments-i-j, i, j; the chunk
	// corners are (0,0), (n,0), (0,n), rows shrink towards the apex.
	public static int VertexIndex(int i, int j, int segments) => i * (segments + 1) - i * (i - 1) / 2 + j;

	public static PatchMeshData Build(PlanetTerrain terrain, ChunkKey key, int segments, PatchBuildOptions options)
	{
		if (segments < 1) throw new ArgumentOutOfRangeException(nameof(segments));
		if (options.Water || options.Lava) return BuildWater(terrain, key, segments, options.Lava ? LiquidKind.Lava : LiquidKind.Water);
		IcoSphere.Corners(key, out Vec3d v0, out Vec3d v1, out Vec3d v2);
		double radius = terrain.Radius;
		double seaLevel = terrain.Parameters.SeaLevel;
		int n = segments;
		int surface = (n + 1) * (n + 2) / 2;
		bool skirt = options.SkirtDepth > 0;
		// 3n rim vertices, plus one more that repeats the first to close the loop.
		int skirtVertices = 3 * n;
		int total = surface + (skirt ? skirtVertices + 1 : 0);
		var data = new PatchMeshData
		{
			Key = key,
			Origin = options.WorldSpace ? options.WorldOrigin : (v0 + v1 + v2).Normalized() * radius,
			Vertices = new float[total * 3],
			Normals = options.Normals ? new float[total * 3] : null,
			Colors = options.Colors ? new float[total * 3] : null,
			Layers = options.Colors ? new float[total * 4] : null,
			VertexCount = total,
			SurfaceVertexCount = surface,
			MinRadius = double.MaxValue,
			MaxRadius = double.MinValue,
		};
		var heights = new double[surface];
		var dirs = new Vec3d[surface];
		// Normals are sampled half a grid step away from each vertex.
		double eps = 0.5 * IcoSphere.EdgeLength(key.Depth, radius) / n;
		Vec3d origin = data.Origin;
		for (int i = 0; i <= n; i++) for (int j = 0; j <= n - i; j++)
		{
			int idx = VertexIndex(i, j, n);
			var dir = GridDirection(v0, v1, v2, i, j, n);
			double height;
			TerrainSample sample = default;
			// The full sample is only needed for colours. Otherwise the cheaper height query is
			// used.
			if (options.Colors) { sample = terrain.Sample(dir); height = sample.Height; }
			else height = terrain.Height(dir);
			heights[idx] = height;
			dirs[idx] = dir;
			double actualRadius = radius + height;
			data.MinRadius = Min(data.MinRadius, actualRadius);
			data.MaxRadius = Max(data.MaxRadius, actualRadius);
			Write(data.Vertices, idx, dir * actualRadius - origin);
			if (options.Normals)
			{
				var normal = SurfaceNormal(terrain, dir, height, eps);
				Write(data.Normals, idx, normal);
				// Slope blending needs the normal, and it runs before WriteSurface so the stored
				// colours include the rock blend.
				if (options.Colors) ApplySlope(terrain, ref sample, normal, dir, seaLevel);
			}
			if (options.Colors) WriteSurface(data, idx, sample);
		}

		// Row i gives n-i upright and n-i-1 inverted triangles, n² in total. The skirt adds four
		// triangles per rim segment.
		int mainCount = n * n + (skirt ? skirtVertices * 4 : 0);
		data.Triangles = new int[mainCount * 3];
		int t = 0;
		for (int i = 0; i < n; i++) for (int j = 0; j < n - i; j++)
		{
			int a = VertexIndex(i, j, n), b = VertexIndex(i + 1, j, n), c = VertexIndex(i, j + 1, n);
			t = AddTriangle(data.Triangles, t, a, b, c);
			// The last cell of each row has no inverted partner.
			if (j < n - i - 1) t = AddTriangle(data.Triangles, t, b, VertexIndex(i + 1, j + 1, n), c);
		}

		if (skirt)
		{
			var boundary = new int[skirtVertices + 1];
			int b = 0;
			// The rim goes along j = 0, then back along the edge i + j = n, then down i = 0, with
			// each corner listed once.
			for (int i = 0; i < n; i++) boundary[b++] = VertexIndex(i, 0, n);
			for (int i = n; i > 0; i--) boundary[b++] = VertexIndex(i, n - i, n);
			for (int i = n; i > 0; i--) boundary[b++] = VertexIndex(0, i, n);
			boundary[b] = boundary[0];
			for (int k = 0; k <= skirtVertices; k++)
			{
				int src = boundary[k], dst = surface + k;
				// Each skirt vertex lies straight below its rim vertex and copies its normal,
				// colour and layers, so the skirt shades like the rim.
				Write(data.Vertices, dst, dirs[src] * (radius + heights[src] - options.SkirtDepth) - origin);
				if (data.Normals != null) Array.Copy(data.Normals, src * 3, data.Normals, dst * 3, 3);
				if (data.Colors != null) Array.Copy(data.Colors, src * 3, data.Colors, dst * 3, 3);
				if (data.Layers != null) Array.Copy(data.Layers, src * 4, data.Layers, dst * 4, 4);
			}

			for (int k = 0; k < skirtVertices; k++)
			{
				int a = boundary[k], b1 = boundary[k + 1], lo = surface + k, hi = surface + k + 1;
				// Both windings are emitted, so the skirt shows from either side.
				t = AddTriangle(data.Triangles, t, a, lo, b1);
				t = AddTriangle(data.Triangles, t, b1, lo, hi);
				t = AddTriangle(data.Triangles, t, a, b1, lo);
				t = AddTriangle(data.Triangles, t, b1, hi, lo);
			}

			// Extends the bounds down to the skirt's bottom.
			data.MinRadius -= options.SkirtDepth;
		}

		return data;
	}

	// Liquid surface at sea or lake level.  Triangles spanning several lakes are refined, and
	// each surface is clipped at its shoreline by bisecting the edges that cross it.
	private static PatchMeshData BuildWater(PlanetTerrain terrain, ChunkKey key, int n, LiquidKind liquid)
	{
		IcoSphere.Corners(key, out var v0, out var v1, out var v2);
		double sea = terrain.Parameters.SeaLevel;
		int surface = (n + 1) * (n + 2) / 2;
		// These are lists because EdgeMidpoint appends refined vertices after the grid ones.
		var heights = new List<double>(new double[surface]);
		var directions = new List<Vec3d>(new Vec3d[surface]);
		var lakes = new List<Lake>(new Lake[surface]);
		var hydrology = terrain.Hydrology;
		var standing = terrain.StandingWater;
		for (int i = 0; i <= n; i++)
		for (int j = 0; j <= n - i; j++)
		{
			int index = VertexIndex(i, j, n);
			var direction = GridDirection(v0, v1, v2, i, j, n);
			directions[index] = direction;
			double height = terrain.Height(direction);
			heights[index] = height;
			if (hydrology != null) lakes[index] = standing?.LakeAt(terrain, hydrology, hydrology.CellAt(direction), direction, height, liquid);
		}
		// Bounds start at the sea sphere. When no triangle is emitted, this data is returned with
		// empty vertex arrays.
		var data = new PatchMeshData { Key = key, MinRadius = terrain.Radius + sea, MaxRadius = terrain.Radius + sea };
		data.Origin = (v0 + v1 + v2).Normalized() * (terrain.Radius + sea);
		var vertices = new List<float>(); var normals = new List<float>(); var colors = new List<float>();
		var layers = new List<float>(); var triangles = new List<int>();
		// One output vertex per source vertex and lake, so a point shared by two bodies gets a
		// vertex at each level.
		var written = new Dictionary<(int vertex, int lake), int>();
		var midpoints = new Dictionary<(int a, int b), int>();
		double minLevel = double.MaxValue, maxLevel = double.MinValue;

		int EdgeMidpoint(int first, int second)
		{
			// The cache is keyed on the unordered pair, so neighbouring triangles reuse one
			// midpoint index.
			var edge = first < second ? (first, second) : (second, first);
			if (midpoints.TryGetValue(edge, out int existing)) return existing;
			var direction = (directions[first] + directions[second]).Normalized();
			double terrainHeight = terrain.Height(direction);
			int index = directions.Count;
			directions.Add(direction);
			heights.Add(terrainHeight);
			lakes.Add(hydrology == null ? null : standing?.LakeAt(terrain, hydrology, hydrology.CellAt(direction), direction, terrainHeight, liquid));
			midpoints.Add(edge, index);
			return index;
		}

		int WaterVertex(int index, Lake lake)
		{
			// -1 stands for the sea, which has no lake.
			int lakeId = lake?.Id ?? -1;
			if (written.TryGetValue((index, lakeId), out int existing)) return existing;
			int result = vertices.Count / 3;
			written.Add((index, lakeId), result);
			double level = lake?.Level ?? sea;
			minLevel = Min(minLevel, level);
			maxLevel = Max(maxLevel, level);
			var direction = directions[index];
			var v = direction * (terrain.Radius + level) - data.Origin;
			vertices.Add((float)v.X); vertices.Add((float)v.Y); vertices.Add((float)v.Z);
			normals.Add((float)direction.X); normals.Add((float)direction.Y); normals.Add((float)direction.Z);
			float flow = 0, speed = 0, foam = 0;
			if (liquid == LiquidKind.Water)
			{
				var body = lake == null ? hydrology?.BodyAt(direction) : null;
				// Falls back from lake to hydrology body to open ocean with unlimited fetch. Lava
				// keeps zero flow, speed and foam.
				WaterSurface.BodyResponse(lake?.Class ?? body?.Class ?? WaterBodyClass.Ocean,
					lake?.Fetch ?? body?.Fetch ?? double.MaxValue, terrain.Radius, out flow, out speed);
				foam = WaterSurface.FoamResponse(lake?.Class ?? body?.Class ?? WaterBodyClass.Ocean,
					lake?.Fetch ?? body?.Fetch ?? double.MaxValue, terrain.Radius);
			}
			colors.Add(flow); colors.Add(speed); colors.Add(foam);
			// Liquid depth over the ground, never below -4.
			layers.Add((float)Max(level - heights[index], -4)); layers.Add(0); layers.Add(0); layers.Add(0);
			return result;
		}

		void EmitTriangle(int v0, int v1, int v2, Lake lake)
		{
			// Lava only exists in lakes, never at sea level.
			if (lake == null && liquid == LiquidKind.Lava) return;
			double level = lake?.Level ?? sea;
			// Skips triangles whose lowest corner is at least 6 m above the level.
			if (Min(heights[v0], Min(heights[v1], heights[v2])) >= level + WaterMargin) return;
			// A vertex is inside when the liquid plane lies at or below the ground there, or when
			// it belongs to this body. Lower ground outside the body is excluded.
			bool I(int v) => heights[v] >= level || (lakes[v]?.Id ?? -1) == (lake?.Id ?? -1);
			bool a = I(v0), b = I(v1), c = I(v2);
			if (!(a || b || c)) return;
			if (a && b && c) { triangles.Add(WaterVertex(v0, lake)); triangles.Add(WaterVertex(v1, lake)); triangles.Add(WaterVertex(v2, lake)); return; }
			var polygon = new List<int>(4);
			// A body meets land on its shoreline, not at the enclosing structural triangle.
			void Edge(int from, int to, bool insideFrom, bool insideTo)
			{
				if (insideFrom) polygon.Add(WaterVertex(from, lake));
				if (insideFrom == insideTo) return;
				int inside = insideFrom ? from : to, outside = insideFrom ? to : from;
				// Ten halvings narrow the crossing to 1/1024 of the edge. The last inside probe
				// becomes the polygon vertex.
				for (int i = 0; i < 10; i++)
				{
					int probe = EdgeMidpoint(inside, outside);
					if (I(probe)) inside = probe; else outside = probe;
				}
				polygon.Add(WaterVertex(inside, lake));
			}
			Edge(v0, v1, a, b); Edge(v1, v2, b, c); Edge(v2, v0, c, a);
			// The clipped polygon has three or four vertices and is fanned from its first vertex.
			for (int i = 1; i + 1 < polygon.Count; i++) { triangles.Add(polygon[0]); triangles.Add(polygon[i]); triangles.Add(polygon[i + 1]); }
		}

		void Subdivide(int v0, int v1, int v2, int refinement = 0)
		{
			// Only triangles whose corners lie in different bodies (null counts as the sea) are
			// refined, at most three levels, giving 64 pieces.
			if ((lakes[v0]?.Id != lakes[v1]?.Id || lakes[v0]?.Id != lakes[v2]?.Id) && refinement < 3)
			{
				double edge = Max((directions[v0] - directions[v1]).Length, Max((directions[v0] - directions[v2]).Length,
					(directions[v1] - directions[v2]).Length)) * terrain.Radius;
				// Longest chord in metres. Triangles outside the range from 0.25 to 32 m are not
				// split.
				if (edge > 0.25 && edge <= 32)
				{
					int a = EdgeMidpoint(v0, v1), b = EdgeMidpoint(v1, v2), c = EdgeMidpoint(v2, v0);
					Subdivide(v0, a, c, refinement + 1); Subdivide(a, v1, b, refinement + 1); Subdivide(c, b, v2, refinement + 1); Subdivide(a, b, c, refinement + 1);
					return;
				}
			}
			// Emits once for each distinct body among the corners. Example: corners in lake A,
			// lake A and the sea give one pass for A and one for the sea.
			EmitTriangle(v0, v1, v2, lakes[v0]);
			if (lakes[v1]?.Id != lakes[v0]?.Id) EmitTriangle(v0, v1, v2, lakes[v1]);
			if (lakes[v2]?.Id != lakes[v0]?.Id && lakes[v2]?.Id != lakes[v1]?.Id) EmitTriangle(v0, v1, v2, lakes[v2]);
		}

		for (int i = 0; i < n; i++) for (int j = 0; j < n - i; j++)
		{
			int a = VertexIndex(i, j, n), b = VertexIndex(i + 1, j, n), c = VertexIndex(i, j + 1, n);
			Subdivide(a, b, c);
			if (j < n - i - 1) Subdivide(b, VertexIndex(i + 1, j + 1, n), c);
		}
		if (triangles.Count == 0) return data;
		data.MinRadius = terrain.Radius + minLevel;
		data.MaxRadius = terrain.Radius + maxLevel;
		data.Vertices = vertices.ToArray(); data.Normals = normals.ToArray(); data.Colors = colors.ToArray();
		data.Layers = layers.ToArray(); data.Triangles = triangles.ToArray();
		data.VertexCount = data.SurfaceVertexCount = vertices.Count / 3;
		return data;
	}

	public static Vec3d GridDirection(Vec3d a, Vec3d b, Vec3d c, int i, int j, int segments)
	{
		// Barycentric weights projected onto the unit sphere. Example: i = n gives weight 1 on b.
		double wa = (double)(segments - i - j) / segments;
		double wb = (double)i / segments;
		double wc = (double)j / segments;
		return (a * wa + b * wb + c * wc).Normalized();
	}

	// Normal from the point and two offset samples on the curved surface, turned outwards.
	public static Vec3d SurfaceNormal(PlanetTerrain terrain, Vec3d dir, double height, double eps)
	{
		// Uses an X fallback axis near the Y poles to keep the tangent from degenerating.
		var xAxis = Vec3d.Cross(Abs(dir.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1, 0, 0), dir).Normalized();
		var yAxis = Vec3d.Cross(dir, xAxis);
		double radius = terrain.Radius;
		// Offsets by eps along two tangents and samples the terrain height at each.
		var pointX = (dir * radius + xAxis * eps).Normalized();
		var pointZ = (dir * radius + yAxis * eps).Normalized();
		var center = dir * (radius + height);
		var cx = pointX * (radius + terrain.Height(pointX));
		var cz = pointZ * (radius + terrain.Height(pointZ));
		var normal = Vec3d.Cross(cx - center, cz - center).Normalized();
		// Flips the cross product if needed so the normal points away from the planet centre.
		return Vec3d.Dot(normal, dir) < 0 ? -normal : normal;
	}

	// Steep faces above the shore blend towards rock.
	public static void ApplySlope(PlanetTerrain terrain, ref TerrainSample sample, Vec3d normal, Vec3d dir, double sea)
	{
		// Height ramps from sea+1 to sea+3. Tilt ramps where 1 - cos(tilt) runs from 0.22 to 0.45,
		// about 39° to 57°.
		double amount = PlanetTerrain.SmoothStep(sea + 1, sea + 3, sample.Height) *
			PlanetTerrain.SmoothStep(0.22, 0.45, 1 - Vec3d.Dot(normal, dir));
		if (amount <= 0) return;
		var rock = terrain.Catalog[terrain.Catalog.Rock];
		float alpha = (float)amount, remaining = 1 - alpha;
		sample.R = sample.R * remaining + rock.R * alpha;
		sample.G = sample.G * remaining + rock.G * alpha;
		sample.B = sample.B * remaining + rock.B * alpha;
		// Stone gains alpha while the other three layers shrink by 1 - alpha. The implied grass
		// weight shrinks the same way, since 1 - (S·r + α) = r·(1 - S).
		sample.Soil *= remaining; sample.Sand *= remaining; sample.Snow *= remaining;
		sample.Stone = sample.Stone * remaining + alpha;
	}

	private static void WriteSurface(PatchMeshData data, int index, in TerrainSample sample)
	{
		data.Colors[index * 3] = sample.R; data.Colors[index * 3 + 1] = sample.G; data.Colors[index * 3 + 2] = sample.B;
		data.Layers[index * 4] = sample.Soil; data.Layers[index * 4 + 1] = sample.Sand; data.Layers[index * 4 + 2] = sample.Stone; data.Layers[index * 4 + 3] = sample.Snow;
	}

	private static void Write(float[] target, int index, Vec3d value)
	{
		target[index * 3] = (float)value.X;
		target[index * 3 + 1] = (float)value.Y;
		target[index * 3 + 2] = (float)value.Z;
	}

	private static int AddTriangle(int[] triangles, int t, int a, int b, int c)
	{
		triangles[t] = a; triangles[t + 1] = b; triangles[t + 2] = c;
		return t + 3;
	}
}
