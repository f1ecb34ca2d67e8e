/*
 * Holds the immutable node record that the constellation view lays out, and a behaviour that fades
 * a fog-coloured backdrop image from partial to full opacity. Initialize stores the image and
 * start time and applies the starting opacity at once; Update then reapplies the opacity for the
 * elapsed time on every frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ElbeTec.UI
{
    internal sealed class TranceAstralNode
    {
        internal readonly TranceAstralKind Kind;
        internal readonly string Ability;
        internal readonly string Modifier;
        internal readonly string AssignedAbility;
        internal readonly int? Slot;
        internal readonly int SlotNumber;
        internal readonly string NameToken;
        internal readonly float Yaw;
        internal readonly float Pitch;
        internal readonly float Size;
        internal readonly bool Learned;
        internal readonly bool Active;

        internal TranceAstralNode(TranceAstralKind kind, string ability, string modifier,
            int? slot, int slotNumber, string nameToken, float yaw, float pitch,
            float size, bool learned, bool active, string assignedAbility = null)
        {
            Kind = kind; Ability = ability; Modifier = modifier; Slot = slot;
            SlotNumber = slotNumber; NameToken = nameToken; Yaw = yaw; Pitch = pitch;
            Size = size; Learned = learned; Active = active;
            AssignedAbility = assignedAbility;
        }
    }

    internal sealed class TranceAstralBackdrop : MonoBehaviour
    {
        internal const float OpaqueAfterSeconds = .68f;
        private static readonly Color FogColor = new Color(.38f, .46f, .51f, 1f);
        private Image background;
        private float started;

        internal void Initialize(Image image)
        {
            background = image;
            started = Time.unscaledTime;
            Apply(0f);
        }

        // No idle, jitter or sweep: opacity is one calm easing from partial veil
        // to full night, and stops changing for the rest of the atlas's life.
        internal static float Opacity(float elapsed)
        {
            // At 0.34 s progress is 0.5 and SmoothStep gives 0.5, so opacity is 0.89; from 0.68 s
            // on it stays at 1.
            float progress = Mathf.Clamp01(elapsed / OpaqueAfterSeconds);
            return Mathf.Lerp(.78f, 1f, Mathf.SmoothStep(0f, 1f, progress));
        }

        private void Update()
        {
            // Unscaled time keeps the fade running even while the game's time scale is zero.
            Apply(Time.unscaledTime - started);
        }

        private void Apply(float elapsed)
        {
            // Unity's overloaded bool check skips both a missing image and a destroyed one, so an
            // Update before Initialize does nothing.
            if (!background) return;
            Color color = FogColor;
            color.a = Opacity(elapsed);
            background.color = color;
            background.raycastTarget = false;
        }
    }
}
