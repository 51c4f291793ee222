using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SytaRen.Extensions;

namespace SytaRen.Cache {
    /// <summary>
    /// This MonoBehaviour is used for retrieving or instantiating GameObjects that are needed frequently.
    /// </summary>
    public class MonoCache : MonoBehaviour, IMonoInstantiator {

        /// <summary>
        /// Number of objects that gets instantiated per frame if there is not enough free objects.
        /// </summary>
        private const int AUTO_INSTANTIATIONS_PER_FRAME = 1;

        [Serializable]
        public class ResourceCount {
            public string resourcePath;
            public int cacheCount;
        }

        /// <summary>
        /// Defines which resource paths will be minimally in the cache
        /// </summary>
        [SerializeField]
        private List<ResourceCount> minimumAvailable = null;

        /// <summary>
        /// Maps resource paths and List of resources from that path.
        /// </summary>
        private Dictionary<string, List<MonoCacheSlave>> pool = new Dictionary<string, List<MonoCacheSlave>>();

        private void Awake() {
        }

        private void Start() {
        }

        /// <summary>
        /// Each frame tops up every listed path until its free object count reaches cacheCount,
        /// adding at most AUTO_INSTANTIATIONS_PER_FRAME per path per frame.
        /// </summary>
        private void Update() {
            if (minimumAvailable != null) {
                foreach (var count in minimumAvailable.Where(c => c.cacheCount > 0)) {
                    if (GetCache(count.resourcePath).Count(c => !c.InUse) < count.cacheCount) {
                        for (int i = 0; i < AUTO_INSTANTIATIONS_PER_FRAME; i++)
                            Instantiate(count.resourcePath);
                    }
                }
            }
        }

        /// <summary>
        /// Reuses the first free object for the path, or creates one, and marks it in use and
        /// active before handing it out.
        /// </summary>
        public GameObject Get(string resourcesPath) {
            List<MonoCache.MonoCacheSlave> cache = GetCache(resourcesPath);
            MonoCacheSlave free = cache.FirstOrDefault(c => !c.InUse);

            if (free == null) {
                free = Instantiate(resourcesPath);
            }

            free.InUse = true;
            free.gameObject.SetActive(true);

            return free.gameObject;
        }

        /// <summary>
        /// Gets one instance of the object at the given resources path if available. 
        /// Otherwise a new object gets instantiated.
        /// 
        /// This object will not be available until it is returned via Return method.
        /// </summary>
        /// <param name="resourcesPath">Path in the resources folder</param>
        /// <returns>The first available object at the given path</returns>
        public T Get<T>(string resourcesPath) where T : MonoBehaviour {
            return Get(resourcesPath).GetComponent<T>();
        }

        /// <summary>
        /// Pools plain GameObjects under the type's full name, using a new empty object with the
        /// component T when none is free.
        /// </summary>
        public T Get<T>() where T : MonoBehaviour {
            string path = typeof(T).FullName;
            List<MonoCacheSlave> cache = GetCache(path);
            MonoCacheSlave free = cache.FirstOrDefault(c => !c.InUse);

            if (free == null) {
                free = new GameObject("Cache" + typeof (T).Name).SecureComponent<T>().SecureComponent<MonoCacheSlave>();
                GetCache(path).Add(free);
            }

            free.InUse = true;
            free.gameObject.SetActive(true);

            return free.GetComponent<T>();
        }

        /// <summary>
        /// Return the MonoBehaviour gameObject so that it can be re-used.
        /// </summary>
        /// <param name="mono"></param>
        public void Return(MonoBehaviour mono) {
            Return(mono.gameObject);
        }

        /// <summary>
        /// Returns the gameObject so that it can be re-used. 
        /// 
        /// IMPORTANT: The GameObject must be an object retrieved from this cache.
        /// Otherwise it will destory the GameObject.
        /// </summary>
        /// <param name="go"></param>
        public void Return(GameObject go) {
            // Pooled objects are deactivated and moved under this cache, keeping world position,
            // and become free again. Objects without MonoCacheSlave are destroyed immediately.
            MonoCacheSlave mono;
            if ((mono = go.GetComponent<MonoCacheSlave>()) != null) {
                go.SetActive(false);
                go.transform.SetParent(transform, true);
                mono.InUse = false;
            }
            else {
                Debug.LogWarningFormat("Cache destroying unknown returned GameObject \"{0}\"", go.name);
                DestroyImmediate(go);
            }
        }

        /// <summary>
        /// Returns all objects based on the given resources path.
        /// </summary>
        /// <param name="resourcesPath"></param>
        public void ReturnAll(string resourcesPath) {
            // Returns every pooled object for the path, including ones already free.
            GetCache(resourcesPath).ForEach(Return);
        }

        /// <summary>
        /// Returns all objects that were created for the type T.
        /// </summary>
        public void ReturnAll<T>() {
            ReturnAll(typeof(T).FullName);
        }

        /// <summary>
        /// Instantiates an object that will be stored in the cache.
        /// </summary>
        /// <returns>The new GameObject</returns>
        private MonoCacheSlave Instantiate(string resourcesPath) {
            // New instances are added to the pool and returned straight away, so they start
            // inactive and free; Get then marks them in use.
            MonoCacheSlave component = this.InstantiatePrefab<GameObject>(resourcesPath).SecureComponent<MonoCacheSlave>();
            GetCache(resourcesPath).Add(component);
            Return(component.gameObject);
            return component;
        }

        private List<MonoCacheSlave> GetCache(string resourcesPath) {
            // Creates an empty pool on first access, so callers always get a list.
            if (!pool.ContainsKey(resourcesPath)) {
                pool.Add(resourcesPath, new List<MonoCacheSlave>());
            }
            return pool[resourcesPath];
        }

        /// <summary>
        /// Represents an object that is instantiated and is placed in the cache.
        /// It is then used after the GameObject is retrieved from the cache.
        /// </summary>
        public class MonoCacheSlave : MonoBehaviour {

            /// <summary>
            /// Indicates if this GameObject is currently retrieved from the cache.
            /// </summary>
            [SerializeField]
            private bool inUse = false;

            public bool InUse { get { return inUse; } internal set { inUse = value; } }
        }
    }
}
