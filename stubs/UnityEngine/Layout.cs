// Stand-in for Unity UI's auto layout: layout elements, horizontal and vertical layout groups, content size fitters and
// the rebuild, run on demand (LayoutRebuilder, Canvas.ForceUpdateCanvases) and at the end of each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // What a component tells layout about its size along an axis (0 horizontal, 1 vertical).
    internal interface ILayoutSource
    {
        float Min(int axis) => 0;
        float Preferred(int axis);
        float Flexible(int axis) => 0;
    }

    public partial class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract partial class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        protected RectTransform rectTransform => (RectTransform)transform;
        internal List<RectTransform> Children => transform.children.OfType<RectTransform>().Where(c => c.gameObject.activeInHierarchy).ToList();
        internal abstract void Arrange(int axis);
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup, ILayoutSource
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        internal abstract int MainAxis { get; }

        bool Control(int axis) => axis == 0 ? childControlWidth : childControlHeight;
        bool Expand(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;
        float Pad(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
        float Size(RectTransform c, int axis, int kind) => Control(axis) ? Layout.Get(c, axis, kind) : kind == 2 ? 0 : c.rect.size[axis];

        float Total(int axis, int kind)
        {
            List<RectTransform> cs = Children;
            if (axis == MainAxis) return Pad(axis) + cs.Sum(c => Size(c, axis, kind)) + spacing * Math.Max(0, cs.Count - 1);
            return Pad(axis) + (cs.Count == 0 ? 0 : cs.Max(c => Size(c, axis, kind)));
        }
        public float Min(int axis) => Total(axis, 0);
        public float Preferred(int axis) => Math.Max(Total(axis, 0), Total(axis, 1));
        public float Flexible(int axis) { List<RectTransform> cs = Children; return cs.Count == 0 ? 0 : axis == MainAxis ? cs.Sum(c => Size(c, axis, 2)) : cs.Max(c => Size(c, axis, 2)); }

        /// <summary>
        /// There is no childAlignment or reverse order, so children always start at the padding's
        /// top-left; Unity does this only for UpperLeft alignment.
        /// </summary>
        internal override void Arrange(int axis)
        {
            List<RectTransform> cs = Children;
            float inner = rectTransform.rect.size[axis] - Pad(axis);
            float start = axis == 0 ? padding.left : padding.top;
            if (axis == MainAxis)
            {
                float[] min = cs.Select(c => Size(c, axis, 0)).ToArray();
                float[] pref = cs.Select(c => Math.Max(Size(c, axis, 0), Size(c, axis, 1))).ToArray();
                float[] flex = cs.Select(c => Math.Max(Size(c, axis, 2), Expand(axis) ? 1 : 0)).ToArray();
                float gaps = spacing * Math.Max(0, cs.Count - 1);
                float minSum = min.Sum() + gaps, prefSum = pref.Sum() + gaps, flexSum = flex.Sum();
                float t = prefSum > minSum ? Mathf.Clamp01((inner - minSum) / (prefSum - minSum)) : 1;
                float extra = Math.Max(0, inner - prefSum);
                float pos = start;
                for (int i = 0; i < cs.Count; i++)
                {
                    float size = Mathf.Lerp(min[i], pref[i], t) + (flexSum > 0 ? extra * flex[i] / flexSum : 0);
                    // An uncontrolled child keeps its own size, and its slot shrinks with it;
                    // Unity keeps the expanded slot and only offsets the child within it by
                    // alignment.
                    if (!Control(axis)) size = cs[i].rect.size[axis];
                    Place(cs[i], axis, pos, size);
                    pos += size + spacing;
                }
            }
            else
                foreach (RectTransform c in cs)
                {
                    float size = Control(axis) ? Mathf.Clamp(inner, Size(c, axis, 0), Size(c, axis, 2) > 0 || Expand(axis) ? inner : Math.Max(Size(c, axis, 0), Size(c, axis, 1))) : c.rect.size[axis];
                    Place(c, axis, start, size);
                }
        }

        // Anchors the child to the parent's top-left along the axis and sets its position and size.
        void Place(RectTransform c, int axis, float pos, float size)
        {
            Vector2 min = c.anchorMin, max = c.anchorMax, sd = c.sizeDelta, ap = c.anchoredPosition;
            min[axis] = max[axis] = axis == 0 ? 0 : 1;
            sd[axis] = size;
            ap[axis] = axis == 0 ? pos + size * c.pivot.x : -pos - size * (1 - c.pivot.y);
            c.anchorMin = min; c.anchorMax = max; c.sizeDelta = sd; c.anchoredPosition = ap;
        }
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int MainAxis => 1; }
    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int MainAxis => 0; }

    [RequireComponent(typeof(RectTransform))]
    public partial class ContentSizeFitter : UIBehaviour
    {
        /// <summary>
        /// Only vertical fitting to preferred size exists here; Unity also offers horizontalFit and
        /// a MinSize mode.
        /// </summary>
        public enum FitMode { Unconstrained = 0, PreferredSize = 2 }
        public FitMode verticalFit { get; set; }
    }

    public static partial class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Layout.Apply(layoutRoot, 0);
            Layout.Apply(layoutRoot, 1);
        }
    }

    internal static class Layout
    {
        // kind: 0 min, 1 preferred, 2 flexible. A layout element's value, when set, wins over the components'.
        internal static float Get(RectTransform rt, int axis, int kind)
        {
            float v = 0;
            foreach (ILayoutSource s in rt.GetComponents<ILayoutSource>())
            {
                if (s is Behaviour b && !b.isActiveAndEnabled) continue;
                v = Math.Max(v, kind == 0 ? s.Min(axis) : kind == 1 ? s.Preferred(axis) : s.Flexible(axis));
            }
            if (rt.TryGetComponent(out LayoutElement e) && e.isActiveAndEnabled)
            {
                float set = kind == 0 ? (axis == 0 ? e.minWidth : e.minHeight) : kind == 1 ? (axis == 0 ? e.preferredWidth : e.preferredHeight) : (axis == 0 ? e.flexibleWidth : e.flexibleHeight);
                if (set >= 0) v = set;
            }
            return kind == 1 ? Math.Max(v, Get(rt, axis, 0)) : v;
        }

        internal static void Apply(RectTransform rt, int axis)
        {
            if (!rt.gameObject.activeInHierarchy) return;
            if (axis == 1 && rt.TryGetComponent(out ContentSizeFitter f) && f.isActiveAndEnabled && f.verticalFit == ContentSizeFitter.FitMode.PreferredSize)
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Get(rt, 1, 1));
            if (rt.TryGetComponent(out LayoutGroup g) && g.isActiveAndEnabled) g.Arrange(axis);
            foreach (Transform c in rt.children.ToArray())
                if (c is RectTransform crt) Apply(crt, axis);
        }
    }
}

namespace UnityEngine
{
    public partial class Canvas
    {
        // Runs the layout of every active root canvas.
        public static void ForceUpdateCanvases()
        {
            foreach (Canvas c in FindObjectsOfType<Canvas>())
                if (c.isRootCanvas && c.transform is RectTransform rt) UI.LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
        }
    }
}
