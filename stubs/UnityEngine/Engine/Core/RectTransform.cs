// Stands in for the Unity engine: RectTransform, a Transform with anchors, pivot and size kept as plain
// values; rect and the offsets follow from them with Unity's formulas (no layout pass runs).
using System;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition = Vector2.zero;
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        protected RectTransform()
        {
        }

        public Vector2 anchorMin { get { return m_AnchorMin; } set { m_AnchorMin = value; hasChanged = true; } }
        public Vector2 anchorMax { get { return m_AnchorMax; } set { m_AnchorMax = value; hasChanged = true; } }
        /// <summary>
        /// anchoredPosition is kept apart from the inherited localPosition and position, so setting
        /// one leaves the others unchanged. In Unity both describe the same placement, and moving
        /// one moves the other.
        /// </summary>
        public Vector2 anchoredPosition { get { return m_AnchoredPosition; } set { m_AnchoredPosition = value; hasChanged = true; } }
        public Vector2 sizeDelta { get { return m_SizeDelta; } set { m_SizeDelta = value; hasChanged = true; } }
        public Vector2 pivot { get { return m_Pivot; } set { m_Pivot = value; hasChanged = true; } }

        /// <summary>The rectangle in local space: the parent's size spread over the anchors, plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = m_SizeDelta;
                RectTransform parentRect = m_Parent as RectTransform;
                if ((object)parentRect != null)
                {
                    size += Vector2.Scale(parentRect.rect.size, m_AnchorMax - m_AnchorMin);
                }
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get { return m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 offset = value - (m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot));
                sizeDelta = m_SizeDelta - offset;
                anchoredPosition = m_AnchoredPosition + Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 offset = value - (m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot));
                sizeDelta = m_SizeDelta + offset;
                anchoredPosition = m_AnchoredPosition + Vector2.Scale(offset, m_Pivot);
            }
        }

        internal override void TakeOver(Transform old)
        {
            base.TakeOver(old);
            RectTransform oldRect = old as RectTransform;
            if ((object)oldRect != null)
            {
                m_AnchorMin = oldRect.m_AnchorMin;
                m_AnchorMax = oldRect.m_AnchorMax;
                m_AnchoredPosition = oldRect.m_AnchoredPosition;
                m_SizeDelta = oldRect.m_SizeDelta;
                m_Pivot = oldRect.m_Pivot;
            }
        }
    }
}
