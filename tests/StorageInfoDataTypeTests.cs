/*
 * Checks that StorageInfoDataType compares all four fields: an equal copy is unchanged, and
 * altering any single field counts as a change.
 */
using Sellerix.Storage.DAL.Models;
using Sellerix.Storage.Logic.StorageDataTypes;
using Xunit;

namespace Sellerix.Storage.Logic.Tests
{
    public class StorageInfoDataTypeTests
    {
        [Fact]
        public void IsObjectsChangedSeesEachField()
        {
            StorageInfoDataType dataType = new StorageInfoDataType();
            StorageInfo info = new StorageInfo(1, 2, 3, "a");

            // A separate object with the same values gives false, so the comparison is by value,
            // not by reference.
            Assert.False(dataType.IsObjectsChanged(info, new StorageInfo(1, 2, 3, "a")));
            Assert.True(dataType.IsObjectsChanged(info, new StorageInfo(9, 2, 3, "a")));
            Assert.True(dataType.IsObjectsChanged(info, new StorageInfo(1, 9, 3, "a")));
            Assert.True(dataType.IsObjectsChanged(info, new StorageInfo(1, 2, 9, "a")));
            Assert.True(dataType.IsObjectsChanged(info, new StorageInfo(1, 2, 3, "b")));
        }
    }
}
