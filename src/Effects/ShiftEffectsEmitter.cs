/*
 * Sends shift teleport effects across the network through a component on each player. The owning
 * peer calls Broadcast or BroadcastDefensive, which send an RPC to everybody. Each receiver checks
 * the sender, the owner and the reported points against the network object's current position and
 * the allowed range. Only then does it ask the static System to play. A Harmony postfix on
 * Player.Start attaches the component, and Detach removes the RPC handlers when the component is
 * destroyed.
 */
using HarmonyLib;
using UnityEngine;

namespace ElbeTec.Effects;

public static class ShiftEffectsValidation
{
    /// <summary>
    /// Both endpoints must pass the sound check against the character position, and the hop may be
    /// at most range + 0.1. For example, range 18 allows 18.1 units, which is 327.61 when squared,
    /// so a 20-unit hop is rejected.
    /// </summary>
    public static bool Accept(long sender, long owner, Vector3 origin, Vector3 destination, Vector3 character, float range)
    {
        if (!Audio.ShiftSoundValidation.Accept(sender, owner, origin, character, range) ||
            !Audio.ShiftSoundValidation.Accept(sender, owner, destination, character, range)) return false;
        var maximum = range + 0.1f;
        var dx = destination.x - origin.x; var dy = destination.y - origin.y; var dz = destination.z - origin.z;
        return dx * dx + dy * dy + dz * dz <= maximum * maximum;
    }
}

[DisallowMultipleComponent]
internal sealed class ShiftEffectsEmitter : MonoBehaviour
{
    internal static ShiftEffectsSystem System { get; set; }
    private ZNetView view; private Player player; private bool registered;
    internal static ShiftEffectsEmitter Attach(Player player)
    {
        // Returns null when no System exists or the player has no valid network view.
        if (System is null || player == null) return null;
        var playerView = player.GetComponent<ZNetView>();
        if (playerView == null || !playerView.IsValid()) return null;
        var component = player.GetComponent<ShiftEffectsEmitter>();
        if (component == null) component = player.gameObject.AddComponent<ShiftEffectsEmitter>();
        // Handlers are registered once per component. If registration fails part way, Detach
        // removes any handlers already added and the exception is rethrown.
        if (!component.registered)
        {
            component.view = playerView; component.player = player;
            try
            {
                playerView.Register<Vector3>("torrorex.utilitysorcery.rpc.shift.sound.v1", component.ReceiveSound);
                playerView.Register<Vector3, Vector3>("torrorex.utilitysorcery.rpc.shift.effects.v1", component.Receive);
                playerView.Register<Vector3, Vector3, bool>("torrorex.utilitysorcery.rpc.defensive_shift.effects.v1", component.ReceiveDefensive);
                component.registered = true;
            }
            catch { component.Detach(); throw; }
        }
        return component;
    }
    internal void Broadcast(Vector3 origin, Vector3 destination, bool arrivalSound = false)
    {
        // Only the owner of the view broadcasts; on every other peer this call does nothing.
        if (!registered || view == null || !view.IsValid() || !view.IsOwner()) return;
        view.InvokeRPC(ZNetView.Everybody, "torrorex.utilitysorcery.rpc.shift.effects.v1", origin, destination);
        // The sound RPC is separate and passes the destination as its single point.
        if (arrivalSound) view.InvokeRPC(ZNetView.Everybody, "torrorex.utilitysorcery.rpc.shift.sound.v1", destination);
    }
    private void Receive(long sender, Vector3 origin, Vector3 destination)
    {
        if (System is null || !registered || view == null || !view.IsValid()) return;
        var actual = view.GetZDO();
        // Validation uses the owner and position stored in the network object, not values taken
        // from the message, and checks against the normal shift range.
        if (!ShiftEffectsValidation.Accept(sender, actual.GetOwner(), origin, destination, actual.GetPosition(), System.MaximumShiftRange)) return;
        System.Play(player, origin, destination);
    }
    internal void BroadcastDefensive(Vector3 origin, Vector3 destination, bool passive)
    {
        if (registered && view != null && view.IsValid() && view.IsOwner()) view.InvokeRPC(ZNetView.Everybody, "torrorex.utilitysorcery.rpc.defensive_shift.effects.v1", origin, destination, passive);
    }
    private void ReceiveDefensive(long sender, Vector3 origin, Vector3 destination, bool passive)
    {
        if (System is null || !registered || view == null || !view.IsValid()) return;
        var actual = view.GetZDO();
        // Same check as Receive, but using the larger defensive range.
        if (ShiftEffectsValidation.Accept(sender, actual.GetOwner(), origin, destination, actual.GetPosition(), System.MaximumDefensiveRange)) System.PlayDefensive(player, origin, destination, passive);
    }
    private void ReceiveSound(long sender, Vector3 origin)
    {
        if (System is null || !registered || view == null || !view.IsValid()) return;
        var actual = view.GetZDO();
        // Only one point is checked for sound.
        if (Audio.ShiftSoundValidation.Accept(sender, actual.GetOwner(), origin, actual.GetPosition(), System.MaximumShiftRange)) System.PlaySound(origin);
    }
    internal void Detach()
    {
        // All three RPC names are unregistered so that Attach can register them again later.
        if (view != null) { view.Unregister("torrorex.utilitysorcery.rpc.shift.sound.v1"); view.Unregister("torrorex.utilitysorcery.rpc.shift.effects.v1"); view.Unregister("torrorex.utilitysorcery.rpc.defensive_shift.effects.v1"); }
        registered = false; view = null; player = null;
    }
    private void OnDestroy() => Detach();
    [HarmonyPatch(typeof(Player), "Start")]
    private static class PlayerLifecycle
    {
        /// <summary>
        /// Does nothing while no effects system exists.
        /// </summary>
        private static void Postfix(Player __instance) => System?.AttachPlayer(__instance);
    }
}
