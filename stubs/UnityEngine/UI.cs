// Stand-in for Unity UI (UnityEngine.UI) and the event system (UnityEngine.EventSystems): graphics as data,
// raycasts over active raycast targets under a screen point, pointer events from the stand-in Mouse, and layout groups.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed partial class CanvasRenderer : Component
    {
        public bool cull { get; set; }
        // The alphas of the canvas groups above this renderer, multiplied.
        public float GetInheritedAlpha() => CanvasGroup.Above(this).Aggregate(1f, (a, g) => a * g.alpha);
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        // The enabled groups that apply to c, from c upward, ending at one that ignores its parents.
        internal static IEnumerable<CanvasGroup> Above(Component c)
        {
            foreach (CanvasGroup g in c.GetComponentsInParent<CanvasGroup>(true))
            {
                if (!g.enabled) continue;
                yield return g;
                if (g.ignoreParentGroups) yield break;
            }
        }
    }

    public partial class Canvas
    {
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
    }

    public static partial class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // With a camera, the point is taken at depth 0 rather than where the camera's ray
            // meets the rectangle's plane, and true is always returned. Unity returns false when
            // the ray misses that plane.
            Vector3 world = cam == null ? (Vector3)screenPoint : cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0));
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local);
            Rect r = rect.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }

        // Bounds of child's rectangle and those of its descendants, in root's local space.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            Bounds b = default;
            bool any = false;
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform rt in child.GetComponentsInChildren<RectTransform>(false))
            {
                rt.GetWorldCorners(corners);
                foreach (Vector3 c in corners)
                {
                    Vector3 p = root.InverseTransformPoint(c);
                    if (any) b.Encapsulate(p); else { b = new Bounds(p, Vector3.zero); any = true; }
                }
            }
            return b;
        }
    }

}

namespace UnityEngine.EventSystems
{
    public partial interface IEventSystemHandler { }
    public partial interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public partial interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public partial interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public partial interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public partial interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public partial interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public partial interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public partial interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public partial class BaseEventData
    {
        // Nothing here asks whether an event was used.
        public void Use() { }
    }

