// Replaces Zenject (DI container): the members that make components, prefabs and ScriptableObjects
// through the Unity engine stand-in, and MonoInstaller.
using System;
using UnityEngine;

namespace Zenject
{
    public partial class DiContainer
    {
        // The GameObject FromNewComponentOnRoot adds its components to, made on first need.
        private GameObject root;

        /// <summary>
        /// Adds the component to the given GameObject and injects it.
        /// </summary>
        public TContract InstantiateComponent<TContract>(GameObject gameObject)
            where TContract : Component
        {
            var component = gameObject.AddComponent(typeof(TContract));
            Inject(component);
            return (TContract)component;
        }

        public TContract InstantiateComponentOnNewGameObject<TContract>()
            where TContract : Component
        {
            return (TContract)NewComponent(typeof(TContract), new GameObject(typeof(TContract).Name), null);
        }

        public GameObject InstantiatePrefabResource(string resourcePath)
        {
            return NewPrefab(resourcePath, null, null);
        }

        public T InstantiatePrefabResourceForComponent<T>(string resourcePath)
        {
            object component = null;
            NewPrefab(resourcePath, typeof(T), c => component = c);
            return (T)component;
        }

        /// <summary>
        /// The component is added while its GameObject is inactive and injected before the
        /// GameObject is active again, so its Awake already sees the injected members.
        /// </summary>
        internal Component NewComponent(Type type, GameObject gameObject, Action<object> created)
        {
            var wasActive = gameObject.activeSelf;
            gameObject.SetActive(false);
            var component = gameObject.AddComponent(type);
            created?.Invoke(component);
            Inject(component);
            gameObject.SetActive(wasActive);
            return component;
        }

        internal Component NewComponentOnRoot(Type type, Action<object> created)
        {
            if (root == null)
            {
                root = new GameObject("DiContainer");
            }
            return NewComponent(type, root, created);
        }

        /// <summary>
        /// Instantiates the prefab inactive, injects every MonoBehaviour in it, then activates it,
        /// so their Awake sees the injected members. With a component type, the instance must hold
        /// one; created sees it before the injection.
        /// </summary>
        internal GameObject NewPrefab(string resourcePath, Type componentType, Action<object> created)
        {
            var prefab = Resources.Load<GameObject>(resourcePath);
            if (prefab == null)
            {
                throw new ZenjectException("Could not find prefab at resource location '" + resourcePath + "'.");
            }

            var wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            var instance = UnityEngine.Object.Instantiate(prefab);
            prefab.SetActive(wasActive);

            if (componentType != null)
            {
                var component = instance.GetComponentInChildren(componentType, true);
                if (component == null)
                {
                    throw new ZenjectException("Prefab at resource location '" + resourcePath + "' has no component '" + componentType + "'.");
                }
                created(component);
            }
            foreach (var behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true))
            {
                Inject(behaviour);
            }
            instance.SetActive(wasActive);
            return instance;
        }

        /// <summary>
        /// The loaded asset itself is the instance, injected.
        /// </summary>
        internal ScriptableObject LoadScriptableObject(string resourcePath, Type type, Action<object> created)
        {
            var asset = Resources.Load<ScriptableObject>(resourcePath);
            if (asset == null || !type.IsInstanceOfType(asset))
            {
                throw new ZenjectException("Could not find ScriptableObject '" + type + "' at resource location '" + resourcePath + "'.");
            }
            created(asset);
            Inject(asset);
            return asset;
        }
    }

    public partial class FromBinder
    {
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromNewComponentOnNewGameObject()
        {
            Binding.Provider = created => Container.NewComponent(Binding.Concrete, new GameObject(Binding.Concrete.Name), created);
            return this;
        }

        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromNewComponentOnRoot()
        {
            Binding.Provider = created => Container.NewComponentOnRoot(Binding.Concrete, created);
            return this;
        }

        /// <summary>
        /// Instantiates the prefab and gives the concrete component found in it.
        /// </summary>
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromComponentInNewPrefabResource(string resourcePath)
        {
            Binding.Provider = created =>
            {
                object component = null;
                Container.NewPrefab(resourcePath, Binding.Concrete, c =>
                {
                    component = c;
                    created(c);
                });
                return component;
            };
            return this;
        }

        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromScriptableObjectResource(string resourcePath)
        {
            Binding.Provider = created => Container.LoadScriptableObject(resourcePath, Binding.Concrete, created);
            return this;
        }
    }

    /// <summary>
    /// A scene-side installer; the host injects it (which sets Container) and calls InstallBindings.
    /// </summary>
    public abstract class MonoInstaller : MonoBehaviour
    {
        [Inject]
        protected DiContainer Container { get; set; }

        public abstract void InstallBindings();
    }
}
