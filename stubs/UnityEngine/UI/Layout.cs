// Stands in for the auto-layout part of Unity UI (UnityEngine.UI): the layout interfaces,
// LayoutElement, LayoutGroup and its kinds, ContentSizeFitter, LayoutUtility and LayoutRebuilder.
// Values are kept and LayoutUtility reads them; no layout pass runs on its own (layout is plain),
// but a LayoutGroup's own helpers (rectChildren, SetChildAlongAxis) work as the project's groups
// use them.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();

        void CalculateLayoutInputVertical();

        float minWidth { get; }

        float preferredWidth { get; }

        float flexibleWidth { get; }

        float minHeight { get; }

        float preferredHeight { get; }

        float flexibleHeight { get; }

        int layoutPriority { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();

        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController
    {
    }

    public interface ILayoutSelfController : ILayoutController
    {
    }

    /// <summary>
    /// Sizes a negative value leaves to the other layout elements.
    /// </summary>
    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        public virtual bool ignoreLayout { get; set; }

        public virtual float minWidth { get; set; } = -1;

        public virtual float minHeight { get; set; } = -1;

        public virtual float preferredWidth { get; set; } = -1;

        public virtual float preferredHeight { get; set; } = -1;

        public virtual float flexibleWidth { get; set; } = -1;

        public virtual float flexibleHeight { get; set; } = -1;

        public virtual int layoutPriority { get; set; } = 1;

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        protected DrivenRectTransformTracker m_Tracker;

        public RectOffset padding { get; set; } = new RectOffset();

        public TextAnchor childAlignment { get; set; }

        protected RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        /// <summary>
        /// The active child RectTransforms that do not ignore layout, gathered by
        /// CalculateLayoutInputHorizontal.
        /// </summary>
        protected List<RectTransform> rectChildren { get; } = new List<RectTransform>();

        public virtual float minWidth { get { return 0; } }

        public virtual float preferredWidth { get { return 0; } }

        public virtual float flexibleWidth { get { return -1; } }

        public virtual float minHeight { get { return 0; } }

        public virtual float preferredHeight { get { return 0; } }

        public virtual float flexibleHeight { get { return -1; } }

        public virtual int layoutPriority { get { return 0; } }

        public virtual void CalculateLayoutInputHorizontal()
        {
            rectChildren.Clear();
            foreach (Transform child in transform)
            {
                RectTransform rect = child as RectTransform;
                if (rect == null || !rect.gameObject.activeInHierarchy)
                {
                    continue;
                }
                LayoutElement element = rect.GetComponent<LayoutElement>();
                if (element == null || !element.ignoreLayout)
                {
                    rectChildren.Add(rect);
                }
            }
        }

        public abstract void CalculateLayoutInputVertical();

        public abstract void SetLayoutHorizontal();

        public abstract void SetLayoutVertical();

        /// <summary>
        /// Places the child pos units in from this group's left (axis 0) or top (axis 1) edge,
        /// keeping its size along the axis.
        /// </summary>
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos)
        {
            if (rect == null)
            {
                return;
            }
            SetChildAlongAxis(rect, axis, pos, axis == 0 ? rect.sizeDelta.x : rect.sizeDelta.y);
        }

        /// <summary>
        /// Anchors the child to this group's top left corner along the axis and gives it pos and
        /// size there.
        /// </summary>
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null)
            {
                return;
            }
            if (axis == 0)
            {
                rect.anchorMin = new Vector2(0, rect.anchorMin.y);
                rect.anchorMax = new Vector2(0, rect.anchorMax.y);
                rect.sizeDelta = new Vector2(size, rect.sizeDelta.y);
                rect.anchoredPosition = new Vector2(pos + size * rect.pivot.x, rect.anchoredPosition.y);
            }
            else
            {
                rect.anchorMin = new Vector2(rect.anchorMin.x, 1);
                rect.anchorMax = new Vector2(rect.anchorMax.x, 1);
                rect.sizeDelta = new Vector2(rect.sizeDelta.x, size);
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -pos - size * (1 - rect.pivot.y));
            }
        }

        /// <summary>
        /// Asks for a layout pass; layout passes do not run here.
        /// </summary>
        protected void SetDirty()
        {
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public bool childForceExpandWidth { get; set; } = true;

        public bool childForceExpandHeight { get; set; } = true;

        public override void CalculateLayoutInputVertical()
        {
        }

        public override void SetLayoutHorizontal()
        {
        }

        public override void SetLayoutVertical()
        {
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);

        public Vector2 spacing { get; set; }

        public override void CalculateLayoutInputVertical()
        {
        }

        public override void SetLayoutHorizontal()
        {
        }

        public override void SetLayoutVertical()
        {
        }
    }

    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode
        {
            Unconstrained,
            PreferredSize
        }

        public FitMode horizontalFit { get; set; }

        public FitMode verticalFit { get; set; }

        public void SetLayoutHorizontal()
        {
        }

        public void SetLayoutVertical()
        {
        }
    }

    public static class LayoutUtility
    {
        public static float GetMinWidth(RectTransform rect)
        {
            return GetLayoutProperty(rect, e => e.minWidth, 0);
        }

        public static float GetPreferredWidth(RectTransform rect)
        {
            return Mathf.Max(GetMinWidth(rect), GetLayoutProperty(rect, e => e.preferredWidth, 0));
        }

        public static float GetFlexibleWidth(RectTransform rect)
        {
            return GetLayoutProperty(rect, e => e.flexibleWidth, 0);
        }

        public static float GetMinHeight(RectTransform rect)
        {
            return GetLayoutProperty(rect, e => e.minHeight, 0);
        }

        public static float GetPreferredHeight(RectTransform rect)
        {
            return Mathf.Max(GetMinHeight(rect), GetLayoutProperty(rect, e => e.preferredHeight, 0));
        }

        public static float GetFlexibleHeight(RectTransform rect)
        {
            return GetLayoutProperty(rect, e => e.flexibleHeight, 0);
        }

        /// <summary>
        /// Among the active layout elements on the object that give a value (not negative), the
        /// highest layout priority wins; between equal priorities the largest value.
        /// </summary>
        private static float GetLayoutProperty(RectTransform rect, System.Func<ILayoutElement, float> property, float defaultValue)
        {
            if (rect == null)
            {
                return 0;
            }
            float result = defaultValue;
            int priority = int.MinValue;
            foreach (ILayoutElement element in rect.GetComponents<ILayoutElement>())
            {
                Behaviour behaviour = element as Behaviour;
                if (behaviour != null && !behaviour.isActiveAndEnabled)
                {
                    continue;
                }
                float value = property(element);
                if (value < 0)
                {
                    continue;
                }
                if (element.layoutPriority > priority)
                {
                    result = value;
                    priority = element.layoutPriority;
                }
                else if (element.layoutPriority == priority && value > result)
                {
                    result = value;
                }
            }
            return result;
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Layout passes do not run here, so there is nothing to rebuild.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
