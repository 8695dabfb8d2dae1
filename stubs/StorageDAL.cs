// Stand-in for the Sellerix.Storage.DAL data access layer: the models, the repository contracts that
// the library reads through, and their implementations on PostgreSQL, each method one SQL statement
// through Dapper on the repository library's one NpgsqlConnection.
using Dapper;
using Npgsql;
using Sellerix.DAL.IRepositories;
using Sellerix.Storage.DAL.Models;
using Sellerix.Storage.DAL.Repository;
using Sellerix.Storage.DAL.Repository.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.Storage.DAL.Models
{
    public class StoragePair
    {
        public long Key { get; set; }

        public byte[]? Value { get; set; }

        public int Version { get; set; }
    }

    public class StorageInfo
    {
        public StorageInfo()
        {
        }

        public StorageInfo(long storageGridKey, byte type, byte index, string? text)
        {
            StorageGridKey = storageGridKey;
            Type = type;
            Index = index;
            Text = text;
        }

        public long StorageGridKey { get; set; }

        public byte Type { get; set; }

        public byte Index { get; set; }

        public string? Text { get; set; }
    }

    public class Branch
    {
        public int Id { get; set; }

        public bool IsMain { get; set; }

        public bool IsMerged { get; set; }
    }

    public class VersionBranchReference
    {
        public int BranchId { get; set; }

        public int Version { get; set; }
    }
}

namespace Sellerix.DAL.IRepositories
{
    public interface IStorageVersionManagerRepository
    {
        int GetLastVersion();
    }
}

namespace Sellerix.Storage.DAL.Repository
{
    public interface IStoragePairRepository
    {
        byte[]? GetStoragePairBytes(long key, int version);

        int GetStoragePairMaxVersion(long key, List<int> versions);

        Dictionary<long, int> GetKeysWithMaxVersion(List<int> versions, ICollection<long> keys);

        Dictionary<long, byte[]> GetKeysWithValuesByMaxVersion(ICollection<long> keys, List<int> versions);

        StoragePair? LastOrDefault(long key);

        StoragePair? GetPreviousVersionStoragePair(StoragePair pair);
    }

    public interface IVersionBranchReferenceRepository
    {
        Task<List<int>> GetVersions(int branchId, int fromVersion, CancellationToken cancellationToken);

        int GetMaxVersionBranchId(int version);

        List<int> GetBranchVersions(int branchId, int maxVersion);

        int GetBranchVersion(int branchId);

        IEnumerable<VersionBranchReference> Query();
    }

    public interface IBranchRepository
    {
        int GetMainId();

        IEnumerable<Branch> Query(bool isMerged);
    }

    public class StoragePairRepository(NpgsqlConnection connection) : IStoragePairRepository
    {
        public byte[]? GetStoragePairBytes(long key, int version)
        {
            return connection.ExecuteScalar<byte[]?>(
                @"SELECT ""Value"" FROM ""dbo"".""StoragePairs"" WHERE ""Key"" = @key AND ""Version"" = @version",
                new { key, version });
        }

        public int GetStoragePairMaxVersion(long key, List<int> versions)
        {
            return connection.ExecuteScalar<int>(
                @"SELECT COALESCE(MAX(""Version""), 0) FROM ""dbo"".""StoragePairs"" WHERE ""Key"" = @key AND ""Version"" = ANY(@versions)",
                new { key, versions = versions.ToArray() });
        }

        public Dictionary<long, int> GetKeysWithMaxVersion(List<int> versions, ICollection<long> keys)
        {
            return connection.Query<StoragePair>(
                @"SELECT ""Key"", MAX(""Version"") AS ""Version"" FROM ""dbo"".""StoragePairs""
WHERE ""Key"" = ANY(@keys) AND ""Version"" = ANY(@versions) GROUP BY ""Key""",
                new { keys = keys.ToArray(), versions = versions.ToArray() })
                .ToDictionary(x => x.Key, x => x.Version);
        }

        public Dictionary<long, byte[]> GetKeysWithValuesByMaxVersion(ICollection<long> keys, List<int> versions)
        {
            return connection.Query<StoragePair>(
                @"SELECT DISTINCT ON (""Key"") ""Key"", ""Value"" FROM ""dbo"".""StoragePairs""
WHERE ""Key"" = ANY(@keys) AND ""Version"" = ANY(@versions) ORDER BY ""Key"", ""Version"" DESC",
                new { keys = keys.ToArray(), versions = versions.ToArray() })
                .ToDictionary(x => x.Key, x => x.Value!);
        }

        public StoragePair? LastOrDefault(long key)
        {
            return connection.QueryFirstOrDefault<StoragePair>(
                @"SELECT * FROM ""dbo"".""StoragePairs"" WHERE ""Key"" = @key ORDER BY ""Version"" DESC LIMIT 1",
                new { key });
        }

        public StoragePair? GetPreviousVersionStoragePair(StoragePair pair)
        {
            return connection.QueryFirstOrDefault<StoragePair>(
                @"SELECT * FROM ""dbo"".""StoragePairs"" WHERE ""Key"" = @Key AND ""Version"" < @Version ORDER BY ""Version"" DESC LIMIT 1",
                new { pair.Key, pair.Version });
        }
    }

    public class VersionBranchReferenceRepository(NpgsqlConnection connection) : IVersionBranchReferenceRepository, IStorageVersionManagerRepository
    {
        public async Task<List<int>> GetVersions(int branchId, int fromVersion, CancellationToken cancellationToken)
        {
            IEnumerable<int> versions = await connection.QueryAsync<int>(new CommandDefinition(
                @"SELECT ""Version"" FROM ""dbo"".""VersionBranchReferences"" WHERE ""BranchId"" = @branchId AND ""Version"" >= @fromVersion ORDER BY ""Version""",
                new { branchId, fromVersion },
                cancellationToken: cancellationToken));
            return versions.ToList();
        }

