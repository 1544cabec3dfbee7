namespace NORNEZO.View
{
    /// <summary>
    /// Severity of a parameter read outcome (colour of the status banner).
    /// </summary>
    public enum ReadStatusSeverity
    {
        Success,
        Warning,
        Error
    }
}
