/*
 * Drives the telekinesis and quick-throw visual effects. It subscribes to ability effect events,
 * keeps one TelekinesisVFXController per player while an effect is active, and moves ended
 * controllers to a capped retiring list so they can fade out. LateUpdate ticks audio, the recall
 * hand, surface glow and all controllers each frame. Every 0.1 s it polls the telekinesis network
 * leases so other peers' grabs and throws become the same Grabbed, QuickPreparing, QuickThrown,
 * Released and Thrown events. Initialize must run before anything happens, and the first exception
 * during a frame shuts the whole system down.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace ElbeTec.Effects
{
    /// <summary>
    /// Order 100 makes this component's LateUpdate run after scripts left at the default order of
    /// 0.
    /// </summary>
    [DefaultExecutionOrder(100)]
    internal sealed class SorceryEffectSystem : MonoBehaviour
    {
        /// <summary>
        /// Reused every frame to collect players whose controller must go, because `active` cannot
        /// be changed while it is being enumerated.
        /// </summary>
        private readonly List<Player> finishedPlayers = new List<Player>();
        /// <summary>
        /// Holds at most one live controller per player, and any new grab or quick prepare for that
        /// player disposes the old one first.
        /// </summary>
        private readonly Dictionary<Player, TelekinesisVFXController> active = new Dictionary<Player, TelekinesisVFXController>();
        /// <summary>
        /// Holds controllers that have ended but are still playing their ending. It never holds
        /// more than 16, and the oldest is disposed first when full.
        /// </summary>
        private readonly List<TelekinesisVFXController> retiring = new List<TelekinesisVFXController>();
        /// <summary>
        /// Lease ids of other peers whose start event has already been emitted. Each entry later
        /// yields exactly one Released or Thrown event when it stops qualifying.
        /// </summary>
        private readonly Dictionary<string, Player> remote = new Dictionary<string, Player>();
        private readonly Dictionary<string, ZNetView> remoteViews = new Dictionary<string, ZNetView>();
        /// <summary>
        /// Scratch list of lease ids to drop after the `remote` enumeration ends.
        /// </summary>
        private readonly List<string> removed = new List<string>();
        /// <summary>
        /// Quick-throw lease ids that already produced a QuickThrown event, so a lease lingering in
        /// Launched or Settling across many polls shows its effect once.
        /// </summary>
        private readonly HashSet<string> quickShown = new HashSet<string>();
        private SorceryParticles particles;
        private SurfaceGlowSystem surfaceGlow;
        private TelekinesisShockwaveVfx shockwave;
        private RecallHandVfx recallHand;
        private AbilityVFXController vfx;
        private Audio.SorceryAudioRegistry audio;
        private Audio.AbilitySFXController sfx;
        private SorceryEffectConfig config;
        private SorceryEffectRegistry registry;
        private ManualLogSource log;
        /// <summary>
        /// Time.unscaledTime at which the next lease poll is due.
        /// </summary>
        private float nextRemotePoll;

        /// <summary>
        /// Creates the particle pool before the recall hand and the ability VFX controller, which
        /// are both built on it. Sound keys registered without a resource, and the aliases, point
        /// at other entries.
        /// </summary>
        internal void Initialize(SorceryEffectConfig config, SorceryEffectRegistry registry, ManualLogSource log)
        {
            this.config = config;
            this.registry = registry;
            this.log = log;
            surfaceGlow = new SurfaceGlowSystem(config, log);
            shockwave = gameObject.AddComponent<TelekinesisShockwaveVfx>();
            shockwave.Initialize(config, log);
            particles = new SorceryParticles(log);
            recallHand = new RecallHandVfx(particles, config, transform, registry.Resolve("telekinesis").Primary);
            ElbeTec.Abilities.Telekinesis.QuickThrowDebugMarker.Particles = particles;
            vfx = new AbilityVFXController(particles, config, registry, transform);
            // From here on OnEvent sees locally raised events as well as those ObserveRemote emits
            // for other peers.
            AbilityEffectEvents.Raised += OnEvent;
            audio = new Audio.SorceryAudioRegistry(log);
            audio.Register("ability_error", "ElbeTec.Assets.error.wav");
            audio.Register("ability_switch", "ElbeTec.Assets.rune_change.wav");
            audio.Register("impulse", "ElbeTec.Assets.impulse.wav");
            audio.Register("recall_flight", "ElbeTec.Assets.recall.wav");
            audio.Register("recall_catch", "ElbeTec.Assets.recall_catch.wav");
            audio.Register("telekinesis_release");
            audio.Register("telekinesis_loop", "ElbeTec.Assets.telekinesis_loop.wav");
            audio.RegisterAlias("telekinesis_throw", "impulse");
            audio.RegisterAlias("quick_throw_launch", "impulse");
            audio.RegisterAlias("quick_throw_prepare", "telekinesis_loop");
            audio.Register("shift_cast");
            sfx = new Audio.AbilitySFXController(audio, config, gameObject, log);
        }

        private void OnEvent(AbilityEffectEvent message)
        {
            // A state change triggers an immediate poll instead of waiting for the next 0.1 s
            // tick, and it carries no player to handle itself.
            if (message.Kind == AbilityEffectKind.TelekinesisStateChanged)
            {
                ObserveRemote();
                return;
            }
            // Unity's null check also rejects players that have been destroyed.
            if (!message.Player)
            {
                return;
            }
            // Quick-prepare visuals appear only when a quick-throw service exists and its
            // EnableVfx setting is on. Any existing controller for the player is replaced by one
            // built with the final flag set to true.
            if (message.Kind == AbilityEffectKind.QuickPreparing && message.Body &&
                (ElbeTec.Abilities.Telekinesis.QuickThrowService.Current?.Config.EnableVfx.Value ?? false))
            {
                AbilityEffectDefinition quickDefinition = registry.Resolve(message.AbilityId);
                if (quickDefinition != null)
                {
                    if (active.TryGetValue(message.Player, out TelekinesisVFXController quickController))
                    {
                        quickController.Dispose();
                        active.Remove(message.Player);
                    }
                    active[message.Player] = new TelekinesisVFXController(message.Player, message.Body, particles, config,
                        quickDefinition, transform, true);
                }
            }
            // A quick throw drops the player's live controller, then builds a fresh controller
            // that immediately plays its quick ending and lives only in the retiring list.
            if (message.Kind == AbilityEffectKind.QuickThrown && message.Body &&
                (ElbeTec.Abilities.Telekinesis.QuickThrowService.Current?.Config.EnableVfx.Value ?? false))
            {
                if (active.TryGetValue(message.Player, out TelekinesisVFXController activeQuick))
                {
                    activeQuick.Dispose();
                    active.Remove(message.Player);
                }
                AbilityEffectDefinition quickDefinition = registry.Resolve(message.AbilityId);
                if (quickDefinition != null)
                {
                    TelekinesisVFXController quickController = new TelekinesisVFXController(message.Player, message.Body,
                        particles, config, quickDefinition, transform, false);
                    quickController.QuickEnd();
                    // When 16 controllers are retiring, the oldest at index 0 is disposed before
                    // the add, so the count stays at 16.
                    if (retiring.Count >= 16)
                    {
                        retiring[0].Dispose();
                        retiring.RemoveAt(0);
                    }
                    retiring.Add(quickController);
                }
            }
            // A grab also disposes any retiring controller on the same body, so a re-grabbed
            // object does not show its old ending alongside the new hold effect.
            if (message.Kind == AbilityEffectKind.Grabbed && message.Body)
            {
                if (active.TryGetValue(message.Player, out TelekinesisVFXController oldController))
                {
                    oldController.Dispose();
                    active.Remove(message.Player);
                }
                // Iterates backwards so RemoveAt does not shift unvisited entries.
                for (int index = retiring.Count - 1; index >= 0; index--)
                {
                    if (retiring[index].Body == message.Body)
                    {
                        retiring[index].Dispose();
                        retiring.RemoveAt(index);
                    }
                }
                AbilityEffectDefinition definition = registry.Resolve(message.AbilityId);
                if (definition != null)
                {
                    active[message.Player] = new TelekinesisVFXController(message.Player, message.Body, particles, config, definition,
                        transform, false);
                }
            }
            // Only Thrown passes true to End. A player with no live controller is ignored, and an
            // ended controller moves to retiring rather than being disposed, under the same cap of
            // 16.
            if (message.Kind == AbilityEffectKind.Released || message.Kind == AbilityEffectKind.Interrupted ||
                message.Kind == AbilityEffectKind.Thrown)
            {
                if (active.TryGetValue(message.Player, out TelekinesisVFXController controller))
                {
                    active.Remove(message.Player);
                    controller.End(message.Kind == AbilityEffectKind.Thrown);
                    if (retiring.Count >= 16)
                    {
                        retiring[0].Dispose();
                        retiring.RemoveAt(0);
                    }
                    retiring.Add(controller);
                }
            }
        }

        private void LateUpdate()
        {
            // Config is null before Initialize and after Shutdown, so this turns the frame into a
            // no-op.
            if (config == null)
            {
                return;
            }
            try
            {
                sfx?.Tick();
                recallHand?.Tick();
                // Uses unscaled time so polling keeps going when the time scale changes. For
                // example, a poll at 10.00 sets the next one for 10.10, and frames in between skip
                // it.
                if (Time.unscaledTime >= nextRemotePoll)
                {
                    nextRemotePoll = Time.unscaledTime + 0.1f;
                    ObserveRemote();
                }
                surfaceGlow?.Tick();
                // Tick runs before the checks, and players that were destroyed or whose controller
                // reports Finished are removed after the loop.
                finishedPlayers.Clear();
                foreach (KeyValuePair<Player, TelekinesisVFXController> item in active)
                {
                    item.Value.Tick();
                    if (!item.Key || item.Value.Finished)
                    {
                        finishedPlayers.Add(item.Key);
                    }
                }
                foreach (Player finished in finishedPlayers)
                {
                    active[finished].Dispose();
                    active.Remove(finished);
                }
                // Backward loop so finished controllers can be removed in place.
                for (int index = retiring.Count - 1; index >= 0; index--)
                {
                    retiring[index].Tick();
                    if (retiring[index].Finished)
                    {
                        retiring[index].Dispose();
                        retiring.RemoveAt(index);
                    }
                }
            }
            catch (Exception exception)
            {
                // Shutdown clears and nulls everything it touches, so the second Shutdown caused
                // by OnDisable when enabled is set to false does no harm.
                log.LogWarning("Sorcery effects disabled after presentation failure: " + exception);
                Shutdown();
                enabled = false;
            }
        }

        /// <summary>
        /// Runs in two phases. First it ends tracked remote leases that no longer qualify, and
        /// then, if the network and scene are ready, it starts effects for newly qualifying leases
        /// of other peers. Both phases report through AbilityEffectEvents.Emit rather than touching
        /// controllers directly.
        /// </summary>
        private void ObserveRemote()
        {
            ElbeTec.Abilities.Telekinesis.TelekinesisNetworkManager network =
                ElbeTec.Abilities.Telekinesis.TelekinesisNetworkManager.Current;
            removed.Clear();
            foreach (KeyValuePair<string, Player> item in remote)
            {
                ElbeTec.Abilities.Telekinesis.TelekinesisLease lease =
                    network ? network.Get(item.Key) : null;
                // A tracked lease ends when it is gone or outside Held, Launching or Preparing. It
                // also ends when its player is missing, dead or teleporting, when its object view
                // is missing or invalid, or when that object is no longer owned by the lease's
                // peer.
                if (lease == null ||
                    ((lease.Phase != ElbeTec.Abilities.Telekinesis.TelekinesisPhase.Held &&
                     lease.Phase != ElbeTec.Abilities.Telekinesis.TelekinesisPhase.Launching &&
                     lease.Phase != ElbeTec.Abilities.Telekinesis.TelekinesisPhase.Preparing) ||
                        !item.Value || item.Value.IsDead() || item.Value.IsTeleporting() ||
                        !remoteViews.TryGetValue(item.Key, out ZNetView itemObject) || !itemObject ||
                        !itemObject.IsValid() || itemObject.GetZDO().GetOwner() != lease.Peer))
                {
                    // Thrown is emitted only for a non-quick lease that reached Launched or
                    // Settling. A vanished lease or a quick lease always ends as Released.
                    AbilityEffectEvents.Emit(lease != null && !lease.Quick &&
                        (lease.Phase == ElbeTec.Abilities.Telekinesis.TelekinesisPhase.Launched ||
                         lease.Phase == ElbeTec.Abilities.Telekinesis.TelekinesisPhase.Settling) ?
                        AbilityEffectKind.Thrown : AbilityEffectKind.Released, item.Value, "telekinesis");
                    removed.Add(item.Key);
                }
            }
            // Removal waits until the enumeration above has finished.
            foreach (string id in removed)
            {
                remote.Remove(id);
                remoteViews.Remove(id);
            }
            // The cleanup above still runs when the network is not ready, but no new remote
            // effects can start.
            if (!network || !network.Ready || !ZNetScene.instance)
            {
                return;
            }
            // Forgets ids whose lease vanished or reached Released, so the set does not grow
            // without bound.
            quickShown.RemoveWhere(id =>
            {
                ElbeTec.Abilities.Telekinesis.TelekinesisLease lease = network.Get(id);
                return lease == null ||
                    lease.Phase == ElbeTec.Abilities.Telekinesis.TelekinesisPhase.Released;
            });
            // Quick leases get two independent checks. In Preparing they become tracked with a
            // QuickPreparing event, and in Launched or Settling they get a one-time QuickThrown.
            // Leases owned by this peer are skipped in both.
            foreach (ElbeTec.Abilities.Telekinesis.TelekinesisLease lease in network.Leases.Values)
            {
                if (lease.Quick)
                {
                    if (lease.Peer != ZNet.GetUID() &&
                        lease.Phase == ElbeTec.Abilities.Telekinesis.TelekinesisPhase.Preparing &&
                        !remote.ContainsKey(lease.Id))
                    {
                        GameObject characterObject = ZNetScene.instance.FindInstance(lease.Character);
                        GameObject preparedObject = ZNetScene.instance.FindInstance(lease.Object);
                        Player characterPlayer = characterObject ? characterObject.GetComponent<Player>() : null;
                        Rigidbody preparedBody = preparedObject ? preparedObject.GetComponent<Rigidbody>() : null;
                        ZNetView preparedView = preparedBody ? preparedBody.GetComponent<ZNetView>() : null;
                        // The effect starts only when the prepared object is owned by the lease's
                        // peer and its ZDO DataRevision has reached the lease's MinimumRevision.
                        if (characterPlayer && !characterPlayer.IsDead() && !characterPlayer.IsTeleporting() &&
                            preparedView && preparedView.IsValid() && preparedView.GetZDO().GetOwner() == lease.Peer &&
                            preparedView.GetZDO().DataRevision >= lease.MinimumRevision)
                        {
                            remote.Add(lease.Id, characterPlayer);
                            remoteViews.Add(lease.Id, preparedView);
                            AbilityEffectEvents.Emit(AbilityEffectKind.QuickPreparing, characterPlayer, "telekinesis", preparedBody);
                        }
                    }
                    if (lease.Peer != ZNet.GetUID() && !quickShown.Contains(lease.Id) &&
                        (lease.Phase == ElbeTec.Abilities.Telekinesis.TelekinesisPhase.Launched ||
                         lease.Phase == ElbeTec.Abilities.Telekinesis.TelekinesisPhase.Settling))
                    {
                        GameObject characterObject = ZNetScene.instance.FindInstance(lease.Character);
                        Player characterPlayer = characterObject ? characterObject.GetComponent<Player>() : null;
                        GameObject localObject = ZNetScene.instance.FindInstance(lease.Object);
                        Rigidbody localBody = localObject ? localObject.GetComponent<Rigidbody>() : null;
                        ZNetView localView = localBody ? localBody.GetComponent<ZNetView>() : null;
                        if (characterPlayer && !characterPlayer.IsDead() && !characterPlayer.IsTeleporting() &&
                            localView && localView.IsValid() && localView.GetZDO().GetOwner() == lease.Peer &&
                            localView.GetZDO().DataRevision >= lease.MinimumRevision)
                        {
                            quickShown.Add(lease.Id);
                            AbilityEffectEvents.Emit(AbilityEffectKind.QuickThrown, characterPlayer,
                                "telekinesis", localBody);
                        }
                    }
                    // Quick leases never fall through to the held-object path below.
                    continue;
                }
                // This peer's own leases and leases already tracked are skipped, which prevents a
                // second Grabbed for the same lease.
                if (lease.Peer == ZNet.GetUID() || remote.ContainsKey(lease.Id))
                {
                    continue;
                }
                // Only Held and Launching start a remote hold effect, although the end check above
                // also keeps Preparing alive.
                if (lease.Phase != ElbeTec.Abilities.Telekinesis.TelekinesisPhase.Held &&
                    lease.Phase != ElbeTec.Abilities.Telekinesis.TelekinesisPhase.Launching)
                {
                    continue;
                }
                GameObject characterInstance = ZNetScene.instance.FindInstance(lease.Character);
                Player player = characterInstance ? characterInstance.GetComponent<Player>() : null;
                GameObject itemInstance = ZNetScene.instance.FindInstance(lease.Object);
                Rigidbody body = itemInstance ? itemInstance.GetComponent<Rigidbody>() : null;
                ZNetView view = itemInstance ? itemInstance.GetComponent<ZNetView>() : null;
                if (!player || player.IsDead() || player.IsTeleporting() || !body || !view || !view.IsValid())
                {
                    continue;
                }
                ZDO entity = view.GetZDO();
                // Applies the same ownership and revision gate as the quick path before tracking
                // the lease and emitting Grabbed.
                if (entity.GetOwner() == lease.Peer && entity.DataRevision >= lease.MinimumRevision)
                {
                    remote.Add(lease.Id, player);
                    remoteViews.Add(lease.Id, view);
                    AbilityEffectEvents.Emit(AbilityEffectKind.Grabbed, player, "telekinesis", body);
                }
            }
        }

        /// <summary>
        /// Unsubscribes first so no event can create a controller mid-teardown. It disposes
        /// controllers before the particle pool they were built with, and nulls config last so
        /// LateUpdate stops. Every step tolerates repeated calls.
        /// </summary>
        internal void Shutdown()
        {
            AbilityEffectEvents.Raised -= OnEvent;
            if (shockwave)
            {
                shockwave.Shutdown();
                Destroy(shockwave);
                shockwave = null;
            }
            foreach (TelekinesisVFXController controller in active.Values)
            {
                controller.Dispose();
            }
            active.Clear();
            foreach (TelekinesisVFXController controller in retiring)
            {
                controller.Dispose();
            }
            retiring.Clear();
            remote.Clear();
            remoteViews.Clear();
            quickShown.Clear();
            surfaceGlow?.Dispose();
            surfaceGlow = null;
            sfx?.Dispose();
            sfx = null;
            audio?.Dispose();
            audio = null;
            vfx?.Dispose();
            vfx = null;
            ElbeTec.Abilities.Telekinesis.QuickThrowDebugMarker.Particles = null;
            recallHand?.Dispose();
            recallHand = null;
            particles?.Dispose();
            particles = null;
            config = null;
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        /// <summary>
        /// Disabling tears everything down, and re-enabling alone restores nothing because config
        /// stays null until Initialize runs again.
        /// </summary>
        private void OnDisable()
        {
            Shutdown();
        }
    }
}
