/*
 * Runs the Unity-side streaming against the shared Planet.Terrain. A TerrainChunkSet loads render
 * chunks under a per-update budget and follows floating-origin shifts. A TerrainColliderSet
 * carries ground and tree-capsule colliders, which are checked by physics raycasts. The
 * ProceduralTerrainView is driven frame by frame. Points cross between planet coordinates and
 * shifted Unity space through FloatingOrigin, so assertions compare radii after ToWorld. Each test
 * disposes or destroys what it made in finally, and the chunk test resets the origin so later
 * tests start unshifted.
 */
using forever.Terrain;
using forever.Terrain.Unity;
using UnityEngine;

public class TerrainStreamingTests
{
    static PlanetTerrain Terrain => Planet.Terrain;

    static List<ChunkKey> KeysAround(Vec3d direction, double metres, int depth)
    {
        var keys = new List<ChunkKey>();
        // Dividing the metre radius by the planet radius gives an angle on the unit sphere.
        IcoSphere.Query(direction, metres / Terrain.Radius, depth, keys);
        return keys;
    }

    [Fact]
    public void ChunksAroundAPointBuildWithinTheBudgetUnloadFarAwayAndFollowAnOriginShift()
    {
        Vec3d here = Planet.Directions(50).First(d => Terrain.Height(d) > 2);
        // Colliders are off, so only render meshes are built.
        var set = new TerrainChunkSet(Terrain, new GameObject("Chunks").transform, "Test_",
            key => PatchBuildOptions.Render(2), new Material(Shader.Find("Standard")), colliders: false);
        try
        {
            var near = KeysAround(here, 60, Terrain.Parameters.RenderDepth);
            foreach (var key in near) set.Require(key, 0);
            // A zero budget leaves finished builds waiting; a real one integrates them.
            for (int i = 0; i < 40; i++) { set.Update(0, 0); Thread.Sleep(5); }
            Assert.Equal(0, set.LoadedCount);
            // Then updates with a budget of 50 run until every nearby key is loaded.
            Planet.Until(() => set.LoadedCount == near.Count, () => set.Update(0, 50));
            foreach (var key in near)
            {
                Assert.True(set.TryGetLoaded(key, out var chunk));
                var mesh = chunk.GetComponent<MeshFilter>().sharedMesh;
                Assert.NotEmpty(mesh.vertices);
                // Every vertex lies on the ground or on the 2 m skirt below it.
                Assert.All(mesh.vertices, v =>
                {
                    // Chunk position plus vertex gives the vertex in shifted space, and ToWorld
                    // turns it into planet coordinates whose length is its radius. The ground
                    // radius minus that must lie between 0 and 2 m, with 5 cm of slack on either
                    // side.
                    Vector3 local = chunk.transform.position + v;
                    double below = Planet.GroundRadius(local) - FloatingOrigin.ToWorld(local).Length;
                    Assert.InRange(below, -0.05, 2.05);
                });
            }

            var before = near.Select(k => { set.TryGetLoaded(k, out var c); return c.transform.position; }).ToList();
            // ShiftTo rounds the requested origin to whole units and returns the shift it applied.
            // Every chunk must move by minus that shift, to within a millimetre.
            Vector3 shift = FloatingOrigin.ShiftTo(new Vector3(300.4f, -40f, 7f));
            Assert.Equal(new Vector3(300f, -40f, 7f), shift);
            for (int i = 0; i < near.Count; i++)
            {
                set.TryGetLoaded(near[i], out var chunk);
                Assert.True((before[i] - shift - chunk.transform.position).magnitude < 1e-3f);
            }

            // Past the unload delay, chunks no longer required go.
            var far = KeysAround(-here, 60, Terrain.Parameters.RenderDepth);
            // Requiring the far keys at 10 and updating at 10 drops every near key, and at most
            // the far set stays loaded.
            foreach (var key in far) set.Require(key, 10);
            set.Update(10, 50);
            Assert.All(near, key => Assert.False(set.IsLoaded(key)));
            Assert.True(set.LoadedCount <= far.Count);
        }
        finally { set.Dispose(); FloatingOrigin.Reset(); }
    }

