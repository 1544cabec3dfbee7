using System;

namespace NORNEZO.Class;

/// <summary>
/// The parameter-set library file cannot be read or written, or the change asked of it is not possible.
/// The message is meant for the user.
/// </summary>
public class PresetLibraryException : Exception
{
    /// <summary>
    /// innerException keeps the I/O or JSON error behind the user message.
    /// </summary>
    public PresetLibraryException(string message, Exception innerException = null)
        : base(message, innerException)
    {
    }
}
