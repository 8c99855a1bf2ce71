// Stand-in for the engine's player: runs the project's scenes in real time (Run) or stepped by tests, with a typed-command console.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Player
    {
        public static bool QuitRequested { get; internal set; }
        static readonly ConcurrentQueue<string> s_lines = new ConcurrentQueue<string>();
        static double s_consoleWaitUntil;

        public static void Run(string[] args)
        {
            Start(args, true);
            new Thread(() =>
            {
                try { string l; while ((l = Console.In.ReadLine()) != null) s_lines.Enqueue(l); } catch { }
            }) { IsBackground = true, Name = "console" }.Start();
            var clock = Time.s_realClock;
            double last = -1;
            while (!QuitRequested)
            {
                double interval = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
                double start = clock.Elapsed.TotalSeconds;
                Engine.Frame(last < 0 ? (float)interval : (float)Math.Min(start - last, 1.0 / 3.0));
                last = start;
                while (!QuitRequested && clock.Elapsed.TotalSeconds >= s_consoleWaitUntil && s_lines.TryDequeue(out var line))
                {
                    var output = RunLine(line, true);
                    if (output.Length > 0) { Console.Out.Write(output); Console.Out.Flush(); }
                }
                double sleep = start + interval - clock.Elapsed.TotalSeconds;
                if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
            }
            Engine.DestroyEverything();
        }

        public static void Boot(string[] args = null)
        {
            Start(args, false);
            Step();
        }

        public static void Step(float dt = 1f / 60f)
        {
            var sw = Stopwatch.StartNew();
            while (Engine.PendingIO > 0 && sw.Elapsed.TotalSeconds < 10) Thread.Sleep(1);
            Engine.Frame(dt);
        }

        public static void Advance(float seconds)
        {
            int n = (int)Math.Ceiling(seconds * 60f - 1e-3);
            for (int i = 0; i < n; i++) Step();
        }

        public static bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            float elapsed = 0f;
            while (!condition())
            {
                if (elapsed >= maxSeconds) return false;
                Step();
                elapsed += 1f / 60f;
            }
            return true;
        }

        public static void SetFocus(bool focused)
        {
            Engine.Broadcast("OnApplicationPause", !focused);
            Engine.Broadcast("OnApplicationFocus", focused);
        }

        public static string Execute(string line) => RunLine(line, false);

        static void Start(string[] args, bool realTime)
        {
            args ??= new string[0];
            Engine.Reset(realTime);
            QuitRequested = false;
            Application.isBatchMode = args.Contains("-batchmode");
            Application.targetFrameRate = -1;
            s_consoleWaitUntil = 0;
            RunInitializers(true);
            if (Engine.s_scenes.Count > 0) Engine.LoadNow(0, null);
            else Debug.LogError("No scene registered: nothing to load.");
            RunInitializers(false);
        }

        static void RunInitializers(bool beforeScene)
        {
            var entry = Assembly.GetEntryAssembly();
            if (entry != null)
                foreach (var r in entry.GetReferencedAssemblies()) try { Assembly.Load(r); } catch { }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var n = asm.GetName().Name ?? "";
                if (asm.IsDynamic || n.StartsWith("System") || n.StartsWith("Microsoft") || n.StartsWith("xunit") || n == "mscorlib" || n == "netstandard") continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        // Every load type other than AfterSceneLoad runs in this one before-scene
                        // pass, in reflection order, whereas Unity runs SubsystemRegistration,
                        // AfterAssembliesLoaded, BeforeSplashScreen and BeforeSceneLoad as
                        // separate phases in that order.
                        if (a == null || (a.loadType == RuntimeInitializeLoadType.AfterSceneLoad) == beforeScene) continue;
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
            }
        }

        // ---- paths ----
        public static GameObject Find(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var parts = path.Trim('/').Split('/');
            var roots = Engine.s_gameObjects.Where(g => !g.m_destroyed && g.transform.m_parent == null && g.m_name == parts[0]
                && (g.m_scene == Engine.s_activeScene || g.m_scene == SceneData.DontDestroy));
            return Search(roots, parts, 0);
        }

        static GameObject Search(IEnumerable<GameObject> candidates, string[] parts, int i)
        {
            foreach (var g in candidates.OrderBy(g => g.activeInHierarchy ? 0 : 1).ToList())
            {
                if (i == parts.Length - 1) return g;
                // "Name[n]" is the n-th (from 0) of the children sharing that name, as PathOf prints it.
                var m = System.Text.RegularExpressions.Regex.Match(parts[i + 1], @"^(.*)\[(\d+)\]$");
                var kids = g.transform.m_children.Select(c => c.m_go);
                var r = m.Success
                    ? Search(kids.Where(c => c.m_name == m.Groups[1].Value).Skip(int.Parse(m.Groups[2].Value)).Take(1), parts, i + 1)
                    : Search(kids.Where(c => c.m_name == parts[i + 1]), parts, i + 1);
                if (r != null) return r;
            }
            return null;
        }

        public static string PathOf(GameObject go)
        {
            if (go == null) return null;
            var names = new List<string>();
            for (var t = go.transform; t != null; t = t.m_parent)
            {
                int n = t.m_parent == null ? 0 : t.m_parent.m_children.TakeWhile(c => c != t).Count(c => c.m_go.m_name == t.m_go.m_name);
                names.Insert(0, n > 0 ? $"{t.m_go.m_name}[{n}]" : t.m_go.m_name);
            }
            return string.Join("/", names);
        }

        // ---- console ----
        static string RunLine(string line, bool realTime)
        {
            line = line.Trim();
            if (line.Length == 0 || line[0] == '#') return "";
            var words = Split(line);
            var cmd = words[0].ToLowerInvariant();
            var args = words.Skip(1).ToArray();
            if (cmd == "type")
            {
                var rest = line.Substring(words[0].Length).TrimStart();
                string path;
                if (rest.StartsWith("\"")) { int e = rest.IndexOf('"', 1); path = e < 0 ? rest.Substring(1) : rest.Substring(1, e - 1); rest = e < 0 ? "" : rest.Substring(e + 1); }
                else { int e = rest.IndexOfAny(new[] { ' ', '\t' }); path = e < 0 ? rest : rest.Substring(0, e); rest = e < 0 ? "" : rest.Substring(e); }
                if (rest.Length > 0 && (rest[0] == ' ' || rest[0] == '\t')) rest = rest.Substring(1);
                args = new[] { path, rest };
            }
            var output = new StringWriter();
            try
            {
                switch (cmd)
                {
                    case "wait":
                        if (args.Length < 1 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)) { output.WriteLine("usage: wait SECONDS"); break; }
                        if (realTime) s_consoleWaitUntil = Time.s_realClock.Elapsed.TotalSeconds + s; else Advance(s);
                        break;
                    case "quit":
                        Application.Quit();
                        break;
                    case "click": case "type": case "tap": case "drag": case "pointer": case "show":
                        Engine.RunStarts(); // input is handled after the Start of what a load just built, as in the engine
                        if (!UnityEngine.EventSystems.ConsoleUI.Execute(cmd, args, output)) output.WriteLine("unknown command: " + cmd);
                        break;
                    case "join": case "leave":
                        if (!Mirror.NetworkServer.ConsoleExecute(cmd, args, output)) output.WriteLine("unknown command: " + cmd);
                        break;
                    default:
                        output.WriteLine("unknown command: " + cmd);
                        break;
                }
            }
            catch (Exception e) { Debug.LogException(e); output.WriteLine("error: " + e.Message); }
            return output.ToString();
        }

        static List<string> Split(string line)
        {
            var l = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                if (line[i] == '"') { int e = line.IndexOf('"', i + 1); if (e < 0) e = line.Length; l.Add(line.Substring(i + 1, e - i - 1)); i = e + 1; }
                else { int e = i; while (e < line.Length && !char.IsWhiteSpace(line[e])) e++; l.Add(line.Substring(i, e - i)); i = e; }
            }
            return l;
        }
    }
}
