// Stands in for the Unity engine: Object, the base of everything the engine owns. A destroyed object
// compares equal to null, as in Unity; Instantiate clones objects and whole GameObject hierarchies.
using System;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int s_LastInstanceID;

        [NonSerialized] private int m_InstanceID;
        [NonSerialized] private string m_Name;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal bool m_DestroyPending;

        public Object()
        {
            m_InstanceID = Interlocked.Increment(ref s_LastInstanceID);
        }

        public string name
        {
            get
            {
                Component component = this as Component;
                if (component != null && (object)component.m_GameObject != null)
                {
                    return component.m_GameObject.name;
                }
                return m_Name ?? string.Empty;
            }
            set
            {
                Component component = this as Component;
                if (component != null && (object)component.m_GameObject != null)
                {
                    component.m_GameObject.name = value;
                    return;
                }
                m_Name = value;
            }
        }

        /// <summary>A shallow copy with its own identity (Instantiate of an asset).</summary>
        internal Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_InstanceID = Interlocked.Increment(ref s_LastInstanceID);
            copy.m_DestroyPending = false;
            return copy;
        }

        public int GetInstanceID()
        {
            return m_InstanceID;
        }

        public override int GetHashCode()
        {
            return m_InstanceID;
        }

        public override bool Equals(object other)
        {
            Object otherObject = other as Object;
            if ((object)otherObject == null && other != null)
            {
                return false;
            }
            return CompareBaseObjects(this, otherObject);
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", name, GetType().FullName);
        }

        public static bool operator ==(Object x, Object y)
        {
            return CompareBaseObjects(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !CompareBaseObjects(x, y);
        }

        public static implicit operator bool(Object exists)
        {
            return !CompareBaseObjects(exists, null);
        }

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = (object)lhs == null;
            bool rhsNull = (object)rhs == null;
            if (lhsNull && rhsNull)
            {
                return true;
            }
            if (rhsNull)
            {
                return lhs.m_Destroyed;
            }
            if (lhsNull)
            {
                return rhs.m_Destroyed;
            }
            return ReferenceEquals(lhs, rhs);
        }

        public static Object Instantiate(Object original)
        {
            return ObjectCloner.Clone(original, null);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return ObjectCloner.Clone(original, parent);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)ObjectCloner.Clone(original, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)ObjectCloner.Clone(original, parent);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // worldPositionStays is ignored, so the clone is always parented as if it were false
            // and keeps its local values. In Unity, true keeps the clone's world position,
            // rotation and scale instead.
            return (T)ObjectCloner.Clone(original, parent);
        }

        /// <summary>Destroys the object at the end of the current frame (as Unity does).</summary>
        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.m_Destroyed)
            {
                return;
            }
            PlayerLoopHost.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed)
            {
                return;
            }
            Lifecycle.DestroyNow(obj);
        }

        /// <summary>
        /// Does nothing here. In Unity the root object is moved to a scene that is not unloaded
        /// when another scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }
}
