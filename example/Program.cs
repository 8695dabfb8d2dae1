/*
 * Connects the storage server to the PostgreSQL database named by STORAGE_DB, or a local default,
 * and preloads the example grid. It then prints that grid's items as UTF-8 text at the version the
 * main-branch resolver picks. Finally it asks StorageLogic.SyncStorageAsync for the main branch's
 * values changed since a version taken from the command line, and prints them as hex. Initialize
 * runs first because it supplies the repository factory and the persistence and cache pair that
 * every later call reads through.
 */
using Sellerix.Storage.DAL.Repository;
using Sellerix.Storage.DAL.Repository.Base;
using Sellerix.Storage.Interfaces;
using Sellerix.Storage.Interfaces.Items;
using Sellerix.Storage.Logic;
using Sellerix.Storage.Logic.VersionResolvers;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.Storage.Example
{
    /// <summary>
    /// The grid of example/data.sql: its value lists the keys of its items.
    /// </summary>
    public class ExampleGrid() : StorageGrid(100);

    public static class Program
    {
        /// <summary>
        /// Prints the grid's items (text) at the main branch's version, then the values (hex) that the
        /// main branch changed from the version given as the first argument (0 when none).
        /// </summary>
        public static async Task Main(string[] args)
        {
            // The same default connection string as the test database, so both run against one
            // local server unless STORAGE_DB is set.
            string connectionString = Environment.GetEnvironmentVariable("STORAGE_DB") ?? "Host=localhost;Port=55432;Username=postgres;Database=storage";
            StorageServer.Initialize(
                () => new StorageRepositoryLibrary(connectionString),
                new StorageItemInstance(new StoragePersistence(), new StorageInstanceCache()));

            int version = new MainBranchStorageVersionResolver().ResolveVersion();
            // Preloading fills the instance cache, so GetGrid below can return an already loaded
            // grid for that version.
            StorageServer.PreLoadGSI(new[] { typeof(ExampleGrid) });

            Console.WriteLine($"Grid {typeof(ExampleGrid).Name} at version {version}:");
            foreach (KeyValuePair<IStorageKey, byte[]> item in ((ExampleGrid)Storage.GetGrid(typeof(ExampleGrid), version)).Items)
            {
                Console.WriteLine($"  {item.Key.Key} = {Encoding.UTF8.GetString(item.Value)}");
            }

            int mainBranchId;
            // Disposing the library closes its connection as soon as the main branch id is read.
            using (IStorageReadOnlyRepositoryLibrary repo = StorageServer.CreateStorageRepositoryLibrary())
            {
                mainBranchId = repo.Get<IBranchRepository>().GetMainId();
            }

            // A non-numeric first argument makes int.Parse throw a FormatException.
            int fromVersion = args.Length > 0 ? int.Parse(args[0]) : 0;
            Tuple<Dictionary<long, byte[]>, int>? sync = await StorageLogic.SyncStorageAsync(mainBranchId, fromVersion, null, CancellationToken.None);

            // Item1 is null when nothing changed after fromVersion, so the loop falls back to an
            // empty dictionary.
            Console.WriteLine($"Synced from version {fromVersion} to {sync!.Item2}:");
            foreach (KeyValuePair<long, byte[]> pair in sync.Item1 ?? new Dictionary<long, byte[]>())
            {
                Console.WriteLine($"  {pair.Key} = {Convert.ToHexString(pair.Value)}");
            }
        }
    }
}
