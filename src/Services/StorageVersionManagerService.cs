/*
 * A static helper that returns the latest storage version by calling the version manager
 * repository's GetLastVersion directly, with no caching or checks.
 */
using Sellerix.DAL.IRepositories;
using Sellerix.Storage.DAL.Models;
using Sellerix.Storage.DAL.Repository;
using Sellerix.Storage.DAL.Repository.Base;

namespace Sellerix.Storage.Logic.Services
{
    public static class StorageVersionManagerService
    {
        public static int GetVersion(IStorageVersionManagerRepository repository)
        {
            return repository.GetLastVersion();
        }
    }
}
