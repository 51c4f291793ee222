// Stands in for the Unity engine: Transform, the parent/child hierarchy of GameObjects with
// positions, scales and rotations kept as plain values (world values follow parents by offset and scale).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> m_Children = new List<Transform>();

        private Vector3 m_LocalPosition = Vector3.zero;
        private Vector3 m_LocalScale = Vector3.one;
        private Vector3 m_LocalEulerAngles = Vector3.zero;

        protected Transform()
        {
        }

        public bool hasChanged { get; set; }

        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }

        public IEnumerator GetEnumerator()
        {
            return new List<Transform>(m_Children).GetEnumerator();
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_Parent))
            {
                return;
            }
            Vector3 worldPosition = position;
            Vector3 worldScale = lossyScale;
            bool wasActive = m_GameObject.activeInHierarchy;
            if ((object)m_Parent != null)
            {
                m_Parent.m_Children.Remove(this);
            }
            m_Parent = p;
            if ((object)p != null)
            {
                p.m_Children.Add(this);
            }
            if (worldPositionStays)
            {
                // Only world position and scale are kept. localEulerAngles is left unchanged, so
                // the world rotation changes, whereas Unity also keeps the world rotation.
                position = worldPosition;
                Vector3 parentScale = (object)p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            hasChanged = true;
            Lifecycle.OnHierarchyActiveChanged(m_GameObject, wasActive);
        }

        public int GetSiblingIndex()
        {
            return (object)m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            if ((object)m_Parent == null)
            {
                return;
            }
            List<Transform> siblings = m_Parent.m_Children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        public Vector3 localPosition
        {
            get { return m_LocalPosition; }
            set { m_LocalPosition = value; hasChanged = true; }
        }

        public Vector3 position
        {
            get
            {
                if ((object)m_Parent == null)
                {
                    return m_LocalPosition;
                }
                return m_Parent.position + Vector3.Scale(m_Parent.lossyScale, m_LocalPosition);
            }
            set
            {
                if ((object)m_Parent == null)
                {
                    localPosition = value;
                    return;
                }
                Vector3 offset = value - m_Parent.position;
                Vector3 scale = m_Parent.lossyScale;
                localPosition = new Vector3(Divide(offset.x, scale.x), Divide(offset.y, scale.y), Divide(offset.z, scale.z));
            }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; hasChanged = true; }
        }

        public Vector3 lossyScale
        {
            get { return (object)m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); }
        }

        public Vector3 localEulerAngles
        {
            // Returns the angles as stored, even when negative or over 360. Unity reads them back
            // from a rotation, within 0 to 360.
            get { return m_LocalEulerAngles; }
            set { m_LocalEulerAngles = value; hasChanged = true; }
        }

        public Vector3 eulerAngles
        {
            // Angles are added per axis. Unity multiplies the parent and local rotations, which
            // matches this only for turns about one shared axis.
            get { return (object)m_Parent == null ? m_LocalEulerAngles : m_Parent.eulerAngles + m_LocalEulerAngles; }
            set { localEulerAngles = (object)m_Parent == null ? value : value - m_Parent.eulerAngles; }
        }

        public Quaternion rotation
        {
            get { return Quaternion.Euler(eulerAngles); }
        }

        /// <summary>A world position in this transform's local space (offset and scale; rotation is not applied).</summary>
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 offset = position - this.position;
            Vector3 scale = lossyScale;
            return new Vector3(Divide(offset.x, scale.x), Divide(offset.y, scale.y), Divide(offset.z, scale.z));
        }

        public void Rotate(Vector3 eulers)
        {
            // Adds the angles to localEulerAngles. Unity's Rotate applies a quaternion rotation in
            // local space, which gives the same result only for a single axis.
            localEulerAngles = m_LocalEulerAngles + eulers;
        }

        /// <summary>Hands this transform's place in the hierarchy to a replacement (AddComponent of a RectTransform).</summary>
        internal virtual void TakeOver(Transform old)
        {
            m_Parent = old.m_Parent;
            if ((object)m_Parent != null)
            {
                m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
            }
            m_Children.AddRange(old.m_Children);
            foreach (Transform child in m_Children)
            {
                child.m_Parent = this;
            }
            old.m_Children.Clear();
            m_LocalPosition = old.m_LocalPosition;
            m_LocalScale = old.m_LocalScale;
            m_LocalEulerAngles = old.m_LocalEulerAngles;
        }

        private static float Divide(float value, float by)
        {
            return by == 0f ? value : value / by;
        }
    }
}
