using forever.Terrain;
using forever.Terrain.Unity;
using UnityEngine;
using UnityEngine.Rendering;

public class VegetationTests
{
    [Fact]
    public void TheRendererCollectsACellsDrawableInstancesAndTheRayPicksTheOneItHits()
    {
        // Only with a graphics device does the renderer collect and upload anything.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        var scatter = new VegetationScatter(Planet.Terrain);
        var renderer = new VegetationRenderer(scatter);
        try
        {
            // Water weed is drawn with the built-in grass mesh; the land grass prefab is art this
            // player lacks, so it is not drawn.
            bool Weed(VegetationInstance v) => scatter.Catalog[v.Species].Id == "water_weed";
            ChunkKey cell = Planet.Directions(100).Select(d => IcoSphere.Locate(d, scatter.CellDepth))
                .First(c => scatter.GetCell(c, VegetationLayer.Grass).Count(Weed) >= 3);
            VegetationInstance[] grass = scatter.GetCell(cell, VegetationLayer.Grass);
            VegetationInstance[] weeds = grass.Where(Weed).ToArray();
            // The target is the weed farthest from the others, so no neighbour's bounds cover it.
            VegetationInstance target = weeds.OrderByDescending(w => weeds.Where(o => o.Index != w.Index)
                .Min(o => (o.Position - w.Position).Length)).First();
            Vector3 camera = FloatingOrigin.ToLocal(target.Position + target.Position.Normalized() * 2);
            float now = 0;
            Planet.Until(() => renderer.TryGetRenderedBounds(cell, VegetationLayer.Grass, target, out _, out _)
                && renderer.PendingCount == 0 && renderer.PendingUploads == 0, () => renderer.Update(camera, now += 0.1f));
            Assert.All(grass, v => Assert.Equal(Weed(v), renderer.TryGetRenderedBounds(cell, VegetationLayer.Grass, v, out _, out _)));

            renderer.TryGetRenderedBounds(cell, VegetationLayer.Grass, target, out Bounds box, out Matrix4x4 placement);
            Vector3 down = -placement.MultiplyVector(Vector3.up).normalized;
            var ray = new Ray(placement.MultiplyPoint3x4(box.center) - down * 3f, down);
            Assert.Equal(target.Index, Pick(renderer, cell, grass, ray));
            Assert.Equal(-1, Pick(renderer, cell, grass, new Ray(ray.origin, -down)));
        }
        finally
        {
            renderer.Dispose();
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        }
    }

    /// <summary>The nearest drawn instance whose placed bounds the ray enters, as the client picks.</summary>
    static int Pick(VegetationRenderer renderer, ChunkKey cell, VegetationInstance[] instances, Ray ray)
    {
        int picked = -1;
        float best = float.PositiveInfinity;
        foreach (VegetationInstance instance in instances)
        {
            if (!renderer.TryGetRenderedBounds(cell, VegetationLayer.Grass, instance, out Bounds box, out Matrix4x4 placement)) continue;
            Matrix4x4 inverse = placement.inverse;
            var local = new Ray(inverse.MultiplyPoint3x4(ray.origin), inverse.MultiplyVector(ray.direction));
            if (!box.IntersectRay(local, out float d)) continue;
            float distance = Vector3.Dot(placement.MultiplyPoint3x4(local.GetPoint(d)) - ray.origin, ray.direction);
            if (distance >= 0 && distance < best) { best = distance; picked = instance.Index; }
        }
        return picked;
    }
}
