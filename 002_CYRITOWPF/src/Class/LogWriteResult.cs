namespace NORNEZO.Class;

/// <summary>
/// Outcome of an operation-log write: Saved is false when the entry could not be written.
/// </summary>
public sealed record LogWriteResult(bool Saved);
