/*
 * Runs a one-shot GPU check when the player is started with -terrainRenderProbeReport followed by
 * a path. Bootstrap adds a GameObject carrying the probe before the first scene loads. Start then
 * checks that the instancing shader loads and that each catalog mesh path not starting with @ has
 * a prefab mesh. Next it renders two tinted quads with one instanced draw into an offscreen
 * texture and samples one pixel from each. The result goes into a Report, which is written as JSON
 * to the given path and logged, and the process exits with code 0 on success or 1 otherwise.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace forever.Terrain.Unity {
    /// <summary>Runtime probe that proves the imported prefabs work with instanced Material properties.</summary>
    public sealed class TerrainRenderProbe: MonoBehaviour {
        #region Nested Types
        /// <summary>
        /// JsonUtility writes the public fields; Prefabs counts mesh paths whose prefab loaded, and
        /// the two colours hold the sampled pixels.
        /// </summary>
        [Serializable]
        private sealed class Report {
            public bool Passed;
            public string? Error;
            public string? GraphicsDevice;
            public int Prefabs;
            public Color RedInstance;
            public Color GreenInstance;
        }
        #endregion

        #region Private Methods
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap() {
            // Option returns null when the flag is absent or is the last argument, so normal runs
            // create no probe.
            if (Option() != null) new GameObject("Terrain Render Probe").AddComponent<TerrainRenderProbe>();
        }

        private static System.Collections.Generic.IEnumerable<VegetationSpecies> Catalog() {
            VegetationCatalog catalog = VegetationCatalog.CreateDefault();
            for (int i = 0; i < catalog.Count; i++) yield return catalog[i];
        }

        private void Start() {
            Report report = new Report { GraphicsDevice = SystemInfo.graphicsDeviceName };
            RenderTexture target = new RenderTexture(128, 64, 24);
            Texture2D readback = new Texture2D(128, 64, TextureFormat.RGB24, false);
            Material? material = null;
            Mesh? baseMesh = null;
            CommandBuffer? commands = null;
            RenderTexture? previous = RenderTexture.active;
            try {
                if (!SystemInfo.supportsInstancing || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) {
                    throw new InvalidOperationException("The probe requires a real GPU with instancing support.");
                }
                Shader shader = Resources.Load<Shader>("ForeverVegetationInstanced");
                if (shader == null || !shader.isSupported) throw new InvalidOperationException("Vegetation shader missing or unsupported.");
                foreach (VegetationSpecies species in Catalog()) foreach (string path in species.Meshes) {
                    // Entries beginning with @ are skipped and not counted in Prefabs.
                    if (path.StartsWith("@", StringComparison.Ordinal)) continue;
                    GameObject asset = Resources.Load<GameObject>(VegetationRenderer.ResourcePathFor(path));
                    MeshFilter? filter = asset?.GetComponentInChildren<MeshFilter>();
                    // The first prefab that is missing, or has no MeshFilter mesh in its children,
                    // ends the probe with that path in the error.
                    if (asset == null || filter?.sharedMesh == null) throw new InvalidOperationException("Vegetation prefab/mesh missing: " + path);
                    report.Prefabs++;
                }
                material = new Material(shader) {
                    enableInstancing = true,
                    mainTexture = Texture2D.whiteTexture
                };
                material.SetFloat("_VertexColorWeight", 1f);
                // A 0.8 by 0.8 quad centred on the origin in the z=0 plane, with normals facing
                // the camera at z=-3.
                baseMesh = new Mesh { vertices = new[] {
                        new Vector3(-0.4f, -0.4f, 0f), new Vector3(0.4f, -0.4f, 0f), new Vector3(-0.4f, 0.4f, 0f), new Vector3(0.4f, 0.4f, 0f)
                    }, normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back }, colors = new[] { Color.white, Color.white, Color.white, Color.white }, uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one }, triangles = new[] { 0, 2, 1, 2, 3, 1 } };
                Camera camera = gameObject.AddComponent<Camera>();
                camera.enabled = false;
                camera.orthographic = true;
                camera.orthographicSize = 1f;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.blue;
                // Culling mask 0 keeps scene objects out, so only the command buffer draws; any
                // pixel it misses stays blue, which fails both colour checks.
                camera.cullingMask = 0;
                camera.transform.position = new Vector3(0f, 0f, -3f);
                camera.targetTexture = target;
                Light probeLight = new GameObject("Probe Light").AddComponent<Light>();
                probeLight.type = LightType.Directional;
                probeLight.intensity = 1f;
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                // Entry 0 (red) pairs with the first matrix and entry 1 (green) with the second,
                // matching the left and right pixel samples.
                block.SetVectorArray("_Tint", new[] { new Vector4(1f, 0f, 0f, 1f), new Vector4(0f, 1f, 0f, 1f) });
                commands = new CommandBuffer();
                commands.SetGlobalVector("_WorldSpaceLightPos0", new Vector4(0f, 0f, -1f, 0f));
                commands.SetGlobalColor("_LightColor0", Color.white);
                commands.DrawMeshInstanced(baseMesh, 0, material, 0, new[] {
                    Matrix4x4.Translate(new Vector3(-0.6f, 0f, 0f)), Matrix4x4.Translate(new Vector3(0.6f, 0f, 0f))
                }, 2, block);
                camera.AddCommandBuffer(CameraEvent.AfterForwardOpaque, commands);
                camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0f, 0f, 128f, 64f), 0, 0);
                readback.Apply();
                // With a 128x64 target the aspect is 2, so orthographic size 1 spans x from -2 to
                // 2 at 32 pixels per unit. The left quad at x=-0.6 centres on 64-19.2=44.8, so
                // pixel 45, and the right quad on 83.2. Row 32 is y=0.
                report.RedInstance = readback.GetPixel(45, 32);
                report.GreenInstance = readback.GetPixel(83, 32);
                // Each sample's own channel must be at least 0.15 and at least twice the other
                // channel; for example, a red sample of (0.5, 0.3) fails because 0.5 < 0.6.
                if (report.RedInstance.r < 0.15f || report.RedInstance.r < report.RedInstance.g * 2f ||
                    report.GreenInstance.g < 0.15f || report.GreenInstance.g < report.GreenInstance.r * 2f) {
                    throw new InvalidOperationException("Instanced vegetation was not rendered with distinct per-instance tints.");
                }
                report.Passed = true;
            }
            catch (Exception error) when (error is InvalidOperationException || error is ArgumentException) {
                // Only these two exception types are recorded; any other exception propagates
                // after cleanup, so no report is written and Quit is not reached.
                report.Error = error.Message;
            }
            finally {
                // Restores the previously active render texture before target is destroyed below.
                RenderTexture.active = previous;
                commands?.Dispose();
                Destroy(material);
                Destroy(baseMesh);
                Destroy(readback);
                Destroy(target);
            }
            string reportPath = Path.GetFullPath(Option()!);
            Directory.CreateDirectory(Path.GetDirectoryName(reportPath)!);
            File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));
            Debug.Log("[TerrainRenderProbe] " + JsonUtility.ToJson(report));
            Application.Quit(report.Passed ? 0 : 1);
        }

        private static string? Option() {
            string[] args = Environment.GetCommandLineArgs();
            // Matches the exact flag; the argument after it is taken as the report path.
            int index = Array.IndexOf(args, "-terrainRenderProbeReport");
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }
        #endregion
    }
}
