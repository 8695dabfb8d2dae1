/*
 * Loads storage pair bytes and resolves key versions for a requested storage version by querying
 * the repository. Each requested version is expanded to the list of versions on its branch up to
 * that point, and SetChildVersions caches that list in _childVersionsCache. GetVersion and
 * GetVersions cache each key's resolved version in _versionCache. Batch lookups are split into
 * chunks of BulkSize ids per repository query. Each query opens its own repository library from
 * StorageServer, so StorageServer.Initialize must run first.
 */
using Sellerix.Storage.DAL.Models;
using Sellerix.Storage.DAL.Repository;
using Sellerix.Storage.DAL.Repository.Base;
using Sellerix.Storage.Interfaces;
using Sellerix.Storage.Interfaces.Items;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Sellerix.Storage.Logic
{
    public class StoragePersistence : IStoragePersistence
    {
        /// <summary>
        /// The largest number of ids sent to the repository in a single query.
        /// </summary>
        private const int BulkSize = 1000;

        /// <summary>
        /// Maps a storage key and a requested version to the highest version at or below it in
        /// which that key was stored.
        /// </summary>
        private readonly ConcurrentDictionary<(long key, int version), int> _versionCache =
            new ConcurrentDictionary<(long key, int version), int>();

        /// <summary>
        /// Maps a requested version to the versions that belong to its branch, as returned by
        /// GetBranchVersions.
        /// </summary>
        private readonly ConcurrentDictionary<int, List<int>> _childVersionsCache =
            new ConcurrentDictionary<int, List<int>>();

        public byte[] LoadKey(IStorageKey key, int version)
        {
            using IStorageReadOnlyRepositoryLibrary repo = StorageServer.CreateStorageRepositoryLibrary();
            return repo.Get<IStoragePairRepository>()
                .GetStoragePairBytes(key.Key, version);
        }

        public void Remove(long key)
        {

        }

        public void Clear()
        {

        }

        [Obsolete]
        public int GetVersion()
        {
            throw new Exception("Obsolete method");
        }

        public int GetVersion(IStorageKey key, int version)
        {
            // Zero is the default int and is rejected, so callers must resolve a real version
            // before calling.
            if (version == default)
            {
                throw new Exception("Unexpected behaviour, storage version must be set or resolved");
            }

            (long key, int version) cacheVersionKey = (key.Key, version);

            if (_versionCache.TryGetValue(cacheVersionKey, out int maxVersion))
            {
                return maxVersion;
            }

            // On a miss, the branch version list is loaded first because the max-version query is
            // restricted to that list.
            if (!_childVersionsCache.ContainsKey(version))
            {
                SetChildVersions(version);
            }

            List<int> branchStorageVersions = _childVersionsCache[version];

            using IStorageReadOnlyRepositoryLibrary repo = StorageServer.CreateStorageRepositoryLibrary();

            // The result is cached, so later calls for the same key and version skip the database.
            maxVersion = repo.Get<IStoragePairRepository>()
                .GetStoragePairMaxVersion(key.Key, branchStorageVersions);

            _versionCache.AddOrUpdate(
                cacheVersionKey,
                maxVersion,
                (s, i) => maxVersion);

            return maxVersion;
        }

        /// <summary>
        /// Returns the resolved version for each requested key. Cached keys are answered from
        /// _versionCache, and the others are queried in chunks. Keys the repository returns no
        /// version for are left out of the result.
        /// </summary>
        public IDictionary<IStorageKey, int> GetVersions(HashSet<IStorageKey> keys, int version)
        {
            Dictionary<IStorageKey, int> result = new Dictionary<IStorageKey, int>();

            if (!keys.Any())
            {
                return result;
            }

            List<long> longIds = keys.Select(x => x.Key).ToList();

            // Keys already in _versionCache are answered from it. GetVersions reads this cache but
            // never adds to it.
            Dictionary<long, int> dict = longIds
                .Where(x => _versionCache.ContainsKey((x, version)))
                .ToDictionary(x => x, x => _versionCache[(x, version)]);

            longIds = longIds.Except(dict.Keys).ToList();

            // With 2500 uncached ids, the loop queries ids 0–999, 1000–1999 and 2000–2499.
            if (longIds.Count > BulkSize)
            {
                for (var i = 0; i < longIds.Count; i += BulkSize)
                {
                    var items = longIds
                        .Skip(i)
                        .Take(BulkSize)
                        .ToList();

                    foreach (KeyValuePair<long, int> kvp in GetKeysWithMaxVersion(version, items))
                    {
                        dict[kvp.Key] = kvp.Value;
                    }
                }
            }
            else
            {
                foreach (KeyValuePair<long, int> kvp in GetKeysWithMaxVersion(version, longIds))
                {
                    dict[kvp.Key] = kvp.Value;
                }
            }

            // The result is keyed by the caller's IStorageKey objects, mapped back through their
            // numeric Key values.
            foreach (var key in keys)
            {
                if (dict.TryGetValue(key.Key, out int maxVersion))
                {
                    result.Add(key, maxVersion);
                }
            }

            return result;
        }

        private Dictionary<long, int> GetKeysWithMaxVersion(int version, ICollection<long> longIds)
        {
            if (!_childVersionsCache.ContainsKey(version))
            {
                SetChildVersions(version);
            }

            List<int> branchStorageVersions = _childVersionsCache[version];

            using IStorageReadOnlyRepositoryLibrary repo = StorageServer.CreateStorageRepositoryLibrary();

            return repo.Get<IStoragePairRepository>()
                .GetKeysWithMaxVersion(branchStorageVersions, longIds);
        }

        /// <summary>
        /// Loads the bytes for many keys at once. Every key is looked up against the branch
        /// versions of the single highest requested version, not its own version. Keys with no
        /// stored value are left out of the result.
        /// </summary>
        public Dictionary<IStorageKey, byte[]> LoadKeys(IDictionary<IStorageKey, int> keyVersions)
        {
            var result = new Dictionary<IStorageKey, byte[]>();

            if (!keyVersions.Any())
            {
                return result;
            }

            List<long> keyIds = keyVersions.Keys.Select(x => x.Key).ToList();
            // For example, requests at versions 7, 9 and 12 all resolve against version 12's
            // branch list.
            int maxDictionaryVersion = keyVersions.Values.Max();

            Dictionary<long, byte[]> dict;

            if (keyIds.Count > BulkSize)
            {
                dict = new Dictionary<long, byte[]>(keyIds.Count);

                // 1500 ids give two queries.
                for (var i = 0; i < keyIds.Count; i += BulkSize)
                {

                    var items = keyIds
                        .Skip(i)
                        .Take(BulkSize)
                        .ToList();

                    foreach (KeyValuePair<long, byte[]> kvp in GetKeysWithValuesByMaxVersion(items, maxDictionaryVersion))
                    {
                        dict[kvp.Key] = kvp.Value;
                    }
                }
            }
            else
            {
                dict = GetKeysWithValuesByMaxVersion(keyIds, maxDictionaryVersion);
            }

            foreach (var key in keyVersions.Keys)
            {
                if (dict.TryGetValue(key.Key, out byte[]? value))
                {
                    result.Add(key, value);
                }
            }

            return result;
        }

        private Dictionary<long, byte[]> GetKeysWithValuesByMaxVersion(ICollection<long> longIds, int maxVersion)
        {
            if (!_childVersionsCache.ContainsKey(maxVersion))
            {
                SetChildVersions(maxVersion);
            }

            List<int> branchStorageVersions = _childVersionsCache[maxVersion];

            using IStorageReadOnlyRepositoryLibrary repo = StorageServer.CreateStorageRepositoryLibrary();

            return repo.Get<IStoragePairRepository>()
                .GetKeysWithValuesByMaxVersion(longIds, branchStorageVersions);
        }

        /// <summary>
        /// Resolves the branch that contains maxVersion and caches that branch's version list for
        /// it.
        /// </summary>
        private void SetChildVersions(int maxVersion)
        {
            // Two threads can both pass this check. In that case both query, and the later
            // AddOrUpdate overwrites the earlier list with an equal one.
            if (_childVersionsCache.ContainsKey(maxVersion))
            {
                return;
            }

            using IStorageReadOnlyRepositoryLibrary repo = StorageServer.CreateStorageRepositoryLibrary();

            int versionBranchId = repo.Get<IVersionBranchReferenceRepository>()
                .GetMaxVersionBranchId(maxVersion);

            // A branch id of zero means no branch owns the version, and the callers cannot
            // continue without the list.
            if (versionBranchId == default)
            {
                throw new Exception("StoragePersistence: Branch version not found.");
            }

            List<int> branchStorageVersions = repo.Get<IVersionBranchReferenceRepository>()
                .GetBranchVersions(versionBranchId, maxVersion);

            _childVersionsCache.AddOrUpdate(
                maxVersion,
                branchStorageVersions,
                (s, i) => branchStorageVersions);
        }
    }
}
