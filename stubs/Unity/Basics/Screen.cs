// Stand-in for the engine's screen, clipboard, shader, gizmo statics (UnityEngine.Screen, GUIUtility, Shader, Gizmos):
// a fixed 1080 x 1920 portrait screen, an in-process clipboard, blank shaders, gizmos drawing nothing.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1080;
        public static int height => 1920;
    }

    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }
}
