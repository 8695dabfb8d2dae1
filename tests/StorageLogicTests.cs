/*
 * Checks StorageLogic.SyncStorageAsync on two branches that share one version. It verifies which
 * values a sync returns, that nothing is returned when the caller is already current, and that an
 * unknown branch throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Sellerix.Storage.Logic.Tests
{
    [Collection("Storage")]
    public class StorageLogicTests
    {
        [Fact]
        public async Task SyncStorageReturnsNewestValuesOfTheBranchVersionsFromTheGivenOne()
        {
            // Branch 10 has versions 11, 12 and 13, while branch 20 shares 11 and adds 14, whose
            // rows must stay out of branch 10's sync.
            TestDatabase.AddBranch(10, false, false, 11, 12, 13);
            TestDatabase.AddBranch(20, false, false, 11, 14);
            TestDatabase.AddPairs(11, 0x101, 0x202);
            TestDatabase.AddPairs(12, 0x101, 0x102, 0x305);
            TestDatabase.AddPairs(13, 0x101, 0x405);
            TestDatabase.AddPairs(14, 0x102, 0x203);

            // From 12 on, branch 10's versions are 12 and 13. Key 0x101 is newest at 13 ("257:13")
            // and 0x102 at 12 ("258:12"). 0x202 exists only at 11, and the keys 0x305 and 0x405
            // are left out when the set { 5 } is passed.
            Tuple<Dictionary<long, byte[]>, int>? changed = await StorageLogic.SyncStorageAsync(10, 12, new HashSet<byte> { 5 }, CancellationToken.None);
            // 13 is branch 10's last version, so Item1 comes back null while Item2 still reports
            // 13.
            Tuple<Dictionary<long, byte[]>, int>? current = await StorageLogic.SyncStorageAsync(10, 13, null, CancellationToken.None);

            Assert.Equal(13, changed!.Item2);
            Assert.Equal("257:13 258:12", string.Join(" ", changed.Item1.OrderBy(x => x.Key).Select(x => Encoding.UTF8.GetString(x.Value))));
            Assert.Null(current!.Item1);
            Assert.Equal(13, current.Item2);
            // ThrowsAsync needs exactly Exception, not a subclass, for branch 99, which has no
            // versions.
            await Assert.ThrowsAsync<Exception>(() => StorageLogic.SyncStorageAsync(99, 0, null, CancellationToken.None));
        }
    }
}
