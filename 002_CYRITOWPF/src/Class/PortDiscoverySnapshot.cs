using System.Collections.Generic;

namespace NORNEZO.Class;

/// <summary>
/// One scan of the serial ports. MetadataAvailable is false when the USB details (WMI) could not be read;
/// SuggestedSelectionRequest carries the refresh request the scan answers (MainWindow._portSelectionVersion).
/// </summary>
public sealed record PortDiscoverySnapshot(IReadOnlyList<COMPortScanner.PortDescription> Ports, bool MetadataAvailable)
{
    /// <summary>
    /// Null when no refresh request is attached to the scan.
    /// </summary>
    public long? SuggestedSelectionRequest { get; init; }
}
