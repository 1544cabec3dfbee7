namespace NORNEZO.Class;

/// <summary>
/// USB serial adapters the controller is reached through. The code drives the adapter through FTDI's D2XX driver
/// ("CYRITO FTDI"), so an adapter counts as known by FTDI's vendor ID; the code names no product ID, so any is accepted.
/// </summary>
public static class KnownUsbAdapters
{
    private const ushort FtdiVendorId = 0x0403;

    public static bool Matches(ushort? vendorId, ushort? productId)
    {
        // productId is not checked, so any FTDI device matches; a null vendorId never matches.
        return vendorId == FtdiVendorId;
    }
}
