/*
 * Routes generic cache calls to one MemoryCacheType per object type, picked by an exact
 * `typeof(T)` match. The constructor presets caches with size limits or expirations in minutes.
 * Any other type gets an unlimited, non-expiring cache the first time it is stored or read,
 * through `SecureType`. `PurgeExpired` sweeps all per-type caches and totals the entries removed.
 */
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.External;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SytaRen.Utilities.Text;

namespace SytaRen.Cache {

    /// <summary>
    /// Cache for storing recently used objects that are requested by the Client.
    /// </summary>
    public class MemoryCache : IObjectCache {
        /// <summary>
        /// The unit is minutes, matching the expiration parameter, so DAY is 1440.
        /// </summary>
        private static readonly int HOUR = 60;
        private static readonly int DAY = HOUR * 24;

        private List<MemoryCacheType> caches;

        public MemoryCache() {
            caches = new List<MemoryCacheType>();

            // A size of -1 means no count limit. AudioClip keeps 5 entries and Sprite keeps 100,
            // with the oldest dropped first.
            caches.Add(new LimitedMemoryCacheType(typeof(BookInfo), size: -1));
            caches.Add(new LimitedMemoryCacheType(typeof(AudioClip), size: 5));
            caches.Add(new LimitedMemoryCacheType(typeof(Sprite), size: 100));
            caches.Add(new LimitedMemoryCacheType(typeof(byte[]), size: -1));

            // These entries expire a day (1440 minutes) after being cached. Entries without an
            // expiration argument never expire by time.
            caches.Add(new LimitedMemoryCacheType(typeof(string), DAY));
            caches.Add(new LimitedMemoryCacheType(typeof(List<ExternalGroup>), DAY));
            caches.Add(new LimitedMemoryCacheType(typeof(List<ExternalUser>), HOUR));
            caches.Add(new LimitedMemoryCacheType(typeof(List<string>)));
            caches.Add(new LimitedMemoryCacheType(typeof(WordLetterSounds)));
        }

        public void CacheObject<T>(string key, T obj) {
            // Null objects are ignored rather than cached.
            if (obj == null) return;
            SecureType<T>();
            GetCache<T>().CacheObject<T>(key, obj);
        }

        public void ForgetObject<T>(string key) {
            // Forgetting does not create a cache, so an unknown type does nothing.
            GetCache<T>()?.ForgetObject<T>(key);
        }

        public T GetObject<T>(string key, out bool success) {
            SecureType<T>();
            return GetCache<T>().GetObject<T>(key, out success);
        }

        public IEnumerable<T> GetObjects<T>(params string[] ids) {
            SecureType<T>();
            return GetCache<T>().GetObjects<T>(ids);
        }

        public IEnumerable<T> GetAll<T>() {
            SecureType<T>();
            return GetCache<T>().GetAll<T>();
        }

        public bool HasAll<T>(params string[] ids) {
            SecureType<T>();
            return GetCache<T>().HasAll<T>(ids);
        }

        public int PurgeExpired() {
            int count = 0;
            foreach (var c in caches) {
                count += c.PurgeExpired();
            }
            return count;
        }

        private MemoryCacheType GetCache<T>() {
            // The match is exact: a subclass of a registered type does not share its cache and
            // gets a cache of its own.
            return caches.FirstOrDefault(c => c.ObjectType == typeof(T));
        }

        private void SecureType<T>() {
            System.Type t = typeof(T);
            if (caches.All(c => c.ObjectType != t)) {
                caches.Add(new LimitedMemoryCacheType(t));
            }
        }

    }
}
