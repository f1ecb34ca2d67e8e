// Stand-in for the game's world objects: resources and structures with ZDO health (Destructible, TreeBase, TreeLog, MineRock(5), WearNTear), drops, containers, vehicles, areas and small markers, chairs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public enum LiquidType { Water, Tar, All = 10 }

// Health kept in the object's ZDO (falling back to the prefab value); the owner applies hits that meet the tool tier.
internal static class ObjectHealth
{
    /// <summary>
    /// Stands in for each object class's own damage code: the hit's total damage is used as it is,
    /// with no damage modifiers or resistances applied. A hit from a client that does not own the
    /// object is dropped here, whereas the game forwards it to the owner by RPC.
    /// </summary>
    public static bool Apply(MonoBehaviour target, float maxHealth, int minToolTier, HitData hit, Action onDestroyed)
    {
        ZNetView view = target.GetComponent<ZNetView>();
        bool networked = view && view.IsValid();
        if (networked && !view.IsOwner() || hit.m_toolTier < minToolTier) return false;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return false;
        float health = (networked ? view.GetZDO().GetFloat(ZDOVars.s_health, maxHealth) : maxHealth) - damage;
        if (networked) view.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f && networked) return true;
        onDestroyed?.Invoke();
        DropOnDestroyed drops = target.GetComponent<DropOnDestroyed>();
        if (drops) drops.OnDestroyed();
        if (networked) view.Destroy(); else UnityEngine.Object.Destroy(target.gameObject);
        return true;
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    public List<GameObject> GetDropList()
    {
        List<GameObject> result = new();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count; i++)
        {
            // Every entry is equally likely here and m_weight is never read; the game's drop table
            // picks entries by their weight.
            DropData drop = m_drops[UnityEngine.Random.Range(0, m_drops.Count)];
            int stack = UnityEngine.Random.Range(Mathf.Max(1, drop.m_stackMin), Mathf.Max(1, drop.m_stackMax) + 1);
            for (int j = 0; j < stack; j++) if (drop.m_item) result.Add(drop.m_item);
        }
        return result;
    }

    public void Drop(Vector3 position, float radius)
    {
        foreach (GameObject item in GetDropList()) UnityEngine.Object.Instantiate(item, position + UnityEngine.Random.insideUnitSphere * radius, Quaternion.identity);
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new();
    public void OnDestroyed() => m_dropWhenDestroyed.Drop(transform.position + Vector3.up * 0.5f, 0.5f);
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new();
    public void Damage(HitData hit) => ObjectHealth.Apply(this, m_health, m_minToolTier, hit, () =>
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (m_spawnWhenDestroyed) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
    });
}

/// <summary>
/// Only health is modelled, with no structural support, so a piece never collapses when whatever
/// held it up is removed, unlike in the game.
/// </summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new();
    public void Damage(HitData hit) => ObjectHealth.Apply(this, m_health, m_minToolTier, hit, () => m_destroyedEffect.Create(transform.position, transform.rotation));
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public int m_minToolTier;
    public GameObject m_logPrefab;
    public DropTable m_dropWhenDestroyed = new();
    public void Damage(HitData hit) => ObjectHealth.Apply(this, m_health, m_minToolTier, hit, () =>
    {
        m_dropWhenDestroyed.Drop(transform.position + Vector3.up, 0.5f);
        if (m_logPrefab) Instantiate(m_logPrefab, transform.position + Vector3.up, transform.rotation);
    });
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public GameObject m_subLogPrefab;
    public DropTable m_dropWhenDestroyed = new();
    public void Damage(HitData hit) => ObjectHealth.Apply(this, m_health, m_minToolTier, hit, () =>
    {
        m_dropWhenDestroyed.Drop(transform.position, 0.5f);
        if (m_subLogPrefab) Instantiate(m_subLogPrefab, transform.position, transform.rotation);
    });
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new();
    public void Damage(HitData hit) => ObjectHealth.Apply(this, m_health, m_minToolTier, hit, () => m_dropItems.Drop(transform.position, 1f));
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new();
    /// <summary>
    /// The whole rock shares one health value here; the game's version keeps health separately for
    /// each hit area.
    /// </summary>
    public void Damage(HitData hit) => ObjectHealth.Apply(this, m_health, m_minToolTier, hit, () => m_dropItems.Drop(transform.position, 1f));
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_loading;
    private bool m_inUse;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview && m_nview.IsValid()) Load();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Inventory GetInventory() => m_inventory;

    public bool IsOwner() => m_nview && m_nview.IsValid() && m_nview.IsOwner();
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    /// <summary>
    /// The local player takes ownership and the panel opens at once, with no in-use or access
    /// check; the game asks the owner to open the container and checks ward access first.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || player != Player.m_localPlayer) return false;
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
        if (InventoryGui.instance) InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    private void OnContainerChanged()
    {
        if (!m_loading && IsOwner()) Save();
    }

    private void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray("items");
        if (data == null || data.Length == 0) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }
}

