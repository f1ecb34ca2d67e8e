/*
 * Binds the Quick Throw settings to a BepInEx config file and keeps a per-operation record of
 * combat diagnostics. Most tuning floats go through Bind, which registers them with
 * ConfigBindings.Server and a FiniteRange that maps NaN or infinity back to the entry's default. A
 * few switches that only affect the local player (launch accent, logging, diagnostics, debug
 * markers) use file.Bind directly. QuickThrowDiagnostics is created per operation, copies the
 * logging and marker switches once, and is fed in stages: Selection, Confirm, Launch, ActualLaunch
 * and Finish. Flags make the last four act at most once each, and ActualLaunch logs nothing until
 * Launch has stored the aim.
 */
using BepInEx.Configuration;
using ElbeTec.Core;
using System;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    /// <summary>
    /// Holds every Quick Throw entry; all of them are read through .Value by other code at use
    /// time.
    /// </summary>
    internal sealed class QuickThrowConfig
    {
        /// <summary>
        /// Boolean switches; entries bound with ConfigBindings.Server and entries bound with
        /// file.Bind share this one declaration.
        /// </summary>
        internal readonly ConfigEntry<bool> Enabled, EnableVfx, DebugLogging, InventoryFallbackEnabled,
            TargetAssistEnabled, PredictionEnabled, SteeringEnabled, PreLaunchLiftEnabled,
            ImprovedLineOfSightEnabled, NearMissAssistEnabled, NearMissSmallTargetOnly,
            CombatDiagnostics, CombatDebugVisuals;
        internal readonly ConfigEntry<float> HoldThreshold, SearchRadius, SkillGain,
            TargetAssistAngle, TargetAssistRange, MaxPredictionTime, SteeringDuration,
            SteeringMaxTurnRate, SteeringMassInfluence, SteeringMaximumTotalAngle,
            CloseRangeSteeringDistance, CloseRangeSteeringMultiplier, TargetOcclusionGrace,
            NearMissTolerance, NearMissMaxTolerance, SmallTargetMaxRadius,
            SteeringMaxTargetDistance, PreLaunchLiftHeight, PreLaunchLiftDuration;
        internal readonly ConfigEntry<int> UnlockCost;
        /// <summary>
        /// Each key is bound in the "QuickThrow" section. Float keys get their default plus an
        /// inclusive min/max range, so for example SearchRadius defaults to 10 and is kept within 1
        /// to 30.
        /// </summary>
        internal QuickThrowConfig(ConfigFile file)
        {
            Enabled = ConfigBindings.Server(file, "QuickThrow", "Enabled", true, "Enable Quick Throw.");
            InventoryFallbackEnabled = ConfigBindings.Server(file, "QuickThrow", "InventoryFallbackEnabled", true,
                "Use one item from the bottom-right main inventory cell when no world target is available.");
            HoldThreshold = Bind(file, nameof(HoldThreshold), 0.7f, .1f, 5f, "Ability key hold duration in seconds.");
            SearchRadius = Bind(file, nameof(SearchRadius), 10f, 1f, 30f, "Search radius from player to closest object surface.");
            SkillGain = Bind(file, "SkillGain", 1f, 0f, 100f, "Native Telekinesis XP per successful Quick Throw, including misses.");
            // An int range cannot hold NaN or infinity, so the plain AcceptableValueRange is
            // enough here without FiniteRange.
            UnlockCost = ConfigBindings.Server(file, "QuickThrow", "UnlockCost", 5,
                new ConfigDescription("Weightless Dust required to learn Quick Throw.", new AcceptableValueRange<int>(1, 100)));
            // These entries use file.Bind rather than ConfigBindings.Server and only change local
            // logging or visuals.
            EnableVfx = file.Bind("QuickThrow", nameof(EnableVfx), true, "Show the local cyan launch accent.");
            DebugLogging = file.Bind("QuickThrow", nameof(DebugLogging), false, "Log Quick Throw request failures.");
            CombatDiagnostics = file.Bind("QuickThrow", "CombatDiagnostics", false,
                "Log one operation's selection, authorization, launch and final combat result.");
            CombatDebugVisuals = file.Bind("QuickThrow", "CombatDebugVisuals", false,
                "Brief local markers for authorized targets and predicted/closest points.");
            TargetAssistEnabled = ConfigBindings.Server(file, "QuickThrow", nameof(TargetAssistEnabled), true, "Select a legal enemy near the crosshair.");
            TargetAssistAngle = Bind(file, nameof(TargetAssistAngle), 12f, 1f, 30f, "Maximum assist cone angle in degrees.");
            TargetAssistRange = Bind(file, nameof(TargetAssistRange), 30f, 1f, 60f, "Maximum assist range in metres.");
            PredictionEnabled = ConfigBindings.Server(file, "QuickThrow", nameof(PredictionEnabled), true, "Lead a moving assisted target.");
            MaxPredictionTime = Bind(file, nameof(MaxPredictionTime), 1f, .05f, 2f, "Maximum prediction horizon in seconds.");
            SteeringEnabled = ConfigBindings.Server(file, "QuickThrow", nameof(SteeringEnabled), true, "Allow brief limited steering toward the original assisted target.");
            SteeringDuration = Bind(file, nameof(SteeringDuration), .7f, .05f, 1f, "Maximum steering duration in seconds.");
            SteeringMaxTurnRate = Bind(file, nameof(SteeringMaxTurnRate), 50f, 1f, 90f, "Maximum correction degrees per second at reference mass.");
            SteeringMassInfluence = Bind(file, nameof(SteeringMassInfluence), .35f, 0f, 1f, "Exponent applied to launch mass response for steering only.");
            SteeringMaximumTotalAngle = Bind(file, nameof(SteeringMaximumTotalAngle), 35f, 0f, 90f, "Cumulative applied steering angle budget in degrees.");
            CloseRangeSteeringDistance = Bind(file, nameof(CloseRangeSteeringDistance), 6f, 0f, 10f, "Distance allowing a bounded increase in steering rate.");
            CloseRangeSteeringMultiplier = Bind(file, nameof(CloseRangeSteeringMultiplier), 1.25f, 1f, 2f, "Close-range rate multiplier; total angle budget still applies.");
            TargetOcclusionGrace = Bind(file, nameof(TargetOcclusionGrace), .12f, 0f, .3f, "Retain an authorized ID briefly while occluded; never steer without LOS.");
            NearMissAssistEnabled = ConfigBindings.Server(file, "QuickThrow", nameof(NearMissAssistEnabled), true, "Authorize a close contact with the original assisted target using server geometry.");
            NearMissTolerance = Bind(file, nameof(NearMissTolerance), .3f, 0f, .35f, "Additional surface gap allowed for an assisted contact.");
            // Both near-miss tolerances are limited to at most .35 by their ranges.
            // QuickThrowNearMissGeometry.Permitted also enforces the same .35 limit in code.
            NearMissMaxTolerance = Bind(file, nameof(NearMissMaxTolerance), .35f, 0f, .35f, "Server hard cap on assisted surface gap.");
            NearMissSmallTargetOnly = ConfigBindings.Server(file, "QuickThrow", nameof(NearMissSmallTargetOnly), true,
                "Restrict assisted close contacts to small target colliders.");
            SmallTargetMaxRadius = Bind(file, nameof(SmallTargetMaxRadius), .7f, .05f, 1.5f, "Maximum actual target capsule radius for small-target assist.");
            SteeringMaxTargetDistance = Bind(file, nameof(SteeringMaxTargetDistance), 30f, 1f, 60f, "Maximum lock distance from flying object.");
            PreLaunchLiftEnabled = ConfigBindings.Server(file, "QuickThrow", nameof(PreLaunchLiftEnabled), true, "Prepare a short collision-checked vertical lift.");
            PreLaunchLiftHeight = Bind(file, nameof(PreLaunchLiftHeight), 1.2f, .1f, 2f, "Maximum vertical lift relative to original body position.");
            PreLaunchLiftDuration = Bind(file, nameof(PreLaunchLiftDuration), .18f, .08f, .5f, "Preparation movement duration in seconds.");
            ImprovedLineOfSightEnabled = ConfigBindings.Server(file, "QuickThrow", "ImprovedLineOfSightEnabled", true, "Check visible object surfaces and a safe lift corridor around minor terrain obstruction.");
        }
        /// <summary>
        /// Shared helper for every float entry. The entry's own default becomes the FiniteRange
        /// fallback.
        /// </summary>
        private static ConfigEntry<float> Bind(ConfigFile file, string key, float value, float min, float max, string description) => ConfigBindings.Server(file, "QuickThrow", key, value,
            new ConfigDescription(description, new FiniteRange(min, max, value)));
        /// <summary>
        /// Extends the usual range check to non-finite floats. For example, a SearchRadius of NaN
        /// fails IsValid, and Clamp returns the default 10 instead of a value clamped from NaN. A
        /// finite 50 is clamped by the base range to 30.
        /// </summary>
        private sealed class FiniteRange : AcceptableValueRange<float>
        {
            private readonly float fallback;
            internal FiniteRange(float min, float max, float fallback) : base(min, max) { this.fallback = fallback; }
            /// <summary>
            /// Anything that is not a boxed float is invalid, and so is any non-finite float.
            /// </summary>
            public override bool IsValid(object value) => value is float v && TelekinesisBalance.Finite(v) && base.IsValid(value);
            public override object Clamp(object value) => value is float v && TelekinesisBalance.Finite(v) ? base.Clamp(value) : fallback;
        }
    }

    /// <summary>
    /// One instance per Quick Throw operation. An instance only writes when its own flags are set.
    /// </summary>
    internal sealed class QuickThrowDiagnostics
    {
        /// <summary>
        /// Callers write these public fields during flight. Finish reports them in its result line.
        /// </summary>
        internal float SteeringSeconds, Turn;
        internal string SteeringStop = "NotStarted";
        /// <summary>
        /// Starts at positive infinity, so Finish prints infinity if no gap was ever stored.
        /// </summary>
        internal float ClosestDistance = float.PositiveInfinity;
        internal Vector3 Closest;
        private readonly string id;
        private readonly bool logging, visuals;
        private bool finished, confirmed, aimRecorded, launchLogged, visualFailed;
        private Vector3 direct, predicted, expected;
        private float flightTime;
        private string predictionReason;
        /// <summary>
        /// If there is no current QuickThrowService or config, the null-conditional comparisons
        /// give false and both logging and visuals stay off for the whole life of this instance.
        /// </summary>
        internal QuickThrowDiagnostics(string id)
        {
            QuickThrowConfig config = QuickThrowService.Current?.Config;
            logging = config?.CombatDiagnostics.Value == true;
            visuals = config?.CombatDebugVisuals.Value == true;
            this.id = id;
        }
        /// <summary>
        /// item and item.Body are dereferenced for the log text, so they must not be null.
        /// </summary>
        internal void Selection(TelekinesisTargetAdapter item, ZDOID target, string reason, float distance, float angle)
            => Log($"Selection item={item.Body.name} mass={item.Body.mass} proposed={target} reason={reason} distance={distance} angle={angle}");
        internal void Confirm(TelekinesisLease lease)
        {
            // Logs authorization at most once per operation, and never for a lease already
            // Released.
            if (confirmed || lease.Phase == TelekinesisPhase.Released) return;
            confirmed = true;
            Log($"Authorization target={lease.QuickTarget} reason={lease.QuickTargetReason}");
            // A marker is drawn at the target's center only when Find returns a live Character.
            Character target = QuickThrowCombatTargeting.Find(lease.QuickTarget);
            if (target) Mark(QuickThrowCombatTargeting.Center(target));
        }
        /// <summary>
        /// Only the first call is stored. Later calls are ignored, so the logged aim always
        /// reflects the first recorded launch.
        /// </summary>
        internal void Launch(Vector3 direct, Vector3 predicted, float time, Vector3 speed, string reason)
        {
            if (aimRecorded) return;
            aimRecorded = true;
            this.direct = direct; this.predicted = predicted; flightTime = time; expected = speed; predictionReason = reason;
            Mark(predicted);
        }
        /// <summary>
        /// Needs an earlier Launch call, because the log line combines the stored aim with the
        /// observed velocity. The sample label defaults to the first-physics-step source.
        /// </summary>
        internal void ActualLaunch(Vector3 velocity, string sample = "FirstIntegratedFixedUpdate")
        {
            if (launchLogged || !aimRecorded) return;
            launchLogged = true;
            Log("Launch aim=" + direct + " lead=" + predicted + " flightTime=" + flightTime +
                " expectedVelocity=" + expected + " observedVelocity=" + velocity + " sample=" + sample + " reason=" + predictionReason);
        }
        /// <summary>
        /// The result is logged once. A "NearMiss" result also marks the closest recorded point.
        /// </summary>
        internal void Finish(string reason)
        {
            if (finished) return;
            finished = true;
            Log("Result=" + reason + " steeringSeconds=" + SteeringSeconds + " turn=" + Turn +
                " steeringStop=" + SteeringStop + " closestSurfaceGap=" + ClosestDistance + " closestPoint=" + Closest);
            if (reason == "NearMiss") Mark(Closest);
        }
        /// <summary>
        /// After the first marker exception, visualFailed turns markers off for the rest of this
        /// instance. Non-finite points are skipped without trying to draw them.
        /// </summary>
        internal void Mark(Vector3 point)
        {
            if (!visuals || visualFailed || !TelekinesisThrowMath.Finite(point)) return;
            try { QuickThrowDebugMarker.Show(point); }
            catch (Exception e) { visualFailed = true; TelekinesisNetworkManager.Current?.Log?.LogWarning("QuickThrow diagnostic marker failed: " + e.Message); }
        }
        private void Log(string message)
        {
            if (logging) TelekinesisNetworkManager.Current?.Log?.LogInfo("QuickThrow combat " + id + " " + message);
        }
        /// <summary>
        /// Static helper that reads the current config on every call, unlike the instance flags
        /// captured at construction. It logs only for leases flagged Quick.
        /// </summary>
        internal static void Server(TelekinesisLease lease, string message)
        {
            if (lease.Quick && QuickThrowService.Current?.Config.CombatDiagnostics.Value == true)
                TelekinesisNetworkManager.Current?.Log?.LogInfo("QuickThrow combat " + lease.Id + " server " + message);
        }
        /// <summary>
        /// Builds a throwaway instance under a fresh 32-hex-digit GUID ("N" format) so the failure
        /// shows up as a Result line with default steering values.
        /// </summary>
        internal static void AttemptFailed(string reason)
        {
            if (QuickThrowService.Current?.Config.CombatDiagnostics.Value == true)
                new QuickThrowDiagnostics(Guid.NewGuid().ToString("N")).Finish(reason);
        }
        /// <summary>
        /// Inventory messages are logged when either CombatDiagnostics or DebugLogging is on.
        /// </summary>
        internal static void Inventory(string message)
        {
            QuickThrowConfig config = QuickThrowService.Current?.Config;
            if ((config?.CombatDiagnostics.Value == true) || (config?.DebugLogging.Value == true))
                TelekinesisNetworkManager.Current?.Log?.LogInfo("QuickThrow inventory " + message);
        }
    }
}
