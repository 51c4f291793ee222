// Stands in for the Unity engine: ScriptableObject, a data object that lives outside the hierarchy.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.SendMessage(instance, "Awake");
            Lifecycle.SendMessage(instance, "OnEnable");
            return instance;
        }
    }
}
