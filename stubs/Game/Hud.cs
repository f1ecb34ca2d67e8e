// Stand-in for the game's HUD and inventory screens: Hud, GuiBar, ButtonSfx, HotkeyBar, InventoryGui, InventoryGrid, InventoryElement, UIGroupHandler and Minimap.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private static bool s_userHidden;

    public GameObject m_rootObject;
    public CanvasGroup m_loadingScreen;
    public RectTransform m_staminaBar2Root;
    public GuiBar m_staminaBar2Fast;
    public RectTransform m_eitrBarRoot;
    public GuiBar m_eitrBarFast;
    public GameObject m_pieceSelectionWindow;
    public GameObject m_radialMenu;
    private float m_staminaBarBorderBuffer = 16f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Update() => UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);

    public bool IsVisible() => m_rootObject && m_rootObject.activeSelf;

    /// <summary>
    /// Always false here, since nothing sets s_userHidden; the game toggles it with its hide-HUD
    /// key.
    /// </summary>
    public static bool IsUserHidden() => s_userHidden;

    public static bool IsPieceSelectionVisible() =>
        instance && instance.m_pieceSelectionWindow && instance.m_pieceSelectionWindow.activeSelf;

    public static bool InRadial() => instance && instance.m_radialMenu && instance.m_radialMenu.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBlackScreen(Player player, float dt)
    {
        if (!m_loadingScreen)
            return;
        bool dark = !player || player.IsDead() || player.IsTeleporting();
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, dark ? 1f : 0f, dt);
        m_loadingScreen.gameObject.SetActive(m_loadingScreen.alpha > 0f);
    }
}

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    /// <summary>
    /// Ignored here: the bar jumps straight to the new width, whereas the game's GuiBar drains
    /// smoothly when this is set.
    /// </summary>
    public bool m_smoothDrain;
    private float m_width = 100f;
    private float m_value = 1f;
    private float m_maxValue = 1f;

    public void SetWidth(float width)
    {
        m_width = width;
        UpdateBar();
    }

    public void SetValue(float value)
    {
        m_value = value;
        UpdateBar();
    }

    public void SetMaxValue(float value)
    {
        m_maxValue = value;
        UpdateBar();
    }

    public void SetColor(Color color)
    {
        Image image = m_bar ? m_bar.GetComponent<Image>() : null;
        if (image)
            image.color = color;
    }

    private void UpdateBar()
    {
        if (m_bar)
            m_bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, m_maxValue > 0f ? m_width * Mathf.Clamp01(m_value / m_maxValue) : 0f);
    }
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;

    private void Start()
    {
        Button button = GetComponent<Button>();
        if (button)
            button.onClick.AddListener(OnClick);
    }

    private void OnClick()
    {
        if (m_sfxPrefab)
            Instantiate(m_sfxPrefab, transform.position, Quaternion.identity);
    }
}

public class HotkeyBar : MonoBehaviour
{
    private int m_selected;
}

public class UIGroupHandler : MonoBehaviour
{
    /// <summary>
    /// Only stores the flag; the game's handler also moves gamepad selection into the active group.
    /// </summary>
    public bool m_active;

    public void SetActive(bool active) => m_active = active;
}

public class InventoryElement
{
    public GameObject m_go;
    public Button m_button;
    public Image m_icon;
    public Vector2i m_pos;

    public GameObject gameObject => m_go;
    public Transform transform => m_go ? m_go.transform : null;
    public Vector2i Position => m_pos;

