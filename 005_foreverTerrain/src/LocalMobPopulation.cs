/*
 * Places reproducible local mobs on icosphere cells and decides which cells and points lie near
 * observers. Create hashes seed, cell and slot into a default mob with an id, kind, point inside
 * the cell, heading and phase. TryCreate starts from that default, tests each authored species'
 * habitat, and picks one species by weighted sampling. QueryCells gathers the deduplicated, sorted
 * cells around observers, and InInterest and InSurfaceRegion test single points. LodCoverage
 * records which selected keys, and which of their ancestors, still wait for data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace forever.Terrain;

public static class LocalMobPopulation
{
	/// <summary>
	/// Target cell spacing in metres; it sets the icosphere depth that QueryCells searches.
	/// </summary>
	public const double CellSpacing = 120;
	/// <summary>
	/// Added to each observer's radius so the query also takes in cells whose mobs may wander into
	/// view.
	/// </summary>
	public const double RoamRadius = 8;
	/// <summary>
	/// Habitat attempts per species: the default home first, then up to seven hashed points.
	/// </summary>
	public const int MaximumHabitatCandidates = 8;

	// Chooses by weight among eligible authored species.  The slot's default mob supplies the
	// first origin to try and keeps its id when the chosen species matches its kind.
	public static bool TryCreate(int seed, double radius, ChunkKey cell, int slot, IReadOnlyList<LocalMobSpecies> species,
		Func<Vec3d, double> height, Func<Vec3d, double> waterLevel, out LocalMob result, out int candidatesChecked)
	{
		var hint = Create(seed, radius, cell, slot);
		result = default;
		candidatesChecked = 0;
		// Running sum of eligible weights. Each eligible species replaces the pick with
		// probability weight/total, so species k ends up chosen with probability weight_k over the
		// sum of all eligible weights. Example: with weights 3 then 1, the first is taken (3/3),
		// and the second replaces it when the draw is below 1/4.
		double total = 0;
		foreach (var candidate in species)
		{
			// The negated comparison also rejects a NaN weight.
			if (!(candidate.Weight > 0) || double.IsInfinity(candidate.Weight) || candidate.Habitat == null ||
				string.IsNullOrEmpty(candidate.Id) || string.IsNullOrEmpty(candidate.Body)) continue;
			byte[] random;
			using (var digest = SHA256.Create())
				random = digest.ComputeHash(Encoding.UTF8.GetBytes(hint.Id + "/species-v1/" + candidate.Id));
			bool eligible = false;
			Vec3d origin = hint.Home;
			IcoSphere.Corners(cell, out var a, out var b, out var c);
			for (int attempt = 0; attempt < MaximumHabitatCandidates; attempt++)
			{
				if (attempt > 0)
				{
					// u lies in [.05, .85] and v runs from .05 up to .95 - u, so the third weight
					// is at least .05 and the point stays inside the cell.
					double u = .05 + random[attempt * 2] / 255.0 * .8;
					double v = .05 + random[attempt * 2 + 1] / 255.0 * (.9 - u);
					origin = (a * u + b * v + c * (1 - u - v)).Normalized();
				}
				candidatesChecked++;
				if (candidate.Habitat.TryResolve(radius, height, waterLevel, origin, true, out _))
				{
					eligible = true;
					break;
				}
			}
			if (!eligible) continue;
			total += candidate.Weight;
			// The draw (hi*256 + lo + .5)/65536 lies strictly between 0 and 1, so the first
			// eligible species, with a ratio of 1, is always taken.
			if ((random[30] * 256 + random[31] + .5) / 65536 >= candidate.Weight / total) continue;
			// The axis switches near the Y poles so that the cross product never comes close to
			// zero.
			var tangent = Vec3d.Cross(Math.Abs(origin.Y) < .95 ? Vec3d.UnitY : new Vec3d(1, 0, 0), origin);
			var forward = tangent.Normalized();
			var bytes = new byte[16];
			Array.Copy(random, bytes, 16);
			// If the chosen kind matches the default, the default mob keeps its identity.
			// Otherwise the id comes from the species hash.
			bool chosenMatchesHint = candidate.Id == hint.Kind;
			result = new LocalMob(chosenMatchesHint ? hint.Id : new Guid(bytes), candidate.Id, origin, forward,
				radius, hint.Phase, candidate);
		}
		// Returns false when no species was eligible, and result then stays default.
		return total > 0;
	}

	// Deterministic default mob for one slot of a cell, derived from a hash of seed, cell and slot.
	public static LocalMob Create(int seed, double radius, ChunkKey cell, int slot)
	{
		if (double.IsNaN(radius) || double.IsInfinity(radius) || radius < 100) throw new ArgumentOutOfRangeException(nameof(radius));
		if (slot < 0 || slot >= 16) throw new ArgumentOutOfRangeException(nameof(slot));
		// Invariant culture keeps the hashed text the same on every locale.
		string text = seed.ToString(CultureInfo.InvariantCulture) + "/local-mob-v1/" + cell.Id + "/" +
			slot.ToString(CultureInfo.InvariantCulture);
		byte[] hash;
		using (var digest = SHA256.Create()) hash = digest.ComputeHash(Encoding.UTF8.GetBytes(text));
		var bytes = new byte[16];
		Array.Copy(hash, bytes, 16);
		IcoSphere.Corners(cell, out var a, out var b, out var c);
		// u lies in [.1, .65] and v stays at or below .9 - u, so each corner keeps a weight of at
		// least .1.
		double u = .1 + hash[16] / 255.0 * .55;
		double v = .1 + hash[17] / 255.0 * (.8 - u);
		var origin = (a * u + b * v + c * (1 - u - v)).Normalized();
		var forward = Vec3d.Cross(Math.Abs(origin.Y) < .95 ? Vec3d.UnitY : new Vec3d(1, 0, 0), origin).Normalized();
		// hash[18] % 8 maps 0–1 to Skeleton (2 in 8), 2–4 to Goat and 5–7 to Sheep (3 in 8 each).
		var kind = hash[18] % 8 < 2 ? "Skeleton" : hash[18] % 8 < 5 ? "Goat" : "Sheep";
		// The phase lies in [0, 72).
		return new LocalMob(new Guid(bytes), kind, origin, forward, radius, (double)hash[19] / 256 * 72, null);
	}

	// Collects the cells around all observers once each, sorted ordinally for a deterministic order.
	public static void QueryCells(double planetRadius, IReadOnlyList<MobObserver> observers, List<ChunkKey> result)
	{
		if (double.IsNaN(planetRadius) || double.IsInfinity(planetRadius) || planetRadius < 100)
			throw new ArgumentOutOfRangeException(nameof(planetRadius));
		int depth = IcoSphere.DepthForSpacing(planetRadius, 1, CellSpacing);
		var set = new HashSet<ChunkKey>();
		var local = new List<ChunkKey>();
		result.Clear();
		foreach (var observer in observers)
		{
			if (!(observer.Radius > 0) || observer.Radius > 2000 || observer.Position.Length < 1)
				throw new ArgumentOutOfRangeException(nameof(observers));
			local.Clear();
			// Converts the radius in metres to an angle, capped at π. Example: an observer radius
			// of 200 on a 1000 m planet gives 208/1000 = 0.208 rad.
			IcoSphere.Query(observer.Position.Normalized(), Math.Min(Math.PI, (observer.Radius + RoamRadius) / planetRadius), depth, local);
			foreach (var key in local) if (set.Add(key)) result.Add(key);
		}
		// Ordinal sorting makes the order independent of observer order and of culture.
		result.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
	}

	/// <summary>
	/// Uses straight-line distance and compares squares to avoid a square root. An empty observer
	/// list gives false.
	/// </summary>
	public static bool InInterest(Vec3d surfacePosition, IReadOnlyList<MobObserver> observers, double extra = 0)
	{
		foreach (var observer in observers)
			if ((surfacePosition - observer.Position).LengthSquared <= (observer.Radius + extra) * (observer.Radius + extra))
				return true;
		return false;
	}

	public static bool InSurfaceRegion(Vec3d direction, double radius, IReadOnlyList<MobObserver> observers, double extra)
	{
		// Both points are projected onto the same sphere, so the observer's altitude is ignored.
		var point = direction.Normalized() * radius;
		foreach (var observer in observers)
			if ((point - observer.Position.Normalized() * radius).LengthSquared <= (observer.Radius + extra) * (observer.Radius + extra))
				return true;
		return false;
	}
}

// Tracks the selected keys and the ancestors of selected keys that are not yet loaded.
public sealed class LodCoverage
{
	private readonly HashSet<ChunkKey> selected = [];
	private readonly HashSet<ChunkKey> unready = [];

	public void Rebuild(IEnumerable<ChunkKey> selection, Func<ChunkKey, bool> isLoaded)
	{
		if (selection == null) throw new ArgumentNullException(nameof(selection));
		if (isLoaded == null) throw new ArgumentNullException(nameof(isLoaded));
		selected.Clear();
		unready.Clear();
		foreach (var key in selection)
		{
			selected.Add(key);
			if (isLoaded(key)) continue;
			// Marks the unloaded key and every ancestor up to depth 0, so that any coarser key
			// still covering this area is held.
			for (var ancestor = key; ; ancestor = ancestor.Parent)
			{
				unready.Add(ancestor);
				if (ancestor.Depth == 0) break;
			}
		}
	}

	// A key may be released unless its nearest selected ancestor, or the key itself, is still
	// waiting for data.
	public bool CanRelease(ChunkKey old)
	{
		// Walks up from the key itself. The first selected key found decides the answer.
		for (var ancestor = old; ; ancestor = ancestor.Parent)
		{
			if (selected.Contains(ancestor)) return !unready.Contains(ancestor);
			if (ancestor.Depth == 0) break;
		}
		// With no selected ancestor, the key is kept only while it covers an unloaded selected
		// descendant.
		return !unready.Contains(old);
	}
}
