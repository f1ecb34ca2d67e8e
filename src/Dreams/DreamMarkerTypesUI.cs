/*
 * Shows a modal checklist for choosing which marker types one spawn marker carries while the
 * showroom is being edited, and writes the choice back through the showroom. Open adds a component
 * to the showroom object or reuses one already there. It copies the marker's current types into a
 * working set, builds the panel on Jotunn's front GUI canvas and takes the GUI input block.
 * Toggles only edit the working set until Apply saves it. Close tears down the panel, clears all
 * per-open state and releases the input block; Cancel, Apply, Update's guards, disable and destroy
 * all reach it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using ElbeTec.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ElbeTec.Dreams;

internal sealed class DreamMarkerTypesUI : MonoBehaviour
{
    private static DreamMarkerTypesUI current;
    /// <summary>
    /// Frame on which a panel last closed, so BlocksInput stays true for the rest of that frame and
    /// the key or click that closed the menu is not also handled as gameplay input.
    /// </summary>
    private static int lastCloseFrame = -1;
    private RectTransform? root;
    private readonly Dictionary<string, Button> buttons = new(StringComparer.Ordinal);
    private DreamSpawnMarker? marker;
    private bool inputHeld;
    private HashSet<string>? selected;

    internal static bool Opened => current && current.root;
    internal static bool BlocksInput => Opened || lastCloseFrame == Time.frameCount;

    internal static bool Open(DreamSpawnMarker source)
    {
        DreamRoomShowroom room = DreamRoomShowroom.Current!;
        if (Opened || !source || source.MarkerId == null || !room || !room.Editing || SorceryUI.GameplayBlocked || !GUIManager.CustomGUIFront)
        {
            return false;
        }

        // The component is reused across openings; Close resets its fields, so a reused instance
        // starts empty.
        current = room.GetComponent<DreamMarkerTypesUI>() ?? room.gameObject.AddComponent<DreamMarkerTypesUI>();
        current.marker = source;
        // Working copy: toggles edit this set, and the marker changes only on Apply.
        current.selected = new(source.Types, StringComparer.Ordinal);
        try
        {
            current.root = TranceWidgets.Rect("Dream marker types", GUIManager.CustomGUIFront.transform,
                Vector2.zero, new Vector2(430f, 400f));
            current.root!.gameObject.AddComponent<Image>().color = new Color(.055f, .05f, .04f, .98f);
            GUIManager.BlockInput(true);
            current.inputHeld = true;
            current.Render();
            return true;
        }
        catch (Exception error)
        {
            // Close releases whatever was set up before the failure, including the input block if
            // it was already taken.
            current.Close();
            Debug.LogError("[DreamShowroom] Marker menu failed: " + error);
            return false;
        }
    }

    private void Render()
    {
        Text title = TranceWidgets.Text(root!, "$reddequs_dream_marker_types_title", 24, TranceWidgets.Ink);
        title.rectTransform.anchoredPosition = new Vector2(0f, -26f);
        title.alignment = TextAnchor.MiddleCenter;
        int row = 0;
        foreach (string type in Enum.GetNames(typeof(DreamMarkerType)))
        {
            string captured = type;
            Button button = TranceWidgets.Button(root!, type, () => Toggle(captured));
            RectTransform rect = button.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(320f, 36f);
            // Rows step down 42 units from y=105, so the third type sits at 105 - 2*42 = 21.
            rect.anchoredPosition = new Vector2(0f, 105f - row++ * 42f);
            buttons.Add(type, button);
        }
        Text help = TranceWidgets.Text(root!, "$reddequs_dream_marker_types_minimum", 16, TranceWidgets.Ink);
        help.rectTransform.anchoredPosition = new Vector2(0f, -308f);
        help.alignment = TextAnchor.MiddleCenter;
        RectTransform apply = TranceWidgets.Button(root!, "$reddequs_dream_marker_types_apply", Apply)!
            .GetComponent<RectTransform>();
        apply.sizeDelta = new Vector2(170f, 36f);
        apply.anchoredPosition = new Vector2(-96f, -170f);
        RectTransform cancel = TranceWidgets.Button(root!, "$menu_cancel", Close)!.GetComponent<RectTransform>();
        cancel.sizeDelta = new Vector2(170f, 36f);
        cancel.anchoredPosition = new Vector2(96f, -170f);
        Refresh();
    }

    private void Toggle(string type)
    {
        if (selected!.Contains(type))
        {
            // At least one type must stay selected, so the last one cannot be cleared.
            if (selected.Count == 1) return;
            selected.Remove(type);
        }
        else
        {
            selected.Add(type);
        }
        Refresh();
    }

    private void Refresh()
    {
        foreach (KeyValuePair<string, Button> pair in buttons)
        {
            bool enabled = selected!.Contains(pair.Key);
            // Only the button of a sole remaining selection is disabled; unselected buttons stay
            // clickable.
            pair.Value.interactable = !enabled || selected.Count > 1;
            pair.Value.GetComponentInChildren<Text>().text = (enabled ? "[x] " : "[ ] ") + pair.Key;
        }
    }

    private void Apply()
    {
        try
        {
            DreamRoomShowroom.Current!.SetTypes(marker!, selected!.ToArray());
            Close();
        }
        catch (Exception error)
        {
            // On failure the menu stays open with its selection intact, so it can be applied again
            // or cancelled.
            Debug.LogError("[DreamShowroom] Marker selection was not saved: " + error);
        }
    }

    private void Update()
    {
        // If the panel object was destroyed elsewhere, Close still runs to release the held input
        // block.
        if (!root)
        {
            if (inputHeld) Close();
            return;
        }
        DreamRoomShowroom room = DreamRoomShowroom.Current!;
        Player player = Player.m_localPlayer;
        // Closes when editing ends, the marker or player goes away, the player dies, moves more
        // than 5 units from the marker, or Escape is pressed.
        if (!room || !room.Editing || !marker || !marker.isActiveAndEnabled || !player ||
            player.IsDead() || Vector3.Distance(player.transform.position, marker.transform.position) > 5f ||
            ZInput.GetKeyDown(KeyCode.Escape, true))
        {
            Close();
        }
    }

    internal static void CloseCurrent()
    {
        if (current) current.Close();
    }

    private void Close()
    {
        // Recorded before root is cleared so BlocksInput still covers the closing frame.
        if (root || inputHeld) lastCloseFrame = Time.frameCount;
        if (root)
        {
            // Hidden at once because Destroy only takes effect at the end of the frame.
            root!.gameObject.SetActive(false);
            Destroy(root!.gameObject);
        }
        root = null;
        marker = null;
        selected = null;
        buttons.Clear();
        if (inputHeld)
        {
            inputHeld = false;
            GUIManager.BlockInput(false);
        }
    }

    private void OnDisable() => Close();
    private void OnDestroy()
    {
        Close();
        // The static reference is cleared only if it still points to this instance.
        if (current == this) current = null;
    }
}