    [Fact]
    public void CollidersAroundAnOwnerCarryTreeCapsulesAndTheGroundIsHitAtTerrainHeight()
    {
        var scatter = new VegetationScatter(Terrain);
        int depth = Terrain.Parameters.ColliderDepth;
        var trees = new List<VegetationInstance>();
        // The predicate fills trees as a side effect. Because First stops at the first match, the
        // list ends up holding the tree-layer colliders of the chunk chosen on land above 1.
        Vec3d here = Planet.Directions(400).First(d =>
        {
            trees.Clear();
            scatter.CollidersInChunk(IcoSphere.Locate(d, depth), trees);
            trees.RemoveAll(t => scatter.Catalog[t.Species].Layer != VegetationLayer.Trees);
            return Terrain.Height(d) > 1 && trees.Count > 0;
        });
        var colliders = new TerrainColliderSet(Terrain, new GameObject("Colliders").transform, null, 0, scatter);
        try
        {
            Vector3 owner = Planet.Above(here, 1.8);
            // The owner stands 1.8 above the ground. Chunks within 20 around it are requested,
            // then updated until the ground under it is loaded and nothing is pending.
            colliders.RequireAround(1, owner, 20, 0);
            Planet.Until(() => colliders.IsGroundLoaded(owner) && colliders.Chunks.PendingCount == 0, () => colliders.Update(0, 50));
            Assert.True(colliders.Chunks.LoadedCount > 1);
            // There must be at least as many vegetation colliders as trees in the chosen chunk,
            // because the neighbouring chunks may add more.
            Assert.True(colliders.VegetationColliderCount >= trees.Count);

            // A ray down onto a tree meets its capsule first, and the capsule names the tree.
            VegetationInstance tree = trees[0];
            Vector3 up = TerrainConvert.ToVector3(tree.Position.Normalized());
            // The ray starts 40 above the tree's base along the local up and is cast 80 down, so
            // it reaches the ground even if it hits nothing else.
            Vector3 top = FloatingOrigin.ToLocal(tree.Position) + up * 40f;
            Assert.True(Physics.Raycast(top, -up, out RaycastHit hit, 80f));
            Assert.True(colliders.TryGetVegetation(hit.collider, out var reference));
            Assert.Equal((VegetationLayer.Trees, tree.Index), (reference.Layer, reference.Index));

            // Beside the trees, the first mesh hit lies on the ground.
            foreach (var ray in RaysAround(owner))
            {
                RaycastHit ground = Physics.RaycastAll(ray, 80f, Physics.AllLayers, QueryTriggerInteraction.UseGlobal)
                    .First(h => h.collider is MeshCollider);
                // Compared to one decimal: the radius of the first mesh hit must equal the ground
                // radius at that point.
                Assert.Equal(Planet.GroundRadius(ground.point), FloatingOrigin.ToWorld(ground.point).Length, 1);
            }
        }
        finally { colliders.Dispose(); }
    }

    static IEnumerable<Ray> RaysAround(Vector3 owner)
    {
        // Four rays, each 6 units out at 90-degree turns about the local up, start 40 above the
        // owner and point down.
        Vector3 up = FloatingOrigin.Up(owner), side = Vector3.Cross(up, Vector3.right).normalized;
        for (int i = 0; i < 4; i++)
        {
            Vector3 offset = Quaternion.AngleAxis(90 * i, up) * side * 6f;
            yield return new Ray(owner + offset + up * 40f, -up);
        }
    }

    [Fact]
    public void TheViewStreamsGroundAroundTheMainCameraAndBuildsRequestedGroundAtOnce()
    {
        Vec3d here = Planet.Directions(50).First(d => Terrain.Height(d) > 2);
        var camera = new GameObject("Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.position = Planet.Above(here, 3);
        var view = new GameObject("ProceduralTerrain").AddComponent<ProceduralTerrainView>();
        try
        {
            view.Initialize(Terrain);
            // Frames run until the LOD shows something and the ground under the camera is loaded.
            // Streaming alone must not have needed a fallback.
            Planet.Until(() => view.Lod.ShownCount > 0 && view.IsGroundLoaded(camera.transform.position), () => Engine.Frame(0.02f));
            Assert.Equal(0, view.GroundFallbacks);
            Assert.True(view.Colliders.Chunks.LoadedCount > 0);

            // Ground asked for far from the camera is built in the same call, and counted once.
            Vector3 landing = Planet.Above(-here, 1);
            // The antipode lies far outside the streamed area, so its ground is not loaded yet.
            Assert.False(view.IsGroundLoaded(landing));
            view.EnsureGroundNow(landing, 4f);
            Assert.True(view.IsGroundLoaded(landing));
            view.EnsureGroundNow(landing, 4f);
            // The second call finds the ground already loaded, so the fallback count stays at 1.
            Assert.Equal(1, view.GroundFallbacks);
        }
        finally
        {
            UnityEngine.Object.Destroy(view.gameObject);
            UnityEngine.Object.Destroy(camera);
            // Unity carries out Destroy at the end of a frame, so one more frame completes it.
            Engine.Frame(0.02f);
        }
    }
}
