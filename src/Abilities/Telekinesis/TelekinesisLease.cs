/*
 * Holds the state of one telekinesis hold or throw on a networked object, sends its shared part
 * between peers, and routes native impact damage from moving bodies through telekinesis rules.
 * TelekinesisLease is a mutable record. Only the fields that Write emits cross the network, in a
 * fixed order that Read mirrors, and quick-throw fields are added only for quick leases.
 * TelekinesisNativeImpact patches ImpactEffect collisions in two ways. Its prefix suppresses
 * native handling for preparing quick throws and for item leases. Its transpiler sends each native
 * Damage call through Dispatch, which checks phase, the permission check, PvP and prefab policy
 * against the lease before applying the hit.
 */
using HarmonyLib;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis;

/// <summary>
/// Fields that Write does not send stay local to the peer that set them, and a received lease
/// starts with defaults there. These include start and launch times, split, near-sample, diagnostic
/// and health-log state.
/// </summary>
internal sealed class TelekinesisLease
{
    internal string Id;
    internal ZDOID Object, Character;
    internal long Peer;
    internal long PlayerId;
    internal long PreviousOwner;
    internal TelekinesisPhase Phase;
    internal TelekinesisNetworkState State = new();
    internal int Revision;
    internal float Updated;
    internal float Started;
    internal float LaunchRequestedAt;
    internal float Launched;
    internal int ImpactSequence;
    internal float OutsideSince = -1f;
    internal float Skill, Radius, Mass;
    internal int Power;
    internal Vector3 LastPosition;
    internal float LastPositionAt;
    internal Vector3 Origin;
    internal float HeldSeconds, ConcentrationSpent;
    internal bool Item;
    internal bool Releasing;
    internal float SuspendedAt;
    internal long ResumeOrder;
    internal bool ResumeRejected;
    internal bool Prepared;
    internal bool DamageSent;
    internal bool Destroyed;
    internal uint PreparedRevision;
    internal uint MinimumRevision;
    internal int ItemStack;
    internal int ItemQuality;
    internal float ItemDurability;
    internal byte[] ItemBytes;
    internal bool Quick;
    internal int QuickLevel;
    internal HitData.DamageTypes ThrowDamage;
    internal bool LaunchConfirmed;
    internal bool LaunchChargeSent, LaunchChargeAck;
    internal bool DestroyAfterFlight;
    internal uint LaunchChargeRevision;
    internal int LaunchCount;
    internal float LaunchDurability;
    internal byte[] QueuedImpact;
    internal int QueuedImpactPosition;
    internal float LaunchEvidenceDeadline;
    internal uint LaunchMotionRevision;
    internal Vector3 LaunchMotionOrigin;
    internal bool SplitPending, SplitAcknowledged;
    internal ZDOID SplitChild;
    internal int SplitCount;
    internal uint SplitSourceRevision, SplitChildRevision;
    internal bool InventoryQuickThrow, InventoryRecall;
    internal bool InventoryImpactSettled;
    internal float QuickRadius;
    internal float QuickPower;
    internal float QuickSpeed;
    internal float QuickCost;
    internal Vector3 QuickAim;
    internal QuickThrowCombatSettings Combat;
    internal ZDOID QuickTarget;
    internal string QuickTargetReason = "NoTarget";
    internal Vector3 QuickViewOrigin;
    internal Vector3 QuickViewDirection;
    internal Vector3 QuickPrepareOrigin;
    internal Vector3 QuickMotionVelocity;
    internal Vector3 QuickMotionPosition;
    internal float QuickMotionSampleAt;
    internal float QuickPrepareStarted;
    internal float QuickMotionAt;
    internal float QuickObservedTurn;
    internal uint QuickMotionRevision;
    internal bool QuickLaunchPending;
    internal QuickThrowDiagnostics Diagnostics;
    internal QuickThrowTargetMotion Motion;
    internal QuickThrowPathSample[] NearSamples;
    internal int NearCount, NearSequence;
    internal float NearRequestedAt;
    internal bool NearAttempted, NearPending, NearAuthorized;
    internal bool HealthInitialLogged, HealthLaunchLogged;
    internal string HealthLastDecision;
    internal string FlightRejection;

