// Stand-in (Unity): the frame loop (EngineHost), Time, Screen, Debug, Application, Resources, EventSystem.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// Host side of the engine: steps frames, destroys objects, clears the scene.
    public static class EngineHost
    {
        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<ScriptableObject> scriptables = new List<ScriptableObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<Inv> invokes = new List<Inv>();
        static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string, bool), MethodInfo> methodCache = new Dictionary<(Type, string, bool), MethodInfo>();
        static Action<float> physicsSimulate;
        static Action guiBegin, guiEnd;
        static bool hooksLooked;

        class Inv { public MonoBehaviour mb; public string name; public float at, rate; }

        // ---- host members ----
        public static void Step(float dt)
        {
            Input.BeginFrame();
            Time.BeginFrame(dt);
            LookHooks();
            RunStarts();
            while (Time.timeScale > 0f && Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                Time.BeginFixed();
                RunStarts();
                foreach (var mb in behaviours.ToArray()) if (mb.started && mb.isActiveAndEnabled) Call(mb, "FixedUpdate", null, false);
                physicsSimulate?.Invoke(Time.fixedDeltaTime);
                ResumeRoutines(c => c.waitFor is WaitForFixedUpdate);
                Time.EndFixed();
            }
            RunStarts();
            foreach (var mb in behaviours.ToArray()) if (mb.started && mb.isActiveAndEnabled) Call(mb, "Update", null, false);
            RunInvokes();
            int frame = Time.frameCount;
            ResumeRoutines(c => c.waitFrame < frame && (c.waitFor == null
                || (c.waitFor is WaitForSeconds && Time.time >= c.resumeAt - 1e-5f)
                || (c.waitFor is Coroutine other && other.done)));
            foreach (var mb in behaviours.ToArray()) if (mb.started && mb.isActiveAndEnabled) Call(mb, "LateUpdate", null, false);
            try { Camera.RenderAll(); } catch (Exception e) { Debug.LogException(e); }
            guiBegin?.Invoke();
            try { foreach (var mb in behaviours.ToArray()) if (mb.awoken && mb.isActiveAndEnabled) Call(mb, "OnGUI", null, false); }
            finally { guiEnd?.Invoke(); }
            ResumeRoutines(c => c.waitFor is WaitForEndOfFrame);
            // Queued destroys run here, after rendering, OnGUI and end-of-frame coroutines. Unity
            // instead carries out a delayed Destroy after the current update loop and before
            // rendering.
            FlushDestroyQueue();
        }

        public static void ClearScene()
        {
            foreach (var go in gameObjects.ToArray())
                if (!go.destroyed && go.transform.parentT == null && !go.dontDestroy) DestroyNow(go);
            destroyQueue.RemoveAll(p => p.Key.destroyed);
            Time.LevelLoaded();
        }

        public static void Reset()
        {
            foreach (var go in gameObjects.ToArray()) if (!go.destroyed && go.transform.parentT == null) DestroyNow(go);
            foreach (var so in scriptables.ToArray()) DestroyNow(so);
            gameObjects.Clear(); scriptables.Clear(); behaviours.Clear(); routines.Clear(); invokes.Clear(); destroyQueue.Clear();
            Time.ResetAll();
            Input.ResetAll();
            EventSystems.EventSystem.pointerOverUI = false;
        }

        /// Every live GameObject (active or not), in creation order.
        public static List<GameObject> AllGameObjects() { return gameObjects.FindAll(g => !g.destroyed); }

        // ---- object registry ----
        internal static void Register(GameObject go) { gameObjects.Add(go); }
        internal static void RegisterScriptable(ScriptableObject so) { scriptables.Add(so); }

        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var l = new List<Object>();
            if (type.IsAssignableFrom(typeof(GameObject)))
                foreach (var go in gameObjects) if (!go.destroyed && (includeInactive || go.activeInHierarchy)) l.Add(go);
            if (typeof(Component).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(Component)) || type.IsInterface)
                foreach (var go in gameObjects)
                    if (!go.destroyed && (includeInactive || go.activeInHierarchy))
                        foreach (var c in go.components) if (!c.destroyed && type.IsInstanceOfType(c)) l.Add(c);
            if (typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(ScriptableObject)))
                foreach (var so in scriptables) if (!so.destroyed && type.IsInstanceOfType(so)) l.Add(so);
            return l;
        }

        // ---- life cycle ----
        internal static int cloning;
        internal static void AddCloned(MonoBehaviour mb) { behaviours.Add(mb); Sync(mb); }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb) { behaviours.Add(mb); Sync(mb); }
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            if (cloning > 0) return;
            foreach (var t in go.transform.SelfAndDescendants())
                foreach (var c in t.go.components.ToArray())
                    if (c is MonoBehaviour mb) Sync(mb);
        }

        internal static void EnabledChanged(Behaviour b, bool nowEnabled)
        {
            if (b is MonoBehaviour mb) Sync(mb);
        }

        static void Sync(MonoBehaviour mb)
        {
            if (mb.destroyed || mb.go == null) return;
            bool act = mb.go.activeInHierarchy;
            if (act && !mb.awoken)
            {
                mb.awoken = true;
                Call(mb, "Awake", null, false);
                if (mb.destroyed) return;
                act = mb.go.activeInHierarchy;
            }
            bool want = act && mb.enabled;
            if (want && !mb.onEnableCalled) { mb.onEnableCalled = true; Call(mb, "OnEnable", null, false); }
            else if (!want && mb.onEnableCalled) { mb.onEnableCalled = false; Call(mb, "OnDisable", null, false); }
            if (!act) StopRoutines(mb, r => true);
        }

        static void RunStarts()
        {
            foreach (var mb in behaviours.ToArray())
                if (!mb.started && mb.awoken && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    Call(mb, "Start", null, false);
                }
        }

        // ---- messages ----
        static MethodInfo FindMethod(Type type, string name, bool withArg)
        {
            var key = (type, name, withArg);
            if (methodCache.TryGetValue(key, out var mi)) return mi;
            const BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            MethodInfo none = null;
            for (var t = type; t != null && mi == null; t = t.BaseType)
                foreach (var m in t.GetMethods(f))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    int n = m.GetParameters().Length;
                    if (n == 0 && !withArg) { mi = m; break; }
                    if (n == 1 && withArg) { mi = m; break; }
                    if (n == 0 && none == null) none = m;
                }
            mi = mi ?? (withArg ? none : null);
            methodCache[key] = mi;
            return mi;
        }

        /// Calls a message by name (private too); exceptions are logged. True if the method exists.
        internal static bool Call(object target, string name, object arg, bool withArg)
        {
            var m = FindMethod(target.GetType(), name, withArg);
            if (m == null) return false;
            Invoke(target, m, arg);
            return true;
        }

        internal static object CallReturn(object target, string name, object arg)
        {
            var m = FindMethod(target.GetType(), name, arg != null) ?? FindMethod(target.GetType(), name, arg == null);
            return m == null ? null : Invoke(target, m, arg);
        }

        static object Invoke(object target, MethodInfo m, object arg)
        {
            object r = null;
            try { r = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
            if (r is IEnumerator e2 && target is MonoBehaviour mb && m.Name != "StartCoroutine" && !mb.destroyed
                && m.ReturnType == typeof(IEnumerator) && IsMessage(m.Name)) StartRoutine(mb, e2, m.Name);
            return r;
        }
        static bool IsMessage(string n)
        {
            return n == "Start" || n.StartsWith("OnCollision") || n.StartsWith("OnTrigger");
        }

        // ---- coroutines ----
        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator e, string methodName)
        {
            var c = new Coroutine { owner = owner, root = e, methodName = methodName };
            if (owner.destroyed || !owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                c.done = true;
                return c;
            }
            c.stack.Push(e);
            routines.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            c.waitFrame = Time.frameCount;
            while (true)
            {
                if (c.done) return;
                var top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(c); return; }
                if (c.done) return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object cur = top.Current;
                c.waitFor = cur;
                if (cur == null) return;
                if (cur is WaitForSeconds ws) { c.resumeAt = Time.time + ws.seconds; return; }
                if (cur is WaitForFixedUpdate || cur is WaitForEndOfFrame) return;
                if (cur is Coroutine other) { if (other.done) continue; return; }
                if (cur is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waitFor = null;
                return;
            }
        }

        static void Finish(Coroutine c)
        {
            c.done = true; c.stack.Clear(); routines.Remove(c);
            foreach (var w in routines.ToArray())
                if (!w.done && w.waitFor == c && !w.owner.destroyed && w.owner.go.activeInHierarchy) Advance(w);
        }

        static void ResumeRoutines(Predicate<Coroutine> ready)
        {
            foreach (var c in routines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.go.activeInHierarchy) { Finish(c); continue; }
                if (ready(c)) Advance(c);
            }
        }

        internal static void StopRoutines(MonoBehaviour owner, Predicate<Coroutine> which)
        {
            foreach (var c in routines.ToArray()) if (c.owner == (object)owner && which(c)) Finish(c);
        }

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour mb, string name, float time, float rate)
        {
            invokes.Add(new Inv { mb = mb, name = name, at = Time.time + Math.Max(0f, time), rate = rate });
        }
        internal static void CancelInvokes(MonoBehaviour mb, string name)
        {
            invokes.RemoveAll(i => i.mb == (object)mb && (name == null || i.name == name));
        }
        internal static bool IsInvoking(MonoBehaviour mb, string name)
        {
            return invokes.Exists(i => i.mb == (object)mb && (name == null || i.name == name));
        }
        static void RunInvokes()
        {
            foreach (var i in invokes.ToArray())
            {
                if (!invokes.Contains(i)) continue;
                if (i.mb.destroyed) { invokes.Remove(i); continue; }
                int n = 0;
                while (i.at <= Time.time + 1e-6f && n++ < 1000)
                {
                    if (i.rate > 0f) i.at += i.rate; else invokes.Remove(i);
                    if (!Call(i.mb, i.name, null, false))
                        Debug.LogError("Trying to Invoke method: " + i.mb.GetType().Name + "." + i.name + " couldn't be called.");
                    if (i.rate <= 0f || i.mb.destroyed || !invokes.Contains(i)) break;
                }
            }
        }

        // ---- destruction ----
        internal static void QueueDestroy(Object obj, float t)
        {
            if (t <= 0f) { if (obj.destroyQueued) return; obj.destroyQueued = true; }
            destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, t)));
        }

        static void FlushDestroyQueue()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = destroyQueue.FindAll(p => p.Value <= Time.time + 1e-6f);
                if (due.Count == 0) return;
                destroyQueue.RemoveAll(p => p.Value <= Time.time + 1e-6f);
                foreach (var p in due) if (!p.Key.destroyed) DestroyNow(p.Key);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                var all = new List<Transform>(go.transform.SelfAndDescendants());
                foreach (var t in all)
                    foreach (var c in t.go.components.ToArray())
                        if (c is MonoBehaviour mb && mb.onEnableCalled) { mb.onEnableCalled = false; Call(mb, "OnDisable", null, false); }
                foreach (var t in all)
                    foreach (var c in t.go.components.ToArray())
                        if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Call(mb, "OnDestroy", null, false);
                go.transform.parentT?.children.Remove(go.transform);
                foreach (var t in all)
                {
                    foreach (var c in t.go.components) Forget(c);
                    t.go.destroyed = true;
                    gameObjects.Remove(t.go);
                }
                return;
            }
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            if (obj is Component comp)
            {
                if (comp is MonoBehaviour mb)
                {
                    if (mb.onEnableCalled) { mb.onEnableCalled = false; Call(mb, "OnDisable", null, false); }
                    if (mb.awoken) Call(mb, "OnDestroy", null, false);
                }
                comp.go?.components.Remove(comp);
                Forget(comp);
                return;
            }
            if (obj is ScriptableObject so)
            {
                Call(so, "OnDisable", null, false);
                Call(so, "OnDestroy", null, false);
                scriptables.Remove(so);
            }
            obj.destroyed = true;
        }

        static void Forget(Component c)
        {
            c.destroyed = true;
            if (c is MonoBehaviour mb)
            {
                behaviours.Remove(mb);
                StopRoutines(mb, r => true);
                CancelInvokes(mb, null);
            }
        }

        // ---- primitives ----
        internal static GameObject MakePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent(typeof(MeshFilter));
            go.AddComponent(typeof(MeshRenderer));
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent(typeof(BoxCollider)); break;
                case PrimitiveType.Sphere: go.AddComponent(typeof(SphereCollider)); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent(typeof(CapsuleCollider)); break;
                default: go.AddComponent(typeof(MeshCollider)); break;
            }
            PrimitiveMeshes.Attach(go, type);
            return go;
        }

        static void LookHooks()
        {
            if (hooksLooked) return;
            hooksLooked = true;
            var asm = typeof(EngineHost).Assembly;
            var ph = asm.GetType("UnityEngine.Physics")?.GetMethod("Simulate", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(float) }, null);
            if (ph != null) physicsSimulate = (Action<float>)Delegate.CreateDelegate(typeof(Action<float>), ph);
            var gh = asm.GetType("UnityEngine.GUIHost");
            var b = gh?.GetMethod("BeginPass", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            var e = gh?.GetMethod("EndPass", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (b != null) guiBegin = (Action)Delegate.CreateDelegate(typeof(Action), b);
            if (e != null) guiEnd = (Action)Delegate.CreateDelegate(typeof(Action), e);
        }
    }

    public static class Time
    {
        static float t, dt, fdt = 0.02f, ft, ut, udt, scale = 1f, levelStart;
        static int frames;
        static bool inFixed;

        public static float time { get { return inFixed ? ft : t; } }
        public static float deltaTime { get { return inFixed ? fdt : dt; } }
        public static float fixedDeltaTime { get { return fdt; } set { fdt = Math.Max(0.0001f, value); } }
        public static float fixedTime { get { return ft; } }
        /// <summary>
        /// This returns the scaled fixed time in this stub, unlike Unity, where fixedUnscaledTime
        /// ignores timeScale.
        /// </summary>
        public static float fixedUnscaledTime { get { return ft; } }
        public static float unscaledTime { get { return ut; } }
        public static float unscaledDeltaTime { get { return udt; } }
        /// <summary>
        /// This is the sum of the deltas passed to Step, not a wall clock as in Unity, so it stands
        /// still between steps and always equals unscaledTime.
        /// </summary>
        public static float realtimeSinceStartup { get { return ut; } }
        public static double realtimeSinceStartupAsDouble { get { return ut; } }
        public static float timeSinceLevelLoad { get { return t - levelStart; } }
        /// <summary>
        /// This returns the raw frame delta with no smoothing, unlike Unity, which averages it over
        /// recent frames.
        /// </summary>
        public static float smoothDeltaTime { get { return dt; } }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get { return frames; } }
        public static bool inFixedTimeStep { get { return inFixed; } }
        /// <summary>
        /// This value is stored but not read by the time code shown here, so it does not fix the
        /// frame delta as it does in Unity.
        /// </summary>
        public static int captureFramerate { get; set; }
        public static float timeScale { get { return scale; } set { scale = Math.Max(0f, value); } }

        internal static void BeginFrame(float delta)
        {
            frames++;
            udt = delta;
            ut += delta;
            dt = Math.Min(delta, maximumDeltaTime) * scale;
            t += dt;
        }
        internal static void BeginFixed() { ft += fdt; inFixed = true; }
        internal static void EndFixed() { inFixed = false; }
        internal static void LevelLoaded() { levelStart = t; }
        internal static void ResetAll()
        {
            t = dt = ft = ut = udt = levelStart = 0f; fdt = 0.02f; scale = 1f; frames = 0; inFixed = false;
            maximumDeltaTime = 0.3333333f; captureFramerate = 0;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height start at 1920x1080 and change only through SetResolution; Unity reports
        /// the real window size.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// Always 96 here; Unity reports the display's actual DPI, or 0 when it is unknown.
        /// </summary>
        public static float dpi { get { return 96f; } }
        public static bool fullScreen { get; set; }
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width; Screen.height = height; fullScreen = fullscreen;
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        /// Host switch: echo log lines to the console.
        public static bool logToConsole = true;
        /// <summary>
        /// Always false here; Unity gives true in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild { get { return false; } }

        static void Write(LogType type, string msg, string stack)
        {
            if (logToConsole)
            {
                string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "[WRN] " : "[ERR] ";
                if (type == LogType.Log) Console.Out.WriteLine(msg); else Console.Error.WriteLine(prefix + msg + (stack != null ? "\n" + stack : ""));
            }
            Application.Raise(msg, stack ?? "", type);
        }
        public static void Log(object message) { Write(LogType.Log, message?.ToString() ?? "Null", null); }
        /// <summary>
        /// Every overload that takes a context drops it; Unity uses the context to select that
        /// object in the editor when the message is clicked.
        /// </summary>
        public static void Log(object message, Object context) { Log(message); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarning(object message) { Write(LogType.Warning, message?.ToString() ?? "Null", null); }
        public static void LogWarning(object message, Object context) { LogWarning(message); }
        public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
        public static void LogError(object message) { Write(LogType.Error, message?.ToString() ?? "Null", null); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace); }
        public static void LogException(Exception exception, Object context) { LogException(exception); }
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message?.ToString(), null); }
        /// <summary>
        /// The DrawLine and DrawRay overloads do nothing here; Unity draws these lines in the Scene
        /// view and, with gizmos on, in the Game view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string msg, string stack, LogType type)
        {
            try { logMessageReceived?.Invoke(msg, stack, type); } catch (Exception) { }
        }
        /// <summary>
        /// These are fixed values here (playing, not the editor, focused, batch mode) whatever the
        /// host does; Unity reports the real state.
        /// </summary>
        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        public static bool isFocused { get { return true; } }
        public static bool isBatchMode { get { return true; } }
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Both paths are the application base directory here; Unity points dataPath at the game
        /// data folder and persistentDataPath at a per-user writable folder.
        /// </summary>
        public static string dataPath { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string persistentDataPath { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        /// <summary>
        /// This is a fixed name here, not read from the player settings as in Unity.
        /// </summary>
        public static string productName { get { return "Kerbal Space Program"; } }
        /// Host: set true once Quit was called.
        public static bool quitRequested { get; private set; }
        /// <summary>
        /// This only sets quitRequested; Unity shuts the player down.
        /// </summary>
        public static void Quit() { quitRequested = true; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> builtins = new Dictionary<string, Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object { return (T)GetBuiltinResource(typeof(T), path); }
        public static Object GetBuiltinResource(Type type, string path)
        {
            string key = type.FullName + ":" + path;
            if (builtins.TryGetValue(key, out var o) && o != null) return o;
            // This creates a blank object of the requested type and caches it per type and path;
            // Unity returns a built-in asset with real content. A type that can't be constructed
            // gives null.
            try { o = (Object)Activator.CreateInstance(type, true); } catch (Exception) { return null; }
            o.name = System.IO.Path.GetFileNameWithoutExtension(path);
            o.dontDestroy = true;
            builtins[key] = o;
            return o;
        }
        /// <summary>
        /// Every Load overload returns null here; Unity loads the asset from a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object { return null; }
        public static Object Load(string path) { return null; }
        public static Object Load(string path, Type systemTypeInstance) { return null; }
        /// <summary>
        /// This lists only live registered GameObjects, their components and created
        /// ScriptableObjects, active or not; Unity also returns loaded assets such as prefabs,
        /// meshes and textures.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var l = new List<T>();
            foreach (var o in EngineHost.FindAll(typeof(T), true)) l.Add((T)o);
            return l.ToArray();
        }
        /// <summary>
        /// This does nothing here; Unity unloads the asset from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        static EventSystem cur;
        /// Host: what IsPointerOverGameObject answers (IMGUI windows are not event-system objects).
        public static bool pointerOverUI;
        public static EventSystem current
        {
            get
            {
                // When there is no EventSystem, this getter builds one on a GameObject kept across
                // scene loads; Unity's current is simply null until an EventSystem is enabled.
                if (cur == null)
                {
                    var go = new GameObject("EventSystem");
                    DontDestroyOnLoad(go);
                    cur = go.AddComponent<EventSystem>();
                }
                return cur;
            }
            set { cur = value; }
        }
        /// <summary>
        /// This returns the host's pointerOverUI flag instead of raycasting the pointer against UI
        /// as Unity does; the pointerId overload ignores its argument.
        /// </summary>
        public bool IsPointerOverGameObject() { return pointerOverUI; }
        public bool IsPointerOverGameObject(int pointerId) { return pointerOverUI; }
    }
}
