// Stands in for the Unity engine: what Object.Instantiate does. A GameObject (or a component's
// GameObject) is cloned with its whole hierarchy and components; serialized fields are copied by
// reflection, with references into the cloned hierarchy pointed at the clones. Awake/OnEnable run
// once the clone is complete.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        internal static Object Clone(Object original, Transform parent)
        {
            if ((object)original == null || original.m_Destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceRoot = original as GameObject;
            Component sourceComponent = original as Component;
            if ((object)sourceRoot == null && (object)sourceComponent != null)
            {
                sourceRoot = sourceComponent.m_GameObject;
            }
            if ((object)sourceRoot == null)
            {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject)
                {
                    Lifecycle.SendMessage(copy, "Awake");
                    Lifecycle.SendMessage(copy, "OnEnable");
                }
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneNode(sourceRoot, null, map);
            root.name = sourceRoot.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (pair.Key is Component)
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }
            if ((object)parent != null)
            {
                root.transform.SetParent(parent, false);
            }
            if (sourceRoot.m_ActiveSelf)
            {
                root.SetActive(true);
            }
            return map[original];
        }

        private static GameObject CloneNode(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            Type transformType = source.transform.GetType();
            GameObject clone = new GameObject(source.name, transformType == typeof(Transform) ? new Type[0] : new[] { transformType });
            clone.m_ActiveSelf = (object)parent != null && source.m_ActiveSelf;
            clone.layer = source.layer;
            map[source] = clone;
            map[source.transform] = clone.transform;
            if ((object)parent != null)
            {
                clone.transform.SetParent(parent, false);
            }
            foreach (Component component in source.m_Components)
            {
                if (component is Transform || component.m_Destroyed)
                {
                    continue;
                }
                Component.s_Constructing = clone;
                Component copy;
                try
                {
                    copy = (Component)Activator.CreateInstance(component.GetType(), true);
                }
                finally
                {
                    Component.s_Constructing = null;
                }
                copy.m_GameObject = clone;
                Behaviour behaviour = component as Behaviour;
                if ((object)behaviour != null)
                {
                    ((Behaviour)copy).m_Enabled = behaviour.m_Enabled;
                }
                clone.m_Components.Add(copy);
                map[component] = copy;
                Lifecycle.OnComponentAdded(copy);
            }
            foreach (Transform child in source.transform.m_Children)
            {
                CloneNode(child.m_GameObject, clone.transform, map);
            }
            return clone;
        }

        /// <summary>
        /// Copies what Unity serializes: in the project's scripts the public and [SerializeField]
        /// fields; in the stand-in's own types every field not marked [NonSerialized]. Events and
        /// delegates are not copied (their listeners are not serialized).
        /// </summary>
        private static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            Assembly standIn = typeof(Object).Assembly;
            for (Type type = source.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                bool isStandIn = type.Assembly == standIn;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity does serialize a UnityEvent field's persistent listeners and copies
                    // them into the clone. Here such a field is skipped, so the clone keeps the
                    // event its own constructor created.
                    if (field.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(field.FieldType) || typeof(UnityEventBase).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }
                    if (!isStandIn && (field.IsInitOnly || !(field.IsPublic || field.IsDefined(typeof(SerializeField), false))))
                    {
                        continue;
                    }
                    field.SetValue(target, Remap(field.GetValue(source), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            Object unityObject = value as Object;
            if ((object)unityObject != null)
            {
                Object clone;
                return map.TryGetValue(unityObject, out clone) ? clone : unityObject;
            }
            Array array = value as Array;
            if (array != null)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; !array.GetType().GetElementType().IsValueType && i < copy.Length; i++)
                {
                    copy.SetValue(Remap(copy.GetValue(i), map), i);
                }
                return copy;
            }
            if (value != null && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in (IList)value)
                {
                    copy.Add(Remap(item, map));
                }
                return copy;
            }
            // Here any other reference value is shared with the original, such as an instance of a
            // [Serializable] class or a public Dictionary. Unity serializes a [Serializable] class
            // by value, so the clone gets its own copy, and it leaves non-serializable types at
            // the clone's defaults.
            return value;
        }
    }
}
