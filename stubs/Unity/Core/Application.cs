// Stand-in for the engine's Application, Debug (to standard output) and the attributes the project puts on its classes and fields.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>
        /// Comes from GAME_VERSION, or 1.0 when that is unset or empty, where Unity reports the
        /// version set in the build's player settings.
        /// </summary>
        public static string version { get { var v = Environment.GetEnvironmentVariable("GAME_VERSION"); return string.IsNullOrEmpty(v) ? "1.0" : v; } }
        public static bool isPlaying => true;
        public static bool isEditor => false; // the player runs as a build
        public static bool isBatchMode { get; internal set; }
        public static int targetFrameRate { get; set; } = -1;

        public static string persistentDataPath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
                // Unity uses a per-platform folder; here it is GAME_DATA_PATH or a PlayerData
                // folder under the working directory, created on each read.
                if (string.IsNullOrEmpty(p)) p = Path.Combine(Directory.GetCurrentDirectory(), "PlayerData");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static void Quit() => Engine.Quit();
        /// <summary>
        /// Only logs the URL, where Unity opens it with the system's handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        [ThreadStatic] static bool t_inCallback;
        /// <summary>
        /// Handlers run on whichever thread logged, while Unity raises logMessageReceived only on
        /// the main thread.
        /// </summary>
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var h = logMessageReceived;
            if (h == null || t_inCallback) return;
            t_inCallback = true;
            try { h(condition, stackTrace, type); } catch { } finally { t_inCallback = false; }
        }
    }

    public static class Debug
    {
        static readonly object s_lock = new object();

        static void Write(string text, string condition, string stack, LogType type)
        {
            lock (s_lock) Console.Out.WriteLine(text);
            Application.RaiseLog(condition, stack, type);
        }

        /// <summary>
        /// Passes an empty stack trace, while Unity's callback receives the caller's stack.
        /// </summary>
        public static void Log(object message) => Write(message?.ToString() ?? "Null", message?.ToString() ?? "Null", "", LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write("Warning: " + message, message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write("Error: " + message, message?.ToString() ?? "Null", "", LogType.Error);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            var cond = exception.GetType().Name + ": " + exception.Message;
            Write("Exception: " + exception, cond, exception.StackTrace ?? "", LogType.Exception);
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}
