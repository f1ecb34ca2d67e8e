// Stand-in for the game's Inventory: a width x height grid of items that stack up to their max stack size, saved to and loaded from a ZPackage.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private const int c_version = 110;
    private List<ItemDrop.ItemData> m_inventory = new();
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private int m_width;
    private int m_height;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name; m_bkg = bkg; m_width = w; m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() { float weight = 0f; foreach (var item in m_inventory) weight += item.GetWeight(); return weight; }
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(item => item.m_equipped);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (var item in m_inventory) if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    private static bool TopFirst(ItemDrop.ItemData item) => item.IsWeapon() || item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Shield
        or ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Ammo;

    private int FreeStackSpace(string name, int quality)
    {
        int space = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality) space += Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return space;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = FreeStackSpace(item.m_shared.m_name, item.m_quality) + GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize);
        return room >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop && CanAddItem(drop.m_itemData, stack);
    }

    // Tops up matching stacks first, then fills empty slots; fails without change when it does not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int remaining = item.m_stack;
        foreach (var existing in m_inventory)
        {
            if (remaining <= 0) break;
            if (existing == item || existing.m_shared.m_name != item.m_shared.m_name || existing.m_quality != item.m_quality) continue;
            int move = Mathf.Min(remaining, existing.m_shared.m_maxStackSize - existing.m_stack);
            if (move <= 0) continue;
            existing.m_stack += move;
            remaining -= move;
        }
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        while (remaining > 0)
        {
            ItemDrop.ItemData part = remaining > max ? item.Clone() : item;
            part.m_stack = Mathf.Min(remaining, max);
            remaining -= part.m_stack;
            part.m_gridPos = FindEmptySlot(TopFirst(item));
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData existing = GetItemAt(pos.x, pos.y);
        if (existing != null)
        {
            if (existing == item || existing.m_shared.m_name != item.m_shared.m_name || existing.m_quality != item.m_quality
                || existing.m_stack + item.m_stack > existing.m_shared.m_maxStackSize) return false;
            existing.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
        return AddItem(item) ? item : null;
    }

    public bool AddItem(string name, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID, string crafterName,
        Dictionary<string, string> customData, int worldLevel, bool pickedUp)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack; item.m_durability = durability; item.m_equipped = equipped; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_customData = new Dictionary<string, string>(customData);
        item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp;
        return AddItem(item, pos);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    // A whole stack leaves the list with its count untouched, as RemoveItem(item) does; a part lowers the count.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        if (amount >= item.m_stack) return RemoveItem(item);
        item.m_stack -= amount;
        Changed();
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (amount <= 0 || amount > item.m_stack || !fromInventory.ContainsItem(item)) return false;
        ItemDrop.ItemData moved = amount == item.m_stack ? item : item.Clone();
        moved.m_stack = amount;
        if (amount == item.m_stack) fromInventory.m_inventory.Remove(item);
        if (!AddItem(moved, new Vector2i(x, y)))
        {
            if (amount == item.m_stack) fromInventory.m_inventory.Add(item);
            return false;
        }
        if (amount != item.m_stack) item.m_stack -= amount;
        fromInventory.Changed();
        return true;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
        {
            if (item.m_equipped) continue;
            ItemDrop.ItemData copy = item.Clone();
            if (AddItem(copy)) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
        Changed();
    }

    public int StackAll(Inventory fromInventory, bool animateItems = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
        {
            if (item.m_equipped || item.m_shared.m_maxStackSize <= 1 || CountItems(item.m_shared.m_name, item.m_quality) == 0) continue;
            int amount = Mathf.Min(item.m_stack, FreeStackSpace(item.m_shared.m_name, item.m_quality));
            if (amount <= 0) continue;
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            foreach (var existing in m_inventory)
            {
                if (existing.m_shared.m_name != item.m_shared.m_name || existing.m_quality != item.m_quality) continue;
                int move = Mathf.Min(part.m_stack, existing.m_shared.m_maxStackSize - existing.m_stack);
                existing.m_stack += move;
                part.m_stack -= move;
            }
            item.m_stack -= amount;
            if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
            moved += amount;
        }
        fromInventory.Changed();
        Changed();
        return moved;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool updateWeight = true, bool save = true) => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write(c_version);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack); pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped); pkg.Write(item.m_quality); pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID); pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(item.m_worldLevel); pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg) => Read(pkg, true);
    public void Load(ZPackage pkg, bool clearInventory) => Read(pkg, clearInventory);

    // Items whose prefab is unknown are skipped, so the count after loading can be lower than the saved count.
    private void Read(ZPackage pkg, bool clearInventory)
    {
        // The version is read but never checked, so each item is always expected in exactly the
        // layout Save writes; the game's Inventory reads some fields only when the saved version
        // is high enough, which lets it load older saves.
        int version = pkg.ReadInt();
        int count = pkg.ReadUShort();
        if (clearInventory) m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(); float durability = pkg.ReadSingle();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool(); int quality = pkg.ReadInt(); int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong(); string crafterName = pkg.ReadString();
            Dictionary<string, string> customData = new();
            int dataCount = pkg.ReadInt();
            for (int j = 0; j < dataCount; j++) customData[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt(); bool pickedUp = pkg.ReadBool();
            if (name != "") AddItem(name, stack, durability, pos, equipped, quality, variant, crafterID, crafterName, customData, worldLevel, pickedUp);
        }
        Changed();
    }
}
