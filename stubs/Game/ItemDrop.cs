// Stand-in for the game's ItemDrop (a world item with its ZDO-synced ItemData) and ItemDrop.ItemData/SharedData (the item itself).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10,
            Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19,
            Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_questItem;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public bool m_destroyBroken = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_backstabBonus = 4f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new();
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
            public PieceTable m_buildPieces;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public string m_ammoType = "";
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        [NonSerialized] public Dictionary<string, string> m_customData = new();
        public SharedData m_shared = new();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable() => m_shared.m_itemType is ItemType.Tool or ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft
            or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Ammo or ItemType.Torch
            or ItemType.Utility or ItemType.Trinket or ItemType.Hands or ItemType.Attach_Atgeir;
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft
            or ItemType.Torch or ItemType.Attach_Atgeir;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        public float GetBaseBlockPower() => m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetBlockPower(float skillFactor) => GetBaseBlockPower() * (1f + skillFactor * 0.5f);
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            if (m_quality > 1) damage.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            return damage;
        }
    }

    private static int s_itemMask;

    public ItemData m_itemData = new();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    private ZNetView m_nview;
    private Rigidbody m_body;
    private float m_spawnTime;
    private float m_nextSlowUpdate;

    protected virtual void Awake()
    {
        if (s_itemMask == 0) s_itemMask = LayerMask.GetMask("item");
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_spawnTime = Time.time;
        if (!m_itemData.m_dropPrefab)
        {
            string prefabName = Utils.GetPrefabName(gameObject);
            m_itemData.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (!m_itemData.m_dropPrefab && ZNetScene.instance) m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(prefabName);
        }
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register("RequestOwn", RPC_RequestOwn);
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool("addedDefaultItems")) { Save(); m_nview.GetZDO().Set("addedDefaultItems", true); }
        Load();
    }

    protected virtual void Start() { }

    protected virtual void Update()
    {
        if (Time.time < m_nextSlowUpdate) return;
        m_nextSlowUpdate = Time.time + 1f;
        SlowUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        TimedDestruction();
        if (this) AutoStackItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TimedDestruction()
    {
        // Here any drop with m_autoDestroy is destroyed once an hour has passed since its Awake;
        // the game's ItemDrop also spares drops that lie inside a player base or have a player
        // nearby.
        if (!m_autoDestroy || Time.time - m_spawnTime < 3600f) return;
        m_nview.Destroy();
    }

    // Merges nearby drops of the same item into this one, up to the stack size.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        if (m_itemData.m_shared.m_maxStackSize <= 1 || m_itemData.m_stack >= m_itemData.m_shared.m_maxStackSize) return;
        Collider[] nearby = Physics.OverlapSphere(transform.position, 4f, s_itemMask);
        for (int i = 0; i < nearby.Length; i++)
        {
            Rigidbody body = nearby[i].attachedRigidbody;
            if (!body) continue;
            ItemDrop other = body.GetComponent<ItemDrop>();
            if (other == null || other == this || other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name || other.m_itemData.m_quality != m_itemData.m_quality) continue;
            ZNetView view = other.m_nview;
            if (!view || !view.IsValid() || !view.IsOwner()) continue;
            int move = Mathf.Min(other.m_itemData.m_stack, m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack);
            if (move <= 0) break;
            m_itemData.m_stack += move;
            other.m_itemData.m_stack -= move;
            if (other.m_itemData.m_stack <= 0) view.Destroy(); else other.Save();
        }
        Save();
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (!m_nview || !m_nview.IsValid()) return true;
        if (autoPickupDelay && Time.time - m_spawnTime < 0.5f) return false;
        return m_nview.IsOwner();
    }

    public void Pickup(Humanoid character)
    {
        // The character argument is ignored in this stub, so a successful pickup only removes the
        // drop from the world; in the game the item is handed to the character's Pickup.
        if (!m_nview || !m_nview.IsValid()) { Destroy(gameObject); return; }
        if (!CanPickup(false)) { RequestOwn(); return; }
        m_nview.Destroy();
    }

    public void RequestOwn()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.InvokeRPC("RequestOwn");
    }

    private void RPC_RequestOwn(long uid)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(uid);
    }

    public bool RemoveOne()
    {
        if (!CanPickup()) { RequestOwn(); return false; }
        if (m_itemData.m_stack <= 1) { if (m_nview && m_nview.IsValid()) m_nview.Destroy(); else Destroy(gameObject); return true; }
        m_itemData.m_stack--;
        Save();
        return true;
    }

    public void OnPlayerDrop() => m_autoPickup = false;

    public void Save()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void Load()
    {
        if (m_nview && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    // The item's own data travels as one byte array under ZDOVars.s_itemData (or "<index>_itemData").
    public static void SaveToZDO(ItemData itemData, ZDO zdo, int index = -1)
    {
        // The game's ItemDrop instead stores each field as its own ZDO value, so data written by
        // this stub is not laid out the way the game's is.
        var package = new ZPackage();
        package.Write(itemData.m_durability);
        package.Write(itemData.m_stack);
        package.Write(itemData.m_quality);
        package.Write(itemData.m_variant);
        package.Write(itemData.m_crafterID);
        package.Write(itemData.m_crafterName ?? "");
        package.Write(itemData.m_worldLevel);
        package.Write(itemData.m_pickedUp);
        package.Write(itemData.m_customData.Count);
        foreach (KeyValuePair<string, string> pair in itemData.m_customData)
        {
            package.Write(pair.Key);
            package.Write(pair.Value ?? "");
        }
        zdo.Set(ItemDataKey(index), package.GetArray());
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index = -1)
    {
        byte[] bytes = zdo.GetByteArray(ItemDataKey(index), Array.Empty<byte>());
        if (bytes.Length == 0) return;
        var package = new ZPackage(bytes);
        itemData.m_durability = package.ReadSingle();
        itemData.m_stack = package.ReadInt();
        itemData.m_quality = package.ReadInt();
        itemData.m_variant = package.ReadInt();
        itemData.m_crafterID = package.ReadLong();
        itemData.m_crafterName = package.ReadString();
        itemData.m_worldLevel = package.ReadInt();
        itemData.m_pickedUp = package.ReadBool();
        int count = package.ReadInt();
        itemData.m_customData = new Dictionary<string, string>();
        for (int i = 0; i < count; i++) itemData.m_customData[package.ReadString()] = package.ReadString();
    }

    private static int ItemDataKey(int index) => index < 0 ? ZDOVars.s_itemData : (index + "_itemData").GetStableHashCode();

    // Spawns the item's prefab (looked up in ObjectDB by the drop prefab's name) at the position, carrying a copy of the item.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item.m_dropPrefab.name) : null;
        if (!prefab) prefab = item.m_dropPrefab;
        if (!prefab) return null;
        ItemDrop drop = Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        if (!drop) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    public string GetHoverText() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && user.Pickup(gameObject, true, false);
    public bool UseItem(Humanoid user, ItemData item) => false;
}
