// Stand-in for UnityEngine's UI layer (RectTransform layout maths, Canvas, CanvasGroup, UnityEngine.UI widgets, EventSystems and UnityEvents): state is kept, events really fire, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }

    // Anchored position and size are stored as Unity serialises them; the pivot's local position follows from the parent's rect.
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        Vector2 min = new Vector2(0.5f, 0.5f), max = new Vector2(0.5f, 0.5f), pivotValue = new Vector2(0.5f, 0.5f), size = new Vector2(100f, 100f);

        // A root canvas in screen space covers the screen.
        internal bool IsScreenRoot => parent is not RectTransform && GetComponent<Canvas>() is Canvas c && c && c.renderMode != RenderMode.WorldSpace;
        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                return new Vector2(p.x + p.width * (min.x + (max.x - min.x) * pivotValue.x), p.y + p.height * (min.y + (max.y - min.y) * pivotValue.y));
            }
        }
        public Vector2 anchoredPosition
        {
            get { Vector3 local = localPosition; Vector2 reference = AnchorReference; return new Vector2(local.x - reference.x, local.y - reference.y); }
            set { Vector2 reference = AnchorReference; localPosition = new Vector3(reference.x + value.x, reference.y + value.y, localPosition.z); }
        }
        public Vector2 anchorMin { get => min; set => Relayout(() => { Vector2 keep = anchoredPosition; min = value; anchoredPosition = keep; }); }
        public Vector2 anchorMax { get => max; set => Relayout(() => { Vector2 keep = anchoredPosition; max = value; anchoredPosition = keep; }); }
        public Vector2 pivot { get => pivotValue; set => Relayout(() => { Vector2 keep = anchoredPosition; pivotValue = value; anchoredPosition = keep; }); }
        public Vector2 sizeDelta { get => size; set => Relayout(() => size = value); }
        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(size.x * pivotValue.x, size.y * pivotValue.y);
            set => Relayout(() => { Vector2 d = value - offsetMin; Vector2 ap = anchoredPosition; size -= d; anchoredPosition = ap + new Vector2(d.x * (1f - pivotValue.x), d.y * (1f - pivotValue.y)); });
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(size.x * (1f - pivotValue.x), size.y * (1f - pivotValue.y));
            set => Relayout(() => { Vector2 d = value - offsetMax; Vector2 ap = anchoredPosition; size += d; anchoredPosition = ap + new Vector2(d.x * pivotValue.x, d.y * pivotValue.y); });
        }
        // A change of this rect lays the child rects out again: each keeps its anchored position against the new rect.
        void Relayout(Action change)
        {
            var kept = new List<(RectTransform rect, Vector2 position)>();
            foreach (GameObject go in SelfAndDescendants(true))
                if (go.transform is RectTransform r && r != this) kept.Add((r, r.anchoredPosition));
            change();
            foreach (var (rect, position) in kept) rect.anchoredPosition = position;
        }
        public Rect rect
        {
            get
            {
                if (IsScreenRoot) return new Rect(-pivotValue.x * Screen.width, -pivotValue.y * Screen.height, Screen.width, Screen.height);
                Rect p = ParentRect;
                float w = p.width * (max.x - min.x) + size.x, h = p.height * (max.y - min.y) + size.y;
                return new Rect(-pivotValue.x * w, -pivotValue.y * h, w, h);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect p = ParentRect;
            Vector2 ap = anchoredPosition;
            Relayout(() =>
            {
                if (axis == Axis.Horizontal) this.size.x = size - p.width * (max.x - min.x);
                else this.size.y = size - p.height * (max.y - min.y);
                anchoredPosition = ap;
            });
        }
    }

    public static class RectTransformUtility
    {
        // Without a camera the point is placed on the root screen canvas (pixels from its lower left corner); with one, the camera ray is cut with the rect's plane.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!rect) return false;
            Vector3 world;
            if (!cam)
            {
                RectTransform root = rect;
                for (Transform t = rect; t; t = t.parent) if (t is RectTransform r && r.IsScreenRoot) root = r;
                Rect area = root.rect;
                // With no camera and no screen root above it, the point here keeps the rect's
                // world z. Unity instead casts a ray forward from the screen point and cuts it
                // with the rect's plane, which gives a different point once the rect is tilted.
                world = root.IsScreenRoot ? root.TransformPoint(new Vector3(screenPoint.x + area.x, screenPoint.y + area.y, 0f)) : new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            }
            else
            {
                Ray ray = cam.ViewportPointToRay(new Vector3(screenPoint.x / Math.Max(1, Screen.width), screenPoint.y / Math.Max(1, Screen.height), 0f));
                Vector3 normal = rect.rotation * Vector3.back;
                float along = Vector3.Dot(ray.direction, normal);
                if (Math.Abs(along) < 1e-6f) return false;
                float distance = Vector3.Dot(rect.position - ray.origin, normal) / along;
                if (distance < 0f) return false;
                world = ray.GetPoint(distance);
            }
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local)) return false;
            Rect r = rect.rect;
            return local.x >= r.x && local.y >= r.y && local.x <= r.x + r.width && local.y <= r.y + r.height;
        }
    }

    public sealed class Canvas : Behaviour
    {
        static Material defaultMaterial;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public static Material GetDefaultCanvasMaterial()
        {
            if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
            return defaultMaterial;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Color32 color;
        public Vector2 uv0;
        public static UIVertex simpleVert = new UIVertex { position = Vector3.zero, normal = Vector3.back, color = new Color32(255, 255, 255, 255), uv0 = Vector2.zero };
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        /// <summary>
        /// List.Remove drops only the first matching entry, so a listener added twice stays
        /// registered once. Unity's RemoveListener removes every matching call.
        /// </summary>
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        /// <summary>
        /// As in the parameterless event, only the first matching listener is removed here.
        /// </summary>
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour { }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) { }
        public InputButton button { get; set; }
        public bool dragging { get; set; }
        public bool eligibleForClick { get; set; }
        public Vector2 position { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<UIVertex> vertices = new List<UIVertex>();
        readonly List<int> indices = new List<int>();
        public int currentVertCount => vertices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(UIVertex v) => vertices.Add(v);
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => vertices.Add(new UIVertex { position = position, normal = Vector3.back, color = color, uv0 = uv0 });
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
    }

    // The mesh is rebuilt through OnPopulateMesh when dirty and then kept; nothing is drawn.
    public abstract class Graphic : UIBehaviour
    {
        Material custom;
        internal bool verticesDirty = true;
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get => custom ? custom : Canvas.GetDefaultCanvasMaterial(); set => custom = value; }
        // A graphic lives on a RectTransform; a plain Transform is swapped for one on first use.
        public RectTransform rectTransform { get { if (transform is not RectTransform) gameObject.AddComponent<RectTransform>(); return (RectTransform)transform; } }
        public virtual void SetVerticesDirty() => verticesDirty = true;
        /// <summary>
        /// The rect comes back unrounded, unlike Unity, which snaps it to whole pixels on a
        /// pixel-perfect canvas.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.x, r.y), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.x, r.y + r.height), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.x + r.width, r.y + r.height), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.x + r.width, r.y), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>
    /// Image keeps its sprite but adds no mesh code of its own, so it yields Graphic's plain
    /// coloured quad. Unity's Image builds its mesh from the sprite.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect(), uv = uvRect;
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.x, r.y), c, new Vector2(uv.x, uv.y));
            vh.AddVert(new Vector3(r.x, r.y + r.height), c, new Vector2(uv.x, uv.y + uv.height));
            vh.AddVert(new Vector3(r.x + r.width, r.y + r.height), c, new Vector2(uv.x + uv.width, uv.y + uv.height));
            vh.AddVert(new Vector3(r.x + r.width, r.y), c, new Vector2(uv.x + uv.width, uv.y));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public class Text : MaskableGraphic
    {
        static readonly Regex tags = new Regex("<[^>]*>", RegexOptions.Compiled);
        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        // Lines of half-em wide characters, wrapped at the rect width when wrapping, each 1.15 em high.
        public virtual float preferredHeight
        {
            get
            {
                string plain = tags.Replace(text ?? "", "");
                float em = fontSize, charWidth = em * 0.5f, width = rectTransform ? rectTransform.rect.width : 0f;
                int lines = 0;
                foreach (string line in plain.Split('\n'))
                    lines += horizontalOverflow == HorizontalWrapMode.Wrap && width > charWidth ? Math.Max(1, (int)Math.Ceiling(line.Length * charWidth / width)) : 1;
                return lines * em * 1.15f;
            }
        }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }
        internal static ColorBlock Default => new ColorBlock { normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), fadeDuration = 0.1f };
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.Default;
        public Graphic targetGraphic { get; set; }
    }

    /// <summary>
    /// Button does not implement IPointerClickHandler here, so onClick fires only when Invoke is
    /// called on it directly. Unity's Button invokes it on a pointer click while it is active and
    /// interactable.
    /// </summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        [field: NonSerialized] public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool on;
        public Graphic graphic { get; set; }
        [field: NonSerialized] public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        // A change shows or hides the check graphic and notifies the listeners.
        public bool isOn
        {
            get => on;
            // The check graphic is switched through enabled here. Unity's Toggle fades the
            // graphic's alpha instead and also informs a ToggleGroup, which this stub lacks.
            set { if (on == value) return; on = value; if (graphic) graphic.enabled = value; onValueChanged.Invoke(value); }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public bool inertia { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Vector2 velocity { get; set; }
        public void StopMovement() => velocity = Vector2.zero;
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public class RectMask2D : UIBehaviour { }
}
