/*
 * Checks and applies player content operations on a dream run: loot, sell, buy, upgrade and
 * repair. Admit and Matches gate each request by run state, floor, placed content, content
 * sequence, operation limit and a strictly increasing checkpoint. Request ids already recorded
 * come back as replays. Apply decodes the character's base64 ZPackage into a detached Inventory
 * and mutates that copy. Only on success does it write the copy back with SaveInventory and mark
 * the find taken or the offer sold. Proximity checks use both the request position and the stored
 * character position.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ElbeTec;

namespace ElbeTec.Dreams;
internal static class DreamContentTransactions {
    /// <summary>
    /// Replay detection runs before Matches, so a known request id is still answered as a replay
    /// after the sequence or checkpoint has moved on. It only needs an active run, the same floor
    /// and placed content.
    /// </summary>
    internal static DreamContentAdmission Admit(DreamRun run,int floor,int sequence,long checkpoint,string request) {
        if(run.state!=DreamRunState.Active||run.floor!=floor||run.content?.placed!=true) return DreamContentAdmission.Reject;
        if(run.content.operations.Contains(request)) return DreamContentAdmission.Replay;
        if(!Matches(run,floor,sequence,checkpoint)) return DreamContentAdmission.Reject;
        return DreamContentAdmission.Apply;
    }
    internal static bool Matches(DreamRun run,int floor,int sequence,long checkpoint) =>
        run.state==DreamRunState.Active&&run.content?.placed==true&&run.floor==floor&&run.content.sequence==sequence&&
        run.content.sequence<DreamFloorContent.OperationLimit(run.content)&&checkpoint>run.checkpoint;
    /// <summary>
    /// The object position is relative to the run region and the player position is absolute. The
    /// limit 12.25 means 3.5 units in full 3D. A non-finite delta fails.
    /// </summary>
    internal static bool Near(DreamRun run,DreamPoint objectPosition,DreamPoint playerPosition) {
        DreamPoint delta=DreamFloorPlanner.Sub(DreamFloorPlanner.Add(run.region,objectPosition),playerPosition);
        return delta.Finite&&delta.x*delta.x+delta.y*delta.y+delta.z*delta.z<=12.25f;
    }
    internal static Inventory Decode(DreamCharacterState state,string run) {
        // A stored width or height of zero falls back to 8 or 4.
        Inventory inventory=new Inventory("Dream transaction",null,state.inventoryWidth==0?8:state.inventoryWidth,state.inventoryHeight==0?4:state.inventoryHeight);
        ZPackage pkg=new ZPackage(Convert.FromBase64String(state.inventory));
        // The package must start with schema value 110. The item count is read after it as a
        // ushort, then the read position is rewound so Inventory.Load parses the whole package.
        if(pkg.ReadInt()!=110) throw new FormatException("Unsupported dream inventory schema.");
        int count=pkg.ReadUShort(); pkg.SetPos(0);
        if(count>inventory.GetWidth()*inventory.GetHeight()) throw new FormatException("Dream inventory over capacity.");
        inventory.Load(pkg);
        // If fewer items load than the header count, an item failed to load, and the transaction
        // is rejected.
        if(inventory.NrOfItems()!=count) throw new InvalidOperationException("Dream item prefab missing; transaction rejected.");
        var slots=new System.Collections.Generic.HashSet<Vector2i>();
        // Each item must lie inside the grid in its own slot, with stack and quality between 1 and
        // their shared maxima. It must also carry this run's id in its dream_run custom data.
        foreach(ItemDrop.ItemData item in inventory.GetAllItems())
            if(item.m_gridPos.x<0||item.m_gridPos.x>=inventory.GetWidth()||item.m_gridPos.y<0||item.m_gridPos.y>=inventory.GetHeight()||!slots.Add(item.m_gridPos)||item.m_stack<1||item.m_stack>item.m_shared.m_maxStackSize||item.m_quality<1||item.m_quality>item.m_shared.m_maxQuality||!item.m_customData.TryGetValue("torrorex.utilitysorcery.item.dream_run",out string tag)||tag!=run) throw new FormatException("Invalid or foreign dream transaction item.");
        // `m_useDurability` is an explicit boolean sentinel; do not reinterpret
        // a finite negative durability as one.
        foreach(ItemDrop.ItemData item in inventory.GetAllItems()) item.m_durability=InventoryDurability(item.m_durability,item.m_shared.m_useDurability);
        DreamItemProvenance.AcceptSnapshot(inventory,run);
        DreamItemBoundary.Bind(inventory,run,state.inventoryLootRows);
        return inventory;
    }
    /// <summary>
    /// Non-finite values always throw. A negative value throws unless the item wears, in which case
    /// it is clamped to zero: -3 with wear becomes 0, -3 without wear throws, and 5 stays 5.
    /// </summary>
    internal static float InventoryDurability(float value,bool wears) {
        if(!DreamPoint.FiniteValue(value)||(value<0&&!wears)) throw new FormatException("Invalid dream transaction durability.");
        return Math.Max(0,value);
    }
    internal static bool Grant(Inventory inventory,string run,string prefabName,int amount) {
        GameObject prefab=ObjectDB.instance.GetItemPrefab(prefabName);
        ItemDrop item=prefab?prefab.GetComponent<ItemDrop>():null;
        if(item==null) throw new InvalidOperationException("Missing allowlisted dream item: "+prefabName);
        ItemDrop.ItemData prototype=item.m_itemData.Clone();
        prototype.m_dropPrefab=prefab;
        return GrantItem(inventory,run,prototype,amount);
    }
    /// <summary>
    /// The probe is normalised to quality 1, unequipped and full durability, with its stack capped
    /// at one max stack, and it is tagged as an authorized reward. CanAddItem checks the full
    /// amount up front. Items are then added in max-stack chunks, so 250 with a max stack of 100
    /// adds 100, 100 and 50.
    /// </summary>
    internal static bool GrantItem(Inventory inventory,string run,ItemDrop.ItemData prototype,int amount) {
        if(amount<1||prototype?.m_shared==null||prototype.m_shared.m_maxStackSize<1)
            throw new InvalidOperationException("Invalid dream item quantity.");
        ItemDrop.ItemData probe=prototype.Clone();
        probe.m_stack=Math.Min(amount,probe.m_shared.m_maxStackSize);
        probe.m_quality=1;probe.m_equipped=false;
        probe.m_durability=probe.GetMaxDurability();
        if(!DreamItemProvenance.Establish(probe,run,"authorized-reward",true)||
            !DreamItemProvenance.Complete(probe,run))
            throw DreamItemProvenance.Rejected(probe,run,"grant","conflicting-reward-tag",0,null,null,"inventory");
        if(!inventory.CanAddItem(probe,amount)) return false;
        while(amount>0) {
            int added=Math.Min(amount,probe.m_shared.m_maxStackSize);
            ItemDrop.ItemData item=probe.Clone();
            item.m_stack=added;
            if(!inventory.AddItem(item)) return false;
            amount-=added;
        }
        return true;
    }
    internal static void SaveInventory(Inventory inventory,DreamCharacterState state) {
        ZPackage pkg=new ZPackage();inventory.Save(pkg);state.inventory=Convert.ToBase64String(pkg.GetArray());
    }
    /// <summary>
    /// Among items with the same drop prefab name, the order prefers one below max quality, then
    /// one needing repair, then any other. Ties go to the equipped item first, then row, then
    /// column.
    /// </summary>
    internal static ItemDrop.ItemData Duplicate(Inventory inventory,string prefab) =>
        inventory.GetAllItems().Where(i=>i.m_dropPrefab&&string.Equals(i.m_dropPrefab.name,prefab,StringComparison.Ordinal))
            .OrderBy(i=>i.m_quality<i.m_shared.m_maxQuality?0:DreamRepairRules.NeedsRepair(i)?1:2).ThenByDescending(i=>i.m_equipped)
            .ThenBy(i=>i.m_gridPos.y).ThenBy(i=>i.m_gridPos.x).FirstOrDefault();
    internal static bool Gear(DreamFind find)=>find.category==DreamLootCategory.Weapon||find.category==DreamLootCategory.Equipment;
    /// <summary>
    /// Coins and dream fragments sell for nothing. Otherwise the find's own price wins when
    /// positive, and the catalog price is used when it is not.
    /// </summary>
    internal static int Sale(DreamFind find)=>find.category==DreamLootCategory.Coins||find.prefab=="TorrorexUS_DreamFragment"?0:
        find.sellPrice>0?find.sellPrice:DreamLootCatalog.Current.SellPrice(find.prefab,find.category,find.tier);
    /// <summary>
    /// Selling succeeds only for a positive price that could be granted as Coins. Looting either
    /// grants the find or improves the existing duplicate, and any other operation fails.
    /// </summary>
    internal static bool Reward(DreamFind find,string operation,ItemDrop.ItemData duplicate,Func<string,int,bool> grant) {
        if(operation=="sell") { int sale=Sale(find); return sale>0&&grant("Coins",sale); }
        if(operation!="loot") return false;
        if(duplicate==null) return grant(find.prefab,find.amount);
        return ImproveDuplicate(duplicate);
    }
    /// <summary>
    /// An item already at max quality is repaired, and any other item is upgraded.
    /// </summary>
    internal static bool ImproveDuplicate(ItemDrop.ItemData item) =>item.m_quality>=item.m_shared.m_maxQuality ?
        DreamRepairRules.RepairItem(item) : DreamUpgradeRules.UpgradeItem(item);
    internal static bool CanImproveDuplicate(ItemDrop.ItemData item,string run) =>DreamUpgradeRules.Maintainable(item,run)&&
        (item.m_quality<item.m_shared.m_maxQuality||DreamRepairRules.NeedsRepair(item));
    internal static int Coins(Inventory inventory) =>
        inventory.GetAllItems().Where(i=>i.m_dropPrefab&&i.m_dropPrefab.name=="Coins").Sum(i=>i.m_stack);
    /// <summary>
    /// Coins are removed stack by stack in inventory order until the price is covered. For a price
    /// of 30 with stacks of 20 and 50, it takes 20, then 10. The total is counted before the loop,
    /// so running out inside the loop means the inventory changed and it throws.
    /// </summary>
    internal static bool Pay(Inventory inventory,int price) {
        if(price<1||Coins(inventory)<price) return false;
        foreach(ItemDrop.ItemData coin in inventory.GetAllItems().Where(i=>i.m_dropPrefab&&i.m_dropPrefab.name=="Coins").ToArray()) {
            int remove=Math.Min(coin.m_stack,price);
            if(!inventory.RemoveItem(coin,remove)) throw new InvalidOperationException("Dream coin removal failed.");
            price-=remove;
            if(price==0) return true;
        }
        throw new InvalidOperationException("Dream currency count changed during detached transaction.");
    }
    internal static bool Apply(DreamRun run,string operation,string target,int x,int y,int quality,
        DreamCharacterState state,DreamPoint position) {
        // Maintenance requires a craftsman encounter near both positions. The item at grid x,y
        // must be eligible, and its prefab name and quality must equal the requested target and
        // quality.
        if(operation=="upgrade"||operation=="repair") {
            DreamEncounter craftsman=run.content.encounter;
            if(craftsman?.kind!=DreamEncounterKind.Craftsman||!Near(run,craftsman.position,position)||
                !Near(run,craftsman.position,state.position)) return false;
            Inventory maintained=Decode(state,run.id);
            ItemDrop.ItemData maintainedItem=maintained.GetItemAt(x,y);
            int quantity;
            if(!DreamRepairRules.Eligible(maintainedItem,run.id,out quantity)||
                maintainedItem.m_dropPrefab.name!=target||maintainedItem.m_quality!=quality) return false;
            // An upgradeBaseCost of zero means a base cost of 8.
            int cost=run.content.upgradeBaseCost==0?8:run.content.upgradeBaseCost;
            if(operation=="repair") {
                if(!DreamRepairRules.NeedsRepair(maintainedItem)) return false;
                int repairPrice=DreamRepairRules.Price(DreamRepairRules.Value(quantity,quality,cost),
                    maintainedItem.m_durability,maintainedItem.GetMaxDurability());
                if(!Pay(maintained,repairPrice)||!DreamRepairRules.RepairItem(maintainedItem)) return false;
            } else {
                if(!DreamUpgradeRules.CanUpgrade(maintainedItem,run.id)||
                    quality>=maintainedItem.m_shared.m_maxQuality) return false;
                int price=DreamUpgradeRules.Price(quantity,quality,cost);
                if(!Pay(maintained,price)||!DreamUpgradeRules.UpgradeItem(maintainedItem)) return false;
            }
            SaveInventory(maintained,state);
            return true;
        }
        // Buying requires a merchant near both positions and an unsold offer with the target id.
        if(operation=="buy") {
            DreamEncounter encounter=run.content.encounter;
            if(encounter?.kind!=DreamEncounterKind.Merchant||!Near(run,encounter.position,position)||
                !Near(run,encounter.position,state.position)) return false;
            DreamOffer offer=encounter.offers.Find(o=>o.id==target);
            if(offer==null||offer.sold) return false;
            Inventory inventory=Decode(state,run.id);
            // Maintain one existing copy instead of duplicating a reward.
            ItemDrop.ItemData duplicate=Duplicate(inventory,offer.prefab);
            // A duplicate that is not maintainable for this run is ignored, so a fresh copy is
            // granted instead.
            if(!DreamUpgradeRules.Maintainable(duplicate,run.id)) duplicate=null;
            // The coin balance is checked first, then the duplicate is improved or a new copy
            // granted, and payment is taken last. Any false leaves the stored inventory string
            // untouched, because SaveInventory is never reached.
            if(Coins(inventory)<offer.price||(duplicate!=null&&
                    (!CanImproveDuplicate(duplicate,run.id)||!ImproveDuplicate(duplicate)))
                    ||(duplicate==null&&!Grant(inventory,run.id,offer.prefab,offer.amount))
                    ||!Pay(inventory,offer.price)) return false;
            SaveInventory(inventory,state);
            offer.sold=true;
            return true;
        }
        // For loot and sell, the find is looked up by id across the content. It must be untaken
        // and near both positions.
        DreamFind find=DreamFloorContent.AllFinds(run.content).FirstOrDefault(f=>f.id==target);
        if((operation!="loot"&&operation!="sell")||find==null||find.taken||!Near(run,find.position,position)||
            !Near(run,find.position,state.position)) return false;
        Inventory rewards=Decode(state,run.id);
        // Only looting gear looks for a duplicate. A duplicate that cannot be improved rejects the
        // request rather than granting a second copy.
        ItemDrop.ItemData gear=operation=="loot"&&Gear(find)?Duplicate(rewards,find.prefab):null;
        if(gear!=null&&!CanImproveDuplicate(gear,run.id)) return false;
        // Existing loot maintenance is a first-reward effect and cannot be repeated
        // by replaying distinct reward requests against one node.
        if(!Reward(find,operation,gear,(prefab,amount)=>Grant(rewards,run.id,prefab,amount))) return false;
        // The inventory is written back and the find marked taken only after the reward has
        // succeeded, so a failed reward leaves the find available.
        SaveInventory(rewards,state);
        find.taken=true;
        return true;
    }
}
