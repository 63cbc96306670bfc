using UnityEngine;
using UnityEngine.Rendering;

namespace forever.Terrain.Unity {
    /// <summary>
    /// The procedural planet in the scene. Owns the ground LOD, water, lava, vegetation and
    /// collider sets, and streams them around the main camera every frame. Collider chunks are
    /// children of this object's transform.
    /// </summary>
    public sealed class ProceduralTerrainView : MonoBehaviour {
        // Main-thread milliseconds per set and frame. While preloading, the loading screen hides
        // the frame rate, so chunks integrate with a larger budget.
        const double BudgetMs = 4, PreloadBudgetMs = 40;
        // Collider chunks are kept this far around the camera.
        const float ColliderRadius = 64f;

        public static bool Preloading;

        PlanetTerrain terrain;
        WaterLodRenderer water, lava;
        WindField wind;
        PlanetSkyLighting sky;

        public TerrainLodRenderer Lod { get; private set; }
        public TerrainColliderSet Colliders { get; private set; }
        public VegetationScatter Vegetation { get; private set; }
        public VegetationRenderer VegetationView { get; private set; }
        /// <summary>Vegetation is drawn only with a graphics device.</summary>
        public bool VegetationObjectsVisible =>
            VegetationView != null && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        /// <summary>Ground requests that streaming had not loaded yet, so they were built at once.</summary>
        public int GroundFallbacks { get; private set; }

        public void Initialize(PlanetTerrain terrain) {
            // Without a procedural terrain the view stays empty.
            if (terrain == null) return;
            this.terrain = terrain;
            wind = new WindField(terrain);
            Lod = new TerrainLodRenderer(terrain, transform, TerrainMaterials.Surface, terrain.Parameters.RenderDepth);
            water = new WaterLodRenderer(terrain, transform);
            lava = new WaterLodRenderer(terrain, transform, true);
            Vegetation = new VegetationScatter(terrain, terrain.Parameters.TerrainDetails?.Catalog);
            VegetationView = new VegetationRenderer(Vegetation, gameObject.layer);
            Colliders = new TerrainColliderSet(terrain, transform, null, gameObject.layer, Vegetation);
        }

        public bool IsGroundLoaded(Vector3 position) => Colliders != null && Colliders.IsGroundLoaded(position);

        public void EnsureGroundNow(Vector3 position, float radius) {
            if (Colliders == null) return;
            if (!Colliders.IsGroundLoaded(position)) GroundFallbacks++;
            Colliders.EnsureLoadedNow(position, radius, Time.time);
        }

        void Update() {
            Camera view = Camera.main;
            if (terrain == null || view == null) return;
            Vector3 camera = view.transform.position;
            float now = Time.time;
            double budget = Preloading ? PreloadBudgetMs : BudgetMs;
            Lod.Update(camera, now, budget);
            // Waves follow the sky's clock; without a sky the water is calm on engine time.
            if (sky == null) sky = FindObjectOfType<PlanetSkyLighting>();
            WorldClock clock = sky != null ? sky.Clock : null;
            WindSample sample = clock != null ? wind.Sample(FloatingOrigin.ToWorld(camera), clock) : default;
            double seconds = clock != null ? clock.ElapsedHours * 3600 : now;
            water.Update(camera, now, budget, sample, seconds);
            lava.Update(camera, now, budget, sample, seconds);
            Colliders.RequireAround(view.GetInstanceID(), camera, ColliderRadius, now);
            Colliders.Update(now, budget);
            VegetationView.Update(camera, now);
        }

        void OnDestroy() {
            if (terrain == null) return;
            VegetationView.Dispose();
            Colliders.Dispose();
            lava.Dispose();
            water.Dispose();
            Lod.Dispose();
        }
    }
}
