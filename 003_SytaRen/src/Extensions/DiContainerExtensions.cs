using SytaRen;
using UnityEngine;
using Zenject;

namespace Assets.Scripts.Extensions
{
    public static class DiContainerExtensions
    {
        /// <summary>
        /// Binds a ResourceFactory for T, and IFactory&lt;T&gt; to it. Each Create instantiates and
        /// injects the prefab at the path of T's ResourcePath attribute.
        /// </summary>
        public static void BindResourceFactory<T>(this DiContainer container) where T : MonoBehaviour
        {
            container.BindFactory<T, ResourceFactory<T>>().FromFactory<PrefabResourceFactory<T>>();
            container.Bind<IFactory<T>>().FromResolveGetter<ResourceFactory<T>>(factory => factory);
        }

        private class PrefabResourceFactory<T> : IFactory<T> where T : MonoBehaviour
        {
            [Inject] public DiContainer Container { private get; set; }

            public T Create()
            {
                return Container.InstantiatePrefabResourceForComponent<T>(ResourceFactory<T>.GetResourcePath());
            }
        }
    }
}
