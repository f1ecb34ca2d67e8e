/*
 * Splits one item off an owned world stack of exactly count items into a new world item that can
 * be quick thrown. Execute validates the source, creates a shell through
 * InventoryQuickThrowExtraction.WorldShell and checks that the shell is throwable and spatially
 * valid. Only then does it tag the shell's record with the lease id, give it a one-item clone and
 * shrink the source by one. Child, the revisions and Committed record the outcome; an uncommitted
 * shell is destroyed in finally, whether the method returns early or throws.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    internal sealed class QuickThrowWorldSplit
    {
        internal ZDOID Child;
        internal uint SourceRevision;
        internal uint ChildRevision;
        internal bool Committed;

        internal void Execute(TelekinesisLease lease, int count)
        {
            var adapter = TelekinesisNetworkObject.Instance(lease.Object);
            var characterObject = ZNetScene.instance.FindInstance(lease.Character);
            var actor = characterObject ? characterObject.GetComponent<Player>() : null;
            var source = adapter?.Body.GetComponent<ItemDrop>();
            // Requires the local owner, more than one item, a stack equal to count, and no quest
            // item.
            if (adapter == null || !(bool)actor || !(bool)source || !adapter.View.IsOwner() || count <= 1 ||
                source.m_itemData.m_stack != count || source.m_itemData.m_shared.m_questItem) return;
            var sourceItem = source.m_itemData;
            ItemDrop worldItem = null;
            try
            {
                worldItem = InventoryQuickThrowExtraction.WorldShell(actor, sourceItem);
                if (!(bool)worldItem) return;
                var target = TelekinesisTargets.Resolve(worldItem.GetComponent<Rigidbody>());
                if (target == null || !target.AllowsQuickThrow || !QuickThrowTargeting.Spatial(target,
                    actor.transform.position, actor.GetEyePoint(), lease.QuickRadius, lease.PlayerId, lease.Combat))
                    return;
                // Ownership and stack are checked again just before any change, after the shell
                // was made and tested.
                if (!adapter.View.IsOwner() || source.m_itemData != sourceItem || sourceItem.m_stack != count) return;
                var zdo = target.View.GetZDO();
                zdo.Set("torrorex.utilitysorcery.zdo.telekinesis.inventory_operation.v1", lease.Id);
                // The clone is unequipped and holds one item, while the source keeps count - 1.
                var cloned = sourceItem.Clone(); cloned.m_stack = 1; cloned.m_equipped = false;
                sourceItem.m_stack = count - 1;
                worldItem.m_itemData = cloned;
                Child = zdo.m_uid; Committed = true;
                ItemDrop.SaveToZDO(sourceItem, adapter.View.GetZDO(), -1); ItemDrop.SaveToZDO(cloned, zdo, -1);
                // The revisions are read after both saves, so they reflect the split state.
                SourceRevision = adapter.View.GetZDO().DataRevision; ChildRevision = zdo.DataRevision;
                ZDOMan.instance.ForceSendZDO(adapter.View.GetZDO().m_uid); ZDOMan.instance.ForceSendZDO(Child);
            }
            finally { if ((bool)worldItem && !Committed) ZNetScene.instance.Destroy(worldItem.gameObject); }
        }
    }
}
