/*
 * Draws a pulsing telekinesis rune behind the player-inventory cell that quick throw uses as its
 * source slot, only while the inventory screen is open. Initialize must run first to set the tint
 * and create the asset registry. After that, LateUpdate calls Refresh each frame, which finds the
 * cell and its background graphic, then rebuilds the overlay whenever the cached player,
 * inventory, GUI, cell or parent stops matching. Hide deactivates the overlay and drops it once
 * that cached context is stale. Any exception or missing sprite switches the indicator off until
 * Initialize runs again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using ElbeTec.Abilities.Telekinesis;
using ElbeTec.Core;
using ElbeTec.Effects;
using UnityEngine;
using UnityEngine.UI;

namespace ElbeTec.UI
{
    [DisallowMultipleComponent]
    internal sealed class QuickThrowInventoryIndicator : MonoBehaviour
    {
        /// <summary>
        /// Harmony field reference to InventoryGrid's non-public m_elements cell list, built once
        /// and shared by every instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
        private TranceAssetRegistry assets;
        private ManualLogSource log;
        private Color tint;
        private RectTransform root;
        private Image rune;
        private Image glow;
        private Player owner;
        private Inventory inventory;
        private InventoryGui gui;
        private InventoryElement element;
        /// <summary>
        /// Once set, LateUpdate does nothing until the next Initialize clears it.
        /// </summary>
        private bool failed;

        internal void Initialize(SorceryEffectRegistry effects, ManualLogSource logger)
        {
            // Removes any existing overlay and disposes the previous registry, so calling
            // Initialize repeatedly leaves no stale objects or assets behind.
            Release();
            assets?.Dispose();
            failed = false;
            log = logger;
            tint = effects.Resolve("telekinesis").Primary;
            assets = new TranceAssetRegistry(logger, effects, false);
        }

        private void LateUpdate()
        {
            // Before Initialize runs, assets is null, so the component stays idle.
            if (failed || assets == null)
            {
                return;
            }

            try
            {
                Refresh();
            }
            catch (Exception error)
            {
                // A single exception disables the indicator permanently rather than logging every
                // frame; Release also removes the overlay.
                failed = true;
                Release();
                log.LogWarning(
                    "Quick Throw inventory indicator disabled: " + error);
            }
        }

        private void Refresh()
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            // When there is no quick-throw service, the null-conditional result is null, which is
            // not true, so the overlay hides.
            if (!gui || !InventoryGui.IsVisible() ||
                !PlayerAuthority.IsWorldReady ||
                QuickThrowService.Current?.InventorySourceEnabled(
                    player) != true)
            {
                Hide();
                return;
            }

            InventoryGrid grid = gui.m_playerGrid;
            Inventory inventory = player.GetInventory();
            // The reference check hides the overlay when the grid is showing some inventory other
            // than the local player's.
            if (!grid || !grid.gameObject.activeInHierarchy ||
                !ReferenceEquals(grid.GetInventory(), inventory))
            {
                Hide();
                return;
            }

            Vector2i source =
                InventoryQuickThrowRules.SourceSlot(inventory);
            InventoryElement cell = FindCell(Elements(grid), source);
            RectTransform background = Background(cell);
            if (!background || !background.gameObject.activeInHierarchy)
            {
                Hide();
                return;
            }

            // Any change of player, inventory, GUI instance, cell or parent throws away the old
            // overlay and builds a new one under the current background.
            if (!root || owner != player || this.inventory != inventory ||
                this.gui != gui || element != cell ||
                root.parent != background)
            {
                Release();
                // If Create fails, it has already set failed, so no further attempts are made.
                if (!Create(background))
                {
                    return;
                }
                this.owner = player;
                this.inventory = inventory;
                this.gui = gui;
                this.element = cell;
            }

            root.gameObject.SetActive(true);
            // Unscaled time keeps the pulse running even when the game's time scale is zero.
            Animate(Time.unscaledTime);
        }

        private void Animate(float seconds)
        {
            Color color = tint;
            color.a = Opacity(seconds);
            rune.color = color;
            // The glow uses 35% of the rune's alpha, so it pulses in step but fainter.
            color.a *= 0.35f;
            glow.color = color;
        }

        internal static InventoryElement FindCell(
            List<InventoryElement> cells,
            Vector2i position)
        {
            // Negative coordinates return null without searching the list.
            if (cells == null || position.x < 0 || position.y < 0)
            {
                return null;
            }

            foreach (InventoryElement cell in cells)
            {
                // The first active cell at the matching coordinates wins; inactive cells are
                // skipped.
                if (cell && cell.gameObject.activeInHierarchy &&
                    cell.Position.x == position.x &&
                    cell.Position.y == position.y)
                {
                    return cell;
                }
            }

            return null;
        }

        /// <summary>
        /// The cosine runs at 0.4 Hz, a 2.5 s period, so alpha swings between 0.15 and 0.25: at 0 s
        /// cos is 1, giving 0.15; at 1.25 s cos is −1, giving 0.25.
        /// </summary>
        internal static float Opacity(float seconds) =>
            0.2f - 0.05f * (float)Math.Cos(seconds * (Math.PI * 2.0 * 0.4));

        /// <summary>
        /// Returns the button's target graphic only when it renders behind the icon: both lie under
        /// the cell and are distinct, and either the icon is inside the graphic's subtree or the
        /// graphic's branch comes first among the cell's children. Otherwise it returns null.
        /// </summary>
        internal static RectTransform Background(InventoryElement cell)
        {
            if (!cell || !cell.m_button || !cell.m_icon)
            {
                return null;
            }

            Graphic button = cell.m_button.targetGraphic;
            if (!button || button == cell.m_icon)
            {
                return null;
            }

            RectTransform rect = button.rectTransform;
            Transform icon = cell.m_icon.transform;
            if (!rect.IsChildOf(cell.transform) ||
                !icon.IsChildOf(cell.transform))
            {
                return null;
            }
            if (icon.IsChildOf(rect))
            {
                return rect;
            }

            // Walks each transform up to its ancestor that is a direct child of the cell. For
            // example, graphic branch at index 0 and icon branch at index 2 gives 0 < 2, so the
            // graphic is returned.
            Transform rectParent = rect;
            Transform iconParent = icon;
            while (rectParent.parent != cell.transform)
            {
                rectParent = rectParent.parent;
            }
            while (iconParent.parent != cell.transform)
            {
                iconParent = iconParent.parent;
            }
            return rectParent.GetSiblingIndex() <
                iconParent.GetSiblingIndex()
                ? rect
                : null;
        }

        private bool Create(RectTransform parent)
        {
            Sprite rune = assets.Rune("telekinesis");
            Sprite glow = assets.Get("effects/glow.png");
            if (!rune || !glow)
            {
                failed = true;
                return false;
            }

            root = new GameObject(
                    "UtilitySorceryQuickThrowSource",
                    typeof(RectTransform), typeof(LayoutElement))
                .GetComponent<RectTransform>();
            root.SetParent(parent, false);
            // Being the first child of the background, the overlay draws before the background's
            // other children.
            root.SetAsFirstSibling();
            Fit(root, 0f);
            // ignoreLayout stops layout groups on the background from moving or resizing the
            // overlay.
            root.GetComponent<LayoutElement>().ignoreLayout = true;
            // The glow is created before the rune so the rune draws on top; the glow fills the
            // cell, while the rune is inset 10% on each side.
            this.glow = CreateImage("Glow", glow, 0f);
            this.rune = CreateImage("Rune", rune, 0.1f);
            return true;
        }

        private Image CreateImage(string name, Sprite sprite, float inset)
        {
            Image image = new GameObject(
                    name, typeof(RectTransform), typeof(Image))
                .GetComponent<Image>();
            image.transform.SetParent(root, false);
            Fit(image.rectTransform, inset);
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            Color color = tint;
            // Images start fully transparent until Animate sets their alpha.
            color.a = 0f;
            image.color = color;
            return image;
        }

        private static void Fit(RectTransform rect, float inset)
        {
            // Anchors are fractions of the parent, so an inset of 0.1 gives the middle 80% in each
            // direction; zero offsets make the rect match the anchors exactly.
            rect.anchorMin = new Vector2(inset, inset);
            rect.anchorMax = new Vector2(1f - inset, 1f - inset);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        private void Hide()
        {
            if (root)
            {
                root.gameObject.SetActive(false);
            }
            // The overlay is kept for reuse while the GUI, player and inventory still match;
            // otherwise it is released.
            if (!root || gui != InventoryGui.instance ||
                owner != Player.m_localPlayer ||
                (owner && inventory != owner.GetInventory()))
            {
                Release();
            }
        }

        private void Release()
        {
            if (root)
            {
                root.gameObject.SetActive(false);
                Destroy(root.gameObject);
            }
            root = null;
            rune = null;
            glow = null;
            owner = null;
            inventory = null;
            gui = null;
            element = null;
        }

        /// <summary>
        /// Disabling drops the overlay but keeps the asset registry; only OnDestroy disposes it.
        /// </summary>
        private void OnDisable() => Release();

        private void OnDestroy()
        {
            Release();
            assets?.Dispose();
            assets = null;
        }
    }
}
