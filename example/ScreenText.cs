// The host's eyes and mouse on the game's UI: `screen` prints the open UI under the outermost active canvases
// (the HUD's among them) as text, `click N` points the mouse at entry N and presses the left button there, as a player would.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UtilitySorcery.Example
{
    public static class ScreenText
    {
        /// <summary>What can be pointed at: a button, toggle or click handler, or a group of pictures.</summary>
        public sealed class Target
        {
            public GameObject Object;
            public Vector2 Position;
            public Component Handler;
            public bool Enabled;
        }

        /// <summary>The active UI in hierarchy order: text lines, and numbered targets ("[N] ...").</summary>
        public static List<string> Describe(out List<Target> targets)
        {
            var lines = new List<string>();
            targets = new List<Target>();
            foreach (Canvas canvas in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (canvas.isActiveAndEnabled && !(canvas.transform.parent && canvas.transform.parent.GetComponentInParent<Canvas>(true)))
                    Walk(canvas.transform, canvas.GetComponent<RectTransform>(), lines, targets);
            return lines;
        }

        private static void Walk(Transform node, RectTransform root, List<string> lines, List<Target> targets)
        {
            // Hidden: inactive, or faded out by a canvas group.
            if (!node.gameObject.activeInHierarchy || node.GetComponent<CanvasGroup>() is CanvasGroup group && group.alpha < 0.1f) return;
            Component handler = node.GetComponent<Button>() ?? (Component)node.GetComponent<Toggle>()
                ?? node.GetComponents<MonoBehaviour>().FirstOrDefault(b => b is IPointerClickHandler && b.isActiveAndEnabled);
            var pictures = node.Cast<Transform>().Select(child => child.GetComponent<Image>())
                .Where(image => image && image.isActiveAndEnabled && image.sprite && image.color.a > 0.05f).ToList();
            if (handler || pictures.Count > 0)
            {
                var target = new Target { Object = node.gameObject, Position = ScreenPoint((RectTransform)node, root), Handler = handler };
                target.Enabled = Reachable(target);
                targets.Add(target);
                string what = handler is Toggle toggle ? (toggle.isOn ? "[x] " : "[ ] ") + Label(node)
                    : handler ? Label(node)
                    : node.name + ": " + string.Join(", ", pictures.Select(p => p.sprite.texture ? p.sprite.texture.name : p.sprite.name));
                lines.Add($"[{targets.Count}] {what}{(target.Enabled ? "" : " (disabled)")} at {target.Position.x:0},{target.Position.y:0}");
                if (handler) return;
            }
            else if (node.GetComponent<Text>() is Text text && text.isActiveAndEnabled && !string.IsNullOrWhiteSpace(text.text))
                lines.Add("  " + text.text.Replace("\n", " / "));
            foreach (Transform child in node) Walk(child, root, lines, targets);
        }

        private static string Label(Transform node) =>
            string.Join(" ", node.GetComponentsInChildren<Text>().Select(t => t.text).Where(t => !string.IsNullOrWhiteSpace(t)));

        /// <summary>The mouse reaches a target only where it is interactable and no canvas group above blocks it.</summary>
        private static bool Reachable(Target target)
        {
            if (target.Handler is Selectable selectable && !selectable.interactable) return false;
            if (!target.Handler) return true;
            for (Transform t = target.Object.transform; t; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group && (!group.interactable || !group.blocksRaycasts)) return false;
                if (group && group.ignoreParentGroups) break;
            }
            return true;
        }

        /// <summary>Pixels from the lower left corner of the screen to the centre of the rect.</summary>
        private static Vector2 ScreenPoint(RectTransform rect, RectTransform root)
        {
            Rect area = rect.rect, screen = root.rect;
            Vector3 local = root.InverseTransformPoint(rect.TransformPoint(area.center));
            return new Vector2(local.x - screen.x, local.y - screen.y);
        }

        /// <summary>Points the mouse at target number (from 1) and clicks there; null when done, else why not.</summary>
        public static string Click(int number)
        {
            Describe(out List<Target> targets);
            if (number < 1 || number > targets.Count) return $"No entry {number} on the screen.";
            Target target = targets[number - 1];
            UnityEngine.Input.SetMousePosition(target.Position);
            // A picture has no handler: the game reads the mouse itself. A button takes the click through the UI.
            if (!target.Handler) UnityEngine.Input.Press(KeyCode.Mouse0);
            if (!target.Enabled) return $"Entry {number} is disabled.";
            switch (target.Handler)
            {
                case Button button: button.onClick.Invoke(); break;
                case Toggle toggle: toggle.isOn = !toggle.isOn; break;
                case IPointerClickHandler handler:
                    handler.OnPointerClick(new PointerEventData(null)
                    {
                        button = PointerEventData.InputButton.Left, position = target.Position, eligibleForClick = true,
                        pointerCurrentRaycast = new RaycastResult { gameObject = target.Object }
                    });
                    break;
            }
            return null;
        }
    }
}
