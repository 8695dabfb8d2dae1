/*
 * Extension methods on IStoragePairRepository that pass straight through to the repository. One
 * returns the last pair stored for a storage key, and the other returns the version before a given
 * pair.
 */
using Sellerix.Storage.DAL.Models;
using Sellerix.Storage.DAL.Repository;
using Sellerix.Storage.DAL.Repository.Base;

namespace Sellerix.Storage.Logic.Services
{
    public static class StoragePairService
    {
        public static StoragePair LastOrDefault(this IStoragePairRepository repository, long storageKey)
        {
            return repository.LastOrDefault(storageKey);
        }

        public static StoragePair GetPreviousVersion(this IStoragePairRepository repository, StoragePair storagePair)
        {
            return repository.GetPreviousVersionStoragePair(storagePair);
        }
    }
}
