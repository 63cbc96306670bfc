/*
 * Renders a water or lava shell by reusing the terrain LOD renderer with its own material under a
 * new child object of the given parent. The constructor loads the shader by name and falls back to
 * Sprites/Default when it is missing or unsupported; only water subscribes to Camera.onPreCull.
 * Update sets the wind, time and origin-offset shader globals and then updates the LOD. Dispose
 * unsubscribes and destroys the LOD, root and material.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace forever.Terrain.Unity
{
    public sealed class WaterLodRenderer : IDisposable
    {
        private static readonly int WindId = Shader.PropertyToID("_ForeverWaterWind");
        private static readonly int StateId = Shader.PropertyToID("_ForeverWaterState");
        private static readonly int OriginId = Shader.PropertyToID("_ForeverOriginOffset");

        private readonly TerrainLodRenderer lod;
        private readonly Material material;
        private readonly GameObject root;

        public WaterLodRenderer(PlanetTerrain terrain, Transform parent)
            : this(terrain, parent, false) { }

        public WaterLodRenderer(PlanetTerrain terrain, Transform parent, bool lava)
        {
            string shaderName = lava ? "ForeverLava" : "ForeverWater";
            Shader shader = Resources.Load<Shader>(shaderName);
            if (shader == null || !shader.isSupported)
                shader = Shader.Find("Sprites/Default");
            material = new Material(shader) { name = shaderName };
            if (!lava)
                material.renderQueue = 2990;
            root = new GameObject(lava ? "LavaSphere" : "WaterSphere");
            root.transform.SetParent(parent, false);
            // The layer is clamped at zero: RenderDepth 5 gives 4, and RenderDepth 0 gives 0.
            int surfaceLayer = Math.Max(0, terrain.Parameters.RenderDepth - 1);
            lod = new TerrainLodRenderer(terrain, root.transform, material, surfaceLayer,
                lava ? "LavaLod_" : "WaterLod_",
                key => lava ? PatchBuildOptions.LavaPatch : PatchBuildOptions.WaterPatch)
            {
                LodFactor = 1.4
            };
            if (!lava)
                Camera.onPreCull += RequireDepth;
        }

        public TerrainLodRenderer Lod => lod;

        public void Update(Vector3 camera, float now, double budgetMs, WindSample wind, double seconds)
        {
            Vector3 d = TerrainConvert.ToVector3(wind.Direction);
            Shader.SetGlobalVector(WindId, new Vector4(d.x, d.y, d.z, (float)wind.SpeedMetersPerSecond));
            // Wrapping at 86400 seconds keeps the float small: 90000 seconds is sent as 3600.
            Shader.SetGlobalVector(StateId, new Vector4((float)(seconds % 86400.0), 0, 0, 0));
            Vec3d o = FloatingOrigin.Offset;
            Shader.SetGlobalVector(OriginId, new Vector4((float)o.X, (float)o.Y, (float)o.Z, 0));
            lod.Update(camera, now, budgetMs);
        }

        private void RequireDepth(Camera view)
        {
            // Only cameras whose culling mask includes the root's layer gain a depth texture, and
            // the OR keeps their other depth flags.
            if (root != null && root.activeInHierarchy && (view.cullingMask & (1 << root.layer)) != 0)
                view.depthTextureMode |= DepthTextureMode.Depth;
        }

        public void Dispose()
        {
            // Also runs for lava, where removing a handler that was never added does nothing.
            Camera.onPreCull -= RequireDepth;
            lod.Dispose();
            if (root != null)
                UnityEngine.Object.Destroy(root);
            if (material != null)
                UnityEngine.Object.Destroy(material);
        }
    }
}
