/*
 * Runs an admin-only console command that spawns or removes marked Runic Bears near the requesting
 * player. Run checks permissions and syntax on the client and packs a request id, operation and
 * count. It either hands the package straight to Receive on a server or sends it to the server as
 * a routed RPC. Receive checks the sender, rate-limits and de-duplicates, spawns or destroys
 * bears, and sends back how many changed; Reply prints that count. Update registers both RPC
 * handlers again whenever the ZRoutedRpc instance changes, clearing the rate and duplicate state
 * with it.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using ElbeTec.Core;
using ElbeTec.Localization;
using UnityEngine;

namespace ElbeTec.Creatures;

/// <summary>
/// Spawns only bounded, tagged, admin-requested copies of the registered bear.
/// </summary>
internal sealed class RunicBearDebug : MonoBehaviour
{
    private ModConfig config;
    private RunicBearContent content;
    private ZRoutedRpc router;
    /// <summary>
    /// Earliest time, per sender, at which the next request is accepted (0.5 s apart).
    /// </summary>
    private readonly Dictionary<long, float> next = new();
    /// <summary>
    /// Keys of the form sender:requestId already handled. Once it holds 4096, every request is
    /// refused until the router changes or the world is left.
    /// </summary>
    private readonly HashSet<string> handled = new();

    internal void Initialize(ModConfig config, RunicBearContent content)
    {
        this.config = config;
        this.content = content;
    }

    /// <summary>
    /// On the server this is its own UID; on a client it is the server peer's uid, or 0 without a
    /// connection.
    /// </summary>
    private long Server => ZNet.instance != null && ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance?.GetServerPeer()?.m_uid ?? 0;

    private void Update()
    {
        if (config == null)
        {
            return;
        }
        if (!ZNet.instance || !ZNetScene.instance || ZRoutedRpc.instance == null)
        {
            // Leaving the world drops the router and all state, so the next session registers the
            // handlers afresh.
            router = null;
            next.Clear();
            handled.Clear();
            return;
        }
        // The current router already has the handlers, so nothing is registered twice.
        if (ReferenceEquals(router, ZRoutedRpc.instance))
        {
            return;
        }
        router = ZRoutedRpc.instance;
        next.Clear();
        handled.Clear();
        router.Register<ZPackage>("torrorex.utilitysorcery.rpc.runic_bear.debug_request.v1", Receive);
        router.Register<int>("torrorex.utilitysorcery.rpc.runic_bear.debug_reply.v1", Reply);
    }

    internal void Run(string[] args)
    {
        if (!PlayerAuthority.IsLocalOwner(Player.m_localPlayer) || !config.DebugMode.Value ||
            !ZNet.instance || (!ZNet.instance.IsServer() && !SynchronizationManager.Instance.PlayerIsAdmin) ||
            router == null)
        {
            Print("$reddequs_command_runic_bear_denied");
            return;
        }
        int count = 1;
        // Accepts "bear spawn", "bear spawn N" with N from 1 to 10, and "bear remove"; count stays
        // 1 unless N is given.
        if (args.Length < 2 || args.Length > 3 || args[0] != "bear" ||
            (args[1] != "spawn" && args[1] != "remove") ||
            (args.Length == 3 && (args[1] != "spawn" || !int.TryParse(args[2], out count) || count < 1 || count > 10)))
        {
            Print("$reddequs_command_runic_bear_help");
            return;
        }
        // The "N" format gives 32 hex characters, which matches the length Receive requires.
        ZPackage package = new();
        package.Write(Guid.NewGuid().ToString("N"));
        package.Write(args[1]);
        package.Write(count);
        if (ZNet.instance.IsServer())
        {
            package.SetPos(0);
            Receive(ZNet.GetUID(), package);
            return;
        }
        router.InvokeRoutedRPC(Server, "torrorex.utilitysorcery.rpc.runic_bear.debug_request.v1", new object[] { package });
    }

    private void Receive(long sender, ZPackage packet)
    {
        if (!this || !isActiveAndEnabled || !ZNet.instance || !ZNet.instance.IsServer() ||
            !config.DebugMode.Value || content.Creature == null)
        {
            return;
        }
        // Only a listen-server host's own request counts as self-hosted; a dedicated server's UID
        // has no player.
        bool selfHost = sender == ZNet.GetUID() && !ZNet.instance.IsDedicated();
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        if (!selfHost && (peer == null || !Jotunn.ZNetExtension.IsAdmin(ZNet.instance, sender)))
        {
            return;
        }
        ZDOID characterId = selfHost ? ZNet.instance.LocalPlayerCharacterID : peer.m_characterID;
        ZDO character = ZDOMan.instance.GetZDO(characterId);
        // The requester's character must exist, be owned by the sender and be alive, because its
        // position and facing set where bears appear.
        if (character == null || character.GetOwner() != sender || character.GetBool(ZDOVars.s_dead, false))
        {
            return;
        }
        if (next.TryGetValue(sender, out float at) && Time.realtimeSinceStartup < at)
        {
            return;
        }
        next[sender] = Time.realtimeSinceStartup + 0.5f;
        try
        {
            // Rejects packets over 160 bytes before reading, and refuses all requests once the
            // duplicate set is full.
            if (packet.Size() > 160 || handled.Count >= 4096)
            {
                return;
            }
            string requestId = packet.ReadString();
            string operation = packet.ReadString();
            int count = packet.ReadInt();
            // A repeated request id from the same sender fails Add and is dropped.
            if (requestId.Length != 32 || (operation != "spawn" && operation != "remove") ||
                count < 1 || count > 10 || !handled.Add(sender + ":" + requestId))
            {
                return;
            }
            int changed = 0;
            if (operation == "spawn")
            {
                Vector3 origin = character.GetPosition();
                Vector3 forward = character.GetRotation() * Vector3.forward;
                for (int i = 0; i < count; i++)
                {
                    // Places bears 5 m out in a fan 15° apart; for count 3, the angles are −22.5°,
                    // −7.5° and 7.5°.
                    Vector3 requested = origin + Quaternion.Euler(0f, (i - count * 0.5f) * 15f, 0f) * forward * 5f;
                    // Points for which Find fails are skipped, so fewer bears than requested can
                    // appear.
                    if (!RunicDeerDestination.Find(null, requested, origin, 4f, out Vector3 point,
                            1.4f, 3f))
                    {
                        continue;
                    }
                    GameObject copy = UnityEngine.Object.Instantiate(content.Creature.Prefab, point, character.GetRotation());
                    ZNetView view = copy.GetComponent<ZNetView>();
                    if (!view || !view.IsValid())
                    {
                        UnityEngine.Object.Destroy(copy);
                        continue;
                    }
                    // The mark lets remove touch only debug-spawned bears.
                    view.GetZDO().Set("torrorex.utilitysorcery.zdo.runic_bear.debug_spawn", true);
                    changed++;
                }
            }
            else
            {
                // Gathers marked bears within 20 m first and destroys them afterwards, so the
                // destruction never runs while Instances is being enumerated.
                List<ZNetView> spawned = new();
                foreach (RunicBearCombat combat in RunicBearCombat.Instances)
                {
                    if (!combat || Vector3.Distance(combat.transform.position, character.GetPosition()) > 20f)
                    {
                        continue;
                    }
                    ZNetView view = combat.GetComponent<ZNetView>();
                    if (view && view.IsValid() && view.GetZDO().GetBool("torrorex.utilitysorcery.zdo.runic_bear.debug_spawn", false))
                    {
                        spawned.Add(view);
                    }
                }
                foreach (ZNetView view in spawned)
                {
                    // Takes ownership so this server can destroy the object, and turns drops off
                    // so removal yields no loot.
                    view.ClaimOwnership();
                    view.GetComponent<RunicBearCombat>()?.Shutdown();
                    view.GetComponent<CharacterDrop>()?.SetDropsEnabled(false);
                    view.Destroy();
                    changed++;
                }
            }
            if (selfHost)
            {
                Reply(sender, changed);
            }
            else
            {
                router.InvokeRoutedRPC(sender, "torrorex.utilitysorcery.rpc.runic_bear.debug_reply.v1", new object[] { changed });
            }
        }
        catch (Exception ex)
        {
            content.Log.LogWarning("Runic Bear debug request failed: " + ex);
        }
    }

    private void Reply(long sender, int count)
    {
        // Replies are accepted only from the server peer.
        if (!this || sender != Server)
        {
            return;
        }
        Print(SorceryLocalization.Format("$reddequs_command_runic_bear_result", count));
    }

    private static void Print(string token)
    {
        if (Console.instance)
        {
            Console.instance.Print(SorceryLocalization.Translate(token));
        }
    }
}
