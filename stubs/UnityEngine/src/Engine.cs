// Stand-in for the Unity engine: the engine's part of the lifecycle. A host program boots the
// player once (Engine.Boot) and then calls Engine.Frame for each frame; Awake/OnEnable/Start/
// Update/LateUpdate/OnGUI/OnDisable/OnDestroy, coroutines, deferred Destroy, scene loads and
// quitting happen as in a Unity player. Time lives here too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The stand-in's player loop, driven by a host program or a test.</summary>
    public static class Engine
    {
        private sealed class Messages
        {
            /// <summary>
            /// No FixedUpdate, collision or trigger messages are looked up, so a script's methods
            /// of those names never run, unlike in Unity.
            /// </summary>
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit, OnApplicationFocus;
            public int Order;
        }

        private static readonly object s_Lock = new object();
        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static MonoBehaviour[] s_Sorted;
        private static readonly Dictionary<Type, Messages> s_Messages = new Dictionary<Type, Messages>();
        private static readonly List<(Object obj, float time)> s_PendingDestroy = new List<(Object, float)>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<Component> s_Deferred = new List<Component>();
        private static readonly Queue<Event> s_GuiEvents = new Queue<Event>();
        private static int s_DeferDepth;
        private static bool s_Booted;

        /// <summary>Set once Application.Quit went through; the host then stops calling Frame.</summary>
        public static bool HasQuit { get; private set; }
        public static int ExitCode { get; private set; }

        /// <summary>
        /// Starts the player: runs the [RuntimeInitializeOnLoadMethod] methods of the script assemblies
        /// (BeforeSceneLoad first), loads the boot scene through its registered builder, then runs the
        /// AfterSceneLoad methods. Without assemblies, every loaded assembly that references the engine counts.
        /// </summary>
        public static void Boot(string[] commandLine = null, string bootScene = "Main", params Assembly[] scriptAssemblies)
        {
            if (s_Booted) return;
            s_Booted = true;
            if (commandLine != null) Application.s_CommandLine = commandLine;
            if (scriptAssemblies == null || scriptAssemblies.Length == 0)
                scriptAssemblies = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine")).ToArray();
            var initializers = scriptAssemblies.SelectMany(SafeTypes)
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.attribute != null).ToList();
            // Every load type but AfterSceneLoad runs in this one pass, in the order reflection
            // lists the methods, whereas Unity runs each load type in its own phase.
            foreach (var x in initializers.Where(x => x.attribute.loadType != RuntimeInitializeLoadType.AfterSceneLoad))
                Call(null, x.method);
            SceneManager.LoadBootScene(bootScene);
            foreach (var x in initializers.Where(x => x.attribute.loadType == RuntimeInitializeLoadType.AfterSceneLoad))
                Call(null, x.method);
        }

        private static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>Says which objects a named scene holds: the builder creates them when the scene loads.</summary>
        public static void RegisterScene(string name, Action build) => SceneManager.s_Builders[name] = build;

        /// <summary>The next IMGUI button (GUI.Button or GUILayout.Button) with this text returns true once.</summary>
        public static void ClickButton(string text) => GUI.s_PendingClick = text;

        /// <summary>The IMGUI texts (labels, boxes, buttons, fields) the last frame showed.</summary>
        public static string[] ScreenText => GUI.s_Shown.ToArray();

        /// <summary>The focused (or else the next) IMGUI text field drawn takes this text, as if typed into it.</summary>
        public static void TypeText(string text) => GUI.s_PendingText = text;

        /// <summary>The next IMGUI slider drawn under a text starting with the label takes this value, as if dragged there.</summary>
        public static void Slide(string label, float value)
        {
            GUI.s_PendingSlider = label;
            GUI.s_PendingSliderValue = value;
        }

        /// <summary>Queues an IMGUI input event (mouse, key) for the OnGUI passes of the next frame.</summary>
        public static void PostGuiEvent(Event e) => s_GuiEvents.Enqueue(e);

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Frame(float deltaTime)
        {
            if (HasQuit) return;
            Time.Advance(deltaTime);
            SceneManager.ProcessPendingLoads();
            var behaviours = Sorted();
            foreach (var b in behaviours)
            {
                if (b.m_Started || !b.m_Awoken || !b.isActiveAndEnabled) continue;
                b.m_Started = true;
                if (Call(b, MessagesOf(b).Start) is IEnumerator routine) StartCoroutine(b, routine);
            }
            foreach (var b in behaviours) if (b.m_Started && b.isActiveAndEnabled) Call(b, MessagesOf(b).Update);
            RunCoroutines(false);
            foreach (var b in behaviours) if (b.m_Started && b.isActiveAndEnabled) Call(b, MessagesOf(b).LateUpdate);
            RunGui(behaviours);
            RunCoroutines(true);
            ProcessDestroys();
            Input.EndFrame();
            if (Application.s_QuitRequested) Quit();
        }

        private static void RunGui(MonoBehaviour[] behaviours)
        {
            var guiBehaviours = behaviours.Where(b => MessagesOf(b).OnGUI != null).ToArray();
            // One Layout pass opens the frame's IMGUI events, whereas Unity sends a Layout event
            // before each input event and before Repaint.
            var events = new List<Event> { new Event { type = EventType.Layout } };
            while (s_GuiEvents.Count > 0) events.Add(s_GuiEvents.Dequeue());
            events.Add(new Event { type = EventType.Repaint, mousePosition = Input.GuiMousePosition });
            GUI.s_Shown.Clear();
            foreach (var e in events)
            {
                Event.current = e;
                foreach (var b in guiBehaviours)
                {
                    if (!b.m_Started || !b.isActiveAndEnabled) continue;
                    GUI.ResetForCall();
                    Call(b, MessagesOf(b).OnGUI);
                }
            }
            Event.current = null;
        }

        private static void Quit()
        {
            foreach (var b in Sorted()) Call(b, MessagesOf(b).OnApplicationQuit);
            Application.RaiseQuitting();
            ExitCode = Application.s_ExitCode;
            HasQuit = true;
        }

        /// <summary>Tells every script that the player window gained or lost focus.</summary>
        public static void SetFocus(bool focused)
        {
            Application.isFocused = focused;
            foreach (var b in Sorted()) Call(b, MessagesOf(b).OnApplicationFocus, focused);
        }

        // ---- registry ----

        internal static void Register(GameObject go) { lock (s_Lock) s_GameObjects.Add(go); }

        /// <summary>Takes an asset (a bundle's prefab) out of the scene objects.</summary>
        internal static void Unregister(GameObject go) { lock (s_Lock) s_GameObjects.Remove(go); }

        internal static IEnumerable<T> FindObjects<T>(bool includeInactive) where T : Object
        {
            GameObject[] all;
            lock (s_Lock) all = s_GameObjects.ToArray();
            return all.Where(go => !go.m_Destroyed && (includeInactive || go.activeInHierarchy))
                .SelectMany(go => go.m_Components.Where(c => !c.m_Destroyed).OfType<T>()).ToList();
        }

        internal static GameObject[] RootsOf(SceneData scene)
        {
            lock (s_Lock)
                return s_GameObjects.Where(go => !go.m_Destroyed && go.transform.parent == null && go.m_Scene == scene).ToArray();
        }

        private static MonoBehaviour[] Sorted()
        {
            lock (s_Lock)
            {
                if (s_Sorted == null)
                    s_Sorted = s_Behaviours.Where(b => !b.m_Destroyed).OrderBy(b => b.m_Order).ToArray();
                return s_Sorted;
            }
        }

        private static Messages MessagesOf(MonoBehaviour b)
        {
            var type = b.GetType();
            lock (s_Messages)
            {
                if (s_Messages.TryGetValue(type, out var m)) return m;
                m = new Messages
                {
                    Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                    Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"), OnGUI = Find(type, "OnGUI"),
                    OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                    OnApplicationQuit = Find(type, "OnApplicationQuit"), OnApplicationFocus = Find(type, "OnApplicationFocus", typeof(bool)),
                    Order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0,
                };
                s_Messages[type] = m;
                return m;
            }
        }

        private static MethodInfo Find(Type type, string name, params Type[] parameters)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, flags, null, parameters, null);
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>Calls a message; an exception is logged and the frame goes on, as in Unity.</summary>
        private static object Call(object target, MethodInfo method, params object[] args)
        {
            if (method == null) return null;
            try { return method.Invoke(target, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        // ---- lifecycle ----

        internal static void ComponentAdded(Component c)
        {
            if (c is Collider collider) Physics.Register(collider);
            if (c is not MonoBehaviour b) return;
            b.m_Order = MessagesOf(b).Order;
            lock (s_Lock) { s_Behaviours.Add(b); s_Sorted = null; }
            if (s_DeferDepth > 0) { s_Deferred.Add(b); return; }
            if (b.gameObject.activeInHierarchy) AwakeAndEnable(b);
        }

        private static void AwakeAndEnable(MonoBehaviour b)
        {
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                Call(b, MessagesOf(b).Awake);
            }
            if (!b.m_Destroyed && !b.m_EnabledCalled && b.isActiveAndEnabled)
            {
                b.m_EnabledCalled = true;
                Call(b, MessagesOf(b).OnEnable);
            }
        }

        private static void Disable(MonoBehaviour b)
        {
            if (!b.m_EnabledCalled) return;
            b.m_EnabledCalled = false;
            Call(b, MessagesOf(b).OnDisable);
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (behaviour is not MonoBehaviour b || !b.m_Awoken || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) AwakeAndEnable(b); else Disable(b);
        }

        /// <summary>Runs Awake/OnEnable or OnDisable for the subtree whose activeInHierarchy changed.</summary>
        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            if (s_DeferDepth > 0) return;
            bool active = go.activeInHierarchy;
            if (active == wasActive) return;
            foreach (var b in Subtree(go.transform).SelectMany(t => t.gameObject.m_Components.OfType<MonoBehaviour>()).ToArray())
            {
                if (b.m_Destroyed) continue;
                if (active) AwakeAndEnable(b);
                else
                {
                    Disable(b);
                    StopCoroutines(b);
                }
            }
        }

        private static IEnumerable<Transform> Subtree(Transform root)
        {
            yield return root;
            foreach (var child in root.m_Children.ToArray())
                foreach (var t in Subtree(child)) yield return t;
        }

        /// <summary>Objects created in between get Awake/OnEnable only at the end, as in a scene load.</summary>
        internal static void BeginDefer() => s_DeferDepth++;

        internal static void EndDefer()
        {
            if (--s_DeferDepth > 0) return;
            var deferred = s_Deferred.ToArray();
            s_Deferred.Clear();
            foreach (var c in deferred)
                if (c is MonoBehaviour b && !b.m_Destroyed && b.gameObject.activeInHierarchy) AwakeAndEnable(b);
        }

        // ---- destruction ----

        internal static void Destroy(Object obj, float delay) { lock (s_Lock) s_PendingDestroy.Add((obj, Time.time + delay)); }

        private static void ProcessDestroys()
        {
            List<(Object obj, float time)> due;
            lock (s_Lock)
            {
                due = s_PendingDestroy.Where(p => p.time <= Time.time).ToList();
                s_PendingDestroy.RemoveAll(p => p.time <= Time.time);
            }
            foreach (var p in due) if (p.obj) DestroyNow(p.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    var tree = Subtree(go.transform).Select(t => t.gameObject).ToArray();
                    var scripts = tree.SelectMany(g => g.m_Components.OfType<MonoBehaviour>()).ToArray();
                    foreach (var b in scripts) { Disable(b); StopCoroutines(b); }
                    foreach (var b in scripts) if (b.m_Awoken && !b.m_Destroyed) Call(b, MessagesOf(b).OnDestroy);
                    go.transform.DetachForDestroy();
                    foreach (var g in tree)
                    {
                        foreach (var c in g.m_Components) c.m_Destroyed = true;
                        g.m_Destroyed = true;
                    }
                    lock (s_Lock)
                    {
                        s_GameObjects.RemoveAll(g => g.m_Destroyed);
                        s_Behaviours.RemoveAll(b => b.m_Destroyed);
                        s_Sorted = null;
                    }
                    break;
                case Transform:
                    Debug.LogError("Can't destroy Transform component of '" + obj.name + "'.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb)
                    {
                        Disable(mb);
                        StopCoroutines(mb);
                        if (mb.m_Awoken) Call(mb, MessagesOf(mb).OnDestroy);
                    }
                    c.gameObject?.m_Components.Remove(c);
                    c.m_Destroyed = true;
                    lock (s_Lock) { s_Behaviours.Remove(c as MonoBehaviour); s_Sorted = null; }
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        // ---- Instantiate ----

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return original.ShallowClone();
            var map = new Dictionary<Object, Object>();
            BeginDefer();
            try
            {
                var root = CloneTree(source, null, map);
                root.name = source.name + "(Clone)";
                root.m_Scene = SceneManager.SceneForNewObjects;
                if (worldPositionStays)
                {
                    root.transform.localPosition = source.transform.position;
                    root.transform.localRotation = source.transform.rotation;
                    root.transform.localScale = source.transform.lossyScale;
                }
                if (parent != null) root.transform.SetParent(parent, worldPositionStays);
                foreach (var component in map.Values.OfType<Component>().Where(c => c is not Transform)) Remap(component, map);
            }
            finally { EndDefer(); }
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = (GameObject)source.ShallowClone();
            go.m_Components = new List<Component>();
            map[source] = go;
            foreach (var c in source.m_Components.Where(c => !c.m_Destroyed))
            {
                var clone = (Component)c.ShallowClone();
                FreshEvents(clone);
                clone.m_GameObject = go;
                map[c] = clone;
                go.m_Components.Add(clone);
                if (clone is Transform t)
                {
                    go.SetTransform(t);
                    t.ResetForClone(parent);
                }
                if (clone is MonoBehaviour b) b.m_Awoken = b.m_Started = b.m_EnabledCalled = false;
            }
            Register(go);
            foreach (var c in go.m_Components) ComponentAdded(c);
            foreach (var child in source.transform.m_Children.ToArray()) CloneTree(child.gameObject, go.transform, map);
            return go;
        }

        /// <summary>A clone gets its own events: listeners added at run time are not copied, as in Unity.</summary>
        private static void FreshEvents(Component component)
        {
            for (var t = component.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType) && f.GetValue(component) != null)
                        f.SetValue(component, Activator.CreateInstance(f.GetValue(component).GetType()));
        }

        /// <summary>References to objects inside the cloned hierarchy point at their clones.</summary>
        private static void Remap(Component component, Dictionary<Object, Object> map)
        {
            // Only fields typed as a single Object are remapped, private non-serialized ones
            // included; references kept in arrays or lists still point at the original, whereas
            // Unity remaps serialized fields of either kind.
            for (var t = component.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(component) is Object value && map.TryGetValue(value, out var clone))
                        f.SetValue(component, clone);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner };
            co.m_Stack.Push(routine);
            lock (s_Lock) s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            lock (s_Lock) foreach (var co in s_Coroutines) if (co.m_Owner == owner) co.m_Done = true;
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            Coroutine[] running;
            lock (s_Lock) running = s_Coroutines.ToArray();
            foreach (var co in running)
            {
                if (co.m_Done) continue;
                bool ready = co.m_Waiting switch
                {
                    WaitForEndOfFrame => endOfFrame,
                    Coroutine other => !endOfFrame && other.m_Done,
                    _ => !endOfFrame && Time.frameCount > co.m_YieldFrame,
                };
                if (ready) Step(co);
            }
            lock (s_Lock) s_Coroutines.RemoveAll(c => c.m_Done);
        }

        /// <summary>Runs the coroutine to its next yield; a yielded IEnumerator runs nested at once, a null resumes next frame.</summary>
        private static void Step(Coroutine co)
        {
            co.m_Waiting = null;
            while (!co.m_Done && co.m_Stack.Count > 0)
            {
                var top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.m_Done = true;
                    break;
                }
                if (!moved) { co.m_Stack.Pop(); continue; }
                var yielded = top.Current;
                if (yielded is IEnumerator nested) { co.m_Stack.Push(nested); continue; }
                co.m_Waiting = yielded;
                co.m_YieldFrame = Time.frameCount;
                return;
            }
            co.m_Done = true;
        }
    }

    public static class Time
    {
        /// <summary>
        /// The clock starts when the Time class is first initialised, so realtimeSinceStartup
        /// counts from then, not from player start as in Unity.
        /// </summary>
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static double unscaledTimeAsDouble { get; private set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static int frameCount { get; private set; }
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            // The scaled step is not capped, so a long frame gives an equally long deltaTime,
            // where Unity clamps it to Time.maximumDeltaTime.
            deltaTime = dt * timeScale;
            unscaledTimeAsDouble += dt;
            time += deltaTime;
        }
    }
}