    /// <summary>
    /// Applies only a positive order equal to the latest ResumeOrder, so answers to older or
    /// unnumbered resume requests are ignored. An acceptance clears ResumeRejected and a refusal
    /// sets it.
    /// </summary>
    internal void ReceiveResumeResult(long order, bool accepted)
    { if (order > 0L && ResumeOrder == order) ResumeRejected = !accepted; }
    /// <summary>
    /// Quick throws carry their own speed. Other throws take the configured limit for their Power.
    /// </summary>
    internal float SpeedLimit(TelekinesisConfig config) => Quick ? QuickSpeed : config.ThrowSpeedLimit(Power);

    /// <summary>
    /// Read must consume these fields in exactly this order. MinimumRevision is sent as a long, and
    /// Read casts it back to uint.
    /// </summary>
    internal void Write(ZPackage package)
    {
        package.Write(Id); package.Write(Object); package.Write(Character); package.Write(Peer);
        package.Write(PlayerId); package.Write(Power); package.Write((int)Phase); package.Write(Revision);
        package.Write(Radius); package.Write(Mass); package.Write(Item); package.Write(HeldSeconds);
        package.Write(ConcentrationSpent); package.Write((long)MinimumRevision);
        package.Write(LaunchConfirmed); package.Write(LaunchCount); package.Write(LaunchDurability);
        package.Write(Quick); package.Write(QuickRadius); package.Write(QuickPower);
        package.Write(QuickSpeed); package.Write(QuickCost); package.Write(QuickAim);
        // Non-quick leases end here, so Read tests Quick before it reads the combat settings,
        // target, prepare origin and reason.
        if (!Quick) return;
        Combat.Write(package);
        package.Write(QuickTarget);
        package.Write(QuickPrepareOrigin);
        package.Write(QuickTargetReason);
    }

    /// <summary>
    /// Updated is stamped with the receiving peer's real-time clock and is not taken from the
    /// sender.
    /// </summary>
    internal static TelekinesisLease Read(ZPackage p)
    {
        var lease = new TelekinesisLease { Id = p.ReadString(), Object = p.ReadZDOID(), Character = p.ReadZDOID(),
            Peer = p.ReadLong(), PlayerId = p.ReadLong(), Power = p.ReadInt(), Phase = (TelekinesisPhase)p.ReadInt(),
            Revision = p.ReadInt(), Radius = p.ReadSingle(), Mass = p.ReadSingle(), Item = p.ReadBool(),
            HeldSeconds = p.ReadSingle(), ConcentrationSpent = p.ReadSingle(), MinimumRevision = (uint)p.ReadLong(),
            LaunchConfirmed = p.ReadBool(), LaunchCount = p.ReadInt(), LaunchDurability = p.ReadSingle(),
            Quick = p.ReadBool(), QuickRadius = p.ReadSingle(), QuickPower = p.ReadSingle(),
            QuickSpeed = p.ReadSingle(), QuickCost = p.ReadSingle(), QuickAim = p.ReadVector3(),
            Updated = Time.realtimeSinceStartup };
        if (!lease.Quick) return lease;
        lease.Combat = QuickThrowCombatSettings.Read(p);
        lease.QuickTarget = p.ReadZDOID();
        lease.QuickPrepareOrigin = p.ReadVector3();
        lease.QuickTargetReason = p.ReadString();
        return lease;
    }
}

