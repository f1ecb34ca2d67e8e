/*
 * Static builders for the trance menu's uGUI pieces: centred rects on layer 5, images that ignore
 * raycasts, localized text from Jotunn's GUIManager, and buttons with the native click sound.
 * Clear empties a container, and Ink and Bronze are the shared palette colours.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ElbeTec.UI
{
    internal static class TranceWidgets
    {
        private static GameObject buttonClickPrefab;
        private static bool warnedMissingClick;
        internal static readonly Color Ink = new Color(.86f, .83f, .75f);
        internal static readonly Color Bronze = new Color(.45f, .36f, .23f);
        internal static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
        {
            // Layer 5 is Unity's built-in UI layer.
            RectTransform rect = new GameObject(name, typeof(RectTransform)) { layer = 5 }.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Anchors and pivot are centred, so position is an offset from the parent's centre.
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(.5f, .5f);
            rect.sizeDelta = size; rect.anchoredPosition = position;
            return rect;
        }
        internal static Image Image(string name, Transform parent, Vector2 position, Vector2 size, Sprite sprite, Color color)
        { Image image = Rect(name, parent, position, size).gameObject.AddComponent<Image>(); image.sprite = sprite; image.color = color; image.raycastTarget = false; return image; }
        internal static void Stretch(RectTransform rect) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero; }
        internal static Text Text(Transform parent, string token, int size, Color color)
        {
            // Created as a 400x40 box anchored at the parent's top centre. Horizontal wrap with
            // vertical overflow lets long text run downward.
            Text text = GUIManager.Instance.CreateText(SorceryUI.Localize(token), parent, new Vector2(.5f, 1f), new Vector2(.5f, 1f), Vector2.zero,
                GUIManager.Instance.AveriaSerif, size, color, false, Color.black, 400, 40, false).GetComponent<Text>();
            text.raycastTarget = true; text.alignment = TextAnchor.UpperLeft; text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }
        internal static Button Button(Transform parent, string token, Action action, bool enabled = true, Sprite background = null)
        {
            // The object stays inactive while its components are added and configured, and is
            // activated once it is complete.
            RectTransform rect = Rect("Action", parent, Vector2.zero, new Vector2(400,44)); rect.gameObject.SetActive(false);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = background; image.color = new Color(.70f,.63f,.48f);
            Button button = rect.gameObject.AddComponent<Button>();
            // Navigation is off, so keyboard or gamepad navigation never moves focus between these
            // buttons.
            button.targetGraphic = image; button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.interactable = enabled;
            var colors = button.colors;
            // A fade duration of 0 makes highlight and disabled colours switch instantly.
            colors.highlightedColor = new Color(1,0.9f,0.66f); colors.disabledColor = new Color(.35f,.35f,.35f); colors.fadeDuration = 0f;
            button.colors = colors;
            Text label = Text(rect, token, 19, Ink); Stretch(label.rectTransform); label.alignment = TextAnchor.MiddleCenter;
            AddClickSound(button);
            rect.gameObject.SetActive(true);
            // Wraps the action so that it is invoked on each click.
            button.onClick.AddListener(() => action());
            return button;
        }
        internal static void AddClickSound(Button button)
        {
            // The prefab is cached in a static field after the first successful lookup. A failed
            // lookup is retried on the next call, while the warning is logged once.
            if (!buttonClickPrefab)
                buttonClickPrefab = PrefabManager.Cache.GetPrefab<GameObject>("sfx_gui_button");
            if (!buttonClickPrefab)
            {
                if (!warnedMissingClick)
                {
                    warnedMissingClick = true;
                    Debug.LogWarning("Utility Sorcery: native menu click prefab is unavailable.");
                }
                return;
            }
            // Reuses a ButtonSfx already on the button before adding one.
            ButtonSfx sound = button.GetComponent<ButtonSfx>() ?? button.gameObject.AddComponent<ButtonSfx>();
            sound.m_sfxPrefab = buttonClickPrefab;
        }
        internal static void Clear(Transform root)
        {
            // Each child is deactivated so it vanishes at once, since Destroy takes effect only at
            // the end of the frame.
            for (int i = root.childCount - 1; i >= 0; i--) { GameObject child = root.GetChild(i).gameObject; child.SetActive(false); UnityEngine.Object.Destroy(child); }
        }
    }
}