// A seat: Use attaches the player to its attach point with the sitting animation; Use again stands up.
public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0.7f);
    public string m_attachAnimation = "attach_chair";

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => Localization.instance.Localize(m_name);

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player) || player.IsAttached()) return false;
        player.AttachStart(m_attachPoint ? m_attachPoint : transform, null, false, false, false, m_attachAnimation, m_detachOffset);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Floating : MonoBehaviour
{
    public const float c_waterLevel = 30f;
    // The surface of the liquid volume (layer "WaterVolume") at p; where there is none, no liquid lies above the deepest ground.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit hit, 20000f, LayerMask.GetMask("WaterVolume"), QueryTriggerInteraction.Collide)
            ? hit.point.y : -10000f;
}

public class ShipControlls : MonoBehaviour
{
    private long m_user;
    public bool HaveValidUser() => m_user != 0L && Player.GetPlayer(m_user);
    public void SetUser(long playerID) => m_user = playerID;
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }
    public ShipControlls m_shipControlls;
    private Speed m_speed = Speed.Stop;
    private readonly List<Player> m_players = new();

    public Speed GetSpeedSetting() => m_speed;
    public void ApplyControlls(Speed speed) => m_speed = speed;
    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);

    protected virtual void OnTriggerEnter(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player && !m_players.Contains(player)) m_players.Add(player);
    }

    protected virtual void OnTriggerExit(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player) m_players.Remove(player);
    }
}

public class Vagon : MonoBehaviour
{
    public float m_itemWeightMassFactor = 1f;
    private Humanoid m_attachedTo;
    private bool m_inUse;

    public bool InUse() => m_inUse;
    public bool IsAttached() => m_attachedTo;
    public void AttachTo(Humanoid humanoid) { m_attachedTo = humanoid; m_inUse = humanoid; }
    public void Detach() { m_attachedTo = null; m_inUse = false; }
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget = true;
    public bool m_randomTarget = true;
}

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    public string m_name = "Trader";
    public List<TradeItem> m_items = new();
}

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_rightHand;
    public Transform m_leftHand;
    private string m_rightItem = "";
    private string m_leftItem = "";
    private int m_leftItemVariant;

    public void SetRightItem(string name)
    {
        m_rightItem = name ?? "";
        Sync(ZDOVars.s_rightItem, m_rightItem);
    }

    public void SetLeftItem(string name, int variant)
    {
        m_leftItem = name ?? "";
        m_leftItemVariant = variant;
        Sync(ZDOVars.s_leftItem, m_leftItem);
    }

    /// <summary>
    /// Only the hashed item name reaches the ZDO; the left item's variant stays local, whereas the
    /// game stores it as well.
    /// </summary>
    private void Sync(int key, string name)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid() && view.IsOwner()) view.GetZDO().Set(key, name.Length == 0 ? 0 : name.GetStableHashCode());
    }
}

// Summons its prefabs around itself for its owner, one after another, then removes itself.
public class SpawnAbility : MonoBehaviour, IProjectile
{
    public GameObject[] m_spawnPrefab = Array.Empty<GameObject>();
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    public float m_spawnRadius = 3f;
    public float m_initialSpawnDelay;
    public float m_spawnDelay;
    public bool m_setTamed;
    private Character m_owner;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        StartCoroutine(Spawn());
    }

    private IEnumerator Spawn()
    {
        for (float until = Time.time + m_initialSpawnDelay; Time.time < until;) yield return null;
        int count = UnityEngine.Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        for (int i = 0; i < count && m_spawnPrefab.Length > 0; i++)
        {
            GameObject prefab = m_spawnPrefab[UnityEngine.Random.Range(0, m_spawnPrefab.Length)];
            Vector3 offset = UnityEngine.Random.insideUnitSphere * m_spawnRadius;
            offset.y = 0f;
            GameObject spawned = Instantiate(prefab, transform.position + offset, Quaternion.identity);
            ZNetView view = spawned.GetComponent<ZNetView>();
            if (m_setTamed && m_owner && view && view.IsValid()) view.GetZDO().Set(ZDOVars.s_tamed, true);
            for (float until = Time.time + m_spawnDelay; Time.time < until;) yield return null;
        }
        Destroy(gameObject);
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    public Type m_type = Type.None;
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new();
    public float m_radius = 32f;
    public bool m_enabledByDefault = true;
    private long m_ownerID;

    protected virtual void Awake() { s_allAreas.Add(this); }
    protected virtual void OnDestroy() { s_allAreas.Remove(this); }
    public void Setup(long ownerID) => m_ownerID = ownerID;

    /// <summary>
    /// flash and wardCheck are ignored, and only the area's owner ID grants access; the game also
    /// admits the players on a ward's permitted list and flashes the ward when it refuses access.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long local = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in s_allAreas)
            if (area && area.m_enabledByDefault && area.m_ownerID != local && Vector3.Distance(area.transform.position, point) < area.m_radius + radius) return false;
        return true;
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    protected virtual void Awake()
    {
        if (m_triggerOnAwake) Trigger();
    }

    public void Trigger() => Invoke(nameof(DestroyNow), m_timeout);

    private void DestroyNow()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid()) view.Destroy(); else Destroy(gameObject);
    }
}
