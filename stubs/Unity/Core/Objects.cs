// Stand-in for the engine's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour): plain C# objects run by Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int s_nextId;
        internal int m_id = Interlocked.Increment(ref s_nextId);
        internal bool m_destroyed;
        internal string m_name = "";

        public string name
        {
            get => this is Component c && c.m_go != null ? c.m_go.m_name : m_name;
            set { if (this is Component c && c.m_go != null) c.m_go.m_name = value; else m_name = value; }
        }

        public int GetInstanceID() => m_id;
        /// <summary>
        /// This uses the short type name, while Unity's ToString writes the full one, such as "Cube
        /// (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;

        static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        internal Object ShallowCopy() { var c = (Object)MemberwiseClone(); c.m_id = Interlocked.Increment(ref s_nextId); c.m_destroyed = false; return c; }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, true);

        public static void Destroy(Object obj) { if (obj) Engine.s_destroyQueue.Add(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.m_scene = SceneData.DontDestroy;
        }

        public static T FindObjectOfType<T>() where T : Object { var a = Engine.FindAll<T>(); return a.Count > 0 ? a[0] : null; }
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindAll<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.FindAll<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        internal SceneData m_scene;
        Transform m_transform;

        public GameObject(string name, params Type[] components)
        {
            m_name = name;
            m_scene = Engine.s_activeScene;
            m_transform = new Transform();
            Attach(m_transform);
            Engine.s_gameObjects.Add(this);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_transform;
        /// <summary>
        /// Here any string is accepted as a tag. Unity rejects tags that are not defined in the
        /// project, both when setting tag and in CompareTag.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Here any int is stored as the layer. Unity accepts only 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (m_transform.m_parent == null || m_transform.m_parent.m_go.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;
        internal SceneData RootScene => m_transform.root.m_go.m_scene;
        internal bool IsLive => !m_destroyed && RootScene != SceneData.Prefab;

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            Engine.Refresh(this);
        }

        internal void Attach(Component c)
        {
            c.m_go = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) Engine.s_behaviours.Add(mb);
        }

        internal void MakeRect()
        {
            if (m_transform is RectTransform) return;
            var old = m_transform; var rt = new RectTransform();
            rt.m_pos = old.m_pos; rt.m_rot = old.m_rot; rt.m_scale = old.m_scale; rt.m_go = this;
            rt.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            foreach (var ch in old.m_children) { ch.m_parent = rt; rt.m_children.Add(ch); }
            m_components[m_components.IndexOf(old)] = rt;
            m_transform = rt;
            old.m_destroyed = true;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) { if (type == typeof(RectTransform)) MakeRect(); return m_transform; }
            var added = new List<Component>();
            AddWithRequired(type, added, new List<Type>());
            foreach (var c in added) if (c is MonoBehaviour mb) Engine.UpdateState(mb);
            return added[added.Count - 1];
        }

        void AddWithRequired(Type type, List<Component> added, List<Type> inProgress)
        {
            inProgress.Add(type);
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                var req = rc.m_Type0;
                if (req == null || req.IsAbstract || GetComponent(req) != null || inProgress.Exists(req.IsAssignableFrom)) continue;
                if (typeof(Transform).IsAssignableFrom(req)) { if (req == typeof(RectTransform)) MakeRect(); continue; }
                AddWithRequired(req, added, inProgress);
            }
            var comp = (Component)Activator.CreateInstance(type, true);
            Attach(comp);
            added.Add(comp);
        }

        public Component GetComponent(Type type) { foreach (var c in m_components) if (type.IsInstanceOfType(c)) return c; return null; }
        public T GetComponent<T>() { foreach (var c in m_components) if (c is T t) return t; return default; }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in m_components) if (c is T t) l.Add(t); return l.ToArray(); }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>(); Collect(l, includeInactive, true); return l.Count > 0 ? l[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>(); Collect(l, includeInactive, false); return l.ToArray();
        }
        void Collect<T>(List<T> l, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_components) if (c is T t) { l.Add(t); if (firstOnly) return; }
            foreach (var ch in m_transform.m_children) { ch.m_go.Collect(l, includeInactive, firstOnly); if (firstOnly && l.Count > 0) return; }
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.m_go.activeInHierarchy) { var c = t.m_go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go?.transform;
        public bool CompareTag(string t) => m_go.CompareTag(t);
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; if (this is MonoBehaviour mb) Engine.UpdateState(mb); }
        }
        public bool isActiveAndEnabled => m_enabled && m_go != null && m_go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_running, m_started, m_startQueued;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!m_go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = this };
            co.stack.Add(routine);
            Engine.s_coroutines.Add(co);
            Engine.Advance(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    }
}

namespace UnityEngine.InputSystem
{
    internal static class InputSystemStandIn { }
}