[HarmonyLib.HarmonyPatch(typeof(ImpactEffect), nameof(ImpactEffect.OnCollisionEnter))]
internal static class TelekinesisNativeImpact
{
    /// <summary>
    /// For a quick lease that is still Preparing, native collision handling is cancelled before any
    /// relay hears of it. Otherwise the body's impact relay, if it has one, is told first. Native
    /// handling then runs unless the relay is an item, the lease on the nearest parent view is an
    /// item lease, or that ZDO has a pending item request.
    /// </summary>
    private static bool Prefix(ImpactEffect __instance, Collision info)
    {
        Rigidbody body = __instance.GetComponent<Rigidbody>();
        var view = body ? body.GetComponent<ZNetView>() : null;
        TelekinesisLease lease = view && view.IsValid() ? TelekinesisNetworkManager.Locked(view.GetZDO().m_uid) : null;
        if (lease != null && lease.Quick && lease.Phase == TelekinesisPhase.Preparing) return false;
        var relay = TelekinesisImpactHandler.Find(body);
        if (relay) relay.NativeCollision(body, info);
        var parent = body ? body.GetComponentInParent<ZNetView>() : null;
        TelekinesisLease parentLease = parent && parent.IsValid() ? TelekinesisNetworkManager.Locked(parent.GetZDO().m_uid) : null;
        return !(relay && relay.IsItem) && !(parentLease != null && parentLease.Item)
            && !(parent && parent.IsValid() && TelekinesisNetworkManager.PendingItem(parent.GetZDO().m_uid));
    }

    // Replaces each native damage call with Dispatch, passing the impact source along.
    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        // Before each Damage call the stack holds the recipient and the hit. The call is rewritten
        // in place to ldarg.0, which pushes this ImpactEffect, followed by a call to
        // Dispatch(recipient, hit, source). Reusing the instruction object keeps any labels on it,
        // so branches to the old call land on the load. Any count other than two throws during
        // patching.
        System.Reflection.MethodInfo damage = HarmonyLib.AccessTools.Method(
            typeof(IDestructible), nameof(IDestructible.Damage));
        System.Reflection.MethodInfo replacement = HarmonyLib.AccessTools.Method(
            typeof(TelekinesisNativeImpact), nameof(Dispatch));
        int count = 0;
        foreach (HarmonyLib.CodeInstruction instruction in instructions)
        {
            if (!instruction.Calls(damage)) { yield return instruction; continue; }
            instruction.opcode = System.Reflection.Emit.OpCodes.Ldarg_0; instruction.operand = null;
            count++;
            yield return instruction;
            yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, replacement);
        }
        if (count != 2)
            throw new System.InvalidOperationException($"Telekinesis expected two ImpactEffect damage calls; got {count}");
    }

    /// <summary>
    /// Stands in for the native Damage call and applies the hit at the end unless a rule below
    /// drops it.
    /// </summary>
    private static void Dispatch(IDestructible recipient, HitData hit, ImpactEffect source)
    {
        Rigidbody body = source.GetComponent<Rigidbody>();
        // When the body has an impact relay, only damage to the source's own destructible passes
        // here. Hits on other recipients are dropped.
        if (TelekinesisImpactHandler.Find(body)
            && (object)recipient != (object)source.GetComponent<IDestructible>()) return;
        var view = body ? body.GetComponentInParent<ZNetView>() : null;
        TelekinesisLease lease = view && view.IsValid() ? TelekinesisNetworkManager.Locked(view.GetZDO().m_uid) : null;
        // The rules apply only when the body's nearest parent ZDO is under a lease and the
        // recipient is a live component. Without a lease the hit goes through unchanged.
        if (lease != null && recipient is Component component && component)
        {
            // Outside the Held phase, only damage to the object itself passes. The permission
            // check then runs with the lease's player, the hit point and the recipient's position.
            if (lease.Phase != TelekinesisPhase.Held
                && (object)recipient != (object)source.GetComponent<IDestructible>()) return;
            if (!TelekinesisPermissions.Allowed(
                lease.PlayerId, hit.m_point, component.transform.position))
                return;
            // A player is hit only if the thrower's character is found, both players have PvP
            // enabled, and the thrower is not the victim.
            if (component is Player victim)
            {
                GameObject throwerObject = ZNetScene.instance.FindInstance(lease.Character);
                Player thrower = throwerObject ? throwerObject.GetComponent<Player>() : null;
                if (!thrower || !thrower.IsPVPEnabled() || !victim.IsPVPEnabled() || thrower == victim) return;
            }
            else if ((object)recipient != (object)source.GetComponent<IDestructible>()
                && !TelekinesisDamagePolicy.PermittedPrefab(component.gameObject, TelekinesisNetworkManager.Current.Config)) return;
        }
        recipient.Damage(hit);
    }
}
