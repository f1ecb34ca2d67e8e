/*
 * Defines a Deer-based runic creature: its config entries, a content object that clones Deer into
 * TorrorexUS_RunicDeer and registers its spawns, and a damage controller that guards its health.
 * Damage arriving through Character.RPC_Damage is refused, and the deer is asked to evade. The
 * only exception is a melee hit that matches an attack the same player announced while the deer
 * was unaware of them, and that carries the weapon's backstab bonus. Attack.Start on the local
 * player announces the attack to every tracked deer. The deer records it directly when it owns the
 * deer, and otherwise sends it through the view's RPC. A depth counter raised by the RPC_Damage
 * patch is the only way past the ApplyDamage patch, which otherwise drops all damage.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ElbeTec.Audio;
using ElbeTec.Core;
using ElbeTec.Effects;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ElbeTec.Creatures;

/// <summary>
/// Gameplay entries are bound through ConfigBindings.Server under RunicDeer, while the
/// RunicDeerVisual entries are bound directly on the local file.
/// </summary>
internal sealed class RunicDeerConfig
{
    internal readonly ConfigEntry<bool> Enabled;
    internal readonly ConfigEntry<float> SpawnChance;
    internal readonly ConfigEntry<float> SpawnInterval;
    internal readonly ConfigEntry<float> ShiftDistance;
    internal readonly ConfigEntry<float> MeleeCooldown;
    internal readonly ConfigEntry<float> ParticleIntensity;
    internal readonly ConfigEntry<float> SoundDistance;
    internal readonly ConfigEntry<float> SoundVolume;
    internal readonly ConfigEntry<int> MaxSpawned;
    internal readonly ConfigEntry<int> GroupSize;

    internal RunicDeerConfig(ConfigFile file)
    {
        Enabled = ConfigBindings.Server(file, "RunicDeer", "Enabled", true, "Enable natural Black Forest and Meadows spawns. Does not remove existing deer.");
        SpawnChance = Number(file, "SpawnChance", 5f, 0, 100, "Percent chance per native spawn attempt; provisional balance.");
        SpawnInterval = Number(file, "SpawnInterval", 600f, 10, 3600, "Seconds between native spawn attempts.");
        MaxSpawned = ConfigBindings.Server(file, "RunicDeer", "MaxSpawned", 2, new ConfigDescription("Native nearby spawn cap.", new AcceptableValueRange<int>(1, 20)));
        GroupSize = ConfigBindings.Server(file, "RunicDeer", "GroupSize", 1, new ConfigDescription("Maximum natural group size; minimum is one.", new AcceptableValueRange<int>(1, 3)));
        // The default equals the upper bound, so only smaller distances can be configured.
        ShiftDistance = Number(file, "ShiftDistance", 10f, 1, 10, "Maximum actual displacement in metres.");
        MeleeCooldown = Number(file, "MeleeCooldown", 5f, 0, 60, "Ordinary player melee Shift interval. Immunity never has a cooldown.");
        ParticleIntensity = file.Bind("RunicDeerVisual", "ParticleIntensity", 1f,
            new ConfigDescription("Local passive particle intensity.", new AcceptableValueRange<float>(0, 3)));
        SoundDistance = file.Bind("RunicDeerVisual", "SoundDistance", 25f,
            new ConfigDescription("Audible range in metres for the continuous spatial deer ambience.", new AcceptableValueRange<float>(1, 30)));
        SoundVolume = file.Bind("RunicDeerVisual", "SoundVolume", 0.35f,
            new ConfigDescription("Local volume of the continuous spatial deer ambience; zero mutes it.", new AcceptableValueRange<float>(0, 1)));
    }

    /// <summary>
    /// Binds a float entry in the RunicDeer section with an accepted range; SpawnChance, for
    /// example, is limited to 0..100 with a default of 5.
    /// </summary>
    static ConfigEntry<float> Number(ConfigFile file, string key, float value, float min, float max, string help)
    {
        return ConfigBindings.Server(file, "RunicDeer", key, value,
            new ConfigDescription(help, new AcceptableValueRange<float>(min, max)));
    }
}

/// <summary>
/// Owns the runic deer registration and the shared particle and audio resources. Current points to
/// the most recently constructed instance until that instance is disposed.
/// </summary>
internal sealed class RunicDeerContent : IDisposable
{
    internal readonly RunicDeerConfig Config;
    internal readonly ManualLogSource Log;
    internal readonly ShiftEffectsSystem ShiftEffects;
    internal static RunicDeerContent Current { get; private set; }
    internal readonly SorceryParticles Particles;
    internal readonly SorceryAudioRegistry Audio;
    internal CustomCreature Creature { get; private set; }

    internal RunicDeerContent(RunicDeerConfig config, ManualLogSource log, ShiftEffectsSystem shiftEffects)
    {
        Config = config;
        Log = log;
        ShiftEffects = shiftEffects;
        Current = this;
        // Particles and audio are created only when a graphics device exists. Without one both
        // stay null, which is why Dispose null-checks them.
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            Particles = new SorceryParticles(log);
            Audio = new SorceryAudioRegistry(log);
            // A missing embedded wav is registered with a null resource name instead of failing.
            // The ambient clip is also prepared as a loop.
            var ambient = typeof(RunicDeerContent).Assembly.GetManifestResourceInfo("ElbeTec.Assets.runic_deer_ambient.wav") == null
                ? null : "ElbeTec.Assets.runic_deer_ambient.wav";
            Audio.Register("runic_deer_ambient", ambient,
                pcm => TranceAudioLoop.Prepare(pcm.Samples, pcm.Channels, pcm.SampleRate, 0.08f));
            Audio.Register("runic_deer_shift", typeof(RunicDeerContent).Assembly.GetManifestResourceInfo("ElbeTec.Assets.runic_deer_shift.wav") == null
                ? null : "ElbeTec.Assets.runic_deer_shift.wav");
        }
        // Register listens on both availability events. Whichever event fires with the antler and
        // Deer prefabs present performs the registration.
        CreatureManager.OnVanillaCreaturesAvailable += Register;
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    void Register()
    {
        try
        {
            // Already registered, so a second event must not create a duplicate creature.
            if (Creature != null) return;
            var antler = PrefabManager.Instance.GetPrefab("TorrorexUS_RunicAntler");
            // Returns without registering if either prefab is missing, leaving the other event to
            // try again.
            if (!antler || !PrefabManager.Instance.GetPrefab("Deer"))
                return;

            var creatureConfig = new CreatureConfig { Name = "$reddequs_creature_runic_deer_name" };
            // Spawn settings are read only once here; later changes reach the spawn data through
            // ApplyConfiguration.
            creatureConfig.AddSpawnConfig(new SpawnConfig
            {
                Name = "TorrorexUS_RunicDeer",
                Biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest,
                WorldSpawnEnabled = Config.Enabled.Value,
                SpawnChance = Config.SpawnChance.Value,
                SpawnInterval = Config.SpawnInterval.Value,
                MaxSpawned = Config.MaxSpawned.Value,
                MinGroupSize = 1,
                MaxGroupSize = Config.GroupSize.Value,
                MinLevel = 1,
                MaxLevel = 1,
                HuntPlayer = false,
                MinAltitude = 0.5f,
                MaxTilt = 35f
            });

            // Clones the vanilla Deer prefab under the runic name.
            var creature = new CustomCreature("TorrorexUS_RunicDeer", "Deer", creatureConfig);
            creature.Prefab.GetComponent<Character>().m_name = "$reddequs_creature_runic_deer_name";
            var drops = creature.Prefab.GetComponent<CharacterDrop>();
            // Builds a new list from the existing drops before adding the antler, so the antler
            // goes onto that copy rather than the list instance it was read from. Each kill drops
            // exactly one antler, with chance 1 and no level scaling.
            drops.m_drops = new List<CharacterDrop.Drop>(drops.m_drops);
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = antler, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_onePerPlayer = false, m_levelMultiplier = false, m_dontScale = true });
            creature.Prefab.AddComponent<RunicDeerDamageController>();
            creature.Prefab.AddComponent<RunicDeerShift>();
            creature.Prefab.AddComponent<RunicDeerPresentation>();
            // A rejected registration is thrown into the catch below, so the failure is logged and
            // Creature stays null.
            if (!CreatureManager.Instance.AddCreature(creature))
                throw new InvalidOperationException("Runic Deer registration rejected.");
            Creature = creature;
            Log.LogInfo("Registered TorrorexUS_RunicDeer, native Deer model/stats/AI/drops; natural biomes Black Forest and Meadows.");
        }
        catch (Exception e) { Log.LogError("Runic Deer registration failed: " + e); }
    }

    internal void ApplyConfiguration()
    {
        // Does nothing before registration. Only the enabled state, chance, interval, cap and
        // maximum group size are updated; the minimum group size, levels, altitude and tilt keep
        // their registered values.
        if (Creature == null) return;
        foreach (var spawn in Creature.Spawns)
        {
            spawn.m_enabled = Config.Enabled.Value;
            spawn.m_spawnChance = Config.SpawnChance.Value;
            spawn.m_spawnInterval = Config.SpawnInterval.Value;
            spawn.m_maxSpawned = Config.MaxSpawned.Value;
            spawn.m_groupSizeMax = Config.GroupSize.Value;
        }
    }

    public void Dispose()
    {
        CreatureManager.OnVanillaCreaturesAvailable -= Register;
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        // Shuts down the presentation of every tracked deer before disposing the shared particles
        // and audio.
        foreach (var deer in RunicDeerDamageController.Instances)
        {
            if (deer)
                deer.GetComponent<RunicDeerPresentation>()?.Shutdown();
        }
        Particles?.Dispose();
        Audio?.Dispose();
        // Clears Current only if no newer instance has replaced it.
        if (Current == this) Current = null;
    }
}

/// <summary>
/// Per-deer gate that decides which damage may reach this deer's health. Instances tracks enabled
/// controllers so attack announcements can reach all of them.
/// </summary>
[DisallowMultipleComponent]
internal sealed class RunicDeerDamageController : MonoBehaviour
{
    internal static readonly HashSet<RunicDeerDamageController> Instances =
        new HashSet<RunicDeerDamageController>();
    ZNetView view;
    BaseAI ai;
    Character deer;
    RunicDeerShift shift;
    long owner;
    /// <summary>
    /// Pending attack announcements keyed by player ZDOID. They are valid only for the current
    /// owner and are cleared on an ownership change or on disable.
    /// </summary>
    readonly Dictionary<ZDOID, AttackRecord> attacks = new Dictionary<ZDOID, AttackRecord>();
    /// <summary>
    /// Nonzero while a permitted RPC_Damage call is running; the ApplyDamage patch lets damage
    /// through only then.
    /// </summary>
    internal int PermittedDamageDepth;

    /// <summary>
    /// Snapshot taken at announcement time: the deadline, the weapon name, and whether the deer was
    /// unaware of the player.
    /// </summary>
    sealed class AttackRecord
    {
        internal float Until;
        internal string Weapon;
        internal bool Hidden;
    }

    void Awake()
    {
        view = GetComponent<ZNetView>();
        ai = GetComponent<BaseAI>();
        deer = GetComponent<Character>();
        // The RPC is registered only if the view is valid at Awake.
        if (view && view.IsValid())
            view.Register<ZDOID>("torrorex.utilitysorcery.rpc.runic_deer.attack_begin.v1", ReceiveAttack);
    }

    void OnEnable()
    {
        Instances.Add(this);
    }

    void OnDisable()
    {
        Instances.Remove(this);
        attacks.Clear();
    }

    void OnDestroy()
    {
        if (view)
            view.Unregister("torrorex.utilitysorcery.rpc.runic_deer.attack_begin.v1");
    }

    void RefreshOwner()
    {
        var current = view.GetZDO().GetOwner();
        // Records from a previous owner are discarded when the ZDO owner changes.
        if (current != owner) { attacks.Clear(); owner = current; }
    }

    internal void BeginAttack(Player player)
    {
        // Attackers farther than 12 m are ignored. The owner records the attack locally, and any
        // other peer sends it through the view's RPC, whose handler records it only on the owner.
        if (!view || !view.IsValid() || !player || Vector3.Distance(player.transform.position, transform.position) > 12)
            return;
        if (view.IsOwner())
            Record(player);
        else
            view.InvokeRPC("torrorex.utilitysorcery.rpc.runic_deer.attack_begin.v1", player.GetZDOID());
    }

    void ReceiveAttack(long sender, ZDOID id)
    {
        if (!view || !view.IsValid() || !view.IsOwner() || !ZNetScene.instance) return;
        var instance = ZNetScene.instance.FindInstance(id);
        var player = instance ? instance.GetComponent<Player>() : null;
        var peer = player ? player.GetComponent<ZNetView>() : null;
        // The sender must own the announced player's ZDO, so a peer can announce attacks only for
        // its own player.
        if (!peer || !peer.IsValid() || peer.GetZDO().GetOwner() != sender) return;
        Record(player);
    }

    void Record(Player player)
    {
        // Repeats the 12 m check on the owner and ignores dead participants and non-melee weapons.
        if (!ai || deer.IsDead() || player.IsDead() || Vector3.Distance(player.transform.position, transform.position) > 12)
            return;
        var weapon = EquippedWeapon(player);
        if (!MeleeWeapon(weapon)) return;
        RefreshOwner();
        var id = player.GetZDOID();
        AttackRecord previous;
        // Records last 3 s, and a new announcement within 0.2 s of the previous one is ignored. If
        // a record is made at 10.0, Until is 13.0. An announcement at 10.1 is then dropped (10.2 >
        // 10.1), while one at 10.3 replaces the record.
        if (attacks.TryGetValue(id, out previous) && previous.Until - 2.8f > Time.time)
            return;
        // Hidden is captured at this moment: the deer must be neither alerted nor able to sense
        // the player when the swing starts.
        attacks[id] = new AttackRecord { Until = Time.time + 3, Weapon = weapon.m_shared.m_name,
            Hidden = !ai.IsAlerted() && !ai.CanSenseTarget(player) };
    }

    /// <summary>
    /// Returns true only for a genuine unseen melee strike. Every other hit is refused and, if a
    /// RunicDeerShift is present, triggers an evade. Non-owners always refuse.
    /// </summary>
    internal bool Allow(long sender, HitData hit)
    {
        if (!view || !view.IsValid() || !view.IsOwner()) return false;
        RefreshOwner();
        var attacker = hit.GetAttacker();
        var player = attacker as Player;
        var weapon = player ? EquippedWeapon(player) : null;
        var peer = player ? player.GetComponent<ZNetView>() : null;
        // Normal melee requires a non-ranged player hit with the weapon's own skill, within min(8,
        // longer attack range + deer radius + 1.5). With a range of 2.5 and a radius of 0.5, that
        // limit is 4.5 m.
        var normalMelee = player && !hit.m_ranged && hit.m_hitType == HitData.HitType.PlayerHit && MeleeWeapon(weapon) && hit.m_skill == weapon.m_shared.m_skillType &&
            Vector3.Distance(player.transform.position, transform.position) <= Mathf.Min(8f,
                Mathf.Max(weapon.m_shared.m_attack.m_attackRange, weapon.m_shared.m_secondaryAttack.m_attackRange) + deer.GetRadius() + 1.5f);
        bool genuine = false;
        AttackRecord record;
        // The announcement must come from the peer that owns the attacking player. It is removed
        // whether or not the hit qualifies, so each announcement permits at most one hit.
        if (normalMelee && peer && peer.IsValid() && peer.GetZDO().GetOwner() == sender && attacks.TryGetValue(player.GetZDOID(), out record))
        {
            attacks.Remove(player.GetZDOID());
            // A genuine hit needs an unseen announcement still within its 3 s, the same weapon
            // name, an ongoing attack, a weapon backstab bonus above 1, and a hit carrying exactly
            // that bonus.
            genuine = record.Hidden && Time.time <= record.Until && weapon.m_shared.m_name == record.Weapon && player.InAttack() &&
                weapon.m_shared.m_backstabBonus > 1f && Mathf.Approximately(hit.m_backstabBonus, weapon.m_shared.m_backstabBonus);
        }
        if (genuine) return true;
        if (!shift) shift = GetComponent<RunicDeerShift>();
        // Without an attacker, the threat position is estimated 2 m back along the hit direction
        // from the impact point.
        if (shift) shift.TryEvade(attacker ? attacker.transform.position : hit.m_point - hit.m_dir * 2f, normalMelee);
        return false;
    }

    /// <summary>
    /// Melee is decided by skill type alone.
    /// </summary>
    internal static bool MeleeWeapon(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null) return false;
        switch (item.m_shared.m_skillType)
        {
            case global::Skills.SkillType.Swords:
            case global::Skills.SkillType.Knives:
            case global::Skills.SkillType.Clubs:
            case global::Skills.SkillType.Polearms:
            case global::Skills.SkillType.Spears:
            case global::Skills.SkillType.Pickaxes:
            case global::Skills.SkillType.Unarmed:
            case global::Skills.SkillType.Axes:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// On the owner this reads the real current weapon. For remote players it takes the right-hand
    /// item hash from the ZDO, or else the left, and returns the prefab's item data rather than the
    /// player's own item. If both hashes are zero it falls back to GetCurrentWeapon.
    /// </summary>
    static ItemDrop.ItemData EquippedWeapon(Player player)
    {
        var view = player.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return null;
        if (view.IsOwner()) return player.GetCurrentWeapon();
        var zdo = view.GetZDO();
        var right = zdo.GetInt(ZDOVars.s_rightItem, 0);
        var left = zdo.GetInt(ZDOVars.s_leftItem, 0);
        if (right == 0 && left == 0) return player.GetCurrentWeapon();
        if (!ObjectDB.instance) return null;
        var prefab = right != 0 ? ObjectDB.instance.GetItemPrefab(right) : ObjectDB.instance.GetItemPrefab(left);
        return prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class Damage
    {
        /// <summary>
        /// Refused hits skip RPC_Damage and clear __state so the finalizer does not decrement.
        /// Allowed hits raise the depth for the duration of the original call.
        /// </summary>
        static bool Prefix(Character __instance, long sender, HitData hit, out RunicDeerDamageController __state)
        {
            __state = __instance.GetComponent<RunicDeerDamageController>();
            if (!__state) return true;
            if (!__state.Allow(sender, hit)) { __state = null; return false; }
            __state.PermittedDamageDepth++;
            return true;
        }

        /// <summary>
        /// Runs even if RPC_Damage throws, which keeps the depth balanced, and returns the
        /// exception unchanged so it still propagates.
        /// </summary>
        static Exception Finalizer(Exception __exception, RunicDeerDamageController __state)
        {
            if (__state) __state.PermittedDamageDepth--;
            return __exception;
        }
    }

    /// <summary>
    ///     Prevents every resource, status, area and environmental path from
    ///     reaching HP. Lifecycle RPCs are unchanged. The genuine melee request
    ///     above may legitimately reach the state for its one permitted hit.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    private static class DirectDamage
    {
        /// <summary>
        /// A depth of zero means the call did not come through an allowed RPC_Damage. The damage is
        /// dropped, and only the owner asks the deer to evade from the hit point.
        /// </summary>
        static bool Prefix(Character __instance, HitData hit)
        {
            var deer = __instance.GetComponent<RunicDeerDamageController>();
            if (!deer || deer.PermittedDamageDepth > 0) return true;
            var view = deer.view;
            if (view && view.IsValid() && view.IsOwner())
            {
                var shift = deer.GetComponent<RunicDeerShift>();
                if (shift) shift.TryEvade(hit.m_point, false);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    private static class AttackStart
    {
        /// <summary>
        /// Only the local owner's horizontal, vertical or area melee attacks are announced, and
        /// each tracked deer then applies its own 12 m filter.
        /// </summary>
        static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
        {
            var player = character as Player;
            if (player is null || !PlayerAuthority.IsLocalOwner(player) || !MeleeWeapon(weapon) ||
                (__instance.m_attackType != Attack.AttackType.Horizontal &&
                 __instance.m_attackType != Attack.AttackType.Vertical &&
                 __instance.m_attackType != Attack.AttackType.Area))
                return;
            foreach (var deer in Instances)
            {
                if (deer)
                    deer.BeginAttack(player);
            }
        }
    }
}
