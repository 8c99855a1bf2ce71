// Stand-in for the engine's player loop: messages by name, coroutines, Time, end-of-frame destroys and scene loads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly List<IEnumerator> stack = new List<IEnumerator>();
        internal bool done;
        internal object wait;
        internal double until;
        internal int lastFrame = -1;
    }

    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal float seconds; public WaitForSecondsRealtime(float time) { seconds = time; } }
    public sealed class WaitUntil : YieldInstruction { internal Func<bool> predicate; public WaitUntil(Func<bool> predicate) { this.predicate = predicate; } }

    public class AsyncOperation : YieldInstruction
    {
        internal bool m_done;
        public virtual bool isDone => m_done;
    }

    public static class Time
    {
        internal static double s_time, s_fixedTime, s_simClock;
        internal static float s_delta, s_unscaledDelta;
        internal static bool s_inFixed;
        internal static Stopwatch s_realClock;

        public static float time => s_inFixed ? (float)s_fixedTime : (float)s_time;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_delta;
        public static float unscaledDeltaTime => s_unscaledDelta;
        /// <summary>
        /// Without a real clock this returns the sum of the frame deltas, so it advances only when
        /// Frame is called. In Unity it always follows wall-clock time since startup.
        /// </summary>
        public static float realtimeSinceStartup => s_realClock != null ? (float)s_realClock.Elapsed.TotalSeconds : (float)s_simClock;
        public static float fixedTime => (float)s_fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }

        internal static void Reset(bool realTime)
        {
            s_time = s_fixedTime = s_simClock = 0; s_delta = s_unscaledDelta = 0; s_inFixed = false;
            fixedDeltaTime = 0.02f; frameCount = 0;
            s_realClock = realTime ? Stopwatch.StartNew() : null;
        }
    }

    internal sealed class SceneData
    {
        internal static readonly SceneData Prefab = new SceneData { name = "Prefabs" };
        internal static readonly SceneData DontDestroy = new SceneData { name = "DontDestroyOnLoad" };
        internal string name = "";
    }

    public static class Engine
    {
        public static event Action<float> AfterFixedUpdate;
        public static event Action AfterUpdate;

        internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();
        internal static readonly List<Object> s_destroyQueue = new List<Object>();
        internal static readonly List<(int index, AsyncOperation op)> s_pendingLoads = new List<(int, AsyncOperation)>();
        internal static readonly List<(string name, Action build)> s_scenes = new List<(string, Action)>();
        internal static SceneData s_activeScene = new SceneData();
        internal static int s_building;
        static int s_io;

        public static void BeginIO() => Interlocked.Increment(ref s_io);
        public static void EndIO() => Interlocked.Decrement(ref s_io);
        internal static int PendingIO => Volatile.Read(ref s_io);

        // ---- messages ----
        static readonly Dictionary<(Type, string, int), MethodInfo> s_methods = new Dictionary<(Type, string, int), MethodInfo>();

        static MethodInfo Lookup(Type type, string name, int argc)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, name, argc), out var mi)) return mi;
                for (var t = type; mi == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == argc) { mi = m; break; }
                return s_methods[(type, name, argc)] = mi;
            }
        }

        static object Invoke(MethodInfo mi, object target, object[] args)
        {
            try { return mi.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target as Object); }
            catch (Exception e) { Debug.LogException(e, target as Object); }
            return null;
        }

        internal static object Call(MonoBehaviour mb, string name, params object[] args)
        {
            var mi = Lookup(mb.GetType(), name, args.Length);
            return mi == null ? null : Invoke(mi, mb, args.Length == 0 ? null : args);
        }

        public static void SendMessage(GameObject go, string method, object arg)
        {
            if (go == null) return;
            foreach (var c in go.m_components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed) continue;
                // Here a GameObject with no matching method is skipped silently. Unity's
                // SendMessage, with its default RequireReceiver option, logs an error when nothing
                // receives the message.
                var mi = Lookup(mb.GetType(), method, 1);
                if (mi != null) Invoke(mi, mb, new[] { arg });
                else if ((mi = Lookup(mb.GetType(), method, 0)) != null) Invoke(mi, mb, null);
            }
        }

        internal static void Broadcast(string name, params object[] args)
        {
            foreach (var mb in s_behaviours.ToArray())
                if (!mb.m_destroyed && mb.m_awoken && mb.m_go.IsLive && mb.m_go.activeInHierarchy) Call(mb, name, args);
        }

        // ---- activation state ----
        internal static void Refresh(GameObject go)
        {
            if (s_building > 0 || go.m_destroyed) return;
            foreach (var c in go.m_components.ToArray()) if (c is MonoBehaviour mb) UpdateState(mb);
            foreach (var ch in go.transform.m_children.ToArray()) Refresh(ch.m_go);
        }

        internal static void UpdateState(MonoBehaviour mb)
        {
            if (s_building > 0 || mb.m_destroyed || mb.m_go == null) return;
            var go = mb.m_go;
            if (!mb.m_awoken && go.IsLive && go.activeInHierarchy) { mb.m_awoken = true; Call(mb, "Awake"); }
            if (mb.m_destroyed) return;
            bool active = go.IsLive && go.activeInHierarchy;
            bool run = active && mb.m_awoken && mb.m_enabled;
            if (run && !mb.m_running)
            {
                mb.m_running = true;
                if (!mb.m_started && !mb.m_startQueued) { mb.m_startQueued = true; s_pendingStart.Add(mb); }
                Call(mb, "OnEnable");
            }
            else if (!run && mb.m_running) { mb.m_running = false; Call(mb, "OnDisable"); }
            if (!active) StopCoroutines(mb);
        }

        internal static void RefreshAll()
        {
            foreach (var go in s_gameObjects.ToArray()) if (go.transform.m_parent == null) Refresh(go);
        }

        internal static void StopCoroutines(MonoBehaviour mb)
        {
            foreach (var c in s_coroutines) if (c.owner == (object)mb) c.done = true;
        }

        // ---- coroutines ----
        internal static void Advance(Coroutine co)
        {
            co.lastFrame = Time.frameCount;
            while (!co.done)
            {
                if (co.stack.Count == 0)
                {
                    co.done = true;
                    foreach (var w in s_coroutines.ToArray()) if (!w.done && w.wait == (object)co) Advance(w);
                    return;
                }
                var top = co.stack[co.stack.Count - 1];
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { co.done = true; Debug.LogException(e, co.owner); return; }
                if (co.done) return;
                if (!moved) { co.stack.RemoveAt(co.stack.Count - 1); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Add(nested); continue; }
                if (y is Coroutine other && other.done) continue;
                co.wait = y;
                if (y is WaitForSeconds ws) co.until = Time.s_time + ws.seconds;
                else if (y is WaitForSecondsRealtime wr) co.until = Time.realtimeSinceStartup + wr.seconds;
                return;
            }
        }

        static bool Ready(Coroutine co)
        {
            switch (co.wait)
            {
                case null: return true;
                case WaitForSeconds _: return Time.s_time >= co.until - 1e-6;
                case WaitForSecondsRealtime _: return Time.realtimeSinceStartup >= co.until - 1e-6;
                case WaitUntil w: return w.predicate();
                case AsyncOperation op: return op.isDone;
                case Coroutine c: return c.done;
                default: return true;
            }
        }

        static void StepCoroutines()
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.done || co.lastFrame == Time.frameCount) continue;
                var o = co.owner;
                if (o.m_destroyed || !o.m_go.IsLive || !o.m_go.activeInHierarchy) { co.done = true; continue; }
                bool ready;
                try { ready = Ready(co); }
                catch (Exception e) { co.done = true; Debug.LogException(e, o); continue; }
                if (ready) Advance(co);
            }
            s_coroutines.RemoveAll(c => c.done);
        }

        // ---- frame ----
        static void EachRunning(string message)
        {
            foreach (var mb in s_behaviours.ToArray())
                if (mb.m_running && mb.m_started && !mb.m_destroyed) Call(mb, message);
        }

        internal static void RunStarts()
        {
            while (s_pendingStart.Count > 0)
            {
                var list = s_pendingStart.ToArray();
                s_pendingStart.Clear();
                foreach (var mb in list)
                {
                    mb.m_startQueued = false;
                    if (!mb.m_running || mb.m_started || mb.m_destroyed) continue;
                    mb.m_started = true;
                    if (Call(mb, "Start") is IEnumerator e && mb.m_go.activeInHierarchy) mb.StartCoroutine(e);
                }
            }
        }

        internal static void Frame(float dt)
        {
            Time.frameCount++;
            Time.s_unscaledDelta = dt;
            Time.s_simClock += dt;
            Time.s_delta = dt;
            Time.s_time += Time.s_delta;
            RunStarts();
            float fdt = Time.fixedDeltaTime;
            // Every fixed step owed since the last frame runs here, with no upper bound. Unity
            // caps this catch-up by Time.maximumDeltaTime. For example, a dt of 1 with the default
            // 0.02 step runs FixedUpdate 50 times in this one frame.
            while (fdt > 0 && Time.s_fixedTime + fdt <= Time.s_time + 1e-7)
            {
                Time.s_fixedTime += fdt;
                Time.s_inFixed = true;
                try
                {
                    EachRunning("FixedUpdate");
                    try { AfterFixedUpdate?.Invoke(fdt); } catch (Exception e) { Debug.LogException(e); }
                }
                finally { Time.s_inFixed = false; }
            }
            EachRunning("Update");
            StepCoroutines();
            try { AfterUpdate?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            EachRunning("LateUpdate");
            EndOfFrame();
        }

        static void EndOfFrame()
        {
            while (s_destroyQueue.Count > 0)
            {
                var list = s_destroyQueue.ToArray();
                s_destroyQueue.Clear();
                foreach (var o in list) DestroyNow(o);
            }
            // Scene loads requested during a frame, async ones included, all complete together at
            // the end of that same frame. In Unity, loading finishes on a later frame.
            while (s_pendingLoads.Count > 0)
            {
                var (index, op) = s_pendingLoads[0];
                s_pendingLoads.RemoveAt(0);
                LoadNow(index, op);
            }
            s_behaviours.RemoveAll(b => b.m_destroyed);
        }

        // ---- destroy ----
        internal static void DestroyNow(Object o)
        {
            if (o is null || o.m_destroyed) return;
            if (o is GameObject go)
            {
                var all = new List<GameObject>();
                void Walk(GameObject g) { all.Add(g); foreach (var ch in g.transform.m_children) Walk(ch.m_go); }
                Walk(go);
                foreach (var g in all) foreach (var c in g.m_components.ToArray())
                        if (c is MonoBehaviour mb && mb.m_running) { mb.m_running = false; Call(mb, "OnDisable"); }
                foreach (var g in all) foreach (var c in g.m_components.ToArray())
                        if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed) Call(mb, "OnDestroy");
                foreach (var g in all)
                {
                    foreach (var c in g.m_components) { c.m_destroyed = true; if (c is MonoBehaviour mb) StopCoroutines(mb); }
                    g.m_destroyed = true;
                    s_gameObjects.Remove(g);
                }
                go.transform.m_parent?.m_children.Remove(go.transform);
            }
            else if (o is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (o is Component comp)
            {
                if (comp is MonoBehaviour mb)
                {
                    if (mb.m_running) { mb.m_running = false; Call(mb, "OnDisable"); }
                    if (mb.m_awoken) Call(mb, "OnDestroy");
                    StopCoroutines(mb);
                }
                comp.m_destroyed = true;
                comp.m_go?.m_components.Remove(comp);
            }
            else o.m_destroyed = true;
        }

        // ---- find ----
        internal static List<T> FindAll<T>() where T : Object
        {
            var l = new List<T>();
            foreach (var go in s_gameObjects)
            {
                if (go.m_destroyed || !go.IsLive || !go.activeInHierarchy) continue;
                if (go is T g) { l.Add(g); continue; }
                foreach (var c in go.m_components) if (c is T t && !c.m_destroyed) l.Add(t);
            }
            return l;
        }

        // ---- scenes ----
        internal static int SceneIndex(string name) => s_scenes.FindIndex(s => s.name == name);

        internal static bool RequestLoad(int index, AsyncOperation op)
        {
            if (index < 0 || index >= s_scenes.Count)
            {
                Debug.LogError($"Scene with build index {index} couldn't be loaded because it has not been added to the build settings");
                return false;
            }
            s_pendingLoads.Add((index, op));
            return true;
        }

        internal static void LoadNow(int index, AsyncOperation op)
        {
            foreach (var go in s_gameObjects.ToArray())
                if (!go.m_destroyed && go.transform.m_parent == null && go.m_scene != SceneData.DontDestroy && go.m_scene != SceneData.Prefab)
                    DestroyNow(go);
            var (name, build) = s_scenes[index];
            s_activeScene = new SceneData { name = name };
            s_building++;
            try { build?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_building--; }
            RefreshAll();
            if (op != null) op.m_done = true;
            SceneManager.RaiseLoaded(new Scene(s_activeScene));
        }

        // ---- quit and reset ----
        internal static void Quit()
        {
            if (Player.QuitRequested) return;
            Broadcast("OnApplicationQuit");
            Player.QuitRequested = true;
        }

        internal static void DestroyEverything()
        {
            foreach (var go in s_gameObjects.ToArray())
                if (!go.m_destroyed && go.transform.m_parent == null)
                {
                    if (go.IsLive) DestroyNow(go);
                    else { foreach (var c in go.GetComponentsInChildren<Component>(true)) c.m_destroyed = true; go.m_destroyed = true; }
                }
        }

        internal static void Reset(bool realTime)
        {
            s_building = 0;
            DestroyEverything();
            s_gameObjects.Clear(); s_behaviours.Clear(); s_coroutines.Clear(); s_pendingStart.Clear();
            s_destroyQueue.Clear(); s_pendingLoads.Clear();
            s_activeScene = new SceneData();
            Time.Reset(realTime);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only Single exists here, so sceneLoaded always reports Single. Unity's enum also has
    /// Additive.
    /// </summary>
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        readonly SceneData m_data;
        internal Scene(SceneData data) { m_data = data; }
        public string name => m_data?.name;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void RegisterScene(string name, Action build)
        {
            int i = Engine.SceneIndex(name);
            if (i >= 0) Engine.s_scenes[i] = (name, build); else Engine.s_scenes.Add((name, build));
        }

        public static Scene GetActiveScene() => new Scene(Engine.s_activeScene);

        public static void LoadScene(int sceneBuildIndex) => Engine.RequestLoad(sceneBuildIndex, null);
        public static void LoadScene(string sceneName) { int i = Index(sceneName); if (i >= 0) Engine.RequestLoad(i, null); }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { var op = new AsyncOperation(); return Engine.RequestLoad(sceneBuildIndex, op) ? op : null; }
        public static AsyncOperation LoadSceneAsync(string sceneName) { int i = Index(sceneName); return i >= 0 ? LoadSceneAsync(i) : null; }

        static int Index(string name)
        {
            int i = Engine.SceneIndex(name);
            if (i < 0) Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings");
            return i;
        }

        internal static void RaiseLoaded(Scene scene)
        {
            if (sceneLoaded == null) return;
            foreach (Action<Scene, LoadSceneMode> h in sceneLoaded.GetInvocationList())
                try { h(scene, LoadSceneMode.Single); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
