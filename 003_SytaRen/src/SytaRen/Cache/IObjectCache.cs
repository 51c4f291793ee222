using System.Collections.Generic;

namespace SytaRen.Cache {

    /// <summary>
    /// Cache of objects by type and key.
    /// </summary>
    public interface IObjectCache {

        void CacheObject<T>(string key, T obj);

        T GetObject<T>(string key, out bool success);

        IEnumerable<T> GetObjects<T>(params string[] keys);

        IEnumerable<T> GetAll<T>();

        bool HasAll<T>(params string[] keys);
    }
}
