// Stand-in for the Unity engine: RectTransform, Canvas and CanvasScaler, with rectangles worked out from anchors, offsets and pivot.
// A root screen-space canvas takes the screen size divided by its scale factor; its world space is screen pixels.
using System;
using UnityEngine.UI;

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public enum Axis { Vertical = 1 }

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_Pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchoredPosition, m_SizeDelta = new Vector2(100, 100);

        Canvas DrivingCanvas
        {
            get
            {
                if (gameObject == null) return null;
                Canvas c = gameObject.GetComponent<Canvas>();
                return c != null && c.isRootCanvas ? c : null;
            }
        }

        /// <summary>
        /// Any root canvas drives its rectangle here, whatever its renderMode. Unity drives only
        /// screen-space canvases and leaves a world-space canvas's rectangle free to set.
        /// </summary>
        public Vector2 anchorMin { get => DrivingCanvas != null ? Vector2.zero : m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => DrivingCanvas != null ? Vector2.zero : m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => DrivingCanvas != null ? new Vector2(0.5f, 0.5f) : m_Pivot; set => m_Pivot = value; }
        public Vector2 anchoredPosition { get => DrivingCanvas != null ? new Vector2(Screen.width, Screen.height) / 2 : m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta
        {
            get { Canvas c = DrivingCanvas; return c != null ? new Vector2(Screen.width, Screen.height) / c.scaleFactor : m_SizeDelta; }
            set => m_SizeDelta = value;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; m_SizeDelta -= d; m_AnchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; m_SizeDelta += d; m_AnchoredPosition += Vector2.Scale(d, pivot); }
        }

        Rect ParentRect => m_Parent is RectTransform p ? p.rect : Rect.zero;

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(anchorMax - anchorMin, ParentRect.size) + sizeDelta;
                return new Rect(-Vector2.Scale(pivot, size), size);
            }
        }

        Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                Vector2 min = p.min + Vector2.Scale(anchorMin, p.size), max = p.min + Vector2.Scale(anchorMax, p.size);
                return min + Vector2.Scale(max - min, pivot);
            }
        }

        internal override Vector3 GetLocalPosition()
        {
            if (DrivingCanvas != null) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
            Vector2 p = AnchorReference + anchoredPosition;
            return new Vector3(p.x, p.y, m_LocalPosition.z);
        }
        internal override void SetLocalPosition(Vector3 v) { m_AnchoredPosition = (Vector2)v - AnchorReference; m_LocalPosition.z = v.z; }
        internal override Vector3 GetLocalScale()
        {
            Canvas c = DrivingCanvas;
            return c == null ? base.GetLocalScale() : Vector3.one * c.scaleFactor;
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 s = m_SizeDelta;
            s[i] = size - ParentRect.size[i] * (anchorMax[i] - anchorMin[i]);
            m_SizeDelta = s;
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            // A null array, or one shorter than four, throws here. Unity logs an error instead and
            // returns without filling the array.
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

        internal void CopyRect(RectTransform o)
        {
            m_AnchorMin = o.m_AnchorMin; m_AnchorMax = o.m_AnchorMax; m_Pivot = o.m_Pivot;
            m_AnchoredPosition = o.m_AnchoredPosition; m_SizeDelta = o.m_SizeDelta;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0 }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0 }

    [RequireComponent(typeof(RectTransform))]
    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        public bool pixelPerfect { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100;
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool isRootCanvas { get { Transform p = transform.parent; return p == null || p.GetComponentInParent<Canvas>() == null; } }
        public Canvas rootCanvas { get { Canvas root = this; foreach (Canvas c in GetComponentsInParent<Canvas>(true)) root = c; return root; } }
        public float scaleFactor
        {
            get
            {
                if (!isRootCanvas) return rootCanvas.scaleFactor;
                CanvasScaler s = GetComponent<CanvasScaler>();
                return s != null && s.enabled ? s.ScaleFor(Screen.width, Screen.height) : 1;
            }
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public partial class CanvasScaler : UnityEngine.EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0 }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1;
        public float referencePixelsPerUnit { get; set; } = 100;

        internal float ScaleFor(float width, float height)
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            // screenMatchMode is never read, so every mode works as MatchWidthOrHeight. Unity's
            // Expand and Shrink modes take the smaller or the larger of the two ratios instead.
            float w = width / referenceResolution.x, h = height / referenceResolution.y;
            return (float)Math.Pow(2, Mathf.Lerp((float)Math.Log(w, 2), (float)Math.Log(h, 2), matchWidthOrHeight));
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}
