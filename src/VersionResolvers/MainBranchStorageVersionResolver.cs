/*
 * Resolves the storage version as the current version of the main branch and caches it for a fixed
 * number of seconds, 60 by default. The main branch id is looked up once and then kept for the
 * resolver's lifetime.
 */
using System;
using Sellerix.Storage.DAL.Repository;

namespace Sellerix.Storage.Logic.VersionResolvers
{
    public class MainBranchStorageVersionResolver : IStorageVersionResolver
    {
        private readonly int _versionCacheTimeInSeconds;
        private int? _mainBranchId;
        private DateTime? _lastVersionExpiredAt;
        private int? _lastVersion;

        public MainBranchStorageVersionResolver(int versionCacheTimeInSeconds = 60)
        {
            _versionCacheTimeInSeconds = versionCacheTimeInSeconds;
        }

        public int ResolveVersion()
        {
            // A version is reused only while its expiry lies in the future. For example, a version
            // fetched at 10:00:00 with the default 60 seconds is returned until 10:01:00.
            if (_lastVersion != null && _lastVersionExpiredAt != null && _lastVersionExpiredAt > DateTime.UtcNow)
            {
                return _lastVersion.Value;
            }

            using var repo = StorageServer.CreateStorageRepositoryLibrary();
            // The main branch id is fetched only on the first refresh. After that, only the branch
            // version is queried again.
            _mainBranchId ??= repo.Get<IBranchRepository>().GetMainId();
            _lastVersion = repo.Get<IVersionBranchReferenceRepository>().GetBranchVersion(_mainBranchId.Value);
            _lastVersionExpiredAt = DateTime.UtcNow.AddSeconds(_versionCacheTimeInSeconds);

            return _lastVersion.Value;
        }
    }
}
