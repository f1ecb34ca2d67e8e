// Stand-in for the game's item/recipe/status-effect database (ObjectDB, Recipe) and building data (Piece, PieceTable, CraftingStation, EffectList).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new();
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    protected virtual void Awake() { instance = this; }
    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
        {
            if (!item || item.name.GetStableHashCode() != hash) continue;
            // The prefab's own item data points back to it, so items made from it know what to drop.
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop && !drop.m_itemData.m_dropPrefab) drop.m_itemData.m_dropPrefab = item;
            return item;
        }
        return null;
    }
    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects) if (effect && effect.NameHash() == nameHash) return effect;
        return null;
    }
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes) if (recipe && recipe.m_item && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public Sprite m_icon;

    // Using the station opens the crafting panel at it.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only the user's type is checked here. The game's station also refuses to open when it
        // needs a roof or a fire and lacks one.
        if (hold || user is not Player player || player != Player.m_localPlayer || !InventoryGui.instance) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    // A station without extensions stands at level 1.
    public int GetLevel() => 1;
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, Max, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public CraftingStation m_craftingStation;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public GameObject m_comfortObject;
    public bool m_canBeRemoved = true;
    public bool m_canRotate = true;
    public bool m_clipEverything;
    public bool m_noInWater;
    public bool m_allowedInDungeons;
    public float m_spaceRequirement;
    public EffectList m_placeEffect = new();
    private long m_creator;

    public void SetCreator(long uid) => m_creator = uid;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    private readonly List<Piece> m_availablePieces = new();
    private Vector2Int m_selectedPiece;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        // This stub keeps one flat list and ignores player and hideUnavailable. The game sorts
        // pieces into a list per category and, with hideUnavailable set, leaves out pieces the
        // player cannot nearly afford.
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (piece && piece.m_enabled && (noPlacementCost || knownRecipies.Contains(piece.m_name))) m_availablePieces.Add(piece);
        }
    }
    public void SetSelected(Vector2Int p) => m_selectedPiece = p;
    public Piece GetSelectedPiece()
    {
        // Only x is read here, as an index into the flat list; y is ignored.
        int index = m_selectedPiece.x;
        return index >= 0 && index < m_availablePieces.Count ? m_availablePieces[index] : null;
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new();
        foreach (EffectData effect in m_effectPrefabs)
        {
            // The variant argument is ignored in this stub. The game skips effects whose variant
            // does not match the one asked for.
            if (!effect.m_enabled || !effect.m_prefab) continue;
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) instance.transform.SetParent(baseParent);
            if (effect.m_scale) instance.transform.localScale = Vector3.one * scale;
            created.Add(instance);
        }
        return created.ToArray();
    }
}
