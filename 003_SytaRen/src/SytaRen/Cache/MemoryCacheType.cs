/*
 * Keeps objects of one exact type under string keys. Each object is wrapped in an ExpireObject
 * that holds only a weak reference plus an expiry deadline. An entry counts as gone once the
 * deadline has passed or the garbage collector has reclaimed the object. Reads drop such entries
 * lazily, and `PurgeExpired` removes them in bulk.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRen.Cache {
    /// <summary>
    /// A cache that can hold Expire Objects of a specific types and allows access to them with the Generic types.
    /// It also helps to expire the objects based on time.
    /// </summary>
    public class MemoryCacheType : IObjectCache {

        public Type ObjectType { get; private set; }

        /// <summary>
        /// Expiration is in minutes. Zero or a negative value means entries never expire by time.
        /// </summary>
        public int Expiration { get; private set; }

        /// <summary>
        /// This count includes expired entries that have not been removed yet.
        /// </summary>
        public int Count { get { return cache.Count; } }

        private Dictionary<string, ExpireObject> cache = new Dictionary<string, ExpireObject>();

        /// <summary>
        /// Creates a new in-memory cache type. 
        /// </summary>
        /// <param name="type">Type of objects the cache holds</param>
        /// <param name="size">Maximal amount of objects this cache holds</param>
        /// <param name="expiration">The last update expiration in minutes. -1 means not expirable.</param>
        public MemoryCacheType(Type type, int expiration = -1, int size = -1 /*unused*/ ) {
            ObjectType = type;
            Expiration = expiration;
        }

        public virtual void CacheObject<T>(string key, T obj) {
            // Storing requires exactly the cache's type; a subclass is rejected. The parameter
            // name reported is the literal "T".
            if (typeof(T) != ObjectType) {
                throw new ArgumentException("Invalid object type", nameof(T));
            }
            // Caching under an existing key replaces the entry and restarts its expiry.
            cache[key] = new ExpireObject(obj, GetExpiration());
        }

        public virtual void ForgetObject<T>(string key) {
            cache.Remove(key);
        }

        public virtual T GetObject<T>(string key, out bool success) {
            ExpireObject element;
            if (cache.TryGetValue(key, out element)) {
                if (!element.HasExpired) {
                    success = true;
                    return cache[key].GetValue<T>();
                }
                else {
                    // An expired entry found on read is removed, so later reads miss it
                    // immediately.
                    ForgetObject<T>(key);
                }
            }
            success = false;
            return default(T);
        }

        /// <summary>
        /// This is a lazy iterator. Lookups, and the removal of expired entries, happen only as the
        /// result is enumerated. Missing or expired keys are skipped.
        /// </summary>
        public virtual IEnumerable<T> GetObjects<T>(params string[] keys) {
            foreach(var key in keys) {
                bool success;
                T value = GetObject<T>(key, out success);
                if (success) {
                    yield return value;
                }
            }
        }

        public virtual IEnumerable<T> GetAll<T>() {
            // The keys are copied to an array first. `GetObject` may remove entries during
            // enumeration, which would break a live key enumeration.
            return GetObjects<T>(cache.Keys.ToArray());
        }

        public virtual bool HasAll<T>(params string[] keys) {
            // Unlike `GetObject`, this check only looks and never removes expired entries.
            return keys.All(k => cache.ContainsKey(k) && !cache[k].HasExpired);
        }

        public virtual int PurgeExpired() {
            // The expired entries are collected into a list before removal, so the dictionary is
            // not changed while it is being enumerated.
            var expired = cache.Where(kv => kv.Value.HasExpired).ToList();
            expired.ForEach(kv => cache.Remove(kv.Key));
            return expired.Count;
        }

        private DateTime GetExpiration() {
            if (Expiration > 0) {
                // Worked example: Expiration 60 sets the deadline to 60 minutes from now.
                // Otherwise `DateTime.MaxValue` keeps the entry from expiring by time.
                return DateTime.Now.AddMinutes(Expiration);
            }
            else {
                return DateTime.MaxValue;
            }
        }

        private class ExpireObject {
            private DateTime expiresAt;

            /// <summary>
            /// A weak reference does not keep the object alive; only references held outside the
            /// cache do.
            /// </summary>
            public WeakReference Value { get; private set; }

            public bool HasExpired {
                get {
                    // The entry is gone either when the object was collected or when the deadline
                    // is already in the past.
                    return !Value.IsAlive || expiresAt.CompareTo(DateTime.Now) < 0;
                }
            }

            public ExpireObject(object value, DateTime expiresAt) {
                this.Value = new WeakReference(value);
                this.expiresAt = expiresAt;
            }

            public ExpireObject(object value, int minutes) : this(value, DateTime.Now.AddMinutes(minutes)) {
            }

            public T GetValue<T>() {
                return (T)Value.Target;
            }
        }
    }
}
