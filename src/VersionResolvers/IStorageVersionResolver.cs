/*
 * A contract that supplies the current storage version number as an int.
 */
namespace Sellerix.Storage.Logic.VersionResolvers
{
    public interface IStorageVersionResolver
    {
        int ResolveVersion();
    }
}
