// Our own frame loop for the UnityEngine stand-in (not a Unity API): advances Time and sends Start, FixedUpdate, Update and LateUpdate, runs physics, coroutines, Invoke and deferred Destroy, then renders the enabled cameras.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<PendingInvoke> s_invokes = new List<PendingInvoke>();
        static readonly List<(Object obj, float due)> s_destroyQueue = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo?> s_methods = new Dictionary<(Type, string), MethodInfo?>();
        static MonoBehaviour[] s_ordered = Array.Empty<MonoBehaviour>();
        static bool s_orderDirty;

        internal sealed class PendingInvoke
        {
            internal readonly MonoBehaviour owner; internal readonly string method; internal readonly float due;
            internal PendingInvoke(MonoBehaviour owner, string method, float due) { this.owner = owner; this.method = method; this.due = due; }
        }

        public static event Action<Exception>? ExceptionThrown;

        public static void RunFrames(int count, float deltaTime = 0.02f) { for (int i = 0; i < count; i++) Tick(deltaTime); }
        public static void RunSeconds(float seconds, float deltaTime = 0.02f) => RunFrames(Math.Max(1, (int)MathF.Ceiling(seconds / deltaTime - 1e-4f)), deltaTime);

        public static void Tick(float deltaTime)
        {
            Time.s_frameCount++;
            Time.s_unscaledDeltaTime = deltaTime;
            Time.s_deltaTime = deltaTime * Time.timeScale;
            Time.s_unscaledTime += deltaTime;
            // Real time here advances by the simulated deltaTime rather than the wall clock,
            // unlike Unity's realtimeSinceStartup.
            Time.s_realtime += deltaTime;
            Time.s_time += Time.s_deltaTime;
            Compact();
            MonoBehaviour[] all = Ordered();

            foreach (MonoBehaviour b in all)
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; Send(b, "Start"); }

            int steps = 0;
            while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-5f && steps++ < 16)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.s_inFixedStep = true;
                try
                {
                    foreach (MonoBehaviour b in all) if (b.m_started && b.isActiveAndEnabled) Send(b, "FixedUpdate");
                    Physics.Step(Time.fixedDeltaTime);
                }
                finally { Time.s_inFixedStep = false; }
            }
            // At most 16 fixed steps run per Tick. If more are owed, the backlog is dropped by
            // snapping fixedTime to time. For example, with a fixedDeltaTime of 0.02, a deltaTime
            // of 0.5 owes 25 steps: 16 run and the other 9 are lost. Unity instead caps how far
            // time moves in one frame with Time.maximumDeltaTime.
            if (steps > 16) Time.s_fixedTime = Time.s_time;

            foreach (MonoBehaviour b in all) if (b.m_started && b.isActiveAndEnabled) Send(b, "Update");

            foreach (Coroutine co in s_coroutines.ToArray()) co.Step();
            s_coroutines.RemoveAll(c => c.m_done);

            foreach (PendingInvoke inv in s_invokes.Where(i => i.due <= Time.s_time).ToArray())
            {
                s_invokes.Remove(inv);
                if (inv.owner) Send(inv.owner, inv.method);
            }

            foreach (MonoBehaviour b in all) if (b.m_started && b.isActiveAndEnabled) Send(b, "LateUpdate");

            foreach (var entry in s_destroyQueue.Where(e => e.due <= Time.s_time).ToArray())
            {
                s_destroyQueue.Remove(entry);
                Object.DestroyNow(entry.obj);
            }
            Camera.RenderEnabled();
            Input.EndFrame();
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            foreach (var entry in s_destroyQueue) if (ReferenceEquals(entry.obj, obj) && delay > 0f) return;
            s_destroyQueue.Add((obj, Time.s_time + Math.Max(0f, delay)));
        }

        internal static void Register(Component c)
        {
            switch (c)
            {
                case MonoBehaviour b: s_behaviours.Add(b); s_orderDirty = true; break;
                case Collider col: s_colliders.Add(col); break;
                case Rigidbody body: s_bodies.Add(body); break;
            }
        }

        static void Compact()
        {
            if (s_behaviours.RemoveAll(b => b.m_destroyed) > 0) s_orderDirty = true;
            s_gameObjects.RemoveAll(g => g.m_destroyed);
            s_colliders.RemoveAll(c => c.m_destroyed);
            s_bodies.RemoveAll(b => b.m_destroyed);
        }

        static MonoBehaviour[] Ordered()
        {
            if (!s_orderDirty) return s_ordered;
            s_orderDirty = false;
            return s_ordered = s_behaviours.Where(b => !b.m_destroyed)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToArray();
        }

        internal static void Send(Behaviour b, string message, object? arg = null)
        {
            if (b is MonoBehaviour mb && !mb.m_destroyed) Call(mb, message, arg);
        }

        internal static void Call(object target, string message, object? arg = null)
        {
            MethodInfo? m = Find(target.GetType(), message);
            if (m is null) return;
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length == 1 && (arg is null || !ps[0].ParameterType.IsInstanceOfType(arg))) return;
            try
            {
                object? result = m.Invoke(target, ps.Length == 0 ? null : new[] { arg });
                // Any message whose method returns an IEnumerator is started as a coroutine,
                // including Update, FixedUpdate and LateUpdate; Unity allows this only for some
                // messages such as Start and rejects it for the update methods.
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }

        static MethodInfo? Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo? cached)) return cached;
            MethodInfo? found = null;
            for (Type? t = type; t is not null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && found is null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1)
                    .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            return s_methods[(type, name)] = found;
        }

        internal static void Report(Exception e)
        {
            Debug.LogException(e);
            ExceptionThrown?.Invoke(e);
        }
    }
}
