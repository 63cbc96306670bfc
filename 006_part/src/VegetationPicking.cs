/*
 * Finds the nearest vegetation instance along a ray that lies before an obstructing hit. The
 * instance behind the hit collider is taken first when the collider maps to vegetation, then
 * icosphere cells around the searched stretch of the ray are scanned layer by layer. Each instance
 * is looked up in the renderer's uploaded snapshot, so hits match what is drawn; a broad phase
 * rejects most, and the rest are tested exactly against their local bounds. The nearest hit
 * replaces the result and shortens the search, and the counters expose how much work the last call
 * did.
 */
using System.Collections.Generic;
using forever.Terrain;
using forever.Terrain.Unity;
using UnityEngine;

public static class VegetationPicking {
  static readonly List<ChunkKey> cells = new List<ChunkKey>();
  static readonly VegetationLayer[] layers = { VegetationLayer.Trees, VegetationLayer.Details, VegetationLayer.Rocks, VegetationLayer.Bushes };
  static readonly Unity.Profiling.ProfilerMarker CellQueryMarker = new Unity.Profiling.ProfilerMarker("VegetationPicking.CellQuery");
  static readonly Unity.Profiling.ProfilerMarker GetCellMarker = new Unity.Profiling.ProfilerMarker("VegetationPicking.GetCell");
  static readonly Unity.Profiling.ProfilerMarker CandidateScanMarker = new Unity.Profiling.ProfilerMarker("VegetationPicking.CandidateScan");
  static readonly Unity.Profiling.ProfilerMarker RenderedBoundsMarker = new Unity.Profiling.ProfilerMarker("VegetationPicking.RenderedBounds");
  static readonly Unity.Profiling.ProfilerMarker RayBoundsMarker = new Unity.Profiling.ProfilerMarker("VegetationPicking.RayBounds");
  public static int LastCandidateChecks { get; private set; }
  public static int LastExactChecks { get; private set; }

  public static bool TryRenderedBounds(string id, in VegetationInstance instance, out Bounds bounds, out Matrix4x4 placement) {
    bounds = default;
    placement = default;
    var renderer = MapManager.ProceduralView?.VegetationView;
    if (renderer == null || !VegetationId.TryParse(id, out var cell, out var layer, out var index)) return false;
    return renderer.TryGetRenderedBounds(cell, layer, in instance, out bounds, out placement);
  }

  public static bool TryPick(Ray ray, RaycastHit obstruction, out string id, out string speciesId, out VegetationInstance picked) {
    LastCandidateChecks = 0;
    LastExactChecks = 0;
    id = null;
    speciesId = null;
    picked = default;
    var view = MapManager.ProceduralView;
    if (view?.Vegetation == null || MapManager.Terrain == null) return false;
    // A hit is kept only if nearer than the obstruction plus 0.03; an obstruction at 10 gives a
    // limit of 10.03.
    float best = obstruction.distance + 0.03f;
    if (view.VegetationObjectsVisible && view.Colliders != null && view.Colliders.TryGetVegetation(obstruction.collider, out var hit) &&
        view.Vegetation.TryGetInstance(hit.Cell, hit.Layer, hit.Index, out var instance) &&
        view.VegetationView != null && view.VegetationView.TryGetRenderedBounds(hit.Cell, hit.Layer, in instance, out var bounds, out var placement)) {
      // This sets the result but not best, so any scanned instance nearer than best still replaces
      // it.
      id = hit.Id; picked = instance; speciesId = view.Vegetation.Catalog[instance.Species].Id;
    }
    // The query centres on the middle of the searched segment with a radius of half its length
    // plus 8, divided by the terrain radius; for best 10.03 that is (5.015 + 8) / radius.
    Vector3 probe = ray.GetPoint(best * 0.5f);
    cells.Clear();
    using (CellQueryMarker.Auto()) IcoSphere.Query(FloatingOrigin.ToWorld(probe).Normalized(), (best * 0.5 + 8) / MapManager.Terrain.Radius, view.Vegetation.CellDepth, cells);
    var renderer = view.VegetationView;
    var origin = new Vec3d(ray.origin.x, ray.origin.y, ray.origin.z);
    var direction = new Vec3d(ray.direction.x, ray.direction.y, ray.direction.z);
    // Uploaded positions are shifted by this offset into the same frame as the ray before the
    // broad phase.
    var worldOffset = FloatingOrigin.Offset;
    int candidateChecks = 0, exactChecks = 0;
    using (CandidateScanMarker.Auto())
    foreach (var cell in cells) foreach (var layer in layers) {
      VegetationInstance[] instances;
      using (GetCellMarker.Auto()) instances = view.Vegetation.GetCell(cell, layer);
      var snapshot = renderer?.UploadedSnapshot(cell, layer);
      // Cells or layers with no uploaded snapshot are skipped, even though their instances were
      // already fetched.
      if (snapshot == null) continue;
      float sink = VegetationRenderer.MaximumSink(layer);
      foreach (var current in instances) {
        var candidate = current;
        var species = view.Vegetation.Catalog[candidate.Species];
        // Only the Details layer filters by Pickable; instances of other layers are always
        // candidates.
        if (species.Layer == VegetationLayer.Details && !species.Pickable) continue;
        candidateChecks++;
        VegetationInstance uploaded = default;
        Bounds localBounds = default;
        bool loaded;
        using (RenderedBoundsMarker.Auto()) loaded = snapshot.TryGetUploaded(cell, layer, in candidate, out uploaded) && renderer.TryGetLocalBounds(uploaded.Species, uploaded.Variant, out localBounds);
        // Instances not uploaded, or whose species and variant have no local bounds, are skipped.
        if (!loaded) continue;
        // A bounding radius built from scale, the layer's maximum sink and the local bounds'
        // centre and extents, tested against best.
        double placedRadius = VegetationPickBroadPhase.PlacedRadius(
          uploaded.Scale, sink, localBounds.center.magnitude, localBounds.extents.magnitude);
        if (VegetationPickBroadPhase.CanSkip(
          origin, direction, uploaded.Position - worldOffset, uploaded.Scale,
          placedRadius, best)) continue;
        exactChecks++;
        using (RayBoundsMarker.Auto()) {
          // The ray is moved into the instance's local space, hit against its box, and the hit
          // point mapped back and projected on the ray to get a world distance.
          var localPlacement = renderer.RenderedPlacement(layer, in uploaded);
          var inverse = localPlacement.inverse;
          var localRay = new Ray(inverse.MultiplyPoint3x4(ray.origin), inverse.MultiplyVector(ray.direction));
          if (!localBounds.IntersectRay(localRay, out float localDistance)) continue;
          var hitPoint = localPlacement.MultiplyPoint3x4(localRay.GetPoint(localDistance));
          float distance = Vector3.Dot(hitPoint - ray.origin, ray.direction);
          // Hits behind the origin or not strictly nearer are rejected, so on a tie the first
          // found stays.
          if (distance < 0 || distance >= best) continue;
          best = distance; picked = uploaded; id = VegetationId.Format(cell, layer, uploaded.Index); speciesId = species.Id;
        }
      }
    }
    // Written only at the end; an early return leaves both at the zero set at the start.
    LastCandidateChecks = candidateChecks;
    LastExactChecks = exactChecks;
    // The collider match alone can make this true when no scanned instance is nearer.
    return id != null;
  }
}
