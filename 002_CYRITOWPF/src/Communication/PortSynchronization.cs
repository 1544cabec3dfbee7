using System.Threading;
using System.Threading.Tasks;

namespace NORNEZO.Communication;

/// <summary>
/// One lock for the whole serial conversation: a reader or writer holds it from its first frame to its last answer.
/// A named owner can only be released by the same name; <see cref="TryUnlock"/> does nothing when the lock is free.
/// </summary>
internal static class PortSynchronization
{
    /// <summary>
    /// With a count of 1 and a maximum of 1, at most one holder exists at a time.
    /// </summary>
    private static readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Makes the owner check and the Release one step, so two concurrent TryUnlock calls cannot
    /// both release.
    /// </summary>
    private static readonly object _gate = new();
    private static string? _owner;

    public static async Task LockAsync(string owner = "")
    {
        await _semaphore.WaitAsync().ConfigureAwait(false);
        lock (_gate)
            _owner = owner;
    }

    public static void TryUnlock(string owner = "")
    {
        lock (_gate)
        {
            // A count other than 0 means the lock is free. Releasing a free SemaphoreSlim past its
            // maximum would throw SemaphoreFullException.
            if (_semaphore.CurrentCount != 0 || _owner != owner)
                return;
            _owner = null;
            _semaphore.Release();
        }
    }
}
