// Stand-in for the Sellerix.Storage.Interfaces assembly and its storage framework: keys, the
// persistence and instance cache contracts, grids of StorageInfo records and the static Storage
// that hands out grids through the instance given to Init.
using Sellerix.ByteParser;
using Sellerix.ByteParser.DataTypes;
using Sellerix.Storage.DAL.Models;
using Sellerix.Storage.Interfaces;
using Sellerix.Storage.Interfaces.Items;
using System;
using System.Collections.Generic;
using System.IO;

namespace Sellerix.Storage.Interfaces
{
    public interface IStorageKey
    {
        long Key { get; }
    }

    public record StorageKey(long Key) : IStorageKey;

    public interface IStoragePersistence
    {
        byte[] LoadKey(IStorageKey key, int version);

        void Remove(long key);

        void Clear();

        int GetVersion();

        int GetVersion(IStorageKey key, int version);

        IDictionary<IStorageKey, int> GetVersions(HashSet<IStorageKey> keys, int version);

        Dictionary<IStorageKey, byte[]> LoadKeys(IDictionary<IStorageKey, int> keyVersions);
    }

    public interface IStorageInstanceCache
    {
        bool TryGetInstance(IStorageKey key, int version, out IBaseStorageItem obj);

        T Add<T>(IStorageKey key, int version, T item) where T : IBaseStorageItem;

        void Clear();
    }

    public interface IStorageItemInstance
    {
        IStoragePersistence Persistence { get; }

        IStorageInstanceCache InstanceCache { get; }
    }

    public record StorageItemInstance(IStoragePersistence Persistence, IStorageInstanceCache InstanceCache) : IStorageItemInstance;
}

// Sellerix.Storage rather than Sellerix.Storage.Interfaces: from the library's namespace a plain
// `Storage` finds the namespace Sellerix.Storage before any using, so the class must be its member.
namespace Sellerix.Storage
{
    public static class Storage
    {
        public static IStorageItemInstance Instance { get; private set; } = null!;

        public static void Init(IStorageItemInstance instance, string defaultLanguage)
        {
            Instance = instance;
        }

        /// <summary>
        /// The instance cache's grid of this type at this version, else a new one added to it.
        /// </summary>
        public static object GetGrid(Type type, int version)
        {
            StorageGrid grid = (StorageGrid)Activator.CreateInstance(type)!;

            if (Instance.InstanceCache.TryGetInstance(grid, version, out IBaseStorageItem cached))
            {
                return cached;
            }

            grid.Version = version;
            return Instance.InstanceCache.Add(grid, version, grid);
        }
    }
}

namespace Sellerix.Storage.Interfaces.Items
{
    public interface IBaseStorageItem
    {
        void PreLoad();
    }

    /// <summary>
    /// A grid's own value is a run of StorageInfo records, each naming one item's key.
    /// </summary>
    public abstract class StorageGrid(long key) : IBaseStorageItem, IStorageKey
    {
        public long Key { get; } = key;

        public int Version { get; set; }

        public Dictionary<IStorageKey, byte[]> Items { get; private set; } = new Dictionary<IStorageKey, byte[]>();

        public void PreLoad()
        {
            IStoragePersistence persistence = Storage.Instance.Persistence;
            BaseDataType<StorageInfo> infoDataType = BaseLibrary.Get<StorageInfo>();
            HashSet<IStorageKey> itemKeys = new HashSet<IStorageKey>();

            using (BinaryReader reader = new BinaryReader(new MemoryStream(persistence.LoadKey(this, persistence.GetVersion(this, Version)))))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    itemKeys.Add(new StorageKey(infoDataType.ReadData(reader).StorageGridKey));
                }
            }

            Items = persistence.LoadKeys(persistence.GetVersions(itemKeys, Version));
        }
    }
}
