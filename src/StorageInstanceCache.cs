/*
 * A process-wide cache of storage item instances keyed by storage key and version. A read, add or
 * clear through any instance acts on the same shared dictionary.
 */
using Sellerix.Storage.Interfaces;
using Sellerix.Storage.Interfaces.Items;
using System.Collections.Concurrent;

namespace Sellerix.Storage.Logic
{
    public class StorageInstanceCache : IStorageInstanceCache
    {
        /// <summary>
        /// The dictionary is static, so every StorageInstanceCache instance shares it, and Clear
        /// empties it for all of them.
        /// </summary>
        private static readonly ConcurrentDictionary<(long key, int version), IBaseStorageItem> Cache =
            new ConcurrentDictionary<(long key, int version), IBaseStorageItem>();

        public bool TryGetInstance(IStorageKey key, int version, out IBaseStorageItem obj)
        {
            return Cache.TryGetValue((key.Key, version), out obj);
        }

        public T Add<T>(IStorageKey key, int version, T item) where T : IBaseStorageItem
        {
            // An existing entry is overwritten, and AddOrUpdate returns the stored value, which is
            // always the item passed in.
            return (T)Cache.AddOrUpdate((key.Key, version), item, (s, i) => item);
        }

        public void Clear()
        {
            Cache.Clear();
        }
    }
}
