/*
 * Spreads the start of a returning item's visual to peers. The owner sends the item's id over a
 * routed RPC. Receivers, or any client that sees a returning-item lease arrive in ZDO data, attach
 * item VFX once the object and lease exist locally. Unresolved announcements wait in a bounded
 * queue that is polled every .1 seconds for up to 3 seconds. Any exception disables the component
 * for its lifetime while gameplay continues, and instances without a graphics device skip visuals.
 */
using System;
using System.Collections.Generic;
using ElbeTec.Effects;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElbeTec.Abilities.Telekinesis;

internal sealed class RecallVfxNotifications : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; the static entry points do nothing while it is absent.
    /// </summary>
    private static RecallVfxNotifications current;
    private ZRoutedRpc router;
    private readonly RecallVisualQueue pending = new();
    private float nextPoll;
    private bool failed;

    private void Awake() { current = this; }

    private void EnsureRouter()
    {
        // Re-registers whenever the routed RPC instance changes, and drops announcements queued
        // under the old one.
        if (ReferenceEquals(router, ZRoutedRpc.instance)) return;
        pending.Clear(); router = ZRoutedRpc.instance;
        if (router != null) router.Register<ZDOID>("torrorex.utilitysorcery.rpc.recall.visual_start.v1", Receive);
    }

    internal static void Notify(ZNetView view)
    {
        if (!current || current.failed || !view || !view.IsValid() || !view.IsOwner()) return;
        try
        {
            current.EnsureRouter();
            if (current.router != null)
                current.router.InvokeRoutedRPC(0L, "torrorex.utilitysorcery.rpc.recall.visual_start.v1", view.GetZDO().m_uid);
        }
        catch (Exception error) { current.Fail(error); }
    }

    private static void Receive(long sender, ZDOID id)
    {
        // Sender 0, an empty id, or no graphics device discards the announcement.
        if (!current || current.failed || sender == 0L || id == ZDOID.None ||
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        current.pending.Announce(id, sender, Time.realtimeSinceStartup);
    }

    internal static void NetworkDataReceived(ZDO zdo)
    {
        if (!current || current.failed || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        try
        {
            if (RecallLease.Read(zdo, out var lease))
            {
                RecallHandVfx.Current?.Observe(zdo, lease);
                if (lease.Kind == RecallObjectKind.ReturningItem)
                {
                    current.EnsureRouter();
                    // If the object or its lease is not ready yet, it is queued under the lease
                    // owner so polling retries it.
                    if (!TryAttach(lease.Object, lease.Owner)) Receive(lease.Owner, lease.Object);
                }
            }
        }
        catch (Exception error) { current.Fail(error); }
    }

    private void Update()
    {
        if (failed) return;
        try { Tick(); }
        catch (Exception error) { Fail(error); }
    }

    private void Fail(Exception error)
    {
        if (failed) return;
        failed = true; pending.Clear();
        RecallTransferTransaction.Report(e => { var s = RecallService.Current; s?.Log.LogWarning("Recall VFX notifications disabled after failure; gameplay continues: " + e); }, error);
    }

    private void Tick()
    {
        // Router is not guaranteed to exist during Awake/early world setup, and ZNet can be replaced.
        EnsureRouter();
        if (pending.Count == 0 || Time.realtimeSinceStartup < nextPoll) return;
        // Polling is throttled to one pass per .1 seconds of real time.
        nextPoll = Time.realtimeSinceStartup + .1f;
        pending.Poll(Time.realtimeSinceStartup, TryAttach);
    }

    private static bool TryAttach(ZDOID id, long sender)
    {
        // Attaches only when the lease marks a returning item owned by the announcing sender. It
        // returns true once the VFX component exists, so the queue drops the entry.
        if (RecallLease.Read(ZDOMan.instance?.GetZDO(id), out var lease) &&
            lease.Kind == RecallObjectKind.ReturningItem && lease.Owner == sender)
        {
            var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            var item = go ? go.GetComponent<ItemDrop>() : null;
            if (item) { Attach(item); return item.GetComponent<RecallItemVfx>(); }
        }
        return false;
    }

    internal static void Attach(ItemDrop item)
    {
        if (!item || RecallService.Current == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        var view = item.GetComponent<ZNetView>();
        if (view && view.IsValid() && RecallLease.ReturningVisual(view.GetZDO()) && !item.GetComponent<RecallItemVfx>())
            item.gameObject.AddComponent<RecallItemVfx>();
    }

    /// <summary>
    /// Clears the static reference only if it still points at this instance.
    /// </summary>
    private void OnDestroy() { pending.Clear(); if (current == this) current = null; router = null; }
}

public sealed class RecallVisualQueue
{
    struct Pending { internal long Sender; internal float Until; }
    private readonly Dictionary<ZDOID, Pending> pending = new();
    private readonly List<ZDOID> completed = new();
    public int Count => pending.Count;
    public void Clear() { pending.Clear(); }
    public void Announce(ZDOID id, long sender, float now)
    {
        // Caps the queue at 128 distinct ids. Re-announcing a known id refreshes its sender and
        // its 3-second deadline.
        if (id == ZDOID.None || sender == 0L || (pending.Count >= 128 && !pending.ContainsKey(id))) return;
        pending[id] = new Pending { Sender = sender, Until = now + 3f };
    }
    public void Poll(float now, Func<ZDOID, long, bool> attach)
    {
        completed.Clear();
        // Expired or attached entries are collected first and removed afterwards, because the
        // dictionary cannot change during enumeration.
        foreach (var entry in pending) if (now >= entry.Value.Until || attach(entry.Key, entry.Value.Sender)) completed.Add(entry.Key);
        foreach (var id in completed) pending.Remove(id);
    }
}
