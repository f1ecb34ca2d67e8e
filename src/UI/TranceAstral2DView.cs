/*
 * Builds, animates and hit-tests a two-dimensional constellation of rune seals on its own canvas
 * under the given parent. Sync rebuilds the node list from the registry and player data, recreates
 * the seal widgets only when the layout structure changed, and then recolours them. Tick runs each
 * frame to ease positions, find the hovered seal, refresh highlights and the caption, and mark the
 * thread graphic dirty. Clicking a root opens or closes its group, and a group being closed keeps
 * animating for 0.42 s while its children retract. The thread graphic calls back into DrawTethers,
 * which reads the same node and seal lists.
 */
using System;
using System.Collections.Generic;
using ElbeTec.Abilities;
using ElbeTec.Localization;
using ElbeTec.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace ElbeTec.UI
{
    internal sealed class TranceAstral2DView
    {
        /// <summary>
        /// Widgets for one node plus its eased animation state; Position, Scale and Alpha carry
        /// over between frames so each frame lerps from the previous value.
        /// </summary>
        private sealed class Seal
        {
            internal RectTransform Rect;
            internal Image Aura;
            internal Image Socket;
            internal Image Rim;
            internal Image Rune;
            internal Image Lock;
            internal Color Hue;
            internal Vector2 Position;
            internal float Scale;
            internal float Alpha;
        }

        private readonly RectTransform root;
        private readonly TranceAssetRegistry assets;
        private readonly TrancePlayerFocus focus;
        /// <summary>
        /// Sync keeps seals aligned index-for-index with nodes, and the rest of the class indexes
        /// one list by the other's index.
        /// </summary>
        private readonly List<Seal> seals = new List<Seal>();
        private List<TranceAstralNode> nodes = new List<TranceAstralNode>();
        private readonly TranceAstral2DTethers threads;
        private readonly Text caption;
        private readonly Text hint;
        /// <summary>
        /// The selection last passed to Sync; Selected compares each node against all three values.
        /// </summary>
        private string selectedAbility;
        private string selectedModifier;
        private string markName;
        private int? selectedSlot;
        /// <summary>
        /// Used until Fit receives a positive canvas size.
        /// </summary>
        private Vector2 size = new Vector2(1920f, 1080f);
        /// <summary>
        /// Index into nodes of the seal under the cursor, or -1 for none.
        /// </summary>
        private int hovered = -1;
        /// <summary>
        /// -2 can never equal a hover index, including -1, so assigning it forces Tick to rewrite
        /// the caption.
        /// </summary>
        private int lastCaption = -2;
        /// <summary>
        /// Root keys of the open group and of the group still animating closed; RootIndex turns
        /// them into node indices.
        /// </summary>
        private string expandedGroup;
        private string closingGroup;
        /// <summary>
        /// Unscaled timestamps: openedAt drives children appearing, closedAt the 0.42 s collapse,
        /// and enteredAt the entry of the roots.
        /// </summary>
        private float openedAt;
        private float closedAt;
        private float enteredAt;
        private bool cursorCaptured;
        private bool previousVisibility;
        /// <summary>
        /// Lets Tick dirty the thread mesh once more after the last group finishes closing, so the
        /// old threads are cleared.
        /// </summary>
        private bool previouslyHadLinks;
        private UnityEngine.CursorLockMode previousLock;
        internal static Color MarkTint =>
            Equipment.SorcerersMarkVisualConfig.DefaultMarkTint;

        internal bool HasExpandedGroup => expandedGroup != null;

        internal TranceAstral2DView(Transform parent, TranceAssetRegistry assets,
            TrancePlayerFocus focus)
        {
            this.assets = assets;
            this.focus = focus ?? throw new ArgumentNullException(nameof(focus));
            enteredAt = Time.unscaledTime;
            root = TranceWidgets.Rect("Astral2DConstellation", parent, Vector2.zero,
                Vector2.zero);
            TranceWidgets.Stretch(root);
            root.gameObject.AddComponent<Canvas>();

            var links = TranceWidgets.Rect("Astral2DEnergyLinks", root, Vector2.zero,
                Vector2.zero);
            TranceWidgets.Stretch(links);
            threads = links.gameObject.AddComponent<TranceAstral2DTethers>();
            // The threads ignore raycasts, so they never take pointer input from widgets
            // underneath them.
            threads.raycastTarget = false;
            threads.Attach(this);

            caption = TranceWidgets.Text(root, "", 23,
                new Color(0.09f, 0.21f, 0.27f));
            caption.alignment = TextAnchor.MiddleCenter;
            caption.rectTransform.anchorMin = caption.rectTransform.anchorMax =
                caption.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            caption.rectTransform.sizeDelta = new Vector2(600f, 42f);
            caption.raycastTarget = false;

            hint = TranceWidgets.Text(root, "$braviro_ui_trance_controls",
                16, new Color(0.14f, 0.29f, 0.34f, 0.88f));
            hint.alignment = TextAnchor.MiddleCenter;
            hint.rectTransform.anchorMin = hint.rectTransform.anchorMax =
                hint.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            hint.rectTransform.sizeDelta = new Vector2(620f, 36f);
            hint.raycastTarget = false;
        }

        internal void Fit(Vector2 canvasSize)
        {
            // A zero or negative size is ignored and the previous size is kept.
            if (canvasSize.x <= 0f || canvasSize.y <= 0f) return;
            size = canvasSize;
            float x = TranceAstral2DLayout.FieldCenter(size);
            // Caption and hint sit at 39% and 44.5% of the height below the centre, horizontally
            // at the field centre so they stay clear of the dock.
            caption.rectTransform.anchoredPosition = new Vector2(x, -size.y * 0.39f);
            hint.rectTransform.anchoredPosition = new Vector2(x, -size.y * 0.445f);
        }

        internal void CaptureCursor()
        {
            // Repeat calls are ignored, so the saved state is the one from before the first
            // capture, and ReleaseCursor restores that.
            if (cursorCaptured) return;
            previousVisibility = Cursor.visible;
            previousLock = Cursor.lockState;
            cursorCaptured = true;
            // While the application is unfocused the cursor is left as it is; Tick shows it once
            // focus returns.
            if (Application.isFocused) ShowCursor();
        }

        private static void ShowCursor()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        internal void ReleaseCursor()
        {
            // Does nothing unless a capture is pending, so calling it twice, or through Dispose,
            // restores the cursor only once.
            if (!cursorCaptured) return;
            cursorCaptured = false;
            Cursor.lockState = previousLock;
            Cursor.visible = previousVisibility;
        }

        internal void Dispose()
        {
            ReleaseCursor();
        }

        internal void Sync(AbilityRegistry registry, PlayerSorceryData data,
            string ability, string modifier, int? slot)
        {
            selectedAbility = ability;
            selectedModifier = modifier;
            selectedSlot = slot;
            string nextMarkName = SorceryLocalization.Format(
                "$braviro_ui_mark_heading",
                SorceryProgression.MarkLevel(data));
            if (markName != nextMarkName) lastCaption = -2;
            markName = nextMarkName;
            // Re-translated on every Sync, so a language change reaches the hint.
            string nextHint = SorceryLocalization.Translate("$braviro_ui_trance_controls");
            if (hint.text != nextHint) hint.text = nextHint;
            List<TranceAstralNode> next = TranceAstralLayout.Build(registry, data);
            bool sameStructure = SameStructure(nodes, next);
            // When the structure differs, every old seal is hidden and destroyed and a new set is
            // built below; otherwise the old seals keep their animation state. Deactivating first
            // hides the seal at once, because Destroy only takes effect at the end of the frame.
            if (!sameStructure)
            {
                for (int i = 0; i < seals.Count; i++)
                {
                    if (seals[i].Rect)
                    {
                        seals[i].Rect.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(seals[i].Rect.gameObject);
                    }
                }
                seals.Clear();
            }
            nodes = next;
            // An open group whose root has vanished is dropped without a closing animation.
            if (expandedGroup != null && RootIndex(expandedGroup) < 0)
                expandedGroup = null;
            if (!sameStructure)
                for (int i = 0; i < nodes.Count; i++)
                    seals.Add(CreateSeal(nodes[i]));
            // Every seal is recoloured, which picks up learned, active and slot-rune changes that
            // SameStructure does not compare.
            for (int i = 0; i < nodes.Count; i++)
                RefreshSeal(seals[i], nodes[i], registry);
            lastCaption = -2;
            // New seals are placed at once instead of waiting for the next Tick.
            if (!sameStructure) UpdateVisuals();
            UpdateHighlights();
        }

        /// <summary>
        /// Lists match only at equal length with the same kind, ability, modifier, slot number,
        /// yaw, pitch and size at each position, using exact float equality. Learned, Active, Slot
        /// and AssignedAbility are not compared, so changes to them reuse the seals. Null lists or
        /// null entries never match.
        /// </summary>
        internal static bool SameStructure(IReadOnlyList<TranceAstralNode> a,
            IReadOnlyList<TranceAstralNode> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i] == null || b[i] == null || a[i].Kind != b[i].Kind ||
                    a[i].Ability != b[i].Ability || a[i].Modifier != b[i].Modifier ||
                    a[i].SlotNumber != b[i].SlotNumber || a[i].Yaw != b[i].Yaw ||
                    a[i].Pitch != b[i].Pitch || a[i].Size != b[i].Size)
                    return false;
            return true;
        }

        private Seal CreateSeal(TranceAstralNode node)
        {
            // Roots use 1.12 and other nodes 1.18 times the node size; the aura is 1.65, the rune
            // 0.63 and the lock 0.22 of that, with the lock at the lower right.
            float size = node.Size * (TranceAstralLayout.IsRoot(node) ? 1.12f : 1.18f);
            var rect = TranceWidgets.Rect("Astral2DRune_" + node.Kind, root,
                Vector2.zero, Vector2.one * size);
            // The seal starts almost collapsed, and Scale is set to match so the animation grows
            // it from this size.
            rect.localScale = Vector3.one * 0.001f;
            var aura = TranceWidgets.Image("Aura", rect, Vector2.zero, Vector2.one * size * 1.65f,
                assets.Get("effects/glow.png"), Color.clear);
            var socket = TranceWidgets.Image("StoneSocket", rect, Vector2.zero, Vector2.one * size,
                assets.Get("frames/socket.png"), Color.white);
            var rim = TranceWidgets.Image("RuneRim", rect, Vector2.zero, Vector2.one * size,
                assets.Get("rings/rim.png"), Color.white);
            var rune = TranceWidgets.Image("Rune", rect, Vector2.zero, Vector2.one * size * .63f,
                assets.BaseRune, Color.white);
            var locked = TranceWidgets.Image("Locked", rect, new Vector2(size * .29f, -size * .29f),
                Vector2.one * size * .22f, assets.Get("runes/lock.png"), Color.white);
            return new Seal
            {
                Rect = rect,
                Aura = aura,
                Socket = socket,
                Rim = rim,
                Rune = rune,
                Lock = locked,
                Scale = .001f
            };
        }

        private void RefreshSeal(Seal seal, TranceAstralNode node, AbilityRegistry registry)
        {
            // Colour falls back to the mark tint or bronze, is replaced by the ability's colour
            // when it resolves, and for slots is replaced again by the bound rune's colour or pale
            // blue when the slot is empty.
            Color color = node.Kind == TranceAstralKind.Mark ? MarkTint : TranceWidgets.Bronze;
            if (node.Ability != null && registry.TryGet(node.Ability,
                out IUtilityAbility ability))
                color = assets.Color(ability.Definition);
            if (node.Kind == TranceAstralKind.Slot)
            {
                string rune = TranceAstralLayout.SlotRuneAbility(node);
                color = rune != null && registry.TryGet(rune, out IUtilityAbility bound)
                    ? assets.Color(bound.Definition)
                    : new Color(0.68f, 0.78f, 0.88f);
            }
            // Unlearned nodes are blended 65% of the way toward grey.
            if (!node.Learned)
                color = Color.Lerp(color, new Color(0.36f, 0.38f, 0.42f), 0.65f);
            seal.Hue = color;

            Sprite sprite;
            // Modifiers and abilities use their own sprites; every other kind goes through
            // SlotRuneAbility and falls back to the base rune.
            if (node.Kind == TranceAstralKind.Modifier)
                sprite = assets.Modifier(node.Ability, node.Modifier);
            else if (node.Kind == TranceAstralKind.Ability)
                sprite = assets.Rune(node.Ability);
            else
            {
                string rune = TranceAstralLayout.SlotRuneAbility(node);
                sprite = rune != null && registry.TryGet(rune,
                    out IUtilityAbility assigned)
                    ? assets.Rune(assigned.Definition.Id) : assets.BaseRune;
            }
            if (seal.Rune.sprite != sprite) seal.Rune.sprite = sprite;
            // A null sprite hides the image instead of drawing a plain white square.
            seal.Rune.enabled = sprite != null;
            // The lock shows exactly when the node is unlearned; the comparison skips SetActive
            // calls that would change nothing.
            if (seal.Lock.gameObject.activeSelf == node.Learned)
                seal.Lock.gameObject.SetActive(!node.Learned);
        }

        internal void Tick()
        {
            // Reapplied every frame while captured and focused, so a lock or hide set elsewhere is
            // undone.
            if (cursorCaptured && Application.isFocused) ShowCursor();
            bool aim = Application.isFocused && focus.ReadyForAim;
            if (hint.gameObject.activeSelf != aim)
                hint.gameObject.SetActive(aim);
            // Positions are updated before hit testing, so the hover uses this frame's layout, and
            // highlights follow the new hover.
            UpdateVisuals();
            hovered = aim ? HoverRune() : -1;
            UpdateHighlights();
            if (lastCaption != hovered)
            {
                lastCaption = hovered;
                caption.text = hovered < 0 ? "" : Name(nodes[hovered]);
            }
            bool hasLinks = expandedGroup != null || closingGroup != null;
            // Threads are rebuilt while a group is open or closing, and once more afterwards to
            // clear them.
            if (hasLinks || previouslyHadLinks) threads.SetVerticesDirty();
            previouslyHadLinks = hasLinks;
        }

        private string Name(TranceAstralNode node)
        {
            if (node.Kind == TranceAstralKind.Mark) return markName;
            if (node.Kind == TranceAstralKind.Slot)
                return SorceryLocalization.Format("$braviro_ui_trance_slot_title",
                    node.SlotNumber);
            return SorceryLocalization.Translate(node.NameToken);
        }

        /// <summary>
        /// Ability, modifier and slot must all equal the selection, with null equal to null; a slot
        /// node also needs a non-null Slot, so it is never selected through a null selection slot.
        /// </summary>
        private bool Selected(TranceAstralNode node)
        {
            return node.Ability == selectedAbility && node.Modifier == selectedModifier &&
                node.Slot == selectedSlot &&
                (node.Kind != TranceAstralKind.Slot || node.Slot != null);
        }

        /// <summary>
        /// Linear search for the first root with the key; a null or unknown key gives -1.
        /// </summary>
        private int RootIndex(string key)
        {
            if (key == null) return -1;
            for (int i = 0; i < nodes.Count; i++)
                if (TranceAstralLayout.IsRoot(nodes[i]) &&
                    TranceAstralLayout.RootKey(nodes[i]) == key)
                    return i;
            return -1;
        }

        /// <summary>
        /// Counts the children of the root in node order; total is their number and the result is
        /// the position of index among them, or -1. With children at indices 4, 7 and 9, index 7
        /// gives 1 with total 3.
        /// </summary>
        private int ChildOrdinal(int index, int rootIndex, out int total)
        {
            int ordinal = -1;
            total = 0;
            if (rootIndex < 0) return -1;
            for (int i = 0; i < nodes.Count; i++)
            {
                if (!TranceAstralLayout.IsChildOf(nodes[i], nodes[rootIndex])) continue;
                if (i == index) ordinal = total;
                total++;
            }
            return ordinal;
        }

        private void UpdateVisuals()
        {
            if (nodes.Count != seals.Count) return;
            float now = Time.unscaledTime;
            // Frame-rate independent smoothing: at 60 fps, 1 - e^(-8/60) ≈ 0.125, so each frame
            // covers about an eighth of the remaining distance.
            float easing = 1f - Mathf.Exp(-8f * Time.unscaledDeltaTime);
            float unit = TranceAstral2DLayout.Scale(size);
            int activeRoot = RootIndex(expandedGroup);
            int leavingRoot = RootIndex(closingGroup);
            float closeAge = now - closedAt;
            // After 0.42 s the closing group is forgotten, so its children are hidden and its
            // threads stop.
            if (closeAge > 0.42f)
            {
                leavingRoot = -1;
                closingGroup = null;
            }
            Vector2 cursor;
            // When the mouse cannot be mapped into the root, the cursor counts as zero and gives
            // no parallax.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                root, UnityEngine.Input.mousePosition, null, out cursor)) cursor = Vector2.zero;
            // The cursor is divided by the canvas size and scaled by 25 horizontally and 15
            // vertically; Max(1) avoids division by zero.
            Vector2 parallax = new Vector2(cursor.x / Mathf.Max(1f, size.x) * 25f,
                cursor.y / Mathf.Max(1f, size.y) * 15f);
            int opening = 0;

            // Always position roots first. A child becomes a second pass below,
            // after its owning constellation's current location is known.
            for (int i = 0; i < nodes.Count; i++)
            {
                if (!TranceAstralLayout.IsRoot(nodes[i])) continue;
                Seal seal = seals[i];
                bool active = i == activeRoot;
                Vector2 home = TranceAstral2DLayout.RootHome(nodes[i], size);
                float centre = TranceAstral2DLayout.FieldCenter(size);
                // The open root moves to the field centre just below the middle; when a group is
                // open, the other roots are pushed 11% further from the centre and 15 units down.
                Vector2 target = active
                    ? new Vector2(centre, -20f * unit)
                    : activeRoot >= 0
                        ? new Vector2(
                            centre + (home.x - centre) * 1.11f,
                            home.y - 15f * unit)
                        : home;
                // Parallax weight by role: 1.4 for the open root, 0.48 for roots pushed back, 0.8
                // when nothing is open.
                target += parallax * (active ? 1.4f : activeRoot >= 0 ? .48f : .8f);
                // Each root bobs 5 units, with a phase offset by its index so the roots do not
                // move together.
                target.y += 5f * unit * Mathf.Sin(now * 1.05f + i * 1.17f);
                // opening counts only roots, so the entry stagger follows root order, not node
                // index.
                float arrival = TranceAstralLayout.RuneArrival(now - enteredAt, opening++);
                // During entry, values come straight from arrival, rising from a point below the
                // field centre; afterwards they ease toward their targets.
                if (arrival < 1f)
                {
                    Vector2 lowerCenter = new Vector2(
                        TranceAstral2DLayout.FieldCenter(size), -50f * unit);
                    seal.Position = Vector2.Lerp(lowerCenter, target, arrival);
                    seal.Scale = Mathf.Max(.001f, arrival) * (active ? 1.35f : 1f);
                    seal.Alpha = arrival;
                }
                else
                {
                    seal.Position = Vector2.Lerp(seal.Position, target, easing);
                    // The open root grows to 1.35; the others shrink to 0.68 and fade to 0.43
                    // while a group is open.
                    seal.Scale = Mathf.Lerp(seal.Scale, active ? 1.35f : activeRoot >= 0 ? .68f : 1f,
                        easing);
                    seal.Alpha = Mathf.Lerp(seal.Alpha, activeRoot >= 0 && !active ? .43f : 1f,
                        easing);
                }
                seal.Rect.anchoredPosition = seal.Position;
                seal.Rect.localScale = Vector3.one * seal.Scale;
                if (!seal.Rect.gameObject.activeSelf) seal.Rect.gameObject.SetActive(true);
            }

            // Now that every parent exists for this frame, children read its
            // exact position.
            for (int i = 0; i < nodes.Count; i++)
            {
                if (TranceAstralLayout.IsRoot(nodes[i])) continue;
                Seal seal = seals[i];
                // Children of the open group are tried first; the closing group is used only for
                // nodes outside it.
                int ordinal = ChildOrdinal(i, activeRoot, out int total);
                int parentIndex = activeRoot;
                float arrival;
                if (ordinal < 0 && leavingRoot >= 0)
                {
                    ordinal = ChildOrdinal(i, leavingRoot, out total);
                    parentIndex = leavingRoot;
                    // Closing children retract by smoothstep from 1 to 0 over 0.42 s; at 0.21 s
                    // arrival is 0.5.
                    arrival = 1f - Mathf.SmoothStep(0f, 1f,
                        Mathf.Clamp01(closeAge / 0.42f));
                }
                else
                    arrival = TranceAstralLayout.ChildArrival(now - openedAt, ordinal);
                // Nodes with no owning group are hidden and get zero alpha, so HoverRune and
                // DrawTethers skip them.
                if (ordinal < 0 || parentIndex < 0)
                {
                    seal.Alpha = 0f;
                    if (seal.Rect.gameObject.activeSelf)
                        seal.Rect.gameObject.SetActive(false);
                    continue;
                }
                Seal parent = seals[parentIndex];
                // The offset is scaled by 178 units times unit and added to the parent's position
                // for this frame.
                Vector3 offset = TranceAstralLayout.ChildOffset(ordinal, total,
                    nodes[i].Kind == TranceAstralKind.Slot);
                Vector2 target = parent.Position + new Vector2(offset.x, offset.y) *
                    (178f * unit) + parallax * .3f;
                target.y += 5f * unit * Mathf.Sin(now * 1.26f + i);
                // Children are not eased: arrival moves them between the parent and their target,
                // so they emerge from and retract into the parent.
                seal.Position = Vector2.Lerp(parent.Position, target,
                    arrival);
                seal.Scale = Mathf.Max(.001f, arrival) * .91f;
                // Alpha is multiplied by the parent's, so children of a faded root fade with it.
                seal.Alpha = arrival * parent.Alpha;
                bool visible = arrival > .01f && parent.Alpha > .01f;
                if (seal.Rect.gameObject.activeSelf != visible)
                    seal.Rect.gameObject.SetActive(visible);
                if (visible)
                {
                    seal.Rect.anchoredPosition = seal.Position;
                    seal.Rect.localScale = Vector3.one * seal.Scale;
                }
            }
        }

        /// <summary>
        /// Returns the nearest seal whose centre lies within its hit radius of the cursor; hidden
        /// seals and those below 0.7 alpha cannot be hovered.
        /// </summary>
        private int HoverRune()
        {
            if (!Application.isFocused) return -1;
            Vector2 cursor;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                root, UnityEngine.Input.mousePosition, null, out cursor)) return -1;
            float bestDistance = float.MaxValue;
            int best = -1;
            for (int i = 0; i < seals.Count; i++)
            {
                Seal seal = seals[i];
                if (!seal.Rect.gameObject.activeSelf || seal.Alpha < .7f) continue;
                // The radius is about half the scaled node size and never under 27; size 100 at
                // scale 1 gives 52. Distances are compared squared.
                float hitSize = Mathf.Max(27f, nodes[i].Size * seal.Scale * .52f);
                float distance = (cursor - seal.Position).sqrMagnitude;
                if (distance > hitSize * hitSize || distance >= bestDistance) continue;
                bestDistance = distance;
                best = i;
            }
            return best;
        }

        private void UpdateHighlights()
        {
            for (int i = 0; i < seals.Count; i++)
            {
                Seal seal = seals[i];
                if (!seal.Rect.gameObject.activeSelf) continue;
                bool hot = i == hovered;
                bool active = nodes[i].Kind == TranceAstralKind.Modifier && nodes[i].Active;
                bool chosen = Selected(nodes[i]);
                // Hue is lifted toward white by 28% when hovered and by 6% otherwise.
                Color hue = Color.Lerp(seal.Hue, Color.white, hot ? .28f : .06f);
                float opacity = seal.Alpha;
                // Aura alpha priority: hovered 0.7, then selected 0.42, then an active modifier
                // pulsing between 0.29 and 0.41, else 0.16, each times the seal's alpha.
                seal.Aura.color = new Color(hue.r, hue.g, hue.b,
                    opacity * (hot ? .7f : chosen ? .42f :
                        active ? .35f + .06f * Mathf.Sin(Time.unscaledTime * 2.1f + i) : .16f));
                seal.Rim.color = new Color(hue.r, hue.g, hue.b, opacity);
                seal.Rune.color = new Color(hue.r, hue.g, hue.b, opacity);
                seal.Socket.color = nodes[i].Kind == TranceAstralKind.Mark
                    ? new Color(.79f, .86f, .94f, opacity * .82f)
                    : new Color(.82f, .79f, .77f, opacity * .82f);
                seal.Lock.color = new Color(.8f, .79f, .78f, opacity);
            }
        }

        /// <summary>
        /// Fails with null outputs when not aiming or unfocused, and a click on empty space acts as
        /// Back. Clicking a root toggles its group: opening reports the root's values, closing
        /// returns true with null outputs. Any other node reports its ability, modifier and slot.
        /// </summary>
        internal bool TryClick(out string ability, out string modifier, out int? slot)
        {
            ability = modifier = null; slot = null;
            if (!focus.ReadyForAim || !Application.isFocused) return false;
            if (hovered < 0 || hovered >= nodes.Count) return Back();
            TranceAstralNode node = nodes[hovered];
            if (TranceAstralLayout.IsRoot(node))
            {
                string key = TranceAstralLayout.RootKey(node);
                // The previously open group becomes the closing one, so switching groups animates
                // the old group out while the new one opens.
                closingGroup = expandedGroup;
                closedAt = Time.unscaledTime;
                expandedGroup = expandedGroup == key ? null : key;
                openedAt = Time.unscaledTime;
                hovered = -1;
                if (expandedGroup == null) return true;
            }
            ability = node.Ability; modifier = node.Modifier; slot = node.Slot;
            return true;
        }

        internal void OpenMarkGroup()
        {
            if (expandedGroup == "@mark") return;
            closingGroup = expandedGroup;
            closedAt = Time.unscaledTime;
            expandedGroup = "@mark";
            openedAt = Time.unscaledTime;
            hovered = -1;
        }

        /// <summary>
        /// Returns false when no group is open; otherwise the open group animates closed.
        /// </summary>
        internal bool Back()
        {
            if (expandedGroup == null) return false;
            closingGroup = expandedGroup;
            closedAt = Time.unscaledTime;
            expandedGroup = null;
            openedAt = Time.unscaledTime;
            hovered = -1;
            return true;
        }

        /// <summary>
        /// Called during the thread graphic's mesh rebuild; draws one curve from each visible child
        /// to the root that owns it, checking the open group first and then the closing one.
        /// </summary>
        internal void DrawTethers(VertexHelper mesh)
        {
            float unit = TranceAstral2DLayout.Scale(size);
            float time = Time.unscaledTime;
            int activeRoot = RootIndex(expandedGroup);
            int leavingRoot = RootIndex(closingGroup);
            for (int i = 0; i < nodes.Count; i++)
            {
                if (TranceAstralLayout.IsRoot(nodes[i]) ||
                    !seals[i].Rect.gameObject.activeSelf) continue;
                int parent = TranceAstralLayout.IsChildOf(nodes[i],
                    activeRoot >= 0 ? nodes[activeRoot] : null) ? activeRoot :
                    leavingRoot >= 0 && TranceAstralLayout.IsChildOf(nodes[i],
                        nodes[leavingRoot]) ? leavingRoot : -1;
                if (parent < 0) continue;
                Seal child = seals[i], owner = seals[parent];
                bool glows = TranceAstral2DLayout.GlowingTether(nodes[i]);
                float brightness = TranceAstralLayout.ThreadBrightness(glows, time, i);
                // A thread is never more opaque than the fainter of its two ends.
                float opacity = Mathf.Min(child.Alpha, owner.Alpha) * brightness;
                if (opacity < .01f) continue;
                Color tint = child.Hue;
                // Glowing threads get a wide, faint underlay (9 units at 19%) beneath a 2.5-unit
                // core at 90%; plain threads are a single 1.2-unit line at 55%.
                if (glows)
                    AddCurve(mesh, owner.Position, child.Position, tint, opacity * .19f,
                        9f * unit, unit, time, i, true);
                AddCurve(mesh, owner.Position, child.Position,
                    Color.Lerp(tint, Color.white, glows ? .18f : 0f),
                    opacity * (glows ? .9f : .55f), (glows ? 2.5f : 1.2f) * unit,
                    unit, time, i, glows);
            }
        }

        // Each tether is bent along its length and grows fainter towards its end.
        private static void AddCurve(VertexHelper mesh, Vector2 from, Vector2 to, Color tint,
            float opacity, float width, float unit, float time, int index, bool active)
        {
            Vector2 delta = to - from;
            // Ends closer than one unit are skipped, which also avoids normalising a zero vector.
            if (delta.sqrMagnitude < 1f) return;
            // Bend offsets are applied along the perpendicular of the straight line from start to
            // end.
            Vector2 normal = new Vector2(-delta.y, delta.x).normalized;
            Vector2 previous = from;
            const int Segments = 12;
            // Twelve quads of two triangles each join successive bent points; width is taken
            // across each segment, and alpha falls linearly to 77% at the far end.
            for (int step = 1; step <= Segments; step++)
            {
                float progress = step / (float)Segments;
                Vector2 bent = Vector2.Lerp(from, to, progress) + normal *
                    (TranceAstralLayout.ThreadOffset(progress, time, index, active) * 130f * unit);
                Vector2 direction = (bent - previous).normalized;
                Vector2 side = new Vector2(-direction.y, direction.x) * (width * .5f);
                Color color = tint;
                color.a = opacity * Mathf.Lerp(1f, .77f, progress);
                // Indices are based on the current vertex count, so each quad is appended after
                // whatever the mesh already holds.
                int first = mesh.currentVertCount;
                mesh.AddVert(previous - side, color, Vector2.zero);
                mesh.AddVert(previous + side, color, Vector2.zero);
                mesh.AddVert(bent - side, color, Vector2.zero);
                mesh.AddVert(bent + side, color, Vector2.zero);
                mesh.AddTriangle(first, first + 1, first + 2);
                mesh.AddTriangle(first + 1, first + 3, first + 2);
                previous = bent;
            }
        }
    }
}
