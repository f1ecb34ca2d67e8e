/*
 * Adds a console command that asks the server to spawn debug-marked Runic Deer near the requesting
 * player, or to remove those deer. Update registers the request and reply RPC handlers once per
 * routed RPC instance, and clears per-session state whenever the network goes away or that
 * instance changes. Run checks the local caller and the arguments, then packs a request id, an
 * action and a count. A host handles the request in place; any other client routes it to the
 * server. Receive checks admin rights, the sender's live character, a half-second throttle and
 * repeated ids, then acts and reports the number changed to Reply. Initialize must run before
 * Update does anything.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn;
using Jotunn.Managers;
using ElbeTec.Core;
using ElbeTec.Localization;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElbeTec.Creatures
{
    internal sealed class RunicDeerDebug : MonoBehaviour
    {
        /// <summary>
        /// Sender UID mapped to the realtime before which further requests from that sender are
        /// ignored.
        /// </summary>
        private readonly Dictionary<long, float> next = new();
        /// <summary>
        /// Holds "sender:requestId" keys that were already accepted, so a resent request is not
        /// acted on twice. Once it holds 4096 keys, Receive refuses every request until the set is
        /// cleared on disconnect or on a new router.
        /// </summary>
        private readonly HashSet<string> handled = new();
        private ModConfig config;
        private RunicDeerContent content;
        private ZRoutedRpc router;

        internal void Initialize(ModConfig config, RunicDeerContent content)
        {
            this.config = config;
            this.content = content;
        }

        /// <summary>
        /// Resolves to the own UID when hosting, otherwise to the server peer's UID, or to 0 when
        /// no server peer is known. Reply accepts only replies that come from this id.
        /// </summary>
        private long Server => ZNet.instance && ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance?.GetServerPeer()?.m_uid ?? 0;

        private void Update()
        {
            if (config == null) return;
            if (!ZNet.instance || !ZNetScene.instance || ZRoutedRpc.instance == null)
            {
                // Dropping the router reference makes Update register the handlers again once a
                // new session is up.
                router = null;
                next.Clear();
                handled.Clear();
                return;
            }
            // Handlers are registered once per router instance. A new instance starts with empty
            // throttles and ids.
            if (router == ZRoutedRpc.instance) return;
            router = ZRoutedRpc.instance;
            next.Clear();
            handled.Clear();
            router.Register<ZPackage>("torrorex.utilitysorcery.rpc.runic_deer.debug_request.v1", Receive);
            router.Register<int>("torrorex.utilitysorcery.rpc.runic_deer.debug_reply.v1", Reply);
        }

        internal void Run(string[] args)
        {
            // Requires a locally owned player, debug mode and a running ZNet. The caller must be
            // the host or an admin, and the RPCs must be registered.
            if (!PlayerAuthority.IsLocalOwner(Player.m_localPlayer) || !config.DebugMode.Value
                || !ZNet.instance || !ZNet.instance.IsServer() && !SynchronizationManager.Instance.PlayerIsAdmin
                || router == null)
            {
                Print("$reddequs_command_runic_deer_denied");
                return;
            }
            // Count defaults to 1, and only spawn takes a third argument. "deer spawn 3" gives 3,
            // while "deer remove 2" and "deer spawn 11" both print the help text.
            int count = 1;
            if (args.Length < 2 || args.Length > 3 || args[0] != "deer" || args[1] != "spawn" && args[1] != "remove"
                || args.Length == 3 && (args[1] != "spawn" || !int.TryParse(args[2], out count) || count < 1 || count > 10))
            {
                Print("$reddequs_command_runic_deer_help");
                return;
            }
            // The write order (32-char hex id, action, count) must match the read order and the
            // length check in Receive.
            ZPackage package = new();
            package.Write(Guid.NewGuid().ToString("N"));
            package.Write(args[1]);
            package.Write(count);
            // A host calls Receive directly. SetPos(0) rewinds the package so the reads start at
            // the id.
            if (ZNet.instance.IsServer())
            {
                package.SetPos(0);
                Receive(ZNet.GetUID(), package);
                return;
            }
            router.InvokeRoutedRPC(Server, "torrorex.utilitysorcery.rpc.runic_deer.debug_request.v1", package);
        }

        private void Receive(long sender, ZPackage packet)
        {
            // Only a server with debug mode on and a loaded creature acts. Anything else is
            // dropped silently.
            if (!this || !isActiveAndEnabled || !ZNet.instance || !ZNet.instance.IsServer() || !config.DebugMode.Value || content.Creature == null) return;
            // A request is local only when it comes from the host's own player on a non-dedicated
            // server. Other senders must be a known peer with admin rights.
            bool local = sender == ZNet.GetUID() && !ZNet.instance.IsDedicated();
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (!local && (peer == null || !ZNetExtension.IsAdmin(ZNet.instance, sender))) return;
            // The sender's character ZDO must exist, be owned by the sender and not be dead.
            ZDOID id = local ? ZNet.instance.LocalPlayerCharacterID : peer.m_characterID;
            ZDO player = ZDOMan.instance.GetZDO(id);
            if (player == null || player.GetOwner() != sender || player.GetBool(ZDOVars.s_dead, false)) return;
            // The throttle is stamped before the packet is parsed, so malformed packets also use
            // up the sender's 0.5 s window.
            if (next.TryGetValue(sender, out float until) && Time.realtimeSinceStartup < until) return;
            next[sender] = Time.realtimeSinceStartup + 0.5f;

            try
            {
                // Packets over 160 bytes are rejected before any read.
                if (packet.Size() > 160 || handled.Count >= 4096) return;
                string requestId = packet.ReadString();
                string action = packet.ReadString();
                int count = packet.ReadInt();
                // A repeated sender-and-id pair fails Add and is ignored. Add also records the id
                // as handled.
                if (requestId.Length != 32 || action != "spawn" && action != "remove" || count < 1 || count > 10
                    || !handled.Add(sender + ":" + requestId)) return;
                int changed = 0;
                if (action == "spawn")
                {
                    Vector3 origin = player.GetPosition();
                    Vector3 forward = player.GetRotation() * Vector3.forward;
                    for (int i = 0; i < count; i++)
                    {
                        // Deer are fanned at (i - count/2)*15 degrees, 5 m in front of the player.
                        // For count 3 the angles are -22.5, -7.5 and 7.5 degrees; for count 1 the
                        // only angle is -7.5.
                        Vector3 desired = origin + Quaternion.Euler(0f, (i - count * 0.5f) * 15f, 0f) * forward * 5f;
                        // A null deer makes Find use its fallback capsule. The search runs away
                        // from the player through the desired point and stays within 3 m of it.
                        // Spots that fail are skipped, so changed can be lower than count.
                        if (!RunicDeerDestination.Find(null, desired, origin, 3f, out Vector3 place))
                        {
                            continue;
                        }
                        GameObject instance = UnityEngine.Object.Instantiate(content.Creature.Prefab, place, player.GetRotation());
                        ZNetView view = instance.GetComponent<ZNetView>();
                        // An instance without a valid network view is destroyed and not counted.
                        if (!view || !view.IsValid()) { UnityEngine.Object.Destroy(instance); continue; }
                        // This ZDO flag is the only thing remove looks for, so deer that were not
                        // spawned here are never removed.
                        view.GetZDO().Set("torrorex.utilitysorcery.zdo.runic_deer.debug_spawn", true);
                        changed++;
                    }
                }
                else
                {
                    // Every candidate is gathered before any is destroyed, so the loop over
                    // Instances finishes before destruction starts.
                    List<ZNetView> views = new();
                    foreach (RunicDeerDamageController controller in RunicDeerDamageController.Instances)
                    {
                        // Only deer within 20 m of the player's ZDO position are considered.
                        if (!controller || Vector3.Distance(controller.transform.position, player.GetPosition()) > 20f) continue;
                        ZNetView view = controller.GetComponent<ZNetView>();
                        if (view && view.IsValid() && view.GetZDO().GetBool("torrorex.utilitysorcery.zdo.runic_deer.debug_spawn", false)) views.Add(view);
                    }
                    foreach (ZNetView view in views)
                    {
                        // Ownership is claimed so the server owns each object when it destroys it.
                        view.ClaimOwnership();
                        view.Destroy();
                        changed++;
                    }
                }
                // The host prints its own result directly. A remote sender gets the count through
                // the reply RPC.
                if (local) Reply(sender, changed);
                else router.InvokeRoutedRPC(sender, "torrorex.utilitysorcery.rpc.runic_deer.debug_reply.v1", changed);
            }
            catch (Exception exception)
            {
                // Read failures on malformed packets end up here and are logged. They are not
                // rethrown.
                content.Log.LogWarning("Runic Deer debug request failed: " + exception);
            }
        }

        private void Reply(long sender, int count)
        {
            // Replies are ignored unless their sender matches the Server id.
            if (!this || sender != Server) return;
            Print(SorceryLocalization.Format("$reddequs_command_runic_deer_result", count));
        }

        private static void Print(string token)
        {
            // Nothing is printed when no console is present.
            if (Console.instance) Console.instance.Print(SorceryLocalization.Translate(token));
        }
    }
}
