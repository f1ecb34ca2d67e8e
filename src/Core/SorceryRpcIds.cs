/*
 * Versioned RPC names grouped by feature. Each is the plugin GUID text, '.rpc.', a feature and a
 * message name, ending in '.v1'. Request and reply, or report and acknowledgement, pairs sit in
 * the same group.
 */
namespace ElbeTec.Core;

public static class SorceryRpcIds
{

    public static class DefensiveShift
    {
        /// <summary>
        /// Distinct from Shift.Effects, so defensive and plain shift effects register under
        /// different names.
        /// </summary>
        public const string Effects = "torrorex.utilitysorcery.rpc.defensive_shift.effects.v1";
    }

    public static class DreamRun
    {
        public const string Request    = "torrorex.utilitysorcery.rpc.dream_run.request.v1";
        public const string Reply      = "torrorex.utilitysorcery.rpc.dream_run.reply.v1";
        /// <summary>
        /// EnemyDeath and EnemyDeathAck are separate names, so the report and its acknowledgement
        /// reach different handlers.
        /// </summary>
        public const string EnemyDeath = "torrorex.utilitysorcery.rpc.dream_run.enemy_death.v1";
        public const string EnemyDeathAck = "torrorex.utilitysorcery.rpc.dream_run.enemy_death_ack.v1";
    }
    public static class ProgressionDebug
    {
        public const string Request = "torrorex.utilitysorcery.rpc.progression_debug.request.v1";
        public const string Reply = "torrorex.utilitysorcery.rpc.progression_debug.reply.v1";
    }
    public static class Recall
    {
        public const string VisualStart = "torrorex.utilitysorcery.rpc.recall.visual_start.v1";
    }

    public static class RunicBear
    {
        /// <summary>
        /// Shares its trailing name with the RunicBear RingState ZDO key, but the strings differ in
        /// their .rpc. and .zdo. segments.
        /// </summary>
        public const string RingState = "torrorex.utilitysorcery.rpc.runic_bear.ring_state.v1";
        public const string RingAck = "torrorex.utilitysorcery.rpc.runic_bear.ring_ack.v1";
        /// <summary>
        /// Bear and deer each have their own debug request and reply pair.
        /// </summary>
        public const string DebugRequest = "torrorex.utilitysorcery.rpc.runic_bear.debug_request.v1";
        public const string DebugReply = "torrorex.utilitysorcery.rpc.runic_bear.debug_reply.v1";
    }


    public static class RunicDeer
    {
        public const string AttackBegin = "torrorex.utilitysorcery.rpc.runic_deer.attack_begin.v1";
        public const string Shift = "torrorex.utilitysorcery.rpc.runic_deer.shift.v1";
        public const string DebugRequest = "torrorex.utilitysorcery.rpc.runic_deer.debug_request.v1";
        public const string DebugReply = "torrorex.utilitysorcery.rpc.runic_deer.debug_reply.v1";
    }

    public static class Shift
    {
        public const string Effects = "torrorex.utilitysorcery.rpc.shift.effects.v1";
        public const string Sound = "torrorex.utilitysorcery.rpc.shift.sound.v1";
    }

    public static class Telekinesis
    {
        public const string Request = "torrorex.utilitysorcery.rpc.telekinesis.request.v1";
        public const string Reply = "torrorex.utilitysorcery.rpc.telekinesis.reply.v1";
    }
}
