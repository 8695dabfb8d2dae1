/*
 * Every step uses a new StorageInstanceCache object, so the test expects entries to be shared
 * across instances rather than held by each one. It is in the Storage collection because Clear
 * empties that shared cache for the other tests too.
 */
using Sellerix.Storage.Interfaces;
using Sellerix.Storage.Interfaces.Items;
using Xunit;

namespace Sellerix.Storage.Logic.Tests
{
    [Collection("Storage")]
    public class StorageInstanceCacheTests
    {
        private class Item : IBaseStorageItem
        {
            public void PreLoad()
            {
            }
        }

        [Fact]
        public void AddThenTryGetByKeyAndVersionLastAddWinsClearEmpties()
        {
            // Key -1 avoids clashing with the grid keys that other tests leave in the shared
            // cache.
            StorageKey key = new StorageKey(-1);
            Item first = new Item();
            Item second = new Item();

            new StorageInstanceCache().Add(key, 1, first);

            // A different StorageKey object with the same number still matches, because records
            // compare by value.
            Assert.True(new StorageInstanceCache().TryGetInstance(new StorageKey(-1), 1, out IBaseStorageItem found));
            Assert.Same(first, found);
            Assert.False(new StorageInstanceCache().TryGetInstance(key, 2, out _));

            // Add returns the stored item, and a second Add for the same key and version replaces
            // the first.
            Assert.Same(second, new StorageInstanceCache().Add(key, 1, second));
            new StorageInstanceCache().TryGetInstance(key, 1, out found);
            Assert.Same(second, found);

            new StorageInstanceCache().Clear();
            Assert.False(new StorageInstanceCache().TryGetInstance(key, 1, out _));
        }

    }
}
