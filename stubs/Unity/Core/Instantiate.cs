// Stand-in for the engine's Instantiate (deep copy of a hierarchy with inner references remapped), prefabs and blank placeholders for unassigned references.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Assembly s_engine = typeof(Object).Assembly;
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static bool IsCore(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(Transform) || t == typeof(RectTransform) || t == typeof(GameObject) || t == typeof(object) || t == typeof(ValueType);

        static bool IsBcl(Type t) => t.Assembly == typeof(object).Assembly || (t.Namespace ?? "").StartsWith("System");

        static bool IsEvent(Type t) { for (; t != null; t = t.BaseType) if (t.FullName == "UnityEngine.Events.UnityEventBase") return true; return false; }

        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized
            && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))
            && !typeof(Delegate).IsAssignableFrom(f.FieldType);

        internal static Object Instantiate(Object original, Transform parent, bool hasParent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                // Objects other than GameObjects and components get a memberwise copy, so arrays
                // and other reference fields stay shared with the original. Unity's Instantiate
                // copies serialized data into the new object instead.
                var copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var srcGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            var root = CopyTree(srcGo, map, pairs);
            foreach (var (src, dst) in pairs)
            {
                if (src is Behaviour b) ((Behaviour)dst).m_enabled = b.m_enabled;
                CopyFields(src, dst, src.GetType(), map);
            }
            root.m_name = srcGo.m_name + "(Clone)";
            if (hasParent && parent != null)
            {
                root.transform.m_parent = parent;
                parent.m_children.Add(root.transform);
            }
            else
            {
                root.m_scene = Engine.s_activeScene;
                root.transform.m_pos = srcGo.transform.position;
                root.transform.m_rot = srcGo.transform.rotation;
            }
            Engine.Refresh(root);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.m_name);
            if (src.transform is RectTransform) go.MakeRect();
            go.m_active = src.m_active; go.tag = src.tag; go.layer = src.layer;
            go.transform.CopyLocalFrom(src.transform);
            map[src] = go; map[src.transform] = go.transform;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(n);
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (var ch in src.transform.m_children)
            {
                var cc = CopyTree(ch.m_go, map, pairs);
                cc.transform.m_parent = go.transform;
                go.transform.m_children.Add(cc.transform);
            }
            return go;
        }

        static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map)
        {
            for (var t = type; t != null && !IsCore(t); t = t.BaseType)
            {
                bool all = t.Assembly == s_engine || IsBcl(t);
                foreach (var f in t.GetFields(Fields))
                    if (all ? !f.IsLiteral : IsSerialized(f))
                        f.SetValue(dst, Clone(f.GetValue(src), map));
            }
        }

        static object Clone(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is MemberInfo) return v;
            if (t.IsValueType)
            {
                if (IsBcl(t) || t.Assembly == s_engine) return v;
                CopyFields(v, v, t, map);
                return v;
            }
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var arr = (Array)a.Clone();
                map[v] = arr;
                var et = t.GetElementType();
                if (!et.IsPrimitive && !et.IsEnum && et != typeof(string))
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Clone(a.GetValue(i), map), i);
                return arr;
            }
            // Here any generic type from System.Collections.Generic, such as a public Dictionary
            // field, is deep-copied. Unity's serialization, and so its Instantiate, copies List
            // fields but not Dictionary fields.
            bool collection = t.IsGenericType && t.Namespace == "System.Collections.Generic";
            bool engineValue = t.Assembly == s_engine && !typeof(YieldInstruction).IsAssignableFrom(t)
                && t.Namespace != "Mirror" && t.Namespace != "DG.Tweening" && t.Namespace != "UnityEngine.Networking";
            bool projectValue = !IsBcl(t) && t.Assembly != s_engine && t.IsSerializable;
            if (!collection && !engineValue && !projectValue) return v;
            object copy;
            if (IsEvent(t)) { copy = Activator.CreateInstance(t, true); map[v] = copy; return copy; }
            try { copy = Activator.CreateInstance(t, true); }
            catch { copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
            map[v] = copy;
            CopyFields(v, copy, t, map);
            return copy;
        }
    }

    public static class Prefab
    {
        public static GameObject Create(string name)
        {
            var go = new GameObject(name);
            go.m_scene = SceneData.Prefab;
            return go;
        }
    }

    public static class Placeholders
    {
        static readonly Assembly s_engine = typeof(Object).Assembly;
        static bool IsEngineObject(Type t) => typeof(Object).IsAssignableFrom(t) && t.Assembly == s_engine;

        /// <summary>
        /// This has no Unity counterpart. Unity leaves unassigned serialized references null, while
        /// this fills them with new child objects, components, or empty arrays and lists.
        /// </summary>
        public static void Fill(GameObject root)
        {
            foreach (var comp in root.GetComponentsInChildren<Component>(true))
                for (var t = comp.GetType(); t != null && t.Assembly != s_engine; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!Cloner.IsSerialized(f) || f.GetValue(comp) != null) continue;
                        var ft = f.FieldType;
                        if (IsEngineObject(ft)) f.SetValue(comp, Make(comp.gameObject, f.Name, ft));
                        else if (ft.IsArray && IsEngineObject(ft.GetElementType())) f.SetValue(comp, Array.CreateInstance(ft.GetElementType(), 0));
                        else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) && IsEngineObject(ft.GetGenericArguments()[0]))
                            f.SetValue(comp, Activator.CreateInstance(ft));
                    }
        }

        static Object Make(GameObject owner, string name, Type type)
        {
            if (type.IsAbstract) return null;
            if (type != typeof(GameObject) && !typeof(Component).IsAssignableFrom(type))
            {
                var o = (Object)Activator.CreateInstance(type, true);
                o.name = name;
                return o;
            }
            var go = new GameObject(name);
            if (owner.transform is RectTransform || type == typeof(RectTransform)) go.MakeRect();
            go.transform.SetParent(owner.transform, false);
            if (type == typeof(GameObject)) return go;
            if (typeof(Transform).IsAssignableFrom(type)) return go.transform;
            return go.AddComponent(type);
        }
    }
}
