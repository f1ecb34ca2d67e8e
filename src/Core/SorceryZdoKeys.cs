/*
 * ZDO field key strings grouped by feature. Each is a full string beginning with the plugin GUID
 * text and '.zdo.', passed to ZDO accessors such as the GetLong call in the defensive shift hooks.
 * Some keys end in '.v1' and others don't; the suffix is part of the string, so the same name with
 * and without it refers to different fields.
 */
namespace ElbeTec.Core;

public static class SorceryZdoKeys
{
    public static class Concentration
    {
        /// <summary>
        /// Concentration keeps current, maximum and reserved values in three separate fields,
        /// beside the single Concentration save key.
        /// </summary>
        public const string Current = "torrorex.utilitysorcery.zdo.concentration.current";
        public const string Maximum = "torrorex.utilitysorcery.zdo.concentration.maximum";
        public const string Reserved = "torrorex.utilitysorcery.zdo.concentration.reserved";
    }

    public static class DefensiveShift
    {
        public const string PassiveIndicator = "torrorex.utilitysorcery.zdo.defensive_shift.passive_indicator";
        public const string Cooldown = "torrorex.utilitysorcery.zdo.defensive_shift.cooldown";
        /// <summary>
        /// Read with GetLong by the remote immunity hook as a tick count; it is divided by
        /// TimeSpan.TicksPerSecond and compared in seconds, and a value of zero or less applies no
        /// deadline.
        /// </summary>
        public const string ImmunityUntil = "torrorex.utilitysorcery.zdo.defensive_shift.immunity_until";
    }

    public static class Dream
    {
        public const string Run = "torrorex.utilitysorcery.zdo.dream.run";
        public const string Floor = "torrorex.utilitysorcery.zdo.dream.floor";
        public const string Revision = "torrorex.utilitysorcery.zdo.dream.revision";
        public const string Complete = "torrorex.utilitysorcery.zdo.dream.complete";
        public const string Seed = "torrorex.utilitysorcery.zdo.dream.seed";
        public const string Origin = "torrorex.utilitysorcery.zdo.dream.origin";
        public const string Permit = "torrorex.utilitysorcery.zdo.dream.permit";
        public const string Layout = "torrorex.utilitysorcery.zdo.dream.layout";
        public const string Content = "torrorex.utilitysorcery.zdo.dream.content";
        /// <summary>
        /// Enemy, EnemyPlayer, NoDrops and Arena carry '.v1', while the dream keys above them do
        /// not.
        /// </summary>
        public const string Enemy = "torrorex.utilitysorcery.zdo.dream.enemy.v1";
        public const string EnemyPlayer = "torrorex.utilitysorcery.zdo.dream.enemy_player.v1";
        public const string NoDrops = "torrorex.utilitysorcery.zdo.dream.no_drops.v1";
        public const string Arena = "torrorex.utilitysorcery.zdo.dream.arena.v1";
        public const string BoundsMin = "torrorex.utilitysorcery.zdo.dream.bounds_min";
        public const string BoundsMax = "torrorex.utilitysorcery.zdo.dream.bounds_max";
    }

    public static class Impulse
    {
        public const string Applied = "torrorex.utilitysorcery.zdo.impulse.applied";
    }

    public static class Recall
    {
        /// <summary>
        /// Indicator, ReturningUntil and KeepAliveUntil have no version suffix, while
        /// OwnershipLease ends in '.v1'.
        /// </summary>
        public const string Indicator = "torrorex.utilitysorcery.zdo.recall.indicator";
        public const string ReturningUntil = "torrorex.utilitysorcery.zdo.recall.returning_until";
        public const string KeepAliveUntil = "torrorex.utilitysorcery.zdo.recall.keep_alive_until";
        public const string OwnershipLease = "torrorex.utilitysorcery.zdo.recall.ownership_lease.v1";
    }

    public static class RunicBear
    {
        public const string SpawnRoll = "torrorex.utilitysorcery.zdo.runic_bear.spawn_roll";
        public const string DebugSpawn = "torrorex.utilitysorcery.zdo.runic_bear.debug_spawn";
        public const string RingState = "torrorex.utilitysorcery.zdo.runic_bear.ring_state.v1";
        public const string RingSerial = "torrorex.utilitysorcery.zdo.runic_bear.ring_serial";
        public const string Cooldown = "torrorex.utilitysorcery.zdo.runic_bear.cooldown";
    }


    public static class RunicDeer
    {
        public const string DebugSpawn = "torrorex.utilitysorcery.zdo.runic_deer.debug_spawn";
    }

    public static class Shockwave
    {
        /// <summary>
        /// All five shockwave keys carry '.v1' and are separate fields for the operation,
        /// timestamp, position, direction and action.
        /// </summary>
        public const string Operation = "torrorex.utilitysorcery.zdo.shockwave.operation.v1";
        public const string Timestamp = "torrorex.utilitysorcery.zdo.shockwave.timestamp.v1";
        public const string Position  = "torrorex.utilitysorcery.zdo.shockwave.position.v1";
        public const string Direction = "torrorex.utilitysorcery.zdo.shockwave.direction.v1";
        public const string Action    = "torrorex.utilitysorcery.zdo.shockwave.action.v1";
    }

    public static class SorcerersMark
    {
        public const string SelectedVisual = "torrorex.utilitysorcery.zdo.sorcerers_mark.selected_visual";
        public const string Awakened = "torrorex.utilitysorcery.zdo.sorcerers_mark.awakened";
        public const string Visible = "torrorex.utilitysorcery.zdo.sorcerers_mark.visible";
    }

    public static class Telekinesis
    {
        /// <summary>
        /// Quick throw and suspension have their own power and learned-level keys beside the base
        /// Power and LearnedLevel, so the three are stored independently.
        /// </summary>
        public const string Power = "torrorex.utilitysorcery.zdo.telekinesis.power";
        public const string LearnedLevel = "torrorex.utilitysorcery.zdo.telekinesis.learned_level";
        public const string QuickThrowLearnedLevel = "torrorex.utilitysorcery.zdo.telekinesis.quick_throw_learned_level";
        public const string SuspensionPower = "torrorex.utilitysorcery.zdo.telekinesis.suspension_power";
        public const string SuspensionLearnedLevel = "torrorex.utilitysorcery.zdo.telekinesis.suspension_learned_level";
        public const string QuickThrowPower = "torrorex.utilitysorcery.zdo.telekinesis.quick_throw_power";
        public const string SuspensionReserve = "torrorex.utilitysorcery.zdo.telekinesis.suspension_reserve";
        public const string SuspensionLimit = "torrorex.utilitysorcery.zdo.telekinesis.suspension_limit";
        public const string QuickThrowAvailable = "torrorex.utilitysorcery.zdo.telekinesis.quick_throw_available";
        public const string SuspensionAvailable = "torrorex.utilitysorcery.zdo.telekinesis.suspension_available";
        public const string SuspensionCapacity = "torrorex.utilitysorcery.zdo.telekinesis.suspension_capacity";
        public const string CommittedLease = "torrorex.utilitysorcery.zdo.telekinesis.committed_lease";
        public const string Spent = "torrorex.utilitysorcery.zdo.telekinesis.spent";
        /// <summary>
        /// The only telekinesis key with a '.v1' suffix.
        /// </summary>
        public const string InventoryOperation = "torrorex.utilitysorcery.zdo.telekinesis.inventory_operation.v1";
    }
}
