/*
 * Builds an interactive rune-circle menu from an ability registry and player sorcery data:
 * abilities sit on a ring, each with its modifier nodes around it, and equip slots are placed
 * separately. TranceRuneCircleView.Render clears and rebuilds all nodes on every call while
 * keeping the scroll position. Node stacks each node's images, a Button whose click is routed
 * through the caller's invoke callback, and a TranceNodeView that animates glow, rim and scale
 * from hover and flash state. TranceNodeClicks spots repeated clicks on the same node,
 * TranceBackgroundClick reports clicks on empty background, and TranceMotes drifts decorative
 * particles.
 */
using System;
using UnityEngine.UI;
using ElbeTec.Abilities;
using ElbeTec.Progression;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ElbeTec.UI
{
    internal sealed class TranceBackgroundClick : MonoBehaviour, IPointerClickHandler
    {
        private Action reset;
        internal void Initialize(Action reset) { this.reset = reset; }
        public void OnPointerClick(PointerEventData data)
        {
            // Only a plain left click counts; drags and presses the event system no longer treats
            // as clicks are ignored.
            if (data.button != PointerEventData.InputButton.Left || data.dragging || !data.eligibleForClick) return;
            var target = data.pointerCurrentRaycast.gameObject; if (!target) return;
            // A click on or inside any Selectable, such as a rune node's Button, belongs to that
            // control and never resets.
            if (target.GetComponentInParent<Selectable>()) return;
            // Text with visible characters counts as content, while empty or whitespace-only text
            // is treated as background and triggers the reset.
            var text = target.GetComponent<Text>(); if (text && !string.IsNullOrWhiteSpace(text.text)) return; reset?.Invoke();
        }
    }
    internal sealed class TranceMotes : MonoBehaviour
    {
        /// <summary>
        /// Initialize fills the 18 images, and Update assumes it has already run.
        /// </summary>
        private readonly Image[] images = new Image[18]; float radius;
        internal void Initialize(Sprite sprite, float radius)
        {
            this.radius = radius;
            // Sizes cycle through 4, 5 and 6 by i % 3. Motes start transparent because Update sets
            // their colour every frame.
            for (int i = 0; i < images.Length; i++) images[i] = TranceWidgets.Image("Mote", transform, Vector2.zero, Vector2.one * (i % 3 + 4), sprite, Color.clear);
        }
        /// <summary>
        /// 2.39996 radians is the golden angle, which spreads the motes around the circle. Distance
        /// steps with i % 7 from .3 to .9 of the radius; for example i = 8 gives .4. Alpha swings
        /// between .07 and .33.
        /// </summary>
        void Update() { for (int i = 0; i < images.Length; i++) { float angle = Time.unscaledTime * .09f + i * 2.39996f; float distance = radius * (.3f + i % 7 * .1f); images[i].rectTransform.anchoredPosition = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance; images[i].color = new Color(.65f, .52f, .85f, .2f + Mathf.Sin(angle * 3 + i) * .13f); } }
    }
    internal sealed class TranceNodeClicks
    {
        private const float Interval = .35f;
        private string ability, modifier; private float clickedAt;
        /// <summary>
        /// Returns true only for a second click on the same ability and modifier within .35 s. For
        /// example, clicks at 10.0 and 10.3 return true and reset, so a third click at 10.5 starts
        /// a new pair. Null abilities and slot clicks clear the state, and a clock that runs
        /// backwards never matches.
        /// </summary>
        internal bool Register(string abilityId, string modifierId, int? slotId, float now)
        {
            if (abilityId == null || slotId.HasValue) { Reset(); return false; }
            if (ability == abilityId && modifier == modifierId && now >= clickedAt && now - clickedAt <= Interval) { Reset(); return true; }
            ability = abilityId; modifier = modifierId; clickedAt = now; return false;
        }
        /// <summary>
        /// clickedAt is left as is, because a null ability can never equal the non-null id that a
        /// match requires.
        /// </summary>
        internal void Reset() { ability = modifier = null; }
    }
    internal sealed class TranceNodeView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ICanvasRaycastFilter
    {
        private Image glow, rim, selection; private Color color; private bool active, selected, hovered; private float transition, flash; private Action<bool> preview;
        internal void Initialize(Image glow, Image rim, Image selection, Color color, bool active, bool selected, Action<bool> preview)
        { this.glow = glow; this.rim = rim; this.selection = selection; this.color = color; this.active = active; this.selected = selected; this.preview = preview; }
        internal void Flash() { flash = 1; }
        public void OnPointerEnter(PointerEventData data) { hovered = true; preview?.Invoke(true); }
        public void OnPointerExit(PointerEventData data) { hovered = false; preview?.Invoke(false); }
        /// <summary>
        /// Hits count only inside a circle whose radius is half the rect's width, measured from its
        /// pivot. For a 112-wide node this means a squared distance of at most 3136.
        /// </summary>
        public bool IsRaycastLocationValid(Vector2 screen, Camera camera)
        { var rect = (RectTransform)transform; return RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screen, camera, out Vector2 local) && local.sqrMagnitude <= rect.rect.width * rect.rect.width * .25f; }
        void Update()
        {
            // Hover eases in and out over about 1/6 s, and a flash fades from 1 over about .63 s.
            transition = Mathf.MoveTowards(transition, hovered ? 1 : 0, Time.unscaledDeltaTime * 6);
            flash = Mathf.MoveTowards(flash, 0, Time.unscaledDeltaTime * 1.6f);
            float pulse = active ? (1 + Mathf.Sin(Time.unscaledTime * 1.8f)) * .06f : 0;
            // A fully hovered active node peaks at an alpha of about .55 + .12 + .18 = .85 before
            // any flash is added.
            glow.color = new Color(color.r, color.g, color.b, (active ? .55f : .13f) + pulse + transition * .18f + flash * .2f);
            rim.color = Color.Lerp(color, Color.white, transition * .3f + flash * .35f);
            // selected is fixed at Initialize, so a new selection shows only after Render rebuilds
            // the nodes.
            selection.enabled = selected;
            transform.localScale = Vector3.one * (1 + transition * .035f);
        }
    }
    internal sealed class TranceRuneCircleView
    {
        private readonly RectTransform content; private readonly TranceAssetRegistry assets; private readonly ScrollRect scroll;
        internal TranceRuneCircleView(Transform root, TranceAssetRegistry assets)
        {
            this.assets = assets;
            // The viewport is 950 by 860, and Render compares the content size against these
            // numbers to decide whether to scroll.
            var viewport = TranceWidgets.Rect("RuneCircleViewport", root, new Vector2(-260, 0), new Vector2(950, 860));
            // The clear Image gives empty viewport space a raycast target, so drags there still
            // reach the ScrollRect.
            viewport.gameObject.AddComponent<Image>().color = Color.clear;
            viewport.gameObject.AddComponent<RectMask2D>();
            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            content = TranceWidgets.Rect("RuneCircle", viewport, Vector2.zero, new Vector2(920, 840));
            scroll.viewport = viewport; scroll.content = content; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 35; scroll.inertia = false;
        }
        internal void Render(AbilityRegistry registry, PlayerSorceryData data, string selectedAbility, string selectedModifier, int? selectedSlot, bool assigning, Action<string, string, int?> select, Action<string, string, int?, bool> preview, Action<Action> invoke, string flashKey)
        {
            // Clearing and resizing would otherwise lose the user's scroll offset, so it is
            // restored after resizing.
            var previous = content.anchoredPosition;
            TranceWidgets.Clear(content);
            int largestModifierRing = 0;
            foreach (var id in registry.OrderedIds) if (registry.TryGet(id, out var known)) largestModifierRing = Math.Max(largestModifierRing, known.Definition.Parameters.Count);
            double radius = TranceLayout.Radius(registry.OrderedIds.Count, largestModifierRing);
            // The floor of 112 equals the ability node size.
            int largestLeafExtent = 112; foreach (var id in registry.OrderedIds) if (registry.TryGet(id, out var ability)) largestLeafExtent = Math.Max(largestLeafExtent, TranceLayout.ModifierExtent(ability.Definition.Parameters.Count));
            // Example: radius 300 and extent 112 give 2 × 464 = 928, so the content becomes 928 by
            // 928.
            float size = (float)Math.Max(820, 2 * (radius + largestLeafExtent + 52)); content.sizeDelta = new Vector2(Math.Max(920, size), Math.Max(840, size));
            // With 928 by 928 content, horizontal scrolling stays off (928 ≤ 950) and vertical
            // scrolling turns on (928 > 860).
            scroll.horizontal = content.sizeDelta.x > 950; scroll.vertical = content.sizeDelta.y > 860; content.anchoredPosition = previous;
            float outerRadius = (float)Math.Max(790, radius * 2 + 160);
            TranceWidgets.Rect("Motes", content, Vector2.zero, Vector2.one * outerRadius).gameObject.AddComponent<TranceMotes>().Initialize(assets.Get("effects/glow.png"), outerRadius * .46f);
            TranceWidgets.Image("InnerSeal", content, Vector2.zero, Vector2.one * 256, assets.Get("rings/carved.png"), TranceWidgets.Bronze);
            for (int i = 0; i < registry.OrderedIds.Count; i++)
            {
                var id = registry.OrderedIds[i]; if (!registry.TryGet(id, out var ability)) continue;
                var definition = ability.Definition;
                double angle = TranceLayout.Angle(i, registry.OrderedIds.Count);
                TranceLayout.Point(angle, radius, out float x, out float z);
                var position = new Vector2(x, z);
                bool known = SorceryProgression.FindAbility(data, id) != null;
                bool equipped = known && data.slots.Exists(slot => slot.abilityId == id);
                var color = known ? assets.Color(definition) : new Color(.29f, .29f, .31f);
                // Each spoke runs from 121.25 units out along the ability's direction to the edge
                // of its 112-unit node.
                var junction = position.normalized; var spokeStart = junction * 121.25f; var spokeEnd = position - junction * (112 * .5f);
                // The wider dark line is drawn first so that it shows as a shadow under the
                // coloured line.
                TranceWidgets.Line(content, spokeStart, spokeEnd, 6, new Color(.09f, .08f, .075f));
                TranceWidgets.Line(content, spokeStart, spokeEnd, equipped ? 2.5f : 1, Tint(color, equipped ? .9f : known ? .3f : .12f));
                TranceWidgets.Image("JunctionGlow", content, spokeStart, Vector2.one * 18, assets.Get("effects/glow.png"), Tint(color, equipped ? .55f : .2f));
                TranceWidgets.Image("Junction", content, spokeStart, Vector2.one * 8, assets.Get("frames/socket.png"), Color.white);
                TranceWidgets.Image("JunctionRim", content, spokeStart, Vector2.one * 8, assets.Get("rings/rim.png"), color);
                // Modifier links are drawn before any node, so the later-created nodes render on
                // top of them.
                for (int m = 0; m < definition.Parameters.Count; m++)
                {
                    TranceLayout.Modifier(m, definition.Parameters.Count, angle, out float mx, out float mz); var modifierPosition = position + new Vector2(mx, mz);
                    bool on = known && SorceryProgression.Parameter(data, id, definition.Parameters[m].Id);
                    TranceWidgets.Line(content, position, modifierPosition, on ? 2 : 1, Tint(color, on ? .65f : .18f));
                }
                // The ability node counts as selected only when neither a modifier nor a slot is
                // also selected.
                Node(position, 112, assets.Rune(id), color, equipped, known, selectedAbility == id && selectedModifier == null && !selectedSlot.HasValue, false, () => select(id, null, null), hovered => preview(id, null, null, hovered), invoke, flashKey == id);
                for (int m = 0; m < definition.Parameters.Count; m++)
                {
                    var parameter = definition.Parameters[m];
                    TranceLayout.Modifier(m, definition.Parameters.Count, angle, out float mx, out float mz); var modifierPosition = position + new Vector2(mx, mz);
                    bool learned = SorceryProgression.ModifierLearned(data, id, parameter.Id);
                    // The node's colour and lock mark follow whether the modifier is learned, and
                    // its pulse follows whether the parameter is enabled. Its flash key takes the
                    // form "abilityId/parameterId".
                    Node(modifierPosition, 62, assets.Modifier(id, parameter.Id), learned ? assets.Color(definition) : new Color(.27f, .27f, .29f), known && SorceryProgression.Parameter(data, id, parameter.Id), learned, selectedAbility == id && selectedModifier == parameter.Id && !selectedSlot.HasValue, false, () => select(id, parameter.Id, null), hovered => preview(id, parameter.Id, null, hovered), invoke, flashKey == id + "/" + parameter.Id);
                }
            }
            // At least three slot positions are shown, and indices past the player's real slots
            // become locked placeholders.
            int shown = Math.Max(3, data.slots.Count);
            for (int i = 0; i < shown; i++)
            {
                TranceLayout.Slot(i, shown, out float x, out float z);
                if (i >= data.slots.Count)
                {
                    // Placeholders use negative ids from their index, so index 1 gets -2. They are
                    // built non-interactable, which means hovering still previews them but clicks
                    // are not wired.
                    int lockedSlot = -(i + 1);
                    Node(new Vector2(x, z), 72, assets.BaseRune, new Color(.23f, .23f, .25f), false, false, selectedSlot == lockedSlot, false, () => select(null, null, lockedSlot), hovered => preview(null, null, lockedSlot, hovered), invoke, false, true);
                    continue;
                }
                var slot = data.slots[i];
                bool hasAbility = registry.TryGet(slot.abilityId, out var slotAbility);
                var color = hasAbility ? assets.Color(slotAbility.Definition) : TranceWidgets.Bronze;
                var rune = hasAbility ? assets.Rune(slot.abilityId) : assets.BaseRune;
                // While assigning, every real slot is drawn as selected, and the current marker
                // goes on the active slot.
                Node(new Vector2(x, z), 72, rune, color, hasAbility, true, selectedSlot == slot.id || assigning, data.activeSlot == slot.id, () => select(null, null, slot.id), hovered => preview(null, null, slot.id, hovered), invoke, flashKey == "slot/" + slot.id);
            }
        }
        /// <summary>
        /// Creation order sets draw order: glow, socket, rim, rune, selection ring, then the
        /// optional lock and current marks on top. Only the socket is set as a raycast target here.
        /// </summary>
        private void Node(Vector2 position, float size, Sprite rune, Color color, bool active, bool learned, bool selected, bool current, Action select, Action<bool> preview, Action<Action> invoke, bool flash, bool interactable = true)
        {
            var item = TranceWidgets.Rect("RuneNode", content, position, Vector2.one * size);
            var glow = TranceWidgets.Image("Glow", item, Vector2.zero, Vector2.one * size * 1.55f, assets.Get("effects/glow.png"), Tint(color, .1f));
            var socket = TranceWidgets.Image("StoneSocket", item, Vector2.zero, Vector2.one * size, assets.Get("frames/socket.png"), Color.white); socket.raycastTarget = true;
            var rim = TranceWidgets.Image("StateRim", item, Vector2.zero, Vector2.one * size, assets.Get("rings/rim.png"), color);
            TranceWidgets.Image("Rune", item, Vector2.zero, Vector2.one * size * .6f, rune, color);
            var selection = TranceWidgets.Image("Selection", item, Vector2.zero, Vector2.one * (size + 13), assets.Get("rings/selection.png"), TranceWidgets.Ink); selection.enabled = selected;
            if (!learned) TranceWidgets.Image("Locked", item, new Vector2(size * .29f, -size * .29f), Vector2.one * 18, assets.Get("runes/lock.png"), new Color(.55f,.52f,.46f));
            if (current) TranceWidgets.Image("CurrentAbility", item, new Vector2(0, -size * .5f), Vector2.one * 15, assets.Get("runes/current.png"), TranceWidgets.Ink);
            // The visual transition is None because TranceNodeView animates the node instead, and
            // keyboard navigation is disabled.
            var button = item.gameObject.AddComponent<Button>(); button.targetGraphic = socket; button.transition = Selectable.Transition.None; button.navigation = new Navigation { mode = Navigation.Mode.None }; button.interactable = interactable;
            // Clicks pass select through the caller's invoke callback rather than calling it
            // directly.
            if (interactable) { TranceWidgets.AddClickSound(button); button.onClick.AddListener(() => invoke(select)); }
            // A matching flash key makes a freshly rebuilt node flash once.
            var view = item.gameObject.AddComponent<TranceNodeView>(); view.Initialize(glow, rim, selection, color, active, selected, preview); if (flash) view.Flash();
        }
        /// <summary>
        /// Keeps the colour's RGB and replaces only its alpha.
        /// </summary>
        private static Color Tint(Color color, float alpha) => new Color(color.r, color.g, color.b, alpha);
    }
}
