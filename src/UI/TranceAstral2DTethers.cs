/*
 * Lays out the two-dimensional constellation and draws the threads between its nodes. The static
 * helpers size a dock beside the field, derive a scale for the space that remains, and place each
 * root inside that field. The Graphic clears its mesh on every rebuild and asks the attached view
 * to append the thread geometry.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ElbeTec.UI
{
    internal static class TranceAstral2DLayout
    {
        // Only an active modifier or a slot holding a rune gets a glowing thread.
        internal static bool GlowingTether(TranceAstralNode node)
        {
            // Because && binds tighter than ||, this reads as (active modifier) or (slot with a
            // non-null rune ability); a null node gives false.
            return node != null && (node.Kind == TranceAstralKind.Modifier &&
                node.Active || node.Kind == TranceAstralKind.Slot &&
                TranceAstralLayout.SlotRuneAbility(node) != null);
        }

        internal static float DockScale(Vector2 size)
        {
            // The dock fits height less a 42-unit margin over 860 and 34% of the width over 470,
            // clamped to 0.48..1; at 1920x1080 both ratios exceed 1, so the scale is 1.
            float height = (size.y - 42f) / 860f;
            float width = (size.x * .34f) / 470f;
            return Mathf.Clamp(Mathf.Min(1f, height, width), .48f, 1f);
        }

        internal static float FieldCenter(Vector2 size)
        {
            // Centre of the field left of the dock, shared by caption, hint,
            // roots and children.
            return -(470f * DockScale(size) + 26f) * .5f;
        }

        internal static float Scale(Vector2 size)
        {
            float fieldWidth = size.x - 470f * DockScale(size) - 26f;
            return Mathf.Clamp(Mathf.Min(1f, fieldWidth / 1250f, size.y / 980f), .5f, 1f);
        }

        internal static Vector2 RootHome(TranceAstralNode node, Vector2 size)
        {
            float depth;
            Vector2 raw = TranceAstralLayout.Project(node.Yaw, node.Pitch, 0f, 0f,
                size.x, size.y, out depth);
            float unit = Scale(size);
            float fieldWidth = size.x - 470f * DockScale(size) - 26f;
            float half = Mathf.Max(140f, fieldWidth * .5f - 90f * unit);
            float center = FieldCenter(size);
            return new Vector2(Mathf.Clamp(center + raw.x * unit * .82f, center - half,
                center + half), raw.y * unit * .77f);
        }
    }

    internal sealed class TranceAstral2DTethers : Graphic
    {
        private TranceAstral2DView owner;

        internal void Attach(TranceAstral2DView view)
        {
            owner = view;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Until Attach runs, owner is null and the mesh is left empty.
            vh.Clear();
            owner?.DrawTethers(vh);
        }
    }
}
