using System.Collections.Generic;

namespace SytaRen.Cache {
    /// <summary>
    /// This cache is not expirable but it is size limited. Once the size is overfilled, the oldest element will be discarded.
    /// </summary>
    public class LimitedMemoryCacheType : MemoryCacheType {

        /// <summary>
        /// Size of the cache in objects
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// Remembers the order in which objects were cached.
        /// </summary>
        private Queue<string> order = new Queue<string>();

        /// <summary>
        /// Creates a new in-memory cache type. 
        /// </summary>
        /// <param name="type">Type of objects the cache holds</param>
        /// <param name="size">Maximal amount of objects this cache holds</param>
        /// <param name="expiration">The last update expiration in minutes. -1 means not expirable.</param>
        public LimitedMemoryCacheType(System.Type type, int expiration = -1, int size = -1) : base(type, expiration) {
            this.Size = size;
        }

        /// <summary>
        /// Every insert enqueues the key, even when it replaces an existing one. Eviction then
        /// follows insert order, so a re-cached key can be dropped early by its older queue entry.
        /// </summary>
        public override void CacheObject<T>(string key, T obj) {
            base.CacheObject(key, obj);
            order.Enqueue(key);

            // Size 0 or below means no limit. Example: with Size 5 a sixth distinct key evicts the
            // first one inserted.
            while (Size > 0 && Size < Count) {
                string lastKey = order.Dequeue();
                this.ForgetObject<T>(lastKey);
            }
        }
    }
}