        public int GetMaxVersionBranchId(int version)
        {
            return connection.ExecuteScalar<int>(
                @"SELECT COALESCE(MAX(""BranchId""), 0) FROM ""dbo"".""VersionBranchReferences"" WHERE ""Version"" = @version",
                new { version });
        }

        public List<int> GetBranchVersions(int branchId, int maxVersion)
        {
            return connection.Query<int>(
                @"SELECT ""Version"" FROM ""dbo"".""VersionBranchReferences"" WHERE ""BranchId"" = @branchId AND ""Version"" <= @maxVersion",
                new { branchId, maxVersion }).ToList();
        }

        public int GetBranchVersion(int branchId)
        {
            return connection.ExecuteScalar<int>(
                @"SELECT COALESCE(MAX(""Version""), 0) FROM ""dbo"".""VersionBranchReferences"" WHERE ""BranchId"" = @branchId",
                new { branchId });
        }

        public IEnumerable<VersionBranchReference> Query()
        {
            return connection.Query<VersionBranchReference>(@"SELECT * FROM ""dbo"".""VersionBranchReferences""");
        }

        public int GetLastVersion()
        {
            return connection.ExecuteScalar<int>(@"SELECT COALESCE(MAX(""Version""), 0) FROM ""dbo"".""VersionBranchReferences""");
        }
    }

    public class BranchRepository(NpgsqlConnection connection) : IBranchRepository
    {
        public int GetMainId()
        {
            return connection.QuerySingle<int>(@"SELECT ""Id"" FROM ""dbo"".""Branches"" WHERE ""IsMain""");
        }

        public IEnumerable<Branch> Query(bool isMerged)
        {
            return connection.Query<Branch>(@"SELECT * FROM ""dbo"".""Branches"" WHERE ""IsMerged"" = @isMerged", new { isMerged });
        }
    }
}

namespace Sellerix.Storage.DAL.Repository.Base
{
    public interface IStorageReadOnlyRepositoryLibrary : IDisposable
    {
        StorageContext BaseContext { get; }

        T Get<T>();
    }

    public class StorageContext(NpgsqlConnection connection)
    {
        public async Task<List<T>> SqlQueryAsync<T>(string sql, CancellationToken cancellationToken, Dictionary<string, object> parameters)
        {
            IEnumerable<T> rows = await connection.QueryAsync<T>(new CommandDefinition(sql, new DynamicParameters(parameters), cancellationToken: cancellationToken));
            return rows.ToList();
        }
    }

    /// <summary>
    /// One connection for the library's lifetime; Get hands out the repository for each interface.
    /// </summary>
    public class StorageRepositoryLibrary : IStorageReadOnlyRepositoryLibrary
    {
        private readonly NpgsqlConnection _connection;
        private readonly Dictionary<Type, object> _repositories;

        public StorageRepositoryLibrary(string connectionString)
        {
            _connection = new NpgsqlConnection(connectionString);
            _connection.Open();
            VersionBranchReferenceRepository versionBranchReferences = new VersionBranchReferenceRepository(_connection);
            _repositories = new Dictionary<Type, object>
            {
                { typeof(IStoragePairRepository), new StoragePairRepository(_connection) },
                { typeof(IVersionBranchReferenceRepository), versionBranchReferences },
                { typeof(IStorageVersionManagerRepository), versionBranchReferences },
                { typeof(IBranchRepository), new BranchRepository(_connection) },
            };
            BaseContext = new StorageContext(_connection);
        }

        public StorageContext BaseContext { get; }

        public T Get<T>()
        {
            return (T)_repositories[typeof(T)];
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
