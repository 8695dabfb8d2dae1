/*
 * Tests two storage version resolvers: a main-branch resolver built without arguments keeps its
 * first answer, one built with 0 sees new versions at once, and a fresh async-local resolver
 * throws.
 */
using Sellerix.Storage.Logic.VersionResolvers;
using System;
using Xunit;

namespace Sellerix.Storage.Logic.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one at a time, so these TestDatabase changes don't
    /// interleave with other Storage tests.
    /// </summary>
    [Collection("Storage")]
    public class VersionResolverTests
    {
        [Fact]
        public void MainBranchResolverCachesTheLastVersionForTheGivenSeconds()
        {
            TestDatabase.AddBranch(60, true, false, 61, 62);
            TestDatabase.AddBranch(65, false, false, 61, 64);
            MainBranchStorageVersionResolver cached = new MainBranchStorageVersionResolver();
            MainBranchStorageVersionResolver uncached = new MainBranchStorageVersionResolver(0);

            Assert.Equal(62, cached.ResolveVersion());
            Assert.Equal(62, uncached.ResolveVersion());
            // Once 63 is added, only the resolver built with 0 returns it; the default one still
            // returns 62.
            TestDatabase.AddBranch(60, true, false, 63);
            Assert.Equal(62, cached.ResolveVersion());
            Assert.Equal(63, uncached.ResolveVersion());
        }

        [Fact]
        public void AsyncLocalResolverThrows()
        {
            Assert.Throws<Exception>(() => new AsyncLocalStorageVersionResolver().ResolveVersion());
        }
    }
}
