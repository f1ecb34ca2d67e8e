/*
 * Builds and refills a right-docked info panel: a fragment counter, a scrolling details column, a
 * notice line, a stack of action rows and a close button. The constructor creates all widgets once
 * and starts the panel fully transparent, with input blocked, until its reveal is driven from
 * outside. Each refresh must call Begin, then any mix of Label, Separator, Statistics,
 * DetailAction, Action and VisibilityToggle, then End. The content calls stack downward through
 * the shared y cursor and collect action rows. End then sizes the viewport, notice and actions
 * from the row count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ElbeTec.Effects;
using ElbeTec.Localization;
using ElbeTec.Skills;
using UnityEngine;
using UnityEngine.UI;
namespace ElbeTec.UI;
internal sealed class TranceInfoPanelView {
  private readonly RectTransform root, details, actions, scrollbarTrack;
  private readonly TranceFogWriting fogWriting;
  private readonly CanvasGroup dockedFade;
  private readonly ScrollRect scroll;
  private readonly Text notice, fragments;
  private readonly TranceAssetRegistry assets;
  /// <summary>
  /// Every button and toggle callback, including close, is wrapped in this delegate rather than
  /// called directly.
  /// </summary>
  private readonly Action<Action> invoke;
  private readonly List<RectTransform> actionRows = new();
  /// <summary>
  /// Counts both Action buttons and VisibilityToggle rows; DetailAction buttons live in the
  /// scrolling details and are not counted.
  /// </summary>
  private int actionCount => actionRows.Count;
  /// <summary>
  /// Running downward offset inside details; content calls place at -y and then advance it, and
  /// Begin resets it to zero.
  /// </summary>
  private float y;
  /// <summary>
  /// Selection shown by the last Begin; null until the first call, so the first build captures no
  /// outgoing content.
  /// </summary>
  private string key;
  internal TranceInfoPanelView(Transform parent, TranceAssetRegistry assets, Action<Action> invoke, Action close) {
    this.assets = assets;
    this.invoke = invoke;
    root = TranceWidgets.Rect("AstralFogWriting", parent, new(-26f, 0f), new(470f, 860f));
    root.anchorMin = root.anchorMax = root.pivot = new(1, .5f);
    dockedFade = root.gameObject.AddComponent<CanvasGroup>();
    // Starts hidden and ignores clicks; SetDockedReveal later passes an opacity through
    // fogWriting, which was handed this group.
    dockedFade.alpha = 0f;
    dockedFade.interactable = dockedFade.blocksRaycasts = false;
    fogWriting = root.gameObject.AddComponent<TranceFogWriting>();
    fogWriting.Initialize(dockedFade);
    var header = TranceWidgets.Rect("FragmentBalance", root, new(60f, 382f), new(TranceLayout.InfoFragmentHeaderWidth, 40f));
    // ObjectDB may not exist yet, so the prefab, item and icon lookups each fall back to null, and
    // FragmentIcon receives null.
    var fragmentPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("TorrorexUS_DreamFragment") : null;
    var fragmentItem = fragmentPrefab ? fragmentPrefab.GetComponent<ItemDrop>() : null;
    var icon = TranceWidgets.Image("FragmentIcon", header, default, new(TranceLayout.InfoFragmentIconSize, TranceLayout.InfoFragmentIconSize),
      assets.FragmentIcon(fragmentItem ? fragmentItem.m_itemData.GetIcon() : null), Color.white);
    // Hides the icon when no sprite came back instead of drawing an empty white square.
    icon.enabled = icon.sprite;
    icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = icon.rectTransform.pivot = new(1f, .5f);
    icon.rectTransform.anchoredPosition = default;
    fragments = TranceWidgets.Text(header, "", 22, TranceWidgets.Ink);
    fragments.rectTransform.anchorMin = fragments.rectTransform.anchorMax = fragments.rectTransform.pivot = new(1f, .5f);
    // Right-anchored beside the icon: offset by icon size plus gap (32 + 8 = 40) to the left of
    // the header's right edge.
    fragments.rectTransform.anchoredPosition = new(-(TranceLayout.InfoFragmentIconSize + TranceLayout.InfoFragmentGap), 0f);
    fragments.rectTransform.sizeDelta = new(TranceLayout.InfoFragmentTextWidth, 40f);
    fragments.alignment = TextAnchor.MiddleRight;
    // Values can grow (100, 150, 1000, ...) without changing the glyph size.
    // Resize only this exact string; do not use global text fitting or a layout group.
    fragments.resizeTextForBestFit = true;
    fragments.resizeTextMinSize = 12;
    fragments.resizeTextMaxSize = 22;
    fragments.verticalOverflow = VerticalWrapMode.Truncate;
    StyleText(fragments, true); var viewport = TranceWidgets.Rect("DetailsViewport", root, new(-8f, 80f), new(408f, 540f));
    viewport.gameObject.AddComponent<Image>().color = Color.clear;
    viewport.gameObject.AddComponent<RectMask2D>();
    details = TranceWidgets.Rect("Details", viewport, default, new(400f, 590f));
    details.anchorMin = details.anchorMax = details.pivot = new(.5f, 1f);
    // Details is pinned to the viewport's top centre, so scrolling moves it inside the masked
    // viewport; its height is set only in End.
    scroll = viewport.gameObject.AddComponent<ScrollRect>(); scroll.viewport = viewport; scroll.content = details;
    scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
    scroll.scrollSensitivity = 32f; scroll.inertia = false;
    var track = TranceWidgets.Image("DetailsScrollbar", root, new(210f, 110f), new(10f, 590f), null, Color.clear);
    scrollbarTrack = track.rectTransform; track.raycastTarget = true;
    var sliding = TranceWidgets.Rect("SlidingArea", track.transform, default, default); TranceWidgets.Stretch(sliding);
    sliding.offsetMin = new(2f, 2f); sliding.offsetMax = new(-2f, -2f);
    var handle = TranceWidgets.Image("Handle", sliding, default, default, null, new(.23f, .42f, .48f, .75f));
    TranceWidgets.Stretch(handle.rectTransform); handle.raycastTarget = true;
    var bar = track.gameObject.AddComponent<Scrollbar>(); bar.handleRect = handle.rectTransform;
    bar.targetGraphic = handle; bar.direction = Scrollbar.Direction.BottomToTop;
    bar.navigation = new() { mode = Navigation.Mode.None };
    var barColors = bar.colors; barColors.normalColor = new(.21f, .4f, .47f, .7f);
    barColors.highlightedColor = new(.13f, .29f, .36f, .95f); barColors.pressedColor = new(.10f, .26f, .34f);
    bar.colors = barColors; scroll.verticalScrollbar = bar;
    scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    notice = TranceWidgets.Text(root, "", 17, new(.86f, .69f, .44f)); notice.rectTransform.anchorMin = notice.rectTransform.anchorMax = new(.5f, .5f); notice.rectTransform.anchoredPosition = new(0f, -211f); notice.rectTransform.sizeDelta = new(400f, 58f);
    StyleText(notice, true);
    actions = TranceWidgets.Rect("Actions", root, new(0f, -290f), new(400f, 146f));
    var closeButton = ActionButton(root, "$reddequs_ui_common_close", () => invoke(close), true);
    closeButton.GetComponent<RectTransform>().anchoredPosition = new(0f, -388f); closeButton.GetComponent<RectTransform>().sizeDelta = new(400f, 30f);
  }
  /// <summary>
  /// Formats with the current culture's number rules, so group separators can change the digit
  /// count that best fit must squeeze into 260 units.
  /// </summary>
  internal void SetFragments(long amount) { fragments.text = amount.ToString(CultureInfo.CurrentCulture); }
  internal bool ContainsPointer(Vector2 screenPosition) => root && RectTransformUtility.RectangleContainsScreenPoint(root, screenPosition);
  internal void Fit(Vector2 screenSize) {
    if(!root) return;
    // Shrinks to fit 860 units into the height less a 42 margin and to cap width at 34% of the
    // screen, then clamps between 0.48 and 1. Example: 1280x720 gives min(678/860 = 0.788,
    // 435.2/470 = 0.926) = 0.788.
    var scale = Mathf.Min(1f, Mathf.Min((screenSize.y - 42f) / 860f, screenSize.x * .34f / 470f));
    root.localScale = Vector3.one*Mathf.Clamp(scale, .48f, 1f);
  }
  internal void SetDockedReveal(float alpha) => fogWriting.SetEntryOpacity(alpha);
  internal void AttachFog(TranceMistVfx mist) => fogWriting.Attach(scroll.viewport, details, actions,
    (RectTransform)fragments.transform.parent, notice, mist);
  /// <summary>
  /// Every text goes through fogWriting so it takes part in the fog effect; accent and semantic
  /// colour are passed on with it.
  /// </summary>
  private void StyleText(Text text, bool accent = false, Color? semanticColor = null) {
    if(text) fogWriting.Register(text, accent, semanticColor); }
  private Button ActionButton(Transform parent, string token, Action action, bool enabled) {
    // The button background is made clear but stays a raycast target so the whole rect is
    // clickable, while the label becomes the tint target.
    var button = TranceWidgets.Button(parent, token, action, enabled); var background = button.GetComponent<Image>(); background.sprite = null;
    background.color = Color.clear; background.raycastTarget = true;
    var label = button.GetComponentInChildren<Text>(); StyleText(label, true); button.targetGraphic = label;
    var colors = button.colors; colors.normalColor = Color.white;
    colors.highlightedColor = new(.65f, .9f, 1f); colors.pressedColor = new(.42f, .74f, .82f);
    colors.disabledColor = new(.6f, .69f, .73f, .7f); colors.fadeDuration = .17f; button.colors = colors;
    return button;
  }
  internal void Begin(string selectionKey, string message) {
    // Rebuilding the same selection keeps the scroll position; only a different key resets to the
    // top and pulses.
    var changed = key != selectionKey;
    // Old content is captured before the Clear calls below destroy it; the order matters.
    if(changed && key != null) fogWriting.CaptureOutgoing(details, actions);
    if(changed) {
      scroll.StopMovement(); details.anchoredPosition = Vector2.zero; fogWriting.Pulse();
    }
    // actionRows is emptied together with the actions container so End never positions destroyed
    // rows.
    key = selectionKey; TranceWidgets.Clear(details); TranceWidgets.Clear(actions); y = 0f; actionRows.Clear(); notice.text = SorceryUI.Localize(message);
  }
  internal void Label(string token, int size = 21, Color? color = null) {
    var text = TranceWidgets.Text(details, token, size, color ?? TranceWidgets.Ink); StyleText(text, size >= 25, color);
    text.rectTransform.pivot = new(.5f, 1f); text.rectTransform.anchoredPosition = new(0f, -y);
    // Height is at least size + 9 even when preferredHeight is smaller. With size 21 and a
    // preferredHeight of 50, height = 59 and y advances by 69, including the 10 gap.
    float height = Math.Max(size + 9, text.preferredHeight + 9); text.rectTransform.sizeDelta = new(400f, height); y += height + 10f;
  }
  internal void Statistics(AbilityStats stats) {
    // An empty stats block adds nothing, not even the separator.
    if(stats == null || stats.Rows.Count == 0) return;
    Separator();
    Label(SorceryLocalization.Format("$reddequs_ui_stats_heading",
      AbilityStatsFormatting.Number(stats.SkillLevel.Value, CultureInfo.CurrentCulture, false)), 18, TranceWidgets.Bronze);
    foreach(var row in stats.Rows)
      Label(SorceryLocalization.Format("$reddequs_ui_stats_row",
        SorceryLocalization.Translate(row.Label), AbilityStatsFormatting.Value(row)), 19);
  }
  internal void Separator() {
    // The divider belongs to the scrolling document.
    var line = TranceWidgets.Image("Divider", details, new(0f, -y), new(400f, 1f), null, new(.12f, .31f, .38f, .32f));
    line.rectTransform.anchorMin = line.rectTransform.anchorMax = new(.5f, 1f); y += 20f;
  }
  internal void Action(string token, Action action, bool enabled = true) {
    // Position is left at default here; End places it from its index in actionRows.
    var button = ActionButton(actions, token, () => invoke(action), enabled);
    actionRows.Add(button.GetComponent<RectTransform>());
  }
  internal void DetailAction(string token, Action action, bool enabled = true) {
    var button = ActionButton(details, token, () => invoke(action), enabled).GetComponent<RectTransform>();
    button.pivot = new(.5f, 1f); button.anchorMin = button.anchorMax = new(.5f, 1f);
    // Placed in the scrolling column at the cursor; each advances y by a fixed 56 regardless of
    // button height.
    button.anchoredPosition = new(0f, -y); y += 56f;
  }
  internal void VisibilityToggle(string token, bool value, Action<bool> changed, bool enabled) {
    var row = TranceWidgets.Rect("MarkVisibility", actions, default, new(400f, 44f));
    actionRows.Add(row);
    var box = TranceWidgets.Image("Checkbox", row, new(-180f, 0f), new(28f, 28f), null, Color.clear);
    box.raycastTarget = true;
    var check = TranceWidgets.Image("Checked", box.transform, default, new(18f, 18f), null, TranceWidgets.Bronze);
    var label = TranceWidgets.Text(row, token, 19, TranceWidgets.Ink); StyleText(label);
    label.rectTransform.anchorMin = label.rectTransform.anchorMax = new(.5f, .5f); label.rectTransform.anchoredPosition = new(20f, 0f); label.rectTransform.sizeDelta = new(350f, 44f);
    label.alignment = TextAnchor.MiddleLeft;
    var toggle = row.gameObject.AddComponent<Toggle>(); toggle.targetGraphic = box; toggle.graphic = check; toggle.navigation = new() { mode = Navigation.Mode.None }; toggle.interactable = enabled; toggle.isOn = value;
    // The bool is captured per change and forwarded through invoke as a deferred call.
    toggle.onValueChanged.AddListener(visible => invoke(() => changed(visible)));
    check.color = TranceFogWriting.AccentInk;
  }
  internal void End() {
    // With three or fewer rows, the notice sits at -181 and the visible height is 350 - (-141) =
    // 491, so top = 104.5. With four rows, the notice is at -130, the height is 440 and top = 130.
    var maximumVisible = TranceLayout.InfoDetailsHeight(actionCount); var top = TranceLayout.InfoDetailsTop - maximumVisible/2f;
    scroll.viewport.anchoredPosition = new(-8f, top); scroll.viewport.sizeDelta = new(408f, maximumVisible);
    scrollbarTrack.anchoredPosition = new(210f, top); scrollbarTrack.sizeDelta = new(10f, maximumVisible);
    notice.rectTransform.anchoredPosition = new(0f, TranceLayout.InfoNoticeY(actionCount));
    // Centres the container on its rows. Three rows give y = -290 and height 146, the
    // constructor's defaults.
    actions.anchoredPosition = new(0f, -341f + Math.Max(0, actionCount - 1) * 25.5f);
    actions.sizeDelta = new(400f, 44f + Math.Max(0, actionCount - 1) * 51f);
    for(var i = 0; i < actionCount; ++i)
      actionRows[i].anchoredPosition = new(0f, TranceLayout.InfoActionY(i, actionCount) - actions.anchoredPosition.y);
    // Never shorter than the viewport, so scrolling only starts once the stacked content exceeds
    // the visible height.
    details.sizeDelta = new(400f, Math.Max(maximumVisible, y));
    // Called after every position is final so the fog writing records the settled layout.
    fogWriting?.SetRestPositions();
  }
}
