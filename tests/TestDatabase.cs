using Dapper;
using Npgsql;
using Sellerix.Storage.DAL.Repository.Base;
using Sellerix.Storage.Interfaces;
using System;
using Xunit;

namespace Sellerix.Storage.Logic.Tests
{
    /// <summary>
    /// The one place that initializes storage, on the database of STORAGE_DB, and the rows that the
    /// tests make there. Each test uses its own branch ids, versions and keys.
    /// </summary>
    public static class TestDatabase
    {
        public static readonly string ConnectionString =
            Environment.GetEnvironmentVariable("STORAGE_DB") ?? "Host=localhost;Port=55432;Username=postgres;Database=storage";

        public static readonly Func<IStorageReadOnlyRepositoryLibrary> Factory = () => new StorageRepositoryLibrary(ConnectionString);

        static TestDatabase()
        {
            StorageServer.Initialize(Factory, new StorageItemInstance(new StoragePersistence(), new StorageInstanceCache()));
        }

        public static void Initialize()
        {
        }

        public static void AddBranch(int id, bool isMain, bool isMerged, params int[] versions)
        {
            Execute(@"INSERT INTO dbo.""Branches"" VALUES (@id, @isMain, @isMerged) ON CONFLICT DO NOTHING;
INSERT INTO dbo.""VersionBranchReferences"" SELECT @id, unnest(@versions)", new { id, isMain, isMerged, versions });
        }

        /// <summary>
        /// Stores each key at the version with the text "key:version" as its value.
        /// </summary>
        public static void AddPairs(int version, params long[] keys)
        {
            Execute(@"INSERT INTO dbo.""StoragePairs"" SELECT k, convert_to(k || ':' || @version, 'UTF8'), @version FROM unnest(@keys) k",
                new { version, keys });
        }

        public static void AddPair(long key, int version, byte[] value)
        {
            Execute(@"INSERT INTO dbo.""StoragePairs"" VALUES (@key, @value, @version)", new { key, value, version });
        }

        public static void Execute(string sql, object? parameters = null)
        {
            using NpgsqlConnection connection = new NpgsqlConnection(ConnectionString);
            connection.Execute(sql, parameters);
        }
    }

    /// <summary>
    /// Tests of the database or of the shared instance cache run one at a time, on tables emptied
    /// once before them.
    /// </summary>
    [CollectionDefinition("Storage")]
    public class StorageCollection : ICollectionFixture<StorageCollection>
    {
        public StorageCollection()
        {
            TestDatabase.Initialize();
            TestDatabase.Execute(@"TRUNCATE dbo.""StoragePairs"", dbo.""Branches"", dbo.""VersionBranchReferences""");
        }
    }
}