    public static implicit operator bool(InventoryElement element) => element != null && element.m_go;
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Rebuilds the slot layout only when the slot count changes and never fills icons, stack
    /// counts or durability, which the game's grid refreshes from the items.
    /// </summary>
    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        int width = inventory != null ? inventory.GetWidth() : 0;
        int height = inventory != null ? inventory.GetHeight() : 0;
        if (m_elements.Count == width * height)
            return;
        foreach (InventoryElement element in m_elements)
            if (element.m_go)
                Destroy(element.m_go);
        m_elements.Clear();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                GameObject go = m_elementPrefab ? Instantiate(m_elementPrefab, transform) : new GameObject("Element");
                if (!m_elementPrefab)
                    go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(x * m_elementSpace, -y * m_elementSpace, 0f);
                Transform icon = go.transform.Find("icon");
                m_elements.Add(new InventoryElement
                {
                    m_go = go,
                    m_button = go.GetComponent<Button>(),
                    m_icon = icon ? icon.GetComponent<Image>() : null,
                    m_pos = new Vector2i(x, y)
                });
            }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public InventoryGrid m_playerGrid;
    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public RectTransform m_qualityPanel;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_craftButton;
    public RectTransform m_craftProgressPanel;
    public RectTransform m_repairPanel;
    public RectTransform m_repairPanelSelection;
    public Button m_repairButton;
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public float m_craftDuration = 2f;

    private bool m_visible;
    private Container m_currentContainer;
    private int m_activeGroup = 1;
    private float m_craftTimer = -1f;
    private bool m_multiCrafting;
    private bool m_touchMultiCrafting;
    private bool m_currentlyHoldingOnCraftButton;
    private bool m_inventoryGroupCycling;
    private Recipe m_selectedRecipe;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        // The inventory key opens the panel (hand crafting needs no station) and closes it again.
        if (player && Input.GetKeyDown(KeyCode.Tab))
        {
            if (m_visible) Hide();
            else Show(null);
            return;
        }
        if (!m_visible || !player)
            return;
        if (m_playerGrid)
            m_playerGrid.UpdateInventory(player.GetInventory());
        if (m_craftTimer >= 0f)
        {
            m_craftTimer += Time.deltaTime;
            if (m_craftTimer > m_craftDuration)
            {
                m_craftTimer = -1f;
                DoCrafting(player);
            }
        }
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        SetActiveGroup(activeGroup, false);
        if (m_playerGrid && Player.m_localPlayer)
            m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory());
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        m_craftTimer = -1f;
        if (Player.m_localPlayer) Player.m_localPlayer.SetCraftingStation(null);
    }

    // Host entries, the player's clicks in the crafting panel: pick the recipe of an item, then press Craft.
    public bool SelectRecipe(string itemName)
    {
        m_selectedRecipe = ObjectDB.instance ? ObjectDB.instance.m_recipes.Find(r => r && r.m_item && r.m_item.gameObject.name == itemName) : null;
        return m_selectedRecipe;
    }

    public void PressCraft() => OnCraftPressed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetActiveGroup(int index, bool playSound)
    {
        if (m_uiGroups.Length == 0)
        {
            m_activeGroup = index;
            return;
        }
        m_activeGroup = (index % m_uiGroups.Length + m_uiGroups.Length) % m_uiGroups.Length;
        for (int i = 0; i < m_uiGroups.Length; i++)
            if (m_uiGroups[i])
                m_uiGroups[i].SetActive(i == m_activeGroup);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftPressed()
    {
        if (m_craftTimer < 0f)
            m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRepairPressed() => RepairOneItem();

    /// <summary>
    /// Repairs the first damaged item whatever the station, whereas the game repairs only items the
    /// current crafting station can repair.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        if (!player)
            return;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (item.m_durability < item.GetMaxDurability())
            {
                item.m_durability = item.GetMaxDurability();
                return;
            }
    }

    /// <summary>
    /// Always crafts a new item at default quality; upgrading an existing item, which the game's
    /// crafting panel also does, is not handled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        m_multiCrafting = false;
        m_touchMultiCrafting = false;
        m_currentlyHoldingOnCraftButton = false;
        // The selected recipe needs its station (at its level, when it names one) and every resource; they are used up for the crafted amount.
        Recipe recipe = m_selectedRecipe;
        if (!recipe || !recipe.m_enabled || !recipe.m_item)
            return;
        CraftingStation station = player.GetCurrentCraftingStation();
        if (recipe.m_craftingStation && (!station || station.m_name != recipe.m_craftingStation.m_name || station.GetLevel() < recipe.m_minStationLevel))
            return;
        Inventory inventory = player.GetInventory();
        foreach (Piece.Requirement req in recipe.m_resources)
            if (req.m_resItem && inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(1))
                return;
        if (!inventory.CanAddItem(recipe.m_item.gameObject, recipe.m_amount))
            return;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            int left = req.m_resItem ? req.GetAmount(1) : 0;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (left <= 0 || item.m_shared.m_name != req.m_resItem.m_itemData.m_shared.m_name) continue;
                int take = Mathf.Min(left, item.m_stack);
                inventory.RemoveItem(item, take);
                left -= take;
            }
        }
        inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public static Minimap instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public MapMode m_mode = MapMode.Small;
    public float m_exploreRadius = 100f;
    public float m_tileSize = 64f;
    private bool m_hasGenerated;
    private int m_hiddenFrames;
    private int m_shownFrames;
    private readonly HashSet<Vector2i> m_explored = new HashSet<Vector2i>();

    private void Awake() => instance = this;

    private void Start() => m_hasGenerated = true;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!m_hasGenerated)
            return;
        if (m_mode == MapMode.None)
        {
            m_hiddenFrames++;
            m_shownFrames = 0;
        }
        else
        {
            m_shownFrames++;
            m_hiddenFrames = 0;
        }
        UpdateExplore(Time.deltaTime, Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_smallRoot)
            m_smallRoot.SetActive(mode == MapMode.Small);
        if (m_largeRoot)
            m_largeRoot.SetActive(mode == MapMode.Large);
    }

    /// <summary>
    /// Only records explored tile coordinates; no map texture or fog is updated, as the game's
    /// minimap does.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateExplore(float dt, Player player)
    {
        if (!player)
            return;
        Vector3 position = player.transform.position;
        int radius = Mathf.CeilToInt(m_exploreRadius / m_tileSize);
        int cx = Mathf.FloorToInt(position.x / m_tileSize);
        int cy = Mathf.FloorToInt(position.z / m_tileSize);
        for (int y = -radius; y <= radius; y++)
            for (int x = -radius; x <= radius; x++)
                if ((x * x + y * y) * m_tileSize * m_tileSize <= m_exploreRadius * m_exploreRadius)
                    m_explored.Add(new Vector2i(cx + x, cy + y));
    }
}
