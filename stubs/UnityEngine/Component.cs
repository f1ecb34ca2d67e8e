// Stand-in for UnityEngine's Component, Behaviour and MonoBehaviour: attachment to a GameObject, enabled state, coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject = null!;
        internal bool m_awoken, m_started;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.tag == tag;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component? GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            if (this is Behaviour b && b.m_enabled && b.m_awoken && m_gameObject.activeInHierarchy)
            {
                EngineLoop.Send(b, "OnDisable");
                if (b is MonoBehaviour mb) mb.StopAllCoroutines();
            }
            if (this is Behaviour d && d.m_awoken) EngineLoop.Send(d, "OnDestroy");
            m_gameObject.m_components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_destroyed || !m_awoken || !m_gameObject.activeInHierarchy) return;
                EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_awoken && !m_destroyed && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine? StartCoroutine(IEnumerator routine)
        {
            if (!m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            EngineLoop.s_coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine) { if (routine is not null && routine.m_owner == this) routine.m_done = true; }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in EngineLoop.s_coroutines) if (co.m_owner == this) co.m_done = true;
        }

        /// <summary>
        /// When the due time comes, a methodName with no matching method is silently skipped, and
        /// so is a method that takes one parameter; Unity instead logs an error that the method
        /// couldn't be called.
        /// </summary>
        public void Invoke(string methodName, float time) =>
            EngineLoop.s_invokes.Add(new EngineLoop.PendingInvoke(this, methodName, Time.time + time));
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        object? m_wait;
        int m_frame = -1;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_stack.Push(routine); }

        internal bool Waiting
        {
            get
            {
                switch (m_wait)
                {
                    case null: return false;
                    case Coroutine other: return !other.m_done;
                    default:
                        // Any yielded object with a public bool isDone property is found by
                        // reflection and keeps the coroutine waiting until that property reads
                        // true; Unity waits on isDone only for AsyncOperation. Like Unity, it
                        // resumes on the next frame for any other unrecognised object.
                        var isDone = m_wait.GetType().GetProperty("isDone");
                        return isDone is not null && isDone.PropertyType == typeof(bool) && !(bool)isDone.GetValue(m_wait)!;
                }
            }
        }

        internal void Step()
        {
            if (m_done) return;
            if (!m_owner || !m_owner.m_gameObject.activeInHierarchy) { m_done = true; return; }
            if (m_frame == Time.frameCount || Waiting) return;
            m_frame = Time.frameCount;
            m_wait = null;
            while (m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { m_done = true; EngineLoop.Report(e); return; }
                if (m_done) return;
                if (!more) { m_stack.Pop(); continue; }
                object? current = top.Current;
                if (current is IEnumerator nested) { m_stack.Push(nested); continue; }
                m_wait = current;
                return;
            }
            m_done = true;
        }
    }
}
