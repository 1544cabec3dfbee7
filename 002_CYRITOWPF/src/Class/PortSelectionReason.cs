namespace NORNEZO.Class;

public enum PortSelectionReason
{
    /// <summary>No known adapter among the ports.</summary>
    None,
    Automatic,
    Manual,
    MultipleMatches,
    MetadataUnavailable,
    /// <summary>
    /// The manual choice is gone, or automatic selection is off.
    /// </summary>
    ManualRequired,
}
