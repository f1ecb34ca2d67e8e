/*
 * Times the stages of dream floor preparation and logs one summary line per finished run. Stage
 * time comes from Scope values created by Measure. Physics queries go through wrapper methods that
 * add to the Physics stage and count queries. Finish stamps totals and queues the profile, and
 * Flush logs each one after its finishing frame has passed. Flush keeps the last 64 totals per
 * mode and room count for average and worst figures. When Capture is false nothing is timed or
 * queued.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using UnityEngine;
using static ElbeTec.Dreams.DreamPreparationProfile;

namespace ElbeTec.Dreams
{
    internal sealed class DreamPreparationProfile
    {
        static readonly List<DreamPreparationProfile> pending = new();
        /// <summary>
        /// Keyed by mode and room count, such as "floor:12". Each queue keeps the last 64 pairs of
        /// total and observed frame time.
        /// </summary>
        static readonly Dictionary<string, Queue<(double TotalMilliseconds, double FrameMilliseconds)>> history = new();
        internal static bool Enabled;

        readonly long started; readonly long readyStarted;
        readonly DreamFloorLayout layout;
        readonly string mode;
        /// <summary>
        /// One tick counter per stage, indexed by the enum's integer value, so DreamStage values
        /// must run from 0 to count - 1.
        /// </summary>
        readonly long[] ticks = new long[Enum.GetValues(typeof(DreamStage)).Length];
        double total; double readyElapsed; int frame; bool success; double worstFrame;
        int objects; int meshRenderers; int colliders; int lights; bool geometryObserved;
        internal readonly bool Capture;
        internal int Queries { get; private set; }
        internal DreamPreparationProfile(DreamFloorLayout layout, string mode = "floor", bool force = false, long readyStarted = 0)
        {
            this.layout = layout;
            this.mode = layout.kind == DreamFloorKind.Arena ? "arena" : mode;
            // Arena floors are always profiled; other floors only when forced or when Enabled is
            // set.
            Capture = force || Enabled || layout.kind == DreamFloorKind.Arena;
            started = Capture ? Stopwatch.GetTimestamp() : 0;
            // A positive readyStarted lets ready_elapsed_ms cover time before this profile
            // existed; otherwise it spans the same interval as the total.
            this.readyStarted = readyStarted > 0 ? readyStarted : started;
        }
        internal Scope Measure(DreamStage stage) => new(this, stage);
        long StartQuery() => Capture ? Stopwatch.GetTimestamp() : 0;
        /// <summary>
        /// Physics time is added whatever stage is open, and Queries counts each wrapped call.
        /// Queries stays 0 when Capture is off.
        /// </summary>
        void EndQuery(long start)
        {
            if (!Capture) return;
            ticks[(int)DreamStage.Physics] += Stopwatch.GetTimestamp() - start; Queries++;
        }
        internal bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance,
            int mask, QueryTriggerInteraction trigger)
        {
            var start = StartQuery();
            var result = Physics.Raycast(origin, direction, out hit, distance, mask, trigger);
            EndQuery(start);
            return result;
        }
        internal bool CheckCapsule(Vector3 a, Vector3 b, float radius, int mask,
            QueryTriggerInteraction trigger)
        {
            var start = StartQuery();
            var result = Physics.CheckCapsule(a, b, radius, mask, trigger);
            EndQuery(start);
            return result;
        }
        internal bool ColliderRaycast(Collider collider, Ray ray, float distance)
        {
            var start = StartQuery();
            var result = collider.Raycast(ray, out _, distance);
            EndQuery(start);
            return result;
        }
        /// <summary>
        /// Counts include inactive children and replace any earlier observation.
        /// </summary>
        internal void ObserveGeometry(GameObject root)
        {
            if (!Capture) return;
            geometryObserved = true;
            objects = root.GetComponentsInChildren<Transform>(true).Length;
            meshRenderers = root.GetComponentsInChildren<MeshRenderer>(true).Length;
            colliders = root.GetComponentsInChildren<Collider>(true).Length;
            lights = root.GetComponentsInChildren<Light>(true).Length;
        }
        internal void ObserveFrame()
        {
            // Keeps the slowest frame seen while preparation was staged, in milliseconds.
            if (Capture) worstFrame = Math.Max(worstFrame, Time.unscaledDeltaTime * 1000.0);
        }
        /// <summary>
        /// Converts ticks to milliseconds as ticks * 1000 / Stopwatch.Frequency, so 5,000 ticks at
        /// 1,000,000 per second is 5 ms. The recorded frame number lets Flush wait for a later
        /// frame.
        /// </summary>
        internal void Finish(bool success)
        {
            if (!Capture) return;
            total = (Stopwatch.GetTimestamp() - started) * 1000.0 /
                Stopwatch.Frequency;
            readyElapsed = (Stopwatch.GetTimestamp() - readyStarted) * 1000.0 /
                Stopwatch.Frequency;
            this.success = success; frame = Time.frameCount;
            pending.Add(this);
        }
        internal static void Flush()
        {
            // Iterates backwards so that RemoveAt does not skip entries. Profiles finished in the
            // current frame stay queued, so the logged frame time comes from a later frame.
            for (var n = pending.Count - 1; n >= 0; n--)
            {
                var profile = pending[n];
                if (Time.frameCount <= profile.frame) continue;
                pending.RemoveAt(n);
                var key = profile.mode + ":" + (profile.layout.rooms?.Count ?? 0);
                if (!history.TryGetValue(key, out var samples))
                    history[key] = samples = new Queue<(double, double)>();
                samples.Enqueue((profile.total, Time.unscaledDeltaTime * 1000.0)); if (samples.Count > 64) samples.Dequeue();
                // Each stage is listed as its lowercase name plus _ms, converted from ticks to
                // milliseconds.
                var stages = string.Join(" ", Enumerable.Range(0, profile.ticks.Length).Select(i =>
                    ((DreamStage)i).ToString().ToLowerInvariant() + "_ms=" + Number(profile.ticks[i] * 1000.0 / Stopwatch.Frequency)));
                var catalog = DreamRoomCatalog.Current;
                UnityEngine.Debug.Log("[DreamProfile] mode=" + profile.mode + " seed=" + profile.layout.seed +
                    " rooms=" + (profile.layout.rooms?.Count ?? 0) +
                    " ok=" + profile.success + " queries=" + profile.Queries +
                    (profile.geometryObserved
                        ? " objects=" + profile.objects + " meshes=" + profile.meshRenderers +
                            " colliders=" + profile.colliders + " lights=" + profile.lights
                        : "") + " " +
                    stages + " work_ms=" + Number(profile.ticks.Sum() * 1000.0 / Stopwatch.Frequency) +
                    " ready_elapsed_ms=" + Number(profile.readyElapsed) +
                    " total_ms=" + Number(profile.total) +
                    " average_ms=" + Number(samples.Average(s => s.TotalMilliseconds)) +
                    " worst_ms=" + Number(samples.Max(s => s.TotalMilliseconds)) +
                    " staged_worst_frame_ms=" + Number(profile.worstFrame) +
                    " worst_observed_frame_ms=" + Number(samples.Max(s => s.FrameMilliseconds)) +
                    " observed_frame_ms=" + Number(Time.unscaledDeltaTime * 1000.0) +
                    " catalog_load_wait_ms=" + Number(catalog?.LoadWaitMs ?? 0) +
                    " catalog_prepare_ms=" + Number(catalog?.PreparationMs ?? 0) +
                    " catalog_total_ms=" + Number(catalog?.TotalMs ?? 0) +
                    " catalog_worst_frame_ms=" + Number(catalog?.WorstFrameMs ?? 0));
            }
        }
        /// <summary>
        /// Uses the invariant culture with at most three decimals, so 12.34567 logs as 12.346 and
        /// 2.0 as 2 under any locale.
        /// </summary>
        internal static string Number(double value) => value.ToString(
            "0.###",
            System.Globalization.CultureInfo.InvariantCulture
        );
        /// <summary>
        /// Stage timer used with a using statement. It snapshots the physics counter at creation
        /// and adds the elapsed ticks to its stage on Dispose.
        /// </summary>
        internal readonly struct Scope : IDisposable
        {
            readonly DreamPreparationProfile owner; readonly DreamStage stage;
            readonly long start; readonly long physics;
            internal Scope(DreamPreparationProfile owner, DreamStage stage)
            {
                this.owner = owner; this.stage = stage;
                start = owner.Capture ? Stopwatch.GetTimestamp() : 0;
                physics = owner.ticks[(int)DreamStage.Physics];
            }
            public void Dispose()
            {
                // Grid and ArenaValidation subtract the physics time spent inside them, since
                // Physics already counts it. For example, 10 ms in Grid with 4 ms of queries adds
                // 6 ms to Grid.
                if (owner.Capture) owner.ticks[(int)stage] += Stopwatch.GetTimestamp() - start -
                    (stage == DreamStage.Grid || stage == DreamStage.ArenaValidation
                        ? owner.ticks[(int)DreamStage.Physics] - physics
                        : 0);
            }
        }
    }
}
