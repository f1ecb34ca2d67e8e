// Stand-in for UnityEngine's GameObject: component list, activation with OnEnable/OnDisable, component search and destruction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            EngineLoop.s_gameObjects.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any layer number and any tag string are accepted here. Unity logs an error for a layer
        /// outside 0 to 31 and throws when a tag that is not defined in the project is set.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform? t = transform; t is not null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was != activeInHierarchy) Propagate(!was);
        }

        internal void Propagate(bool active)
        {
            foreach (Component c in m_components.ToArray())
            {
                if (c.m_destroyed || c is not Behaviour b) continue;
                if (active)
                {
                    if (!b.m_awoken) { b.m_awoken = true; EngineLoop.Send(b, "Awake"); }
                    if (b.m_enabled && !b.m_destroyed && activeInHierarchy) EngineLoop.Send(b, "OnEnable");
                }
                else if (b.m_enabled && b.m_awoken)
                {
                    EngineLoop.Send(b, "OnDisable");
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
            foreach (Transform child in transform.m_children.ToArray())
                if (child.m_gameObject.m_activeSelf && !child.m_gameObject.m_destroyed && (!active || activeInHierarchy))
                    child.m_gameObject.Propagate(active);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_destroyed) throw new UnityException($"The GameObject {name} has been destroyed.");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (transform.GetType() != componentType) ReplaceTransform(componentType);
                return transform;
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) is Component existing)
                return existing;
            Component c = Attach(componentType);
            if (c is Behaviour b && activeInHierarchy)
            {
                b.m_awoken = true;
                EngineLoop.Send(b, "Awake");
                if (b.m_enabled && !b.m_destroyed && activeInHierarchy) EngineLoop.Send(b, "OnEnable");
            }
            return c;
        }

        internal Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true)!;
            c.m_gameObject = this;
            m_components.Add(c);
            EngineLoop.Register(c);
            return c;
        }

        internal void ReplaceTransform(Type type)
        {
            Transform old = transform;
            var t = (Transform)Activator.CreateInstance(type, true)!;
            t.m_gameObject = this;
            t.m_parent = old.m_parent;
            t.m_localPosition = old.m_localPosition; t.m_localRotation = old.m_localRotation; t.m_localScale = old.m_localScale;
            foreach (Transform child in old.m_children) { child.m_parent = t; t.m_children.Add(child); }
            if (old.m_parent is not null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
            m_components[0] = t;
            old.MarkDestroyed();
        }

        public T GetComponent<T>() { foreach (Component c in m_components) if (c is T t) return t; return default!; }
        public Component? GetComponent(Type type) { foreach (Component c in m_components) if (type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(m_components.OfType<T>()); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in transform.SelfAndDescendants(includeInactive))
                foreach (Component c in go.m_components) if (c is T t) return t;
            return default!;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.SelfAndDescendants(includeInactive).SelectMany(go => go.m_components.OfType<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform? t = transform; t is not null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy)
                    foreach (Component c in t.m_gameObject.m_components) if (c is T found) return found;
            return default!;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Every primitive gets a one-unit cube of bounds on an empty mesh, unlike Unity, where
            // the Plane spans 10 by 10 units and the Capsule and Cylinder are 2 units tall.
            var mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, Vector3.one) };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                // Cylinder, Plane and Quad get a BoxCollider here like Cube does, whereas Unity
                // gives the Cylinder a CapsuleCollider and the Plane and Quad a MeshCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) Propagate(false);
            DestroyRecursive();
            Transform t = transform;
            t.m_parent?.m_children.Remove(t);
            t.m_parent = null;
        }

        void DestroyRecursive()
        {
            foreach (Transform child in transform.m_children.ToArray()) child.m_gameObject.DestroyRecursive();
            foreach (Component c in m_components.ToArray())
            {
                if (c.m_destroyed) continue;
                if (c is Behaviour b && b.m_awoken) EngineLoop.Send(b, "OnDestroy");
                c.MarkDestroyed();
            }
            MarkDestroyed();
            EngineLoop.s_gameObjects.Remove(this);
        }
    }

}
