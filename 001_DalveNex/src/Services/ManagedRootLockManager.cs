/*
 * Keeps callers from working on the same directory roots at once by holding an open, unshared
 * handle on one lock file per root. AcquireAsync hashes each resolved root into an identity that
 * ignores letter case, drops duplicates and sorts the identities. It then opens the lock files one
 * by one, retrying on IOException until one deadline for the whole set passes. The open streams go
 * to a LockLease, and disposing the lease closes them in reverse order. A failure partway through
 * closes any streams already opened before the error propagates.
 */
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;

namespace DalveNex.Services;

internal sealed class ManagedRootLockManager : IManagedRootLockManager
{
    private readonly string _lockDirectory;
    private readonly TimeSpan _retryDelay;
    private readonly Action<string>? _contentionObserved;
    /// <summary>
    /// This is the time allowed for the whole set of roots, not for each root. It defaults to 30
    /// seconds, and a zero value would fail on the first contention.
    /// </summary>
    private readonly TimeSpan _acquisitionTimeout;
    private readonly TimeProvider _timeProvider;

    public ManagedRootLockManager()
        : this(Path.Combine(Path.GetTempPath(), "dalvenex", "locks"), TimeSpan.FromMilliseconds(50)) { }

    internal ManagedRootLockManager(
        string lockDirectory,
        TimeSpan retryDelay,
        Action<string>? contentionObserved = null,
        TimeSpan? acquisitionTimeout = null,
        TimeProvider? timeProvider = null)
    {
        if (retryDelay <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(retryDelay));
        if (acquisitionTimeout.HasValue && acquisitionTimeout.Value <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(acquisitionTimeout));
        // A relative lockDirectory is resolved once, against the current directory at construction
        // time.
        _lockDirectory = Path.GetFullPath(lockDirectory);
        _retryDelay = retryDelay;
        _contentionObserved = contentionObserved;
        _acquisitionTimeout = acquisitionTimeout ?? TimeSpan.FromSeconds(30);
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<IDisposable> AcquireAsync(IEnumerable<string> roots, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(roots);
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(_lockDirectory);

        // Two roots that differ only in letter case hash to the same identity, and GroupBy keeps
        // one of them. Sorting by identity gives every caller the same lock order, so two callers
        // with overlapping sets cannot each hold one lock while waiting for the other.
        var requests = roots
            .Select(ManagedPathIdentity.ResolvePhysicalPath)
            .Select(path => new LockRequest(path, CreateIdentity(path)))
            .GroupBy(request => request.Identity, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(request => request.Identity, StringComparer.Ordinal)
            .ToArray();
        var handles = new List<FileStream>(requests.Length);
        // All requests share one start time. If the first lock takes 25 of 30 seconds, the later
        // locks have about 5 seconds left.
        var acquisitionStarted = _timeProvider.GetUtcNow();

        try
        {
            foreach (var request in requests)
            {
                var lockPath = Path.Combine(_lockDirectory, request.Identity + ".lock");
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // FileShare.None makes any second open of this file fail with IOException
                        // while this handle stays open. OpenOrCreate reuses lock files left from
                        // earlier runs.
                        handles.Add(new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
                        break;
                    }
                    catch (IOException failure)
                    {
                        // Any IOException from the open counts as contention, and the observer
                        // sees every failed attempt.
                        _contentionObserved?.Invoke(request.PhysicalPath);
                        // The deadline is checked only after a failure, so the total wait can pass
                        // the timeout by up to one retry delay.
                        if (_timeProvider.GetUtcNow() - acquisitionStarted >= _acquisitionTimeout)
                        {
                            throw new TimeoutException(
                                $"Timed out acquiring managed-root lock for " +
                                $"'{request.PhysicalPath}' at '{Path.GetFullPath(lockPath)}'.",
                                failure);
                        }
                        await Task.Delay(_retryDelay, _timeProvider, cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            return new LockLease(handles);
        }
        catch (Exception failure)
        {
            // Timeout and cancellation also land here, so the handles already held are released.
            var releaseFailures = ReleaseAll(handles);
            if (releaseFailures.Count > 0)
            {
                throw new AggregateException(
                    "Managed-root lock acquisition and handle release both failed.",
                    [failure, .. releaseFailures]);
            }
            // Rethrows the original exception while keeping its stack trace.
            ExceptionDispatchInfo.Capture(failure).Throw();
            throw;
        }
    }

    /// <summary>
    /// The path is upper-cased before hashing, so letter case does not change the identity. The hex
    /// SHA-256 result is 64 characters with no path separators.
    /// </summary>
    private static string CreateIdentity(string physicalPath)
    {
        var canonical = physicalPath.ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    private static IReadOnlyList<Exception> ReleaseAll(IEnumerable<FileStream> handles)
    {
        var failures = new List<Exception>();
        // Disposes the handles in reverse order and collects failures instead of stopping, so
        // every handle gets a Dispose attempt.
        foreach (var handle in handles.Reverse())
        {
            try { handle.Dispose(); }
            catch (Exception failure) { failures.Add(failure); }
        }
        return failures;
    }

    private sealed record LockRequest(string PhysicalPath, string Identity);

    private sealed class LockLease : IDisposable
    {
        private List<FileStream>? _handles;

        public LockLease(List<FileStream> handles) => _handles = handles;

        public void Dispose()
        {
            // Setting the list to null means only the first call releases the handles. Later or
            // concurrent calls return at once, even when the first call threw.
            var handles = Interlocked.Exchange(ref _handles, null);
            if (handles == null) return;
            var releaseFailures = ReleaseAll(handles);
            if (releaseFailures.Count > 0)
            {
                throw new AggregateException(
                    "One or more managed-root lock handles could not be released.",
                    releaseFailures);
            }
        }
    }
}
