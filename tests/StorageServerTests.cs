/*
 * Checks StorageServer. Initialize takes effect only once and registers the StorageInfo data type,
 * whose records round-trip through BinaryWriter and BinaryReader. PreLoadGSI loads each grid at
 * the last version of each merged branch, reports grids that fail on standard error, and leaves
 * the loaded grids in the shared instance cache for GetGrid to return.
 */
using Sellerix.ByteParser;
using Sellerix.ByteParser.DataTypes;
using Sellerix.Storage.DAL.Models;
using Sellerix.Storage.Interfaces;
using Sellerix.Storage.Interfaces.Items;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Sellerix.Storage.Logic.Tests
{
    [Collection("Storage")]
    public class StorageServerTests
    {
        /// <summary>
        /// Grid keys 9000 and 9100, which are also the StoragePairs keys that hold each grid's
        /// value.
        /// </summary>
        private class ItemsGrid() : StorageGrid(9000);

        private class BrokenGrid() : StorageGrid(9100);

        [Fact]
        public void InitializeRegistersStorageInfoOnceForAllCalls()
        {
            // Touching TestDatabase runs its static constructor, which initializes the server with
            // Factory. The later call with a null factory is expected to change nothing.
            TestDatabase.Initialize();
            StorageServer.Initialize(() => null!, null!);

            Assert.Same(TestDatabase.Factory, StorageServer.CreateStorageRepositoryLibrary);

            BaseDataType<StorageInfo> dataType = BaseLibrary.Get<StorageInfo>();
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            // Key 1L << 40 needs more than 32 bits, so a narrower key field would fail this round
            // trip.
            dataType.WriteData(writer, new StorageInfo(1L << 40, 2, 3, "text"));
            dataType.WriteData(writer, new StorageInfo(4, 5, 6, null));
            stream.Position = 0;
            BinaryReader reader = new BinaryReader(stream);

            StorageInfo first = dataType.ReadData(reader);
            StorageInfo second = dataType.ReadData(reader);

            Assert.Equal((1L << 40, (byte)2, (byte)3, "text"), (first.StorageGridKey, first.Type, first.Index, first.Text));
            // A null Text is expected to read back as an empty string.
            Assert.Equal((4L, (byte)5, (byte)6, ""), (second.StorageGridKey, second.Type, second.Index, second.Text));
        }

        [Fact]
        public void PreLoadGSILoadsEachGridAtEachMergedBranchLastVersion()
        {
            // Branches 90 and 95 are merged and end at 93 and 94. Branch 97 is not merged and ends
            // at 96. All three share version 91.
            TestDatabase.AddBranch(90, false, true, 91, 93);
            TestDatabase.AddBranch(95, false, true, 91, 94);
            TestDatabase.AddBranch(97, false, false, 91, 96);
            MemoryStream gridValue = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(gridValue);
            BaseLibrary.Get<StorageInfo>().WriteData(writer, new StorageInfo(9001, 0, 0, "first"));
            BaseLibrary.Get<StorageInfo>().WriteData(writer, new StorageInfo(9002, 0, 1, "second"));
            // Grid 9000's value is two StorageInfo records that name items 9001 and 9002.
            TestDatabase.AddPair(9000, 91, gridValue.ToArray());
            // Grid 9100's value is a single byte, so its preload is expected to fail and be
            // reported, not to stop the other grid.
            TestDatabase.AddPair(9100, 91, new byte[] { 1 });
            TestDatabase.AddPairs(91, 9001, 9002);
            TestDatabase.AddPairs(93, 9001);
            TestDatabase.AddPairs(94, 9002);
            StringWriter errors = new StringWriter();
            TextWriter standardError = Console.Error;
            // Log.Error writes to Console.Error, so redirecting it captures the failure message.
            Console.SetError(errors);

            try
            {
                StorageServer.PreLoadGSI(new[] { typeof(ItemsGrid), typeof(BrokenGrid) });
            }
            finally
            {
                // Restored in finally so that later tests write to the real standard error even if
                // PreLoadGSI throws.
                Console.SetError(standardError);
            }

            Assert.Contains(nameof(BrokenGrid), errors.ToString());
            StorageInstanceCache cache = new StorageInstanceCache();
            // 96 is the last version of an unmerged branch, so no grid is cached for it.
            Assert.False(cache.TryGetInstance(new StorageKey(9000), 96, out _));

            // At 93, branch 90 sees 9001 at 93 and 9002 at 91. At 94, branch 95 sees 9001 at 91
            // and 9002 at 94.
            foreach ((int version, string items) in new[] { (93, "9001:93 9002:91"), (94, "9001:91 9002:94") })
            {
                Assert.True(cache.TryGetInstance(new StorageKey(9000), version, out IBaseStorageItem cached));
                ItemsGrid grid = (ItemsGrid)Storage.GetGrid(typeof(ItemsGrid), version);
                // GetGrid returns the very instance preloaded into the cache, not a new one.
                Assert.Same(cached, grid);
                Assert.Equal(items, string.Join(" ", grid.Items.OrderBy(x => x.Key.Key).Select(x => Encoding.UTF8.GetString(x.Value))));
            }
        }
    }
}
