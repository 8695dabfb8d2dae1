/*
 * Builds a snapshot of the storage pairs that changed for a branch since a given version. It looks
 * up the branch's versions, reads each key's newest value among those versions with one raw SQL
 * query, and drops the keys of grids the caller does not want synced. The method returns the
 * changed values together with the latest branch version. The caller passes that version back as
 * fromVersion on its next call.
 */
using Sellerix.Storage.DAL.Repository.Base;
using Sellerix.Storage.DAL.Repository;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.Storage.Logic
{
    public static class StorageLogic
    {
        /// <summary>
        /// For each key, the inner select finds the highest version among the supplied ones, and
        /// the join returns that row's value, so each key appears once with its newest value.
        /// </summary>
        private const string SqlFromCurrentToSpecified = @"SELECT sp.""Key"", sp.""Value"" FROM ""dbo"".""StoragePairs"" as sp 
JOIN (
	SELECT sp1.""Key"", Max(sp1.""Version"") as ""Version"" FROM ""dbo"".""StoragePairs"" as sp1 WHERE sp1.""Version"" = ANY(@versions) GROUP BY sp1.""Key""
) as x on x.""Key"" = sp.""Key"" and x.""Version"" = sp.""Version""
";

        public static async Task<Tuple<Dictionary<long, byte[]>, int>?> SyncStorageAsync(int branchId, int fromVersion, HashSet<byte>? notSyncGSI, CancellationToken cancellationToken)
        {
            using IStorageReadOnlyRepositoryLibrary repo = StorageServer.CreateStorageRepositoryLibrary();

            List<int> versions = await repo.Get<IVersionBranchReferenceRepository>()
                .GetVersions(branchId, fromVersion, cancellationToken);

            // An empty version list is reported as a missing branch.
            if (!versions.Any())
            {
                throw new Exception($"SyncStorageAsync error: Branch with Id={branchId} not found.");
            }

            int lastVersion = versions.Max();

            // When the caller is already at the latest version, the result carries no dictionary,
            // only the version.
            if (fromVersion == lastVersion)
            {
                return new Tuple<Dictionary<long, byte[]>?, int>(null, lastVersion);
            }

            Dictionary<long, byte[]> updatedValues = await SyncSqlToDictionaryAsync(versions.ToArray(), cancellationToken);

            SkipNotSync(updatedValues, notSyncGSI);

            return new Tuple<Dictionary<long, byte[]>, int>(updatedValues, lastVersion);

            // Each key's grid index is its low eight bits. For example, key 0x105 belongs to grid
            // 5, and all keys of a listed grid are removed.
            static void SkipNotSync(IDictionary<long, byte[]> updatedValues, HashSet<byte>? notSyncGSI)
            {
                if (notSyncGSI == null || !notSyncGSI.Any())
                {
                    return;
                }

                var excludedGrids = new HashSet<byte>();

                // The keys are copied to an array first because entries are removed while the loop
                // runs.
                foreach (var key in updatedValues.Keys.ToArray())
                {
                    var gsi = (byte)key;

                    if (excludedGrids.Contains(gsi))
                    {
                        updatedValues.Remove(key);
                    }

                    if (notSyncGSI.Contains(gsi))
                    {
                        updatedValues.Remove(key);
                        excludedGrids.Add(gsi);
                    }
                }
            }
        }

        private static async Task<Dictionary<long, byte[]>> SyncSqlToDictionaryAsync(int[] versions, CancellationToken cancellationToken)
        {
            using IStorageReadOnlyRepositoryLibrary repo = StorageServer.CreateStorageRepositoryLibrary();

            var parameters = new Dictionary<string, object>
            {
                { "versions", versions }
            };

            var sqlResult = await repo.BaseContext.SqlQueryAsync<StoragePairSelect>(SqlFromCurrentToSpecified, cancellationToken, parameters);

            return sqlResult.ToDictionary(x => x.Key, x => x.Value);
        }
    }

    class StoragePairSelect
    {
        public long Key { get; set; }

        public byte[] Value { get; set; } = null!;
    }
}
