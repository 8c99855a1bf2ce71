// Stand-in for the engine's input module: the console's UI commands (click, type, tap, drag, pointer, show).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public static class ConsoleUI
    {
        const float DragThreshold = 10f;
        const int DragSteps = 10;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool Execute(string command, string[] args, TextWriter output)
        {
            switch (command)
            {
                case "click": Click(args, output); return true;
                case "type": Type(args, output); return true;
                case "tap":
                    if (args.Length < 2) output.WriteLine("usage: tap X Y");
                    else Gesture(Point(args, 0), Point(args, 0), false, output);
                    return true;
                case "drag":
                    if (args.Length < 4) output.WriteLine("usage: drag X1 Y1 X2 Y2");
                    else Gesture(Point(args, 0), Point(args, 2), true, output);
                    return true;
                case "pointer": Pointer(args, output); return true;
                case "show": Show(output); return true;
            }
            return false;
        }

        static Vector2 Point(string[] a, int i) => new Vector2(float.Parse(a[i], Inv), float.Parse(a[i + 1], Inv));

        static GameObject Target(string[] args, TextWriter output)
        {
            var go = args.Length > 0 ? Player.Find(args[0]) : null;
            if (go == null) output.WriteLine(args.Length > 0 ? "no object at " + args[0] : "missing path");
            else if (!go.activeInHierarchy) { output.WriteLine(args[0] + " is not active"); go = null; }
            return go;
        }

        static void Click(string[] args, TextWriter output)
        {
            var go = Target(args, output);
            if (go == null) return;
            var handler = Handler(go, EventTriggerType.PointerClick);
            if (handler == null) { output.WriteLine("nothing to click at " + args[0]); return; }
            var button = handler.GetComponent<Button>();
            if (button != null && button.isActiveAndEnabled && !button.IsInteractable() && handler.GetComponent<EventTrigger>() == null)
            {
                output.WriteLine(Player.PathOf(handler) + " is not interactable");
                return;
            }
            var data = new PointerEventData { position = Center(handler.transform) };
            Send(handler, EventTriggerType.PointerDown, data);
            Send(handler, EventTriggerType.PointerUp, data);
            Send(handler, EventTriggerType.PointerClick, data);
            output.WriteLine("clicked " + Player.PathOf(handler));
        }

        static void Type(string[] args, TextWriter output)
        {
            var go = Target(args, output);
            if (go == null) return;
            var field = go.GetComponent<TMP_InputField>();
            if (field == null || !field.isActiveAndEnabled) { output.WriteLine("no input field at " + args[0]); return; }
            string text = args.Length > 1 ? args[1] : "";
            Guard(() => field.text = text);
            Guard(() => field.onEndEdit.Invoke(field.text));
            output.WriteLine("typed into " + args[0]);
        }

        static void Pointer(string[] args, TextWriter output)
        {
            var kinds = new Dictionary<string, EventTriggerType>
            {
                ["enter"] = EventTriggerType.PointerEnter, ["exit"] = EventTriggerType.PointerExit, ["down"] = EventTriggerType.PointerDown,
                ["drag"] = EventTriggerType.Drag, ["up"] = EventTriggerType.PointerUp, ["click"] = EventTriggerType.PointerClick,
            };
            if (args.Length < 2 || !kinds.TryGetValue(args[0], out var kind)) { output.WriteLine("usage: pointer enter|exit|down|drag|up PATH [X Y]"); return; }
            var go = Target(args.Skip(1).ToArray(), output);
            if (go == null) return;
            var handler = Handler(go, EventTriggerType.Drag);
            if (handler == null) { output.WriteLine("no event trigger at " + args[1]); return; }
            var pos = args.Length >= 4 ? Point(args, 2) : Center(go.transform);
            var data = new PointerEventData { position = pos };
            Send(handler, kind, data);
            output.WriteLine($"pointer {args[0]} {Player.PathOf(handler)} at {Fmt(pos, "0.#")}");
        }

        // Touch press, optional drag along the line, release: the engine's pointer rules for press, drag and click handlers.
        static void Gesture(Vector2 from, Vector2 to, bool drag, TextWriter output)
        {
            var hit = RaycastTop(from);
            if (hit == null) { output.WriteLine("nothing at " + Fmt(from, "0.#")); return; }
            var over = hit.gameObject;
            var data = new PointerEventData { position = from };
            for (var t = over.transform; t != null; t = t.parent) Send(t.gameObject, EventTriggerType.PointerEnter, data);
            var press = Handler(over, EventTriggerType.PointerDown);
            if (press != null) Send(press, EventTriggerType.PointerDown, data);
            else press = Handler(over, EventTriggerType.PointerClick);
            var dragHandler = Handler(over, EventTriggerType.Drag);
            bool eligibleForClick = true, dragging = false;
            for (int i = 1; drag && i <= DragSteps; i++)
            {
                var p = Vector2.Lerp(from, to, i / (float)DragSteps);
                data.position = p;
                if (dragHandler == null) continue;
                if (!dragging && (p - from).magnitude >= DragThreshold) dragging = true;
                if (!dragging) continue;
                if (press != null && press != dragHandler) { Send(press, EventTriggerType.PointerUp, data); press = null; eligibleForClick = false; }
                // Only Drag events go out in this stub, unlike Unity, which also sends
                // InitializePotentialDrag at press, BeginDrag before the first Drag, and EndDrag
                // and Drop at release.
                Send(dragHandler, EventTriggerType.Drag, data);
            }
            if (press != null)
            {
                Send(press, EventTriggerType.PointerUp, data);
                var end = RaycastTop(data.position);
                if (eligibleForClick && end != null && Handler(end.gameObject, EventTriggerType.PointerClick) == press)
                    Send(press, EventTriggerType.PointerClick, data);
            }
            for (var t = over.transform; t != null; t = t.parent) Send(t.gameObject, EventTriggerType.PointerExit, data);
            output.WriteLine($"{(drag ? "drag" : "tap")} {Fmt(from, "0.#")} hit {Player.PathOf(over)}");
        }

        // Nearest object up the hierarchy with a handler for the event: EventTrigger for all, Selectable for down/up, Button for click.
        static GameObject Handler(GameObject go, EventTriggerType kind)
        {
            for (var t = go.transform; t != null; t = t.parent)
            {
                var g = t.gameObject;
                if (Live(g.GetComponents<EventTrigger>())) return g;
                if ((kind == EventTriggerType.PointerDown || kind == EventTriggerType.PointerUp) && Live(g.GetComponents<Selectable>())) return g;
                if (kind == EventTriggerType.PointerClick && Live(g.GetComponents<Button>())) return g;
            }
            return null;
        }

        static bool Live<T>(T[] list) where T : Behaviour => list.Any(b => b.isActiveAndEnabled);

        static void Send(GameObject go, EventTriggerType kind, PointerEventData data)
        {
            foreach (var trigger in go.GetComponents<EventTrigger>()) Guard(() => trigger.Execute(kind, data));
            if (kind == EventTriggerType.PointerClick)
                foreach (var button in go.GetComponents<Button>()) Guard(() => button.Press());
        }

        static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogError(e.ToString()); }
        }

        // Topmost raycast-target graphic under the point: higher canvas sorting order first, then later in hierarchy order.
        static Graphic RaycastTop(Vector2 point)
        {
            Graphic best = null;
            int bestOrder = 0;
            List<int> bestPath = null;
            var roots = RootRanks();
            // Every raycast-target graphic in the scene is a candidate here, whether or not its
            // canvas has a GraphicRaycaster, unlike Unity, where only canvases with a raycaster
            // receive UI hits.
            foreach (var g in Object.FindObjectsOfType<Graphic>())
            {
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.rectTransform == null) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, point, null) || !g.Raycast(point, null)) continue;
                var canvas = g.GetComponentInParent<Canvas>();
                int order = canvas != null ? canvas.sortingOrder : 0;
                var path = HierarchyPath(g.transform, roots);
                if (best == null || order > bestOrder || (order == bestOrder && Compare(path, bestPath) > 0))
                { best = g; bestOrder = order; bestPath = path; }
            }
            return best;
        }

        // Sibling indices from the root down; roots ranked in the order the engine lists objects.
        static List<int> HierarchyPath(Transform t, Dictionary<Transform, int> roots)
        {
            var path = new List<int>();
            for (; t.parent != null; t = t.parent) path.Insert(0, t.GetSiblingIndex());
            path.Insert(0, roots.TryGetValue(t, out int rank) ? rank : 0);
            return path;
        }

        static Dictionary<Transform, int> RootRanks()
        {
            var ranks = new Dictionary<Transform, int>();
            foreach (var t in Object.FindObjectsOfType<Transform>())
                if (!ranks.ContainsKey(t.root)) ranks[t.root] = ranks.Count;
            return ranks;
        }

        static int Compare(List<int> a, List<int> b)
        {
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Count.CompareTo(b.Count);
        }

        static Vector2 Center(Transform t)
        {
            if (!(t is RectTransform rt)) return t.position;
            Vector2 c = rt.rect.center;
            Vector3 s = rt.lossyScale;
            return new Vector2(rt.position.x + c.x * s.x, rt.position.y + c.y * s.y);
        }

        static string Fmt(Vector2 v, string f) => $"({v.x.ToString(f, Inv)}, {v.y.ToString(f, Inv)})";

        // What a person would see: alpha through canvas groups and the graphic's colour, and the scale.
        static string Looks(Component c)
        {
            float alpha = c is Graphic g ? g.color.a : 1f;
            for (var t = c.transform; t != null; t = t.parent)
                foreach (var group in t.GetComponents<CanvasGroup>()) alpha *= group.alpha;
            var s = c.transform.lossyScale;
            float scale = Math.Min(Math.Abs(s.x), Math.Abs(s.y));
            return (alpha < 0.995f ? " [alpha " + alpha.ToString("0.00", Inv) + "]" : "")
                + (Math.Abs(scale - 1f) > 0.005f ? " [scale " + scale.ToString("0.00", Inv) + "]" : "");
        }

        static void Show(TextWriter output)
        {
            var lines = new List<(List<int> order, string text)>();
            var roots = RootRanks();
            void Add(Component c, string line) => lines.Add((HierarchyPath(c.transform, roots), line));
            foreach (var t in Object.FindObjectsOfType<TMP_Text>())
                if (t.isActiveAndEnabled)
                    Add(t, $"text   {Player.PathOf(t.gameObject)}: \"{(t.richText ? Regex.Replace(t.text ?? "", "<[^>]*>", "") : t.text)}\"{Looks(t)}");
            foreach (var f in Object.FindObjectsOfType<TMP_InputField>())
                if (f.isActiveAndEnabled)
                    Add(f, $"input  {Player.PathOf(f.gameObject)}: \"{f.text}\"{(f.IsInteractable() ? "" : " (not interactable)")}{Looks(f)}");
            foreach (var b in Object.FindObjectsOfType<Button>())
                if (b.isActiveAndEnabled)
                    Add(b, $"button {Player.PathOf(b.gameObject)}: {(b.IsInteractable() ? "interactable" : "not interactable")}{Looks(b)}");
            foreach (var m in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (!m.isActiveAndEnabled || !TryIsOn(m, out bool on)) continue;
                Add(m, $"toggle {Player.PathOf(m.gameObject)}: {(on ? "on" : "off")}{Looks(m)}");
            }
            foreach (var g in Object.FindObjectsOfType<CanvasGroup>())
                if (g.isActiveAndEnabled)
                    Add(g, $"group  {Player.PathOf(g.gameObject)}: alpha {g.alpha.ToString("0.00", Inv)}{(g.interactable ? "" : ", not interactable")}{(g.blocksRaycasts ? "" : ", lets taps through")}");
            foreach (var (_, text) in lines.OrderBy(l => l.order, Comparer<List<int>>.Create(Compare))) output.WriteLine(text);

            var cam = Camera.main;
            foreach (var body in Object.FindObjectsOfType<Rigidbody2D>())
            {
                Vector3 p = body.transform.position;
                string screen = cam != null ? " screen " + Fmt(cam.WorldToScreenPoint(p), "0") : "";
                output.WriteLine($"body   {Player.PathOf(body.gameObject)}: world {Fmt(p, "0.00")}{screen}");
            }
        }

        static bool TryIsOn(MonoBehaviour m, out bool on)
        {
            const System.Reflection.BindingFlags Pub = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
            on = false;
            var type = m.GetType();
            foreach (var name in new[] { "isOn", "IsOn" })
            {
                var prop = type.GetProperty(name, Pub);
                if (prop != null && prop.PropertyType == typeof(bool) && prop.GetIndexParameters().Length == 0) { on = (bool)prop.GetValue(m); return true; }
                var field = type.GetField(name, Pub);
                if (field != null && field.FieldType == typeof(bool)) { on = (bool)field.GetValue(m); return true; }
            }
            return false;
        }
    }
}
