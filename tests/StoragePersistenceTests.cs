/*
 * Checks StoragePersistence. GetVersion finds a key's version within the branch that owns the
 * version asked for. GetVersions and LoadKeys map many keys to their newest version and bytes, and
 * leave out keys with no stored row. LoadKey reads one exact version.
 */
using Sellerix.Storage.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace Sellerix.Storage.Logic.Tests
{
    [Collection("Storage")]
    public class StoragePersistenceTests
    {
        [Fact]
        public void GetVersionSeesOnlyTheVersionsOfTheBranchOfTheVersion()
        {
            // Version 31 is shared by branch 30 (31, 33) and branch 40 (31, 32), and key 3000 is
            // stored at all three.
            TestDatabase.AddBranch(30, false, false, 31, 33);
            TestDatabase.AddBranch(40, false, false, 31, 32);
            TestDatabase.AddPairs(31, 3000);
            TestDatabase.AddPairs(32, 3000);
            TestDatabase.AddPairs(33, 3000);
            StoragePersistence persistence = new StoragePersistence();
            StorageKey key = new StorageKey(3000);

            Assert.Equal(31, persistence.GetVersion(key, 31));
            // 32 belongs only to branch 40 and 33 only to branch 30, so each sees its own newest
            // row and not the other branch's.
            Assert.Equal(32, persistence.GetVersion(key, 32));
            Assert.Equal(33, persistence.GetVersion(key, 33));
            // Versions 0 and 39 belong to no branch, so both are expected to throw exactly
            // Exception.
            Assert.Throws<Exception>(() => persistence.GetVersion(key, 0));
            Assert.Throws<Exception>(() => persistence.GetVersion(key, 39));
        }

        [Fact]
        public void GetVersionsAndLoadKeysGoInBatchesAndLeaveOutKeysWithNothingStored()
        {
            // 2500 keys, all stored at 51 and the even ones again at 52.
            long[] stored = Enumerable.Range(50000, 2500).Select(x => (long)x).ToArray();
            TestDatabase.AddBranch(50, false, false, 51, 52);
            TestDatabase.AddPairs(51, stored);
            TestDatabase.AddPairs(52, stored.Where(x => x % 2 == 0).ToArray());
            StoragePersistence persistence = new StoragePersistence();
            // Key 49999 is asked for but never stored.
            HashSet<IStorageKey> keys = stored.Append(49999).Select(x => (IStorageKey)new StorageKey(x)).ToHashSet();

            IDictionary<IStorageKey, int> versions = persistence.GetVersions(keys, 52);
            Dictionary<IStorageKey, byte[]> values = persistence.LoadKeys(versions);

            // 51 + (1 - x % 2) is 52 for even keys such as 50000 and 51 for odd keys such as
            // 50001.
            Assert.Equal(stored.Select(x => 51 + (int)(1 - x % 2)), stored.Select(x => versions[new StorageKey(x)]));
            // AddPairs stores the text "key:version", so each value must name the version chosen
            // for its key.
            Assert.Equal(stored.Select(x => $"{x}:{versions[new StorageKey(x)]}"), stored.Select(x => Encoding.UTF8.GetString(values[new StorageKey(x)])));
            // A key with no row is absent from both results, rather than present with a default
            // value.
            Assert.False(versions.ContainsKey(new StorageKey(49999)) || values.ContainsKey(new StorageKey(49999)));
            Assert.Equal("50001:51", Encoding.UTF8.GetString(persistence.LoadKey(new StorageKey(50001), 51)));
        }
    }
}
