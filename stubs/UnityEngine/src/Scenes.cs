// Stand-in for the Unity engine: scenes. A host program registers what each named scene holds
// (Engine.RegisterScene); LoadScene builds it at the start of the next frame, as Unity loads it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        private static int s_NextHandle;
        public readonly int Handle = ++s_NextHandle;
        public string Name;
        public bool Loaded;
    }

    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        private readonly SceneData m_Data;

        internal Scene(SceneData data) { m_Data = data; }

        public int handle => m_Data?.Handle ?? 0;
        public string name => m_Data?.Name;
        public bool isLoaded => m_Data != null && m_Data.Loaded;
        public bool IsValid() => m_Data != null;
        public GameObject[] GetRootGameObjects() => m_Data == null ? Array.Empty<GameObject>() : Engine.RootsOf(m_Data);

        public bool Equals(Scene other) => m_Data == other.m_Data;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Data == b.m_Data;
        public static bool operator !=(Scene a, Scene b) => a.m_Data != b.m_Data;
    }

    public class SceneManager
    {
        internal static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>();
        private static readonly List<SceneData> s_Scenes = new List<SceneData>();
        private static readonly List<(SceneData scene, LoadSceneMode mode)> s_Pending = new List<(SceneData, LoadSceneMode)>();
        private static SceneData s_Building, s_Active;

        internal static readonly SceneData DontDestroyOnLoadScene = new SceneData { Name = "DontDestroyOnLoad", Loaded = true };

        /// <summary>The scene being built, else the active scene (created on first use).</summary>
        internal static SceneData SceneForNewObjects => s_Building ?? Active;

        private static SceneData Active
        {
            get
            {
                if (s_Active == null || !s_Active.Loaded)
                {
                    s_Active = s_Scenes.FirstOrDefault(s => s.Loaded);
                    if (s_Active == null) { s_Active = new SceneData { Name = "Untitled", Loaded = true }; s_Scenes.Add(s_Active); }
                }
                return s_Active;
            }
        }

        /// <summary>Loaded scenes, the DontDestroyOnLoad scene not counted.</summary>
        public static int sceneCount => s_Scenes.Count;
        public static Scene GetSceneAt(int index) => new Scene(s_Scenes[index]);

        public static Scene GetSceneByName(string name)
            => new Scene(s_Scenes.FirstOrDefault(s => s.Name == name) ?? s_Pending.Select(p => p.scene).FirstOrDefault(s => s.Name == name));

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!s_Builders.ContainsKey(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            s_Pending.Add((new SceneData { Name = sceneName }, mode));
        }

        /// <summary>
        /// Unity runs this unload over later frames and refuses to unload the last loaded scene;
        /// this stub destroys the roots and drops the scene at once, the last scene included, and
        /// the returned operation tracks nothing.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var scene = s_Scenes.FirstOrDefault(s => s.Name == sceneName && s.Loaded);
            if (scene == null)
            {
                Debug.LogError("Scene to unload is invalid");
                return null;
            }
            Unload(scene);
            return new AsyncOperation();
        }

        private static void Unload(SceneData scene)
        {
            foreach (var root in Engine.RootsOf(scene)) Object.Destroy(root);
            scene.Loaded = false;
            s_Scenes.Remove(scene);
        }

        internal static void LoadBootScene(string name)
        {
            if (name == null || !s_Builders.ContainsKey(name)) return;
            var scene = new SceneData { Name = name };
            Build(scene);
            s_Active = scene;
        }

        internal static void ProcessPendingLoads()
        {
            var pending = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (var (scene, mode) in pending)
            {
                if (mode == LoadSceneMode.Single)
                    foreach (var other in s_Scenes.ToArray()) Unload(other);
                Build(scene);
                if (mode == LoadSceneMode.Single) s_Active = scene;
            }
        }

        private static void Build(SceneData scene)
        {
            s_Scenes.Add(scene);
            s_Building = scene;
            Engine.BeginDefer();
            try { s_Builders[scene.Name](); }
            catch (Exception e) { Debug.LogException(e); }
            finally
            {
                s_Building = null;
                scene.Loaded = true;
                Engine.EndDefer();
            }
        }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Unity's AsyncOperation exposes isDone, progress and a completed event; this stub has no
    /// members, so a caller can't wait on it.
    /// </summary>
    public class AsyncOperation : YieldInstruction { }
}
