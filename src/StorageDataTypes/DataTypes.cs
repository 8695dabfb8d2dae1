/*
 * Init registers the StorageInfo serializer in the shared BaseLibrary so StorageInfo values can be
 * parsed.
 */
using Sellerix.ByteParser;
using Sellerix.Storage.DAL.Models;

namespace Sellerix.Storage.Logic.StorageDataTypes
{
    public static class DataTypes
    {
        public static void Init()
        {
            BaseLibrary.Add(new StorageInfoDataType());
        }
    }
}
