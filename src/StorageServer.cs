/*
 * The static entry point that wires up the storage layer and warms its caches. Initialize stores
 * the repository factory and initializes Storage, and every other class here opens repository
 * libraries through that factory, so Initialize must run first. PreLoadGSI then finds the merged
 * branches and the latest version of each one. It preloads every given grid type at that version
 * in parallel and logs timings at each level.
 */
using Sellerix.Storage.DAL.Repository.Base;
using Sellerix.Storage.Interfaces;
using System;
using Sellerix.Storage.Logic.StorageDataTypes;
using Sellerix.Logger;
using Sellerix.Storage.DAL.Repository;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Sellerix.Storage.Interfaces.Items;

namespace Sellerix.Storage.Logic
{
    public static class StorageServer
    {
        private static bool _initialized;

        /// <summary>
        /// This factory is used by every persistence and logic class to open a short-lived
        /// repository library, and each caller disposes what it opens. It stays null until
        /// Initialize runs.
        /// </summary>
        public static Func<IStorageReadOnlyRepositoryLibrary> CreateStorageRepositoryLibrary { get; private set; }

        public static void Initialize(Func<IStorageReadOnlyRepositoryLibrary> createStorageRepositoryLibrary, IStorageItemInstance storageInstance, string defaultLanguage = "EN")
        {
            // Later calls return at once, so the factory, instance and language from the first
            // successful call stay in effect.
            if (_initialized)
            {
                return;
            }

            DataTypes.Init();

            CreateStorageRepositoryLibrary = createStorageRepositoryLibrary;

            Log.Info($"Storage : Initialize");

            Storage.Init(storageInstance, defaultLanguage);

            Log.Info($"Storage : Initialized");

            // The flag is set only after Storage.Init returns, so if initialization throws, a
            // later call tries the whole sequence again.
            _initialized = true;
        }

        /// <summary>
        /// The grid types must implement IBaseStorageItem, because each grid is cast to it before
        /// PreLoad is called.
        /// </summary>
        public static void PreLoadGSI(Type[] gridTypes)
        {
            var stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
            Log.Info($"Init - storage pre-load: query start");

            using IStorageReadOnlyRepositoryLibrary repo = CreateStorageRepositoryLibrary();
            List<int> branchIds = repo
                .Get<IBranchRepository>()
                .Query(isMerged: true)
                .Select(x => x.Id)
                .ToList();

            // Gives each merged branch its highest referenced version, for example branch 3 with
            // versions 10, 14 and 12 maps to 14.
            Dictionary<int, int> branchesVersions = repo
                .Get<IVersionBranchReferenceRepository>()
                .Query()
                .Where(x => branchIds.Contains(x.BranchId))
                .GroupBy(x => x.BranchId)
                .ToDictionary(x => x.Key, x => x.Max(y => y.Version));

            Log.Info("Init - storage pre-load: query end, time: {0}", stopWatch.ElapsedMilliseconds);
            Log.Info($"Init - storage pre-load: load in cache start");
            stopWatch.Restart();

            // Branches run in parallel, and inside each branch the grid types run in parallel too,
            // so grids from different branches load at the same time.
            Parallel.ForEach(branchesVersions, branchVersion =>
            {
                var branchStopWatch = new System.Diagnostics.Stopwatch();
                branchStopWatch.Start();

                Log.Info("Init - storage pre-load: load in cache by branch [{0}], version {1} start", branchVersion.Key, branchVersion.Value);

                Parallel.ForEach(gridTypes, type =>
                {
                    var gridStopWatch = new System.Diagnostics.Stopwatch();
                    gridStopWatch.Start();
                    Log.Info("Init - storage pre-load: load in cache by branch [{0}], version {1}, grid '{2}' start", branchVersion.Key, branchVersion.Value, type.Name);

                    try
                    {
                        ((IBaseStorageItem)Storage.GetGrid(type, branchVersion.Value)).PreLoad();
                        gridStopWatch.Stop();
                        Log.Info("Init - storage pre-load: loaded in cache - branch: [{0}], version: {1}, grid '{2}' end, time: {3}", branchVersion.Key, branchVersion.Value, type.Name, gridStopWatch.ElapsedMilliseconds);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Storage.PreLoad parallel task failed. Grid type={0}. Exception: {1}", type.Name, e);
                    }

                });

                branchStopWatch.Stop();
                Log.Info("Init - storage pre-load: load in cache by branch [{0}], version {1} end, time: {2}", branchVersion.Key, branchVersion.Value, branchStopWatch.ElapsedMilliseconds);
            });

            stopWatch.Stop();
            Log.Info("Init - storage pre-load: load in cache end, time: {0}", stopWatch.ElapsedMilliseconds);
        }
    }
}
