/*
 * Carries a shockwave launch from the owning peer to other peers through fields on the object's
 * ZDO, and also plays it locally. Publish runs only for the view's owner. It writes position,
 * normalized direction, action, network time and the operation id, with the id last, and skips an
 * id that is already stored. Observe reads these fields back and replays the event when the id,
 * action and age match. Errors go to Failure, which logs only the first one until Reset.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace ElbeTec.Effects
{
    /// <summary>Publishes a kind-only launch event from the server-resolved origin.</summary>
    internal static class ShockwaveLaunch
    {
        /// <summary>
        /// Suppresses repeated warnings until Reset clears it.
        /// </summary>
        private static bool warned;

        internal static void Publish(ZNetView view, Guid operation, Vector3 position,
            Vector3 velocity, ShockwaveAction action)
        {
            try
            {
                ShockwaveEvent message = new ShockwaveEvent(operation, position, velocity, action);
                // Invalid events, a missing or non-owned view, or a missing network instance end
                // the call without effect; only the owner writes the ZDO.
                if (!ShockwaveState.Valid(message) || !view || !view.IsValid() ||
                    !view.IsOwner() || !ZNet.instance) return;
                ZDO zdo = view.GetZDO();
                // A repeat publish of the same operation is dropped, so the local effect does not
                // play twice.
                if (zdo.GetString("torrorex.utilitysorcery.zdo.shockwave.operation.v1", "") ==
                    operation.ToString("N")) return;
                zdo.Set("torrorex.utilitysorcery.zdo.shockwave.position.v1", position);
                zdo.Set("torrorex.utilitysorcery.zdo.shockwave.direction.v1", velocity.normalized);
                zdo.Set("torrorex.utilitysorcery.zdo.shockwave.action.v1", (int)action);
                zdo.Set("torrorex.utilitysorcery.zdo.shockwave.timestamp.v1", ZNet.instance.GetTime().Ticks);
                // The id is written after the other fields.
                zdo.Set("torrorex.utilitysorcery.zdo.shockwave.operation.v1", operation.ToString("N"));
                TelekinesisShockwaveVfx.Current?.Play(message);
            }
            catch (Exception error)
            {
                Failure(error);
            }
        }

        internal static bool Observe(ZDO zdo, string operation, ShockwaveAction action)
        {
            // Returns false for a null ZDO, an id or action mismatch, an unparsable or empty id, a
            // stale timestamp or an invalid event; a null operation accepts whatever id is
            // recorded.
            if (zdo == null || !ZNet.instance) return false;
            string recorded = zdo.GetString("torrorex.utilitysorcery.zdo.shockwave.operation.v1", "");
            Guid parsed;
            if (!Matches(operation, recorded, action,
                zdo.GetInt("torrorex.utilitysorcery.zdo.shockwave.action.v1", -1),
                zdo.GetLong("torrorex.utilitysorcery.zdo.shockwave.timestamp.v1", 0L), ZNet.instance.GetTime().Ticks,
                out parsed)) return false;
            ShockwaveEvent message = new ShockwaveEvent(parsed,
                zdo.GetVec3("torrorex.utilitysorcery.zdo.shockwave.position.v1", Vector3.zero),
                zdo.GetVec3("torrorex.utilitysorcery.zdo.shockwave.direction.v1", Vector3.zero), action);
            if (!ShockwaveState.Valid(message)) return false;
            TelekinesisShockwaveVfx.Current?.Play(message);
            return true;
        }

        internal static bool Matches(string expected, string recorded, ShockwaveAction action,
            int recordedAction, long timestamp, long now, out Guid operation)
        {
            // Example: recorded id equals expected, actions match and the timestamp is 0.3 s old,
            // giving true; at 0.7 s old Fresh fails and the result is false.
            operation = Guid.Empty;
            return (expected == null || expected == recorded) &&
                recordedAction == (int)action &&
                Guid.TryParseExact(recorded, "N", out operation) &&
                operation != Guid.Empty && ShockwaveState.Fresh(timestamp, now);
        }

        internal static void Failure(Exception error)
        {
            if (warned) return;
            warned = true;
            ManualLogSource log = AbilityEffectEvents.Log;
            if (log != null) log.LogWarning("Shockwave presentation failed; gameplay continues: " + error);
        }

        internal static void Reset() { warned = false; }
    }
}
