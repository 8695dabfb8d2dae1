/*
 * A version resolver that always throws when ResolveVersion is called, so any code still asking it
 * for a version fails at once.
 */
namespace Sellerix.Storage.Logic.VersionResolvers
{
    public class AsyncLocalStorageVersionResolver : IStorageVersionResolver
    {
        public int ResolveVersion()
        {
            throw new System.Exception("ThrowExceptionStorageVersionResolver. " +
                $"Detected usage obsoleted logic related to 'Storage.Version'");
        }
    }
}
