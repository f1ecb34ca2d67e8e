/*
 * Adds a stone-ring attack to a bear creature in a networked game. Config entries bound through a
 * ConfigFile drive a per-creature MonoBehaviour. On the peer that owns the bear's ZDO, it picks a
 * sensed player, places stones around them and publishes the cast state to the ZDO and by RPC.
 * Each other peer reads that state, shows it and acknowledges if its player is nearby. The
 * target's acknowledgement makes the owner start the bear's native slam. A Harmony postfix reports
 * the slam's impact, which schedules the launch, after which the owner flies the stones, damages
 * players and ends the cast with a cooldown stored on the ZDO. A second patch suppresses the
 * creature AI while a cast holds it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using ElbeTec.Core;
using UnityEngine;

namespace ElbeTec.Creatures
{
    /// <summary>
    /// Balance entries go through ConfigBindings.Server in the "RunicBear" section, while the sound
    /// entries are bound locally; every value is read at use time.
    /// </summary>
    internal sealed class RunicBearConfig
    {
        const string Section = "RunicBear";

        internal readonly ConfigEntry<bool> Enabled;
        internal readonly ConfigEntry<bool> StoneRingEnabled;
        internal readonly ConfigEntry<bool> PassiveVFXEnabled;
        internal readonly ConfigEntry<bool> SlowEnabled;
        internal readonly ConfigEntry<bool> SlowVFXEnabled;
        internal readonly ConfigEntry<float> SlowPercent;
        internal readonly ConfigEntry<float> SpawnChance;
        internal readonly ConfigEntry<float> MinDistance;
        internal readonly ConfigEntry<float> MaxDistance;
        internal readonly ConfigEntry<float> Cooldown;
        internal readonly ConfigEntry<float> CastTime;
        internal readonly ConfigEntry<float> Radius;
        internal readonly ConfigEntry<float> Damage;
        internal readonly ConfigEntry<float> Speed;
        internal readonly ConfigEntry<float> MaxFlightTime;
        internal readonly ConfigEntry<int> Count;
        internal readonly ConfigEntry<bool> AmbientSoundEnabled;
        internal readonly ConfigEntry<float> AmbientSoundDistance;
        internal readonly ConfigEntry<float> AmbientSoundVolume;
        internal readonly ConfigEntry<float> RingSoundVolume;

        /// <summary>
        /// Float balance entries use Number, so each gets the shared description and its own
        /// min/max range.
        /// </summary>
        internal RunicBearConfig(ConfigFile file)
        {
            Enabled = ConfigBindings.Server(file, Section, "Enabled", true,
                "Enable replacement of natural Black Forest Bjorn spawns; existing creatures are retained.");
            StoneRingEnabled = ConfigBindings.Server(file, Section, "StoneRingEnabled", true,
                "Enable the additional combat attack.");
            PassiveVFXEnabled = ConfigBindings.Server(file, Section, "PassiveVfxEnabled", true,
                "Enable subtle cyan particles.");
            SlowEnabled = ConfigBindings.Server(file, Section, "StoneRingSlowEnabled", true,
                "Bind only the ring target during the cast/flight. Disabling also removes active bindings.");
            SlowPercent = Number(file, "StoneRingSlowPercent", 90, 0, 99);
            SlowVFXEnabled = ConfigBindings.Server(file, Section, "StoneRingSlowVfxEnabled", true,
                "Show cyan foot particles/glow on bound players.");
            // These four entries use file.Bind directly under "RunicBearVisual" rather than
            // ConfigBindings.Server, so each peer keeps its own sound settings.
            AmbientSoundEnabled = file.Bind("RunicBearVisual", "AmbientSoundEnabled", true,
                "Local continuous spatial bear ambience.");
            AmbientSoundDistance = file.Bind("RunicBearVisual", "AmbientSoundDistance", 30f,
                new ConfigDescription("Local ambient audible range in metres.", new AcceptableValueRange<float>(1f, 100f)));
            AmbientSoundVolume = file.Bind("RunicBearVisual", "AmbientSoundVolume", 0.35f,
                new ConfigDescription("Local ambient volume.", new AcceptableValueRange<float>(0f, 1f)));
            RingSoundVolume = file.Bind("RunicBearVisual", "RingSoundVolume", 0.4f,
                new ConfigDescription("Local ring preparation and impulse volume.", new AcceptableValueRange<float>(0f, 1f)));
            SpawnChance = Number(file, "SpawnChance", 25, 0, 100);
            MinDistance = Number(file, "StoneRingMinDistance", 5, 0, 50);
            // The min and max ranges overlap, so the order between them is only checked in
            // ValidDistances: Min 20 with Max 15 passes both ranges but disables the attack.
            MaxDistance = Number(file, "StoneRingMaxDistance", 20, 1, 50);
            Cooldown = Number(file, "StoneRingCooldown", 25, 1, 300);
            CastTime = Number(file, "StoneRingCastTime", 1, 0.5f, 10);
            // Count is the upper bound of the stone loop in Begin; the Stopped bitmask in Fly uses
            // one bit per stone, so the cap of 12 keeps it small.
            Count = ConfigBindings.Server(file, Section, "StoneRingStoneCount", 6,
                new ConfigDescription("Maximum stones per volley.", new AcceptableValueRange<int>(1, 12)));
            Radius = Number(file, "StoneRingRadius", 3, 1, 10);
            Damage = Number(file, "StoneRingDamage", 35, 0, 200);
            Speed = Number(file, "StoneRingProjectileSpeed", 12, 1, 50);
            MaxFlightTime = Number(file, "StoneRingMaxFlightTime", 3, 0.1f, 10);
        }

        /// <summary>
        /// Strictly greater, so equal min and max distances also disable the attack.
        /// </summary>
        internal bool ValidDistances => Finite(MinDistance.Value) && Finite(MaxDistance.Value) && MaxDistance.Value > MinDistance.Value;
        /// <summary>
        /// Gates the idle scan in FixedUpdate. Count and SlowPercent are not part of it;
        /// SlowPercent gets its own finiteness check in Begin.
        /// </summary>
        internal bool ValidAttack => ValidDistances && Finite(Cooldown.Value) && Finite(CastTime.Value)
            && Finite(Radius.Value) && Finite(Damage.Value) && Finite(Speed.Value) && Finite(MaxFlightTime.Value);

        internal static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
        static ConfigEntry<float> Number(ConfigFile file, string key, float value, float min, float max)
            => ConfigBindings.Server(file, Section, key, value,
                new ConfigDescription("Server-authoritative balance; applies to the next attack/spawn.",
                    new AcceptableValueRange<float>(min, max)));
    }

    internal sealed class RunicBearCombat : MonoBehaviour
    {
        const string StateRpc = "torrorex.utilitysorcery.rpc.runic_bear.ring_state.v1";
        const string AckRpc = "torrorex.utilitysorcery.rpc.runic_bear.ring_ack.v1";
        const string StateZdo = "torrorex.utilitysorcery.zdo.runic_bear.ring_state.v1";
        const string StateSerial = "torrorex.utilitysorcery.zdo.runic_bear.ring_serial";
        const string CooldownKey = "torrorex.utilitysorcery.zdo.runic_bear.cooldown";

        /// <summary>
        /// Both registries are filled in Awake only for a valid view and emptied in OnDestroy;
        /// Controllers lets the UpdateAI prefix find the combat for a MonsterAI.
        /// </summary>
        internal static readonly HashSet<RunicBearCombat> Instances = new HashSet<RunicBearCombat>();
        internal static readonly Dictionary<MonsterAI, RunicBearCombat> Controllers = new Dictionary<MonsterAI, RunicBearCombat>();
        /// <summary>
        /// Geometry is used to find clear stone positions; Collision adds character and hitbox
        /// layers so flying stones can reach players.
        /// </summary>
        static readonly int Geometry = LayerMask.GetMask("terrain", "static_solid", "piece", "Default", "vehicle");
        static readonly int Collision = Geometry | LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox");
        /// <summary>
        /// Fixed buffers for the non-allocating physics queries in Fly; when a query fills one, the
        /// stone is treated as stopped.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[64];
        readonly Collider[] overlaps = new Collider[32];
        Character bear;
        MonsterAI ai;
        Humanoid humanoid;
        ItemDrop.ItemData slam;
        ZNetView view;
        StoneRingState ring;
        long lastOwner;
        /// <summary>
        /// seenId and seenRevision are the newest snapshot Receive has accepted; -1 lets any first
        /// revision through.
        /// </summary>
        long seenId; int seenRevision = -1;
        /// <summary>
        /// Id of the cast currently shown by the presentation, or 0; bindings apply only while it
        /// matches the live ring.
        /// </summary>
        long presentedCast;
        long observedSerial;
        float nextStateRead, nextBindingCheck;
        float nextCheck;
        /// <summary>
        /// lastFlight is the ZNet time at which the previous Fly sweep ended, so each sweep moves
        /// stones from there to Now. minimumLaunch and slamDeadline are set in Ack.
        /// </summary>
        double lastFlight, minimumLaunch, slamDeadline;
        bool awaitingSlam, slamStarted;
        float nextSlamAttempt;
        bool shutdown;
        bool initialized, readyLogged, launchLogged;

        /// <summary>
        /// Compares the ring's owner with the current ZDO owner, so a ring left from before an
        /// ownership change stops holding.
        /// </summary>
        internal bool Holding => !shutdown && ring != null && ring.Phase != 0 && view && view.IsValid() && ring.Owner == view.GetZDO().GetOwner();
        /// <summary>
        /// An owner of 0 matches any owner.
        /// </summary>
        internal bool BindingActive(long cast, long owner = 0)
            => Holding && isActiveAndEnabled && bear && !bear.IsDead() && ring.Id == cast && (owner == 0 || ring.Owner == owner);
        /// <summary>
        /// Converts ZNet time ticks (10^7 per second) to seconds; the ZDO stores cooldowns as ticks
        /// via SetCooldown.
        /// </summary>
        internal static double Now => ZNet.instance ? ZNet.instance.GetTime().Ticks / 1e7 : 0;

        /// <summary>
        /// With an invalid view nothing is registered, and Start and FixedUpdate then return early
        /// too.
        /// </summary>
        void Awake()
        {
            view = GetComponent<ZNetView>();
            bear = GetComponent<Character>();
            ai = GetComponent<MonsterAI>();
            humanoid = GetComponent<Humanoid>();
            if (!view || !view.IsValid()) return;
            Instances.Add(this);
            bear.m_onDeath += Died;
            Controllers[ai] = this;
            view.Register<ZPackage>(StateRpc, Receive);
            view.Register<long, ZDOID>(AckRpc, Ack);
        }

        void Start()
        {
            if (!view || !view.IsValid()) return;
            lastOwner = view.GetZDO().GetOwner();
            initialized = true;
            // A state stored on the ZDO when the bear loads is never resumed by the owner. The
            // owner clears it and starts a full cooldown; other peers replay it through Receive,
            // which still applies its age checks.
            var bytes = view.GetZDO().GetByteArray(StateZdo);
            if (bytes == null || bytes.Length == 0) return;
            if (view.IsOwner())
            {
                view.GetZDO().Set(StateZdo, Array.Empty<byte>());
                SetCooldown(Now + RunicBearContent.Current.Config.Cooldown.Value);
            }
            else Receive(lastOwner, new ZPackage(bytes));
        }

        void FixedUpdate()
        {
            var content = RunicBearContent.Current;
            if (shutdown || !initialized || content == null || !view || !view.IsValid()) return;
            long owner = view.GetZDO().GetOwner();
            // On an owner change all local cast state is dropped. A peer that has just become
            // owner also clears the stored state and restarts the cooldown, so no peer continues
            // another peer's cast.
            if (owner != lastOwner)
            {
                TelekineticBindings.Release(this);
                presentedCast = 0;
                ring = null;
                GetComponent<RunicBearPresentation>()?.ClearRing();
                lastOwner = owner; seenId = 0; seenRevision = -1; awaitingSlam = false;
                if (view.IsOwner())
                {
                    view.GetZDO().Set(StateZdo, Array.Empty<byte>());
                    SetCooldown(Now + content.Config.Cooldown.Value);
                }
            }

            // Non-owners poll every 0.25 s. The serial changes whenever Publish writes, and an
            // empty byte array means the cast has ended.
            if (!view.IsOwner())
            {
                if (Time.time >= nextStateRead)
                {
                    nextStateRead = Time.time + 0.25f;
                    long serial = view.GetZDO().GetLong(StateSerial);
                    if (serial != observedSerial)
                    {
                        observedSerial = serial;
                        var bytes = view.GetZDO().GetByteArray(StateZdo);
                        if (bytes?.Length > 0)
                            Receive(owner, new ZPackage(bytes));
                        else
                        {
                            ring = null;
                            TelekineticBindings.Release(this);
                            GetComponent<RunicBearPresentation>()?.ClearRing();
                        }
                    }
                }
                // Bindings are rechecked on the same interval because Holding can change without
                // any new state arriving.
                if (Time.time >= nextBindingCheck)
                {
                    nextBindingCheck = Time.time + 0.25f;
                    UpdateBindings();
                }
                return;
            }

            // From here on only the owner runs.
            if (bear.IsDead()) { Cancel("death"); return; }
            // While a cast is active the bear is frozen on every tick, and any stagger or disabled
            // setting ends the cast.
            if (ring != null && ring.Phase != 0)
            {
                if (!content.Config.StoneRingEnabled.Value || bear.IsStaggering() || !isActiveAndEnabled)
                { Cancel("disabled/stagger"); return; }
                ai.StopMoving();
                bear.SetMoveDir(Vector3.zero);
                bear.SetVelocity(Vector3.zero);
                var targetZdo = ZDOMan.instance.GetZDO(ring.Target);
                var target = ZNetScene.instance.FindInstance(ring.Target);
                // The target must still have a ZDO and a scene instance and must not be dead, and
                // the peer that owns it must be reachable.
                if (targetZdo == null || !target || targetZdo.GetBool(ZDOVars.s_dead) || !PeerPresent(targetZdo.GetOwner()))
                { Cancel("target disconnected/dead/unloaded"); return; }
                // Phase 1 is the telegraph. Without an acknowledgement it times out after 5 s;
                // after one, StartSlam is retried every 0.1 s until it succeeds, bounded by
                // slamDeadline. Any other nonzero phase waits for ring.Launch and then flies.
                if (ring.Phase == 1)
                {
                    if (awaitingSlam && !slamStarted && Time.time >= nextSlamAttempt)
                    {
                        nextSlamAttempt = Time.time + 0.1f;
                        slamStarted = StartSlam(target.GetComponent<Character>());
                    }
                    if ((awaitingSlam ? Now > slamDeadline : Now - ring.Began > 5))
                        Cancel(awaitingSlam ? "native slam impact timeout" : "telegraph acknowledgement timeout");
                }
                else if (Now >= ring.Launch) Fly();
                return;
            }

            // The idle scan for a new target runs every 0.25 s.
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 0.25f;
            if (!content.Config.StoneRingEnabled.Value || !content.Config.ValidAttack || ai.IsSleeping() || !ai.IsAlerted()
                || bear.InAttack() || bear.IsStaggering() || bear.IsTeleporting()) return;
            // The cooldown is stored as ticks; an unset key reads 0, so the first attack has no
            // wait.
            double ready = view.GetZDO().GetLong(CooldownKey) / 1e7;
            if (Now < ready) return;
            // Logged once per cooldown, because SetCooldown resets readyLogged.
            if (!readyLogged && ready > 0) { content.Trace($"cooldown ready {view.GetZDO().m_uid}"); readyLogged = true; }
            var player = ai.GetTargetCreature() as Player;
            if (!player || player.IsDead() || player.IsTeleporting() || !ai.CanSenseTarget(player)) return;
            float d = Vector3.Distance(transform.position, player.transform.position);
            // With the defaults of 5 and 20, a player 4 m or 21 m away is skipped and one 12 m
            // away starts a cast.
            if (d < content.Config.MinDistance.Value || d > content.Config.MaxDistance.Value) return;
            Begin(player, d);
        }

        /// <summary>
        /// The local peer and known peers count as present. On a client, any server connection
        /// counts, because a client does not see other clients as peers.
        /// </summary>
        bool PeerPresent(long peer) => peer == ZNet.GetUID() || ZNet.instance.GetPeer(peer) != null || (!ZNet.instance.IsServer() && ZNet.instance.GetServerPeer() != null);

        /// <summary>
        /// Each stone slot tries up to three positions, shrinking the radius by 15% and raising the
        /// stone 0.25 m per retry. With a radius of 3 the tries are at 3, 2.55 and 2.1. A slot
        /// whose tries all fail is dropped, so a volley can have fewer stones than Count.
        /// </summary>
        void Begin(Player target, float distance)
        {
            var config = RunicBearContent.Current.Config;
            var targetView = target.GetComponent<ZNetView>();
            if (!targetView || !targetView.IsValid()) return;
            var center = target.GetCenterPoint();
            var starts = new List<Vector3>();
            float phase = UnityEngine.Random.Range(0, 360f);
            for (int n = 0; n < config.Count.Value; n++)
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    var s = StoneRingRules.Candidate(center, n, config.Count.Value, config.Radius.Value * (1 - attempt * 0.15f), phase);
                    s.y += UnityEngine.Random.Range(-0.15f, 0.15f) + attempt * 0.25f;
                    // A position is accepted only if its area is loaded, the stone's sphere
                    // touches no geometry and the line from the target's centre to it is clear.
                    if (ZNetScene.instance.IsAreaReady(s) && !Physics.CheckSphere(s, StoneRingRules.StoneRadius, Geometry, QueryTriggerInteraction.Ignore)
                        && !Physics.Linecast(center, s, Geometry, QueryTriggerInteraction.Ignore)) { starts.Add(s); break; }
                }
            }
            // With no clear slot at all, a full cooldown runs without a cast.
            if (starts.Count == 0) { SetCooldown(Now + config.Cooldown.Value); RunicBearContent.Current.Trace("cancel: no stone clearance"); return; }
            // Config values are copied into the state, so setting changes affect only the next
            // cast. The Id is the current ZNet tick count, and the slow is 0 when it is disabled
            // or not finite.
            ring = new StoneRingState
            {
                Id = ZNet.instance.GetTime().Ticks, Owner = ZNet.GetUID(), Target = targetView.GetZDO().m_uid,
                Phase = 1, Center = center, Starts = starts.ToArray(), Ends = new Vector3[starts.Count],
                Speed = config.Speed.Value, Damage = config.Damage.Value, CastTime = config.CastTime.Value,
                Lifetime = config.MaxFlightTime.Value, Began = Now,
                SlowPercent = config.SlowEnabled.Value && RunicBearConfig.Finite(config.SlowPercent.Value) ? config.SlowPercent.Value : 0,
                SlowVfx = config.SlowVFXEnabled.Value
            };
            launchLogged = false; awaitingSlam = false;
            ai.StopMoving(); bear.SetMoveDir(Vector3.zero); bear.SetVelocity(Vector3.zero);
            RunicBearContent.Current.Trace($"start={ring.Id} target={ring.Target} distance={distance:F1} center={center} stones={starts.Count}");
            Publish();
        }

        /// <summary>
        /// Only the owner handles acknowledgements. An acknowledgement must name the current cast,
        /// come from the peer that owns that player's ZDO, and place the player within 35 m of the
        /// centre. Every valid one is passed to ring.Acknowledge, but only the target's, within 5 s
        /// of the start and while still in phase 1, arms the slam.
        /// </summary>
        void Ack(long sender, long id, ZDOID playerId)
        {
            if (shutdown || !view || !view.IsValid() || !view.IsOwner() || ring == null || ring.Phase == 0 || ring.Id != id) return;
            var zdo = ZDOMan.instance.GetZDO(playerId);
            var go = ZNetScene.instance.FindInstance(playerId);
            if (zdo == null || zdo.GetOwner() != sender || !go || !go.GetComponent<Player>() || Vector3.Distance(zdo.GetPosition(), ring.Center) > 35) return;
            if (!ring.Acknowledge(playerId, Now) || ring.Phase != 1 || ring.Target != playerId || Now - ring.Began > 5) return;
            // With CastTime 1, the launch comes at least 1 s later and the slam deadline is 6 s
            // (max of 6 and 3). With CastTime 10 the deadline is 12 s.
            minimumLaunch = Now + ring.CastTime;
            slamDeadline = Now + Math.Max(6, ring.CastTime + 2);
            awaitingSlam = true;
            slamStarted = false;
            nextSlamAttempt = Time.time;
        }

        /// <summary>
        /// Returns false to make FixedUpdate retry. The slam item is found once in the inventory by
        /// its drop prefab name and cached, and it is equipped if it is not the current weapon.
        /// </summary>
        bool StartSlam(Character target)
        {
            if (!humanoid || !target || target.IsDead() || bear.IsDead() || bear.IsStaggering() || bear.InAttack())
                return false;
            if (slam == null)
                foreach (var item in humanoid.GetInventory().GetAllItems())
                    if (item.m_dropPrefab && item.m_dropPrefab.name == "bjorn_slam") { slam = item; break; }
            if (slam == null || (humanoid.GetCurrentWeapon() != slam && !humanoid.EquipItem(slam, false)))
                return false;
            var toTarget = target.transform.position - transform.position;
            toTarget.y = 0;
            // Turning is skipped when the target is within 0.1 m horizontally, where normalizing
            // the direction would be meaningless.
            if (toTarget.sqrMagnitude > 0.01f) bear.SetLookDir(toTarget.normalized, 0);
            // The game still owns the native slam's effect, collider and timing.
            return humanoid.StartAttack(target, false);
        }

        /// <summary>
        /// Reached from the OnAttackTrigger postfix. awaitingSlam is cleared before the launch is
        /// scheduled, so later triggers of the same slam are ignored even if LaunchAfterImpact
        /// refuses.
        /// </summary>
        internal void SlamImpact()
        {
            if (!Holding || !view.IsOwner() || !awaitingSlam || !slamStarted || ring.Phase != 1
                || bear.IsDead() || bear.IsStaggering()) return;
            awaitingSlam = false;
            if (!ring.LaunchAfterImpact(Now, minimumLaunch)) return;
            // lastFlight starts at the launch time, so the first Fly sweep moves stones from their
            // start positions.
            lastFlight = ring.Launch;
            RunicBearContent.Current.Trace($"native slam impact; launch scheduled {ring.Id} at {ring.Launch}");
            Publish();
        }

        /// <summary>
        /// The ZDO state and serial are written before the presentation and RPC, so pollers and
        /// late loaders see the same snapshot the RPC carries.
        /// </summary>
        void Publish()
        {
            ring.Revision++;
            var packet = ring.Encode();
            view.GetZDO().Set(StateZdo, packet.GetArray());
            // Pollers compare only this sum, so each revision bump of the cast gives them a new
            // value to detect.
            view.GetZDO().Set(StateSerial, ring.Id + ring.Revision);
            try { presentedCast = GetComponent<RunicBearPresentation>()?.Show(ring) == true ? ring.Id : 0; }
            catch (Exception e)
            {
                presentedCast = 0;
                TelekineticBindings.Release(this);
                RunicBearContent.Current.Log.LogWarning("Runic Bear presentation failed: " + e);
                // The phase check stops recursion: Cancel calls Publish again with phase 0, and a
                // second failure then only returns.
                if (ring.Phase != 0) Cancel("stone presentation failed");
                return;
            }
            UpdateBindings();
            view.InvokeRPC(ZNetView.Everybody, StateRpc, packet);
        }

        /// <summary>
        /// Accepts a snapshot only from the current ZDO owner, at most MaxPresentationAge old and
        /// no more than 2 s in the future. For the same cast it must have a higher revision: after
        /// revision 3, another 3 is ignored, 4 is accepted, and a newer cast Id with any revision
        /// is accepted.
        /// </summary>
        void Receive(long sender, ZPackage packet)
        {
            if (shutdown || !view || !view.IsValid() || sender != view.GetZDO().GetOwner()) return;
            try
            {
                var next = StoneRingState.Decode(packet);
                if (next.Owner != sender || Now - next.Began > StoneRingRules.MaxPresentationAge || next.Began > Now + 2 || next.Id < seenId || next.Id == seenId && next.Revision <= seenRevision) return;
                seenId = next.Id; seenRevision = next.Revision;
                if (!view.IsOwner())
                {
                    // A newer snapshot of the same cast keeps its bindings;
                    // only a different cast, target or owner releases them.
                    if (ring != null && (ring.Id != next.Id || ring.Target != next.Target || ring.Owner != next.Owner))
                        TelekineticBindings.Release(this);
                    ring = next;
                }
                // On the owner the live ring is never replaced, so only a snapshot of the owner's
                // own current cast is shown and acknowledged.
                if (ring == null || ring.Id != next.Id) return;
                bool presented = GetComponent<RunicBearPresentation>()?.Show(ring) == true;
                presentedCast = presented ? ring.Id : 0;
                UpdateBindings();
                var player = Player.m_localPlayer;
                var playerView = player ? player.GetComponent<ZNetView>() : null;
                // The 35 m limit matches the check in Ack. The owner's own player acknowledges by
                // calling Ack directly instead of by RPC.
                if (presented && playerView && playerView.IsValid() && playerView.IsOwner() && !player.IsDead()
                    && Vector3.Distance(player.transform.position, next.Center) < 35)
                {
                    if (view.IsOwner()) Ack(ZNet.GetUID(), next.Id, playerView.GetZDO().m_uid);
                    else view.InvokeRPC(sender, AckRpc, next.Id, playerView.GetZDO().m_uid);
                }
            }
            catch (Exception e)
            {
                // seenId was already advanced, so a snapshot that fails during presentation is not
                // retried; only the next revision can show it again.
                presentedCast = 0;
                TelekineticBindings.Release(this);
                GetComponent<RunicBearPresentation>()?.ClearRing();
                RunicBearContent.Current?.Log.LogWarning("Rejected Runic Bear ring state/presentation: " + e.Message);
            }
        }

        /// <summary>
        /// Each sweep moves every unstopped stone from its position at lastFlight to its position
        /// at Now. It first checks overlaps at the old position, then sphere-casts along the step
        /// and gives the nearest hit a contact.
        /// </summary>
        void Fly()
        {
            // A contact can end or replace the ring. Stop the iteration
            // immediately and never mutate a replaced state.
            var active = ring;
            if (!launchLogged) { launchLogged = true; RunicBearContent.Current.Trace($"launch {ring.Id} at {Now}"); }
            // Elapsed time is clamped to between 0 and Lifetime: with a launch at 10, Lifetime 3
            // and Now 14, stones are placed at 3 s.
            double elapsed = Math.Min(ring.Lifetime, Math.Max(0, Now - ring.Launch));
            for (int stone = 0; stone < ring.Starts.Length; stone++)
            {
                if ((ring.Stopped & (1 << stone)) != 0) continue;
                var previous = StoneRingRules.Position(ring.Starts[stone], ring.Center, Math.Min(ring.Lifetime, lastFlight - ring.Launch), ring.Speed);
                var position = StoneRingRules.Position(ring.Starts[stone], ring.Center, elapsed, ring.Speed);
                var step = position - previous;
                float distance = step.magnitude;
                int nearCount = Physics.OverlapSphereNonAlloc(previous, StoneRingRules.StoneRadius, overlaps, Collision, QueryTriggerInteraction.Ignore);
                // A full overlap buffer stops the stone with no contacts.
                bool stopped = nearCount >= overlaps.Length;
                for (int i = 0; i < nearCount && !stopped; i++)
                {
                    var col = overlaps[i];
                    if (!col || col.transform.IsChildOf(transform)) continue;
                    Contact(col, previous, (ring.Center - ring.Starts[stone]).normalized);
                    if (!ReferenceEquals(ring, active))
                        return;
                    // Any overlapping non-bear collider stops the stone at its previous position,
                    // even one that is not a player and takes no damage.
                    position = previous; stopped = true;
                }
                if (!stopped && distance > 0.0001f)
                {
                    int count = Physics.SphereCastNonAlloc(previous, StoneRingRules.StoneRadius, step / distance, hits, distance,
                        Collision, QueryTriggerInteraction.Ignore);
                    float best = float.MaxValue;
                    Collider hitCollider = null;
                    Vector3 point = position;
                    // A full hit buffer marks the stone stopped, but the nearest returned hit
                    // still gets its contact.
                    if (count >= hits.Length) stopped = true;
                    for (int i = 0; i < count; i++)
                    {
                        var hit = hits[i];
                        if (!hit.collider || hit.collider.transform.IsChildOf(transform)) continue;
                        if (hit.distance < best) { best = hit.distance; hitCollider = hit.collider; point = hit.point; }
                    }
                    if (hitCollider)
                    {
                        Contact(hitCollider, point, step / distance);
                        if (!ReferenceEquals(ring, active))
                            return;
                        position = point; stopped = true;
                    }
                }
                // A stone ends when it hits something, reaches the centre exactly or runs out of
                // lifetime. Each ended stone records its end point, sets its bit and publishes its
                // own revision.
                if (stopped || position == ring.Center || elapsed >= ring.Lifetime)
                {
                    ring.Ends[stone] = position;
                    ring.Stopped |= 1 << stone;
                    Publish();
                }
            }
            lastFlight = Now;
            // All bits set ends the cast: for 6 stones that is 63.
            if (ring.Stopped == (1 << ring.Starts.Length) - 1) Cancel("volley complete");
        }

        /// <summary>
        /// Only living players are hurt. ring.TryDamagePlayer decides per player id whether this
        /// contact deals damage, and the hit is a dodgeable, blockable ranged blunt hit attributed
        /// to the bear.
        /// </summary>
        void Contact(Collider collider, Vector3 point, Vector3 direction)
        {
            var activeRing = ring;
            if (activeRing == null) return;
            var player = collider.GetComponentInParent<Player>();
            if (!player || player.IsDead()) return;
            // This local view is the player's, shadowing the bear's field.
            var view = player.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !ring.TryDamagePlayer(view.GetZDO().m_uid, Now)) return;
            var hit = new HitData { m_point = point, m_dir = direction, m_hitCollider = collider, m_ranged = true, m_dodgeable = true, m_blockable = true, m_hitType = HitData.HitType.EnemyHit };
            hit.m_damage.m_blunt = ring.Damage;
            hit.SetAttacker(bear);
            player.Damage(hit);
            RunicBearContent.Current.Trace($"cast={activeRing.Id} hit={view.GetZDO().m_uid} bluntRequested={activeRing.Damage} hits={activeRing.HitPlayers.Count} rawTotal={activeRing.HitPlayers.Count * activeRing.Damage}");
        }

        /// <summary>
        /// Seconds are stored as ticks to match the read in FixedUpdate.
        /// </summary>
        void SetCooldown(double when) { view.GetZDO().Set(CooldownKey, (long)(when * 1e7)); readyLogged = false; }
        /// <summary>
        /// Bindings are always released. The owner publishes a phase-0 snapshot so listeners see
        /// the end, starts the cooldown and then empties the stored state so that pollers and late
        /// loaders find nothing to replay. Non-owners only clear their local state.
        /// </summary>
        internal void Cancel(string reason)
        {
            TelekineticBindings.Release(this);
            if (ring == null || ring.Phase == 0) return;
            if (view && view.IsValid() && view.IsOwner())
            {
                ring.Phase = 0; SetCooldown(Now + RunicBearContent.Current.Config.Cooldown.Value);
                Publish();
                view.GetZDO().Set(StateZdo, Array.Empty<byte>());
                RunicBearContent.Current.Trace($"cancel/end {ring.Id}: {reason}; hitPlayers={ring.HitPlayers.Count}; rawTotalRequested={ring.HitPlayers.Count * ring.Damage}");
            }
            GetComponent<RunicBearPresentation>()?.ClearRing(); ring = null; awaitingSlam = false;
        }
        void Died() => Cancel("death");

        /// <summary>
        /// Bindings follow only a cast that is both held and shown locally; anything else releases
        /// them.
        /// </summary>
        void UpdateBindings()
        {
            if (Holding && presentedCast == ring.Id)
                TelekineticBindings.Apply(this, view.GetZDO().m_uid, ring);
            else TelekineticBindings.Release(this);
        }

        /// <summary>
        /// Idempotent. Cancel runs before the flag is set, and afterwards FixedUpdate, Receive and
        /// Ack all return early.
        /// </summary>
        internal void Shutdown()
        {
            if (shutdown) return;
            Cancel("unload/disable");
            shutdown = true;
            GetComponent<RunicBearPresentation>()?.Shutdown();
        }

        /// <summary>
        /// Disabling shuts down for good: shutdown is never reset, so re-enabling does not bring
        /// the attack back.
        /// </summary>
        void OnDisable() => Shutdown();

        /// <summary>
        /// Unhooks everything Awake registered, guarding each reference because Awake may have
        /// returned early.
        /// </summary>
        void OnDestroy()
        {
            Shutdown();
            Instances.Remove(this);
            if (ai) Controllers.Remove(ai);
            if (bear) bear.m_onDeath -= Died;
            if (view) { view.Unregister(StateRpc); view.Unregister(AckRpc); }
        }
    }

    /// <summary>
    /// After any humanoid's attack trigger, a slam weapon found by drop prefab name forwards the
    /// impact; SlamImpact ignores impacts it is not waiting for.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
    internal static class RunicBearSlamImpact
    {
        static void Postfix(Humanoid __instance, Attack ___m_currentAttack)
        {
            var weapon = ___m_currentAttack?.GetWeapon();
            if (weapon?.m_dropPrefab && weapon.m_dropPrefab.name == "bjorn_slam")
                __instance.GetComponent<RunicBearCombat>()?.SlamImpact();
        }
    }

    /// <summary>
    /// While a registered bear is holding a cast, its AI update is skipped: it stops moving and
    /// reports success instead of running the original.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class RunicBearHoldAI
    {
        static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            if (!RunicBearCombat.Controllers.TryGetValue(__instance, out var state) || !state || !state.Holding)
                return true;
            __instance.StopMoving();
            __result = true;   // maintain engagement without native attack/retreat steering
            return false;
        }
    }
}
