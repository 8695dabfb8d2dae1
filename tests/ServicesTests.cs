/*
 * Checks two small services over the repositories. StoragePairService finds a key's newest stored
 * row and the row just before a given one. StorageVersionManagerService reports the highest
 * version recorded for any branch. Both tests open a repository library through the server's
 * factory, which TestDatabase's static constructor installs.
 */
using Sellerix.DAL.IRepositories;
using Sellerix.Storage.DAL.Models;
using Sellerix.Storage.DAL.Repository;
using Sellerix.Storage.DAL.Repository.Base;
using Sellerix.Storage.Logic.Services;
using Xunit;

namespace Sellerix.Storage.Logic.Tests
{
    [Collection("Storage")]
    public class ServicesTests
    {
        [Fact]
        public void StoragePairServiceWalksAKeyHistoryBackwards()
        {
            // Key 7000 is stored at versions 71, 72 and 73, and 7001 only at 73, so another key's
            // rows must not affect the walk.
            TestDatabase.AddPairs(71, 7000);
            TestDatabase.AddPairs(72, 7000);
            TestDatabase.AddPairs(73, 7000, 7001);
            using IStorageReadOnlyRepositoryLibrary repo = StorageServer.CreateStorageRepositoryLibrary();
            IStoragePairRepository pairs = repo.Get<IStoragePairRepository>();

            StoragePair last = StoragePairService.LastOrDefault(pairs, 7000);
            StoragePair previous = StoragePairService.GetPreviousVersion(pairs, last);

            Assert.Equal((7000L, 73), (last.Key, last.Version));
            Assert.Equal((7000L, 72), (previous.Key, previous.Version));
            // Version 71 is the earliest row for 7000, so nothing precedes it.
            Assert.Null(StoragePairService.GetPreviousVersion(pairs, new StoragePair { Key = 7000, Version = 71 }));
            // Key 7002 was never stored.
            Assert.Null(StoragePairService.LastOrDefault(pairs, 7002));
        }

        [Fact]
        public void StorageVersionManagerReturnsTheHighestVersion()
        {
            // A version far above any that other tests add, because the tables are emptied only
            // once for the whole collection.
            TestDatabase.AddBranch(80, false, false, 1000000);
            using IStorageReadOnlyRepositoryLibrary repo = StorageServer.CreateStorageRepositoryLibrary();

            Assert.Equal(1000000, StorageVersionManagerService.GetVersion(repo.Get<IStorageVersionManagerRepository>()));
        }
    }
}