    public partial class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public bool dragging { get; set; }
    }

    public partial struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public int depth;
        public int sortingOrder;
    }

    public abstract partial class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public static partial class ExecuteEvents
    {
        // The first object from target upward with an active handler of T, as the engine routes events.
        public static GameObject GetEventHandler<T>(GameObject target) where T : IEventSystemHandler
        {
            for (Transform t = target != null ? target.transform : null; t != null; t = t.parent)
                if (t.GetComponents<T>().Any(h => !(h is Behaviour b) || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }
        public static bool Execute<T>(GameObject target, BaseEventData data, Action<T, BaseEventData> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            T[] handlers = target.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToArray();
            foreach (T h in handlers)
                try { functor(h, data); } catch (Exception e) { Debug.LogException(e); }
            return handlers.Length > 0;
        }
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData data, Action<T, BaseEventData> functor) where T : IEventSystemHandler
        {
            GameObject h = GetEventHandler<T>(root);
            Execute(h, data, functor);
            return h;
        }
    }

    // Reads the stand-in Mouse each frame: pointer enter/exit, click, scroll and drag go to the handlers
    // under the pointer, as the engine's input module sends them.
    public partial class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        public static EventSystem current { get; set; }
        [NonSerialized] PointerEventData pointer;

        protected override void OnEnable() { systems.Add(this); if (current == null) current = this; }
        /// <summary>
        /// Here the last enabled system becomes current. Unity keeps its systems in a list and
        /// makes the first remaining one current.
        /// </summary>
        protected override void OnDisable() { systems.Remove(this); if (current == this) current = systems.LastOrDefault(); }

        // All raycast targets under eventData.position, topmost first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (BaseRaycaster r in FindObjectsOfType<BaseRaycaster>()) r.Raycast(eventData, raycastResults);
            // Results are ordered by sortingOrder, then by depth. Unity's comparer also weighs
            // sorting layer, camera depth, distance and each raycaster's priorities.
            List<RaycastResult> sorted = raycastResults.OrderByDescending(r => r.sortingOrder).ThenByDescending(r => r.depth).ToList();
            raycastResults.Clear();
            raycastResults.AddRange(sorted);
        }

        GameObject Hit(PointerEventData data)
        {
            List<RaycastResult> hits = new List<RaycastResult>();
            RaycastAll(data, hits);
            return hits.Count > 0 ? hits[0].gameObject : null;
        }

        protected virtual void Update()
        {
            if (current != this) return;
            Mouse mouse = Mouse.current;
            pointer ??= new PointerEventData(this);
            PointerEventData data = pointer;
            Vector2 position = mouse.position.ReadValue();
            data.delta = position - data.position;
            data.position = position;
            GameObject hit = Hit(data);
            Hover(data, hit);
            Vector2 scroll = mouse.scroll.ReadValue();
            if (scroll != Vector2.zero)
            {
                data.scrollDelta = scroll;
                ExecuteEvents.ExecuteHierarchy<IScrollHandler>(hit, data, (h, d) => h.OnScroll((PointerEventData)d));
                data.scrollDelta = Vector2.zero;
            }
            if (mouse.leftButton.wasPressedThisFrame)
            {
                data.pointerPress = ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
                data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(hit);
                ExecuteEvents.Execute<IInitializePotentialDragHandler>(data.pointerDrag, data, (h, d) => h.OnInitializePotentialDrag((PointerEventData)d));
            }
            // Dragging starts on the first frame the pointer moves at all. Unity waits until the
            // pointer has moved past pixelDragThreshold (10 pixels by default).
            if (mouse.leftButton.isPressed && data.pointerDrag != null && data.delta != Vector2.zero)
            {
                if (!data.dragging) { ExecuteEvents.Execute<IBeginDragHandler>(data.pointerDrag, data, (h, d) => h.OnBeginDrag((PointerEventData)d)); data.dragging = true; }
                ExecuteEvents.Execute<IDragHandler>(data.pointerDrag, data, (h, d) => h.OnDrag((PointerEventData)d));
            }
            if (mouse.leftButton.wasReleasedThisFrame)
            {
                GameObject click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
                // A drag does not cancel the click here, so releasing over the pressed button
                // clicks it even after a scroll view was dragged. Unity drops the click once a
                // drag begins on another object.
                if (click != null && click == data.pointerPress)
                    ExecuteEvents.Execute<IPointerClickHandler>(click, data, (h, d) => h.OnPointerClick((PointerEventData)d));
                if (data.dragging) ExecuteEvents.Execute<IEndDragHandler>(data.pointerDrag, data, (h, d) => h.OnEndDrag((PointerEventData)d));
                data.pointerPress = null; data.pointerDrag = null; data.dragging = false;
            }
        }

        void Hover(PointerEventData data, GameObject hit)
        {
            GameObject old = data.pointerEnter;
            if (old == hit) return;
            // Exit the old chain up to the common parent, enter the new chain.
            for (Transform t = old != null ? old.transform : null; t != null && (hit == null || !hit.transform.IsChildOf(t)); t = t.parent)
                ExecuteEvents.Execute<IPointerExitHandler>(t.gameObject, data, (h, d) => h.OnPointerExit((PointerEventData)d));
            for (Transform t = hit != null ? hit.transform : null; t != null && (old == null || !old.transform.IsChildOf(t)); t = t.parent)
                ExecuteEvents.Execute<IPointerEnterHandler>(t.gameObject, data, (h, d) => h.OnPointerEnter((PointerEventData)d));
            data.pointerEnter = hit;
        }
    }

    public abstract partial class UIBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0 }
        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; }
        public LayerMask blockingMask { get; set; } = -1;
        Canvas canvas => GetComponent<Canvas>();
        // A nested canvas draws in its root's order unless it overrides sorting.
        int SortOrder => canvas == null ? 0 : canvas.overrideSorting || canvas.isRootCanvas ? canvas.sortingOrder : canvas.rootCanvas.sortingOrder;

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas c = canvas;
            if (c == null || !c.isActiveAndEnabled) return;
            int depth = 0;
            foreach (Graphic g in c.GetComponentsInChildren<Graphic>(false))
            {
                depth++;
                // Graphics under a nested canvas belong to that canvas's raycaster.
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.canvasRenderer.cull || g.canvas != c) continue;
                // The point is always tested as if on an overlay canvas, with no camera. Unity
                // tests through the worldCamera of camera and world-space canvases.
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, null)) continue;
                if (!g.RaycastAllowed(eventData.position)) continue;
                resultAppendList.Add(new RaycastResult { gameObject = g.gameObject, depth = depth, sortingOrder = SortOrder });
            }
        }
    }

    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract partial class Graphic : UIBehaviour
    {
        Material m_Material;
        static Material defaultMaterial;
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// The nearest canvas is taken whether or not it is enabled. Unity's Graphic.canvas skips
        /// canvases that are not active and enabled.
        /// </summary>
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial ??= new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
            set => m_Material = value;
        }
        public virtual Material materialForRendering => material;
        public Rect GetPixelAdjustedRect() => rectTransform.rect;
        public virtual void SetMaterialDirty() { }

        // Canvas groups that block raycasts and masks that clip the point.
        internal bool RaycastAllowed(Vector2 screenPoint)
        {
            if (CanvasGroup.Above(this).Any(g => !g.blocksRaycasts)) return false;
            // Masks are looked for all the way up to the root. Unity stops at a canvas that
            // overrides sorting, so masks above such a canvas do not clip its raycasts.
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                bool clips = t.TryGetComponent(out RectMask2D m2) && m2.isActiveAndEnabled || t.TryGetComponent(out Mask m) && m.isActiveAndEnabled;
                if (clips && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, screenPoint, null)) return false;
            }
            return true;
        }
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic, ILayoutSource
    {
        public enum Type { Simple = 0, Sliced = 1 }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => m_Override != null ? m_Override : sprite; set => m_Override = value; }
        Sprite m_Override;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1;
        public float pixelsPerUnit
        {
            get
            {
                float reference = canvas != null ? canvas.referencePixelsPerUnit : 100;
                return overrideSprite == null ? 100 : overrideSprite.pixelsPerUnit / reference;
            }
        }
        /// <summary>
        /// A sliced image is sized here by the whole sprite. Unity gives a sliced image its
        /// sprite's border size as the preferred size.
        /// </summary>
        public float preferredWidth => overrideSprite == null ? 0 : overrideSprite.rect.width / pixelsPerUnit;
        public float preferredHeight => overrideSprite == null ? 0 : overrideSprite.rect.height / pixelsPerUnit;
        float ILayoutSource.Preferred(int axis) => axis == 0 ? preferredWidth : preferredHeight;
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class RectMask2D : UIBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public partial class Mask : UIBehaviour { }

    public partial class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        // Not interactable inside a canvas group that is not.
        public virtual bool IsInteractable() => interactable && CanvasGroup.Above(this).All(g => g.interactable);
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) onClick.Invoke(); }
    }

    public partial class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop = 2 }
        float m_Value;
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public float size { get; set; } = 0.2f;
        /// <summary>
        /// The value is only stored, clamped to 0..1. Unity's Scrollbar also moves handleRect to
        /// match and raises onValueChanged.
        /// </summary>
        public float value { get => m_Value; set => m_Value = Mathf.Clamp01(value); }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public Scrollbar verticalScrollbar { get; set; }
        Vector2 dragStartPointer, dragStartContent;
        bool dragging;

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        // The content's rectangle and the view's, in the viewport's local space.
        void Bounds(out Bounds contentBounds, out Rect view)
        {
            view = View.rect;
            contentBounds = new Bounds();
            if (content == null) return;
            Vector3[] corners = new Vector3[4];
            content.GetWorldCorners(corners);
            contentBounds = new Bounds(View.InverseTransformPoint(corners[0]), Vector3.zero);
            contentBounds.Encapsulate(View.InverseTransformPoint(corners[2]));
            // Content shorter than the view counts as the view's height, grown from its pivot, as the engine
            // counts it: clamped, it stays where its pivot puts it (a top pivot keeps it at the top).
            float excess = view.height - contentBounds.size.y;
            // Only the height is padded here. Unity's ScrollRect pads content narrower than the
            // view to the view's width in the same way.
            if (excess > 0) contentBounds = new Bounds(contentBounds.center - new Vector3(0, excess * (content.pivot.y - 0.5f)), new Vector3(contentBounds.size.x, view.height));
        }

        float GetNormalized(int axis)
        {
            Bounds(out Bounds c, out Rect v);
            float range = c.size[axis] - v.size[axis];
            if (range <= 0) return v.min[axis] > c.min[axis] ? 1 : 0;
            return (v.min[axis] - c.min[axis]) / range;
        }

        void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            Bounds(out Bounds c, out Rect v);
            float range = c.size[axis] - v.size[axis];
            float offset = v.min[axis] - value * range - c.min[axis];
            if (Math.Abs(offset) < 0.0001f) return;
            Vector2 p = content.anchoredPosition; p[axis] += offset; content.anchoredPosition = p;
        }

        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }

        // No inertia is simulated, so there is nothing to stop.
        public void StopMovement() { }

        // The plug-in's one scroll view scrolls by its own wheel handling and never calls this.
        public virtual void OnScroll(PointerEventData data) { }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { }
        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (!IsActive() || content == null) return;
            dragging = true; dragStartPointer = eventData.position; dragStartContent = content.anchoredPosition;
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!dragging || content == null) return;
            Vector2 d = eventData.position - dragStartPointer;
            float scale = canvasScale;
            content.anchoredPosition = dragStartContent + new Vector2(horizontal ? d.x / scale : 0, vertical ? d.y / scale : 0);
            // Elastic is clamped just like Clamped, so the content never passes its ends. Unity
            // lets an elastic view be pulled past its ends with resistance and springs it back
            // after release.
            Clamp();
        }
        public virtual void OnEndDrag(PointerEventData eventData) => dragging = false;
        float canvasScale { get { Canvas c = GetComponentInParent<Canvas>(true); return c != null ? c.scaleFactor : 1; } }

        void Clamp()
        {
            if (movementType == MovementType.Unrestricted || content == null) return;
            if (vertical) SetNormalized(Mathf.Clamp01(GetNormalized(1)), 1);
            if (horizontal) SetNormalized(Mathf.Clamp01(GetNormalized(0)), 0);
        }

        protected virtual void LateUpdate()
        {
            if (content == null) return;
            if (movementType != MovementType.Unrestricted && !dragging) Clamp();
            Bounds(out Bounds c, out Rect v);
            if (verticalScrollbar != null)
            {
                verticalScrollbar.size = c.size.y > 0 ? Mathf.Clamp01(v.height / c.size.y) : 1;
                verticalScrollbar.value = GetNormalized(1);
            }
        }
    }
}

namespace UnityEngine.Sprites
{
    public static partial class DataUtility
    {
        // Transparent padding between the sprite's rect and its packed texture rect (left, bottom, right, top).
        public static Vector4 GetPadding(Sprite sprite)
        {
            Rect r = sprite.rect, t = sprite.textureRect;
            return new Vector4(t.xMin - r.xMin, t.yMin - r.yMin, r.xMax - t.xMax, r.yMax - t.yMax);
        }
    }
}
