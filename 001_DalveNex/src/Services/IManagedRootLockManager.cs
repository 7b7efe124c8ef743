/*
 * Contract that asynchronously acquires a lock over several root paths and returns an IDisposable
 * for it.
 */
namespace DalveNex.Services;

internal interface IManagedRootLockManager
{
    Task<IDisposable> AcquireAsync(IEnumerable<string> roots, CancellationToken cancellationToken = default);
}
