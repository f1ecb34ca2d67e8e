/*
 * Starts quick throws for the local player and runs each as a session. QuickThrowService checks
 * player state and progression, mirrors availability and power into the player's ZDO, and on Begin
 * picks an inventory source or a world object and starts the matching session; Disable latches it
 * off after a publication error. QuickThrowSession holds a lease from TelekinesisNetworkManager
 * and each tick waits on the lease phase, ownership and object data, optionally lifts the object,
 * then launches it. End releases what a throw that never launched still holds.
 */
using BepInEx.Logging;
using ElbeTec.Concentration;
using ElbeTec.Core;
using ElbeTec.Effects;
using ElbeTec.Progression;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    internal sealed class QuickThrowService
    {
        internal readonly QuickThrowConfig Config;
        private readonly SorceryPersistence progression;
        private bool failed;
        /// <summary>
        /// The most recently constructed service; Dispose clears it only if no newer one has
        /// replaced it.
        /// </summary>
        internal static QuickThrowService Current { get; private set; }
        /// <summary>
        /// Stays false for the rest of the service's life once Disable has run.
        /// </summary>
        internal bool Operational => !failed && Config.Enabled.Value;

        internal QuickThrowService(QuickThrowConfig config, SorceryPersistence progression)
        {
            Config = config;
            this.progression = progression;
            Current = this;
        }

        private bool Enabled(Player player)
        {
            // Needs local ownership, an enabled network manager, a player free to act, and
            // telekinesis assigned with its quickThrow modifier on; Available also needs
            // telekinesis selected, while the inventory check does not.
            return Operational && PlayerAuthority.IsLocalOwner(player) &&
                TelekinesisNetworkManager.Current && TelekinesisNetworkManager.Current.Config.Enabled.Value &&
                !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() && !player.IsSitting() &&
                progression.IsAwakened(player) && progression.AbilityAssigned(player, "telekinesis") &&
                progression.ModifierEnabled(player, "telekinesis", "quickThrow");
        }

        internal bool Available(Player player)
        {
            return Enabled(player) && progression.SelectedAbility(player) == "telekinesis";
        }

        internal bool InventorySourceEnabled(Player player)
        {
            return Config.InventoryFallbackEnabled.Value && Enabled(player);
        }

        /// <summary>
        /// Writes availability and power only when either differs from the stored value, then
        /// forces the ZDO to be sent.
        /// </summary>
        internal void Publish(Player player)
        {
            if (failed) return;
            if (!PlayerAuthority.IsLocalOwner(player)) return;
            var zdo = player.GetComponent<ZNetView>().GetZDO();
            bool available = Available(player);
            int power = AbilityBalanceRuntime.Power(player, "telekinesis", "quickThrow");
            if (zdo.GetBool("torrorex.utilitysorcery.zdo.telekinesis.quick_throw_available", false) != available ||
                zdo.GetInt("torrorex.utilitysorcery.zdo.telekinesis.quick_throw_power", 0) != power)
            {
                zdo.Set("torrorex.utilitysorcery.zdo.telekinesis.quick_throw_power", power);
                zdo.Set("torrorex.utilitysorcery.zdo.telekinesis.quick_throw_available", available);
                ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
            }
        }

        internal void Disable(System.Exception error, ManualLogSource log)
        {
            // Only the first error is logged; afterwards Operational stays false and Publish does
            // nothing.
            if (failed) return;
            failed = true;
            log.LogError("Quick Throw disabled after state publication failure; ordinary Telekinesis remains available: " + error);
        }

        internal AbilityResult Begin(AbilityContext context, TelekinesisConfig telekinesis)
        {
            // Available already required TelekinesisNetworkManager.Current, and && stops before
            // Ready is read when it is missing.
            if (!Available(context.Player) || !telekinesis.Enabled.Value || !TelekinesisNetworkManager.Current.Ready)
                return AbilityResult.Failed(AbilityFailure.Rejected);
            Publish(context.Player);
            float cost = AbilityBalanceRuntime.Get(context.Player, "telekinesis", "quickThrow").Cost;
            // Compared with true so that a missing concentration service also fails.
            if (ConcentrationService.Current?.CanSpend(context.Player, cost) != true)
            {
                QuickThrowDiagnostics.AttemptFailed("InsufficientConcentration");
                return AbilityResult.Failed(AbilityFailure.InsufficientConcentration);
            }
            // Captured once here and passed to whichever session starts.
            var combat = QuickThrowCombatSettings.Capture(Config);
            if (TelekinesisNetworkManager.Current.InventoryPending)
                return AbilityResult.Failed(AbilityFailure.Rejected);
            var result = QuickThrowTargeting.Resolve(context.Player, Config.SearchRadius.Value,
                out var target, out var aim, out bool noWorldTarget, combat);
            // The rules choose from the world result, whether any world target existed, and the
            // fallback setting whether to try the inventory.
            if (InventoryQuickThrowRules.UseInventory(result.Success, noWorldTarget,
                Config.InventoryFallbackEnabled.Value))
            {
                var inventory = context.Player.GetInventory();
                var slot = InventoryQuickThrowRules.SourceSlot(inventory);
                // A negative x means no source slot exists.
                var candidate = slot.x < 0 ? null : inventory.GetItemAt(slot.x, slot.y);
                QuickThrowDiagnostics.Inventory("Source slot=" + slot.x + "," + slot.y + " grid=" +
                    inventory.GetWidth() + "x" + inventory.GetHeight() + " mainRows=" + (slot.y + 1) + " item=" +
                    ((candidate?.m_dropPrefab) ? candidate.m_dropPrefab.name : "empty") +
                    " stack=" + (candidate?.m_stack ?? 0));
                // The first unmet condition names the failure, in order: recall hooks, camera,
                // empty slot, unsupported item, blocked spawn position.
                string inventoryFailure = RecallService.Current?.Ready != true ? "HooksUnavailable"
                    : !Utils.GetMainCamera() ? "CameraUnavailable"
                    : candidate == null ? "SourceSlotEmpty"
                    : !InventoryQuickThrowExtraction.Eligible(candidate) ? "UnsupportedSource"
                    : !InventoryQuickThrowExtraction.Position(context.Player, candidate.m_dropPrefab, out _) ? "SpawnBlocked" : null;
                if (inventoryFailure == null)
                {
                    context.StartSession(new InventoryQuickThrowSession(context, telekinesis, combat, candidate, slot));
                    return AbilityResult.Succeeded();
                }
                // A rejected inventory source falls through to the world result, which may still
                // succeed.
                QuickThrowDiagnostics.Inventory("Rejected reason=" + inventoryFailure);
            }
            if (!result.Success)
            {
                QuickThrowDiagnostics.AttemptFailed("ItemSelectionFailed:" + result.Failure);
                return result;
            }
            context.StartSession(new QuickThrowSession(context, telekinesis, target, aim, combat));
            return AbilityResult.Succeeded();
        }

        internal void Dispose()
        {
            var player = Player.m_localPlayer;
            // Only the availability flag is cleared; the published power is left as it was.
            if (PlayerAuthority.IsLocalOwner(player))
                player.GetComponent<ZNetView>().GetZDO().Set("torrorex.utilitysorcery.zdo.telekinesis.quick_throw_available", false);
            if (Current == this) Current = null;
        }
    }

    internal sealed class QuickThrowSession : IAbilitySession
    {
        private readonly AbilityContext context;
        private readonly TelekinesisConfig config;
        private TelekinesisTargetAdapter target;
        private ZDOID objectId;
        private readonly string id;
        private readonly System.Guid effectId;
        /// <summary>
        /// requested and prepareRequested make the launch and prepare requests one-shot; loaded
        /// marks that item data and the impact snapshot were taken for the current object.
        /// </summary>
        private bool requested, launched, ended, prepareRequested, loaded;
        private QuickThrowLift lift;
        private TelekinesisItemImpact itemSnapshot;
        /// <summary>
        /// Real time, so the NetworkTimeout check keeps counting while game time is scaled or
        /// paused.
        /// </summary>
        private readonly float started = Time.realtimeSinceStartup;
        private readonly QuickThrowDiagnostics diagnostics;
        public string AbilityId => "telekinesis";
        public bool CapturesScroll => false;
        internal bool Launched => launched;

        internal QuickThrowSession(AbilityContext context, TelekinesisConfig config,
            TelekinesisTargetAdapter target, Vector3 aim, QuickThrowCombatSettings settings,
            string inventoryOperation = null)
        {
            this.context = context;
            this.config = config;
            this.target = target;
            objectId = target.View.GetZDO().m_uid;
            Camera camera = Utils.GetMainCamera();
            if (!camera)
                throw new System.InvalidOperationException("Quick Throw camera became unavailable.");
            Ray selection = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));
            ZDOID combatTarget = QuickThrowCombatTargeting.SelectDetailed(context.Player, selection,
                settings, out string combatReason, out float combatDistance, out float combatAngle);
            // id is parsed with format N below, so Acquire must return a 32-digit GUID string or
            // ParseExact throws.
            id = TelekinesisNetworkManager.Current.Acquire(context.Player, target,
                context.SkillLevel, true, aim, combatTarget, selection.origin, selection.direction,
                inventoryOperation);
            effectId = System.Guid.ParseExact(id, "N");
            diagnostics = new QuickThrowDiagnostics(id);
            diagnostics.Selection(target, combatTarget, combatReason, combatDistance, combatAngle);
            var lease = TelekinesisNetworkManager.Current.Get(id);
            if (lease != null)
            {
                lease.Diagnostics = diagnostics;
                // motion is set by its field initializer before this body runs, although it is
                // declared below.
                lease.Motion = motion;
                diagnostics.Confirm(lease);
            }
        }

        private readonly QuickThrowTargetMotion motion = new QuickThrowTargetMotion();

        public AbilityResult FixedTick(float deltaTime)
        {
            var manager = TelekinesisNetworkManager.Current;
            var lease = manager ? manager.Get(id) : null;
            // Ends on the ended flag, disabled config, lost availability, a missing or released
            // lease, or NetworkTimeout seconds since construction.
            if (ended || !config.Enabled.Value || QuickThrowService.Current?.Available(context.Player) != true ||
                lease == null || lease.Phase == TelekinesisPhase.Released ||
                Time.realtimeSinceStartup - started > config.NetworkTimeout.Value)
                return Fail();
            if (lease.Phase == TelekinesisPhase.Requesting)
                return AbilityResult.Succeeded();
            // The lease may name another object; the session switches once its instance exists and
            // loads it again.
            if (objectId != lease.Object)
            {
                var selected = TelekinesisNetworkObject.Instance(lease.Object);
                if (selected == null) return AbilityResult.Succeeded();
                target = selected;
                objectId = lease.Object;
                loaded = false;
            }
            if (!target.View || !target.View.IsValid()) return Fail();
            // Reattached every tick because the constructor skips this when the lease did not yet
            // exist.
            lease.Diagnostics = diagnostics;
            lease.Motion = motion;
            var combatTarget = QuickThrowCombatTargeting.Find(lease.QuickTarget);
            if (combatTarget)
                motion.Sample(QuickThrowCombatTargeting.Center(combatTarget), combatTarget.GetVelocity(), Time.fixedTime);
            // The session waits until this peer owns the object at the lease's minimum data
            // revision; losing that after loading fails it.
            if (!target.View.IsOwner() || target.View.GetZDO().DataRevision < lease.MinimumRevision)
                return loaded ? Fail() : AbilityResult.Succeeded();
            if (!loaded)
            {
                if (!target.CanControl(context.Player)) return Fail();
                var item = target.Body.GetComponent<ItemDrop>();
                // Item data is reloaded from the ZDO before the snapshot, and any later change to
                // the item fails the throw.
                if (item) ItemDrop.LoadFromZDO(item.m_itemData, target.View.GetZDO(), -1);
                itemSnapshot = new TelekinesisItemImpact(target);
                loaded = true;
            }
            if (!itemSnapshot.Unchanged) return Fail();
            float spendCost = AbilityBalanceRuntime.Get(context.Player, AbilityId, "quickThrow").Cost;
            // Rechecked each tick; a shortfall ends with InsufficientConcentration rather than
            // Rejected.
            if (ConcentrationService.Current?.CanSpend(context.Player, spendCost) != true)
                return AbilityResult.Failed(AbilityFailure.InsufficientConcentration);
            if (lease.Combat.Lift && !requested)
            {
                // Preparation is requested once and the session waits while the lease is still
                // Held; any phase but Preparing then fails. The lift is planned once, permissions
                // are checked each tick from the prepare origin, and Tick returns negative to
                // fail, zero to continue and positive when done, after which the transform is
                // synced.
                if (!prepareRequested)
                {
                    prepareRequested = true;
                    manager.QuickPrepare(id);
                    return AbilityResult.Succeeded();
                }
                if (lease.Phase == TelekinesisPhase.Held)
                    return AbilityResult.Succeeded();
                if (lease.Phase != TelekinesisPhase.Preparing)
                    return Fail();
                if (lift == null)
                {
                    if (!target.CanControl(context.Player) ||
                        !QuickThrowLift.Plan(target, lease.Combat.LiftHeight, out float height))
                        return Fail();
                    lift = new QuickThrowLift(target, height, lease.Combat.LiftTime);
                    AbilityEffectEvents.Emit(AbilityEffectKind.QuickPreparing, context.Player, AbilityId,
                        target.Body, effectId, lease.Combat.LiftTime);
                }
                if (!TelekinesisPermissions.Allowed(context.Player.GetPlayerID(), lease.QuickPrepareOrigin,
                    target.Body.position, lease.Radius, false))
                    return Fail();
                int prepareResult = lift.Tick(target, deltaTime);
                if (prepareResult < 0)
                    return Fail();
                if (prepareResult == 0)
                    return AbilityResult.Succeeded();
                lift.Dispose();
                lift = null;
                target.Body.GetComponent<ZSyncTransform>()?.SyncNow();
            }
            // The allowed reach grows by the lift height when a lift ran, since the object then
            // sits that much higher.
            if (!target.CanControl(context.Player) || !QuickThrowTargeting.Spatial(target,
                context.Player.transform.position, context.Player.GetEyePoint(), lease.QuickRadius +
                (lease.Combat.Lift ? lease.Combat.LiftHeight : 0f), context.Player.GetPlayerID(), lease.Combat, true)) return Fail();
            // Launch is requested once; the throw itself waits until the lease reaches Launching.
            if (!requested)
            {
                requested = true; manager.Launch(id);
            }
            if (lease.Phase != TelekinesisPhase.Launching)
                return AbilityResult.Succeeded();
            var launch = TelekinesisThrowController.Launch(context.Player, context.Skills, config,
                target, System.Guid.ParseExact(id, "N"), lease);
            if (!launch.Success) return launch;
            launched = true;
            manager.Launched(id);
            AbilityEffectEvents.Emit(AbilityEffectKind.QuickThrown, context.Player, AbilityId,
                target.Body, effectId, 0f);
            // After a launch the tick reports Pending instead of Succeeded.
            return AbilityResult.Failed(AbilityFailure.Pending);
        }

        public void Scroll(float direction) { }

        public void End()
        {
            // A second call does nothing. The nested finally blocks still emit Interrupted and
            // release the lease for an unlaunched throw even if disposing the lift throws.
            if (ended) return;
            ended = true;
            if (!launched) diagnostics.Finish("CancelledBeforeLaunch");
            try
            {
                lift?.Dispose();
            }
            finally
            {
                lift = null;
                try
                {
                    if (!launched)
                        AbilityEffectEvents.Emit(AbilityEffectKind.Interrupted, context.Player,
                            AbilityId, target.Body);
                }
                finally
                {
                    if (!launched && TelekinesisNetworkManager.Current)
                        TelekinesisNetworkManager.Current.Release(id);
                }
            }
        }

        private static AbilityResult Fail() => AbilityResult.Failed(AbilityFailure.Rejected);
    }
}
