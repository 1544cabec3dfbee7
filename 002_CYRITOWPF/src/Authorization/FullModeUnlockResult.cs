/*
 * Pairs an unlock status with a retry delay; Success checks only the status.
 */
using System;

namespace NORNEZO.Authorization;

public readonly record struct FullModeUnlockResult(
    FullModeUnlockStatus Status,
    TimeSpan RetryAfter)
{
    public bool Success => Status == FullModeUnlockStatus.Success;
}
