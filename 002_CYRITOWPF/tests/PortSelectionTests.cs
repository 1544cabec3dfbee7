/*
 * Tests SerialPortSelectionPolicy.Decide on hand-built discovery snapshots. Each test builds ports
 * with Port, runs Decide with automatic selection on, and checks the returned reason and port. The
 * cases are one port with a vendor ID, two such ports, a snapshot without metadata, and a manual
 * choice that is either still present or gone.
 */
using NORNEZO.Class;
using Xunit;

namespace CYRITO.Tests;

public class PortSelectionTests
{
    /// <summary>
    /// Ports given a vendor ID also get product ID 0x6001. Ports without one get neither, and that
    /// is the only thing that tells them apart in these snapshots.
    /// </summary>
    static COMPortScanner.PortDescription Port(string name, ushort? vendorId = null) =>
        new(name, "", "", false) { VendorId = vendorId, ProductId = vendorId is null ? null : (ushort)0x6001 };

    /// <summary>
    /// Automatic selection is always on and the call is never flagged as the current discovery
    /// request. Only the snapshot, the stored name and the manual flag change between tests.
    /// </summary>
    static PortSelectionDecision Decide(PortDiscoverySnapshot snapshot, string? selected = null, bool manual = false) =>
        SerialPortSelectionPolicy.Decide(snapshot, selected, manual, automaticSelection: true, isCurrentDiscoveryRequest: false);

    [Fact]
    public void OneKnownAdapterIsSelectedAutomatically()
    {
        var decision = Decide(new PortDiscoverySnapshot(new[] { Port("COM1"), Port("COM3", 0x0403) }, true));

        Assert.Equal(PortSelectionReason.Automatic, decision.Reason);
        Assert.Equal("COM3", decision.Port?.PortName);
    }

    [Fact]
    public void TwoKnownAdaptersLeaveTheChoiceToTheUser()
    {
        var decision = Decide(new PortDiscoverySnapshot(new[] { Port("COM3", 0x0403), Port("COM4", 0x0403) }, true));

        Assert.Equal(new PortSelectionDecision(null, PortSelectionReason.MultipleMatches), decision);
    }

    [Fact]
    public void WithoutMetadataNoPortIsChosen()
    {
        // The second snapshot argument, false, marks metadata as missing. Even a single port then
        // gives no choice.
        var decision = Decide(new PortDiscoverySnapshot(new[] { Port("COM3") }, false));

        Assert.Equal(new PortSelectionDecision(null, PortSelectionReason.MetadataUnavailable), decision);
    }

    [Fact]
    public void ManualChoiceStillPresentIsKept()
    {
        // The stored name is "com1" in lower case, yet COM1 is returned, so the manual match
        // ignores case.
        var decision = Decide(new PortDiscoverySnapshot(new[] { Port("COM1"), Port("COM3", 0x0403) }, true), "com1", manual: true);

        Assert.Equal(PortSelectionReason.Manual, decision.Reason);
        Assert.Equal("COM1", decision.Port?.PortName);
    }

    [Fact]
    public void ManualChoiceThatDisappearedAsksForANewChoice()
    {
        var decision = Decide(new PortDiscoverySnapshot(new[] { Port("COM3", 0x0403) }, true), "COM1", manual: true);

        Assert.Equal(new PortSelectionDecision(null, PortSelectionReason.ManualRequired), decision);
    }
}
