using System;
using System.Linq;

namespace NORNEZO.Class;

public static class SerialPortSelectionPolicy
{
    /// <summary>
    /// Picks the port for a scan.
    /// selectedPort: the port in use or asked for; selectedManually: the user chose it;
    /// automaticSelection: automatic selection is on; isCurrentDiscoveryRequest: the scan answers the user's refresh.
    /// </summary>
    public static PortSelectionDecision Decide(
        PortDiscoverySnapshot snapshot,
        string? selectedPort,
        bool selectedManually,
        bool automaticSelection,
        bool isCurrentDiscoveryRequest)
    {
        // Without USB metadata no port counts as known, so a refresh cannot pick one.
        var known = snapshot.MetadataAvailable
            ? snapshot.Ports.Where(p => p.IsKnownUsbAdapter).ToArray()
            : Array.Empty<COMPortScanner.PortDescription>();

        // A refresh asks for the detected adapter, even over a manual choice.
        if (isCurrentDiscoveryRequest && known.Length == 1)
            return new PortSelectionDecision(known[0], PortSelectionReason.Automatic);

        // Port names compare case-insensitively; a selected port missing from this scan gives
        // null.
        var chosen = selectedPort is null ? null : snapshot.Ports.FirstOrDefault(p =>
            string.Equals(p.PortName, selectedPort, StringComparison.OrdinalIgnoreCase));
        if (selectedManually && chosen is not null)
            return new PortSelectionDecision(chosen, PortSelectionReason.Manual);

        // A manual choice that disappeared, or automatic selection switched off: the user picks.
        if (!isCurrentDiscoveryRequest && (selectedManually || !automaticSelection))
            return new PortSelectionDecision(null, PortSelectionReason.ManualRequired);

        // Reached on a refresh without exactly one known adapter, or when automatic selection is
        // on and nothing was chosen by hand.
        if (!snapshot.MetadataAvailable)
            return new PortSelectionDecision(null, PortSelectionReason.MetadataUnavailable);

        // Among several known adapters none is guessed; the user picks.
        return known.Length switch
        {
            1 => new PortSelectionDecision(known[0], PortSelectionReason.Automatic),
            0 => new PortSelectionDecision(null, PortSelectionReason.None),
            _ => new PortSelectionDecision(null, PortSelectionReason.MultipleMatches),
        };
    }
}
