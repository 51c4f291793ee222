// Stands in for the Unity engine: the message sending and object lifetime behind GameObject,
// MonoBehaviour and Object.Destroy (Awake, OnEnable, Start, OnDisable, OnDestroy in Unity's order).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_Messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        /// <summary>Calls the parameterless method of that name (any visibility) if the script declares one; an exception is logged, as Unity does.</summary>
        internal static void SendMessage(Object target, string methodName)
        {
            MethodInfo method = FindMessage(target.GetType(), methodName);
            if (method == null)
            {
                return;
            }
            try
            {
                // Here any message that returns an IEnumerator on a MonoBehaviour is started as a
                // coroutine, and that includes Awake. Unity does not let Awake act as a coroutine.
                object result = method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                IEnumerator routine = result as IEnumerator;
                MonoBehaviour behaviour = target as MonoBehaviour;
                if (routine != null && (object)behaviour != null)
                {
                    behaviour.StartCoroutine(routine);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static MethodInfo FindMessage(Type type, string methodName)
        {
            lock (s_Messages)
            {
                Dictionary<string, MethodInfo> methods;
                if (!s_Messages.TryGetValue(type, out methods))
                {
                    methods = new Dictionary<string, MethodInfo>();
                    s_Messages[type] = methods;
                }
                MethodInfo method;
                if (!methods.TryGetValue(methodName, out method))
                {
                    for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    {
                        method = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                    methods[methodName] = method;
                }
                return method;
            }
        }

        /// <summary>The GameObject and its descendants, depth first; inactive ones (and what is under them) only if asked.</summary>
        internal static List<GameObject> Subtree(GameObject root, bool includeInactive)
        {
            List<GameObject> result = new List<GameObject>();
            if (includeInactive || root.activeInHierarchy)
            {
                Collect(root.transform, includeInactive, result);
            }
            return result;
        }

        private static void Collect(Transform t, bool includeInactive, List<GameObject> result)
        {
            result.Add(t.m_GameObject);
            foreach (Transform child in t.m_Children.ToArray())
            {
                if (includeInactive || child.m_GameObject.m_ActiveSelf)
                {
                    Collect(child, includeInactive, result);
                }
            }
        }

        internal static void OnComponentAdded(Component component)
        {
            MonoBehaviour behaviour = component as MonoBehaviour;
            if ((object)behaviour == null)
            {
                return;
            }
            PlayerLoopHost.Register(behaviour);
            if (behaviour.m_GameObject.activeInHierarchy)
            {
                Awaken(behaviour);
            }
        }

        private static void Awaken(MonoBehaviour behaviour)
        {
            if (behaviour.m_Destroyed)
            {
                return;
            }
            if (!behaviour.m_Awoken)
            {
                behaviour.m_Awoken = true;
                SendMessage(behaviour, "Awake");
            }
            if (behaviour.isActiveAndEnabled)
            {
                SendMessage(behaviour, "OnEnable");
            }
        }

        internal static void OnEnabledChanged(Behaviour target)
        {
            MonoBehaviour behaviour = target as MonoBehaviour;
            if ((object)behaviour == null || behaviour.m_Destroyed || (object)behaviour.m_GameObject == null || !behaviour.m_GameObject.activeInHierarchy)
            {
                return;
            }
            if (behaviour.m_Enabled)
            {
                Awaken(behaviour);
            }
            else if (behaviour.m_Awoken)
            {
                SendMessage(behaviour, "OnDisable");
            }
        }

        /// <summary>Sends Awake/OnEnable or OnDisable through the part of the hierarchy whose activeInHierarchy changed.</summary>
        internal static void OnHierarchyActiveChanged(GameObject go, bool wasActive)
        {
            bool isActive = go.activeInHierarchy;
            if (isActive == wasActive)
            {
                return;
            }
            List<GameObject> affected = new List<GameObject>();
            Collect(go.transform, false, affected);
            foreach (GameObject node in affected)
            {
                foreach (Component component in node.m_Components.ToArray())
                {
                    MonoBehaviour behaviour = component as MonoBehaviour;
                    if ((object)behaviour == null || behaviour.m_Destroyed)
                    {
                        continue;
                    }
                    if (isActive)
                    {
                        if (node.activeInHierarchy)
                        {
                            Awaken(behaviour);
                        }
                    }
                    else
                    {
                        if (behaviour.m_Awoken && behaviour.m_Enabled)
                        {
                            SendMessage(behaviour, "OnDisable");
                        }
                        PlayerLoopHost.StopCoroutines(behaviour);
                    }
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            GameObject go = obj as GameObject;
            if ((object)go != null)
            {
                DestroyGameObject(go);
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            Component component = obj as Component;
            if ((object)component != null)
            {
                DestroyComponent(component);
                return;
            }
            // Here any other Object, such as a ScriptableObject, is only marked destroyed and gets
            // no message. Unity sends a ScriptableObject OnDisable and OnDestroy when it is
            // destroyed.
            obj.m_Destroyed = true;
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed)
            {
                return;
            }
            List<GameObject> all = new List<GameObject>();
            Collect(go.transform, true, all);
            foreach (GameObject node in all)
            {
                if (!node.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component component in node.m_Components.ToArray())
                {
                    MonoBehaviour behaviour = component as MonoBehaviour;
                    if ((object)behaviour != null && behaviour.m_Awoken && behaviour.m_Enabled && !behaviour.m_Destroyed)
                    {
                        SendMessage(behaviour, "OnDisable");
                    }
                }
            }
            foreach (GameObject node in all)
            {
                foreach (Component component in node.m_Components.ToArray())
                {
                    MonoBehaviour behaviour = component as MonoBehaviour;
                    if ((object)behaviour != null && !behaviour.m_Destroyed)
                    {
                        if (behaviour.m_Awoken)
                        {
                            SendMessage(behaviour, "OnDestroy");
                        }
                        PlayerLoopHost.Unregister(behaviour);
                    }
                    component.m_Destroyed = true;
                }
                node.m_Destroyed = true;
                PlayerLoopHost.Unregister(node);
            }
            Transform parent = go.transform.m_Parent;
            if ((object)parent != null)
            {
                parent.m_Children.Remove(go.transform);
                go.transform.m_Parent = null;
            }
        }

        private static void DestroyComponent(Component component)
        {
            MonoBehaviour behaviour = component as MonoBehaviour;
            if ((object)behaviour != null)
            {
                if (behaviour.m_Awoken && behaviour.isActiveAndEnabled)
                {
                    SendMessage(behaviour, "OnDisable");
                }
                if (behaviour.m_Awoken)
                {
                    SendMessage(behaviour, "OnDestroy");
                }
                PlayerLoopHost.Unregister(behaviour);
            }
            component.m_Destroyed = true;
            if ((object)component.m_GameObject != null)
            {
                component.m_GameObject.m_Components.Remove(component);
            }
        }
    }
}
