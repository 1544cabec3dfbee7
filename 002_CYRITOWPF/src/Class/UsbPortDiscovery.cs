/*
 * Builds a list of COM port descriptions, starting from the ports the serial layer reports, each
 * with a default description. It then asks WMI for Plug and Play entities whose names end in
 * "(COMn)". For each matching port it replaces the default with a description carrying the device
 * name, the PnP ID and any USB vendor and product IDs. The flag in the returned snapshot is true
 * only when the WMI query finished; after a WMI, access or COM failure the collected entries come
 * back with false.
 */
using NORNEZO.Interface;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using static NORNEZO.Class.COMPortScanner;

namespace NORNEZO.Class
{
    internal static class UsbPortDiscovery
    {
        internal static PortDiscoverySnapshot Scan()
        {
            // Duplicates that differ only in case are dropped, and the rest are sorted by port
            // number, so "COM10" comes after "COM2". The case-insensitive dictionary lets a WMI
            // name such as "com5" find its entry.
            var names = SerialPortInterface.GetPortsAvailable()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(PortNumber)
                .ToDictionary(name => name, GeneratePortDescription, StringComparer.OrdinalIgnoreCase);
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "root\\CIMV2",
                    "SELECT Name, PNPDeviceID, HardwareID, Status FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'",
                    new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(3), ReturnImmediately = false });
                using var collection = searcher.Get();
                foreach (ManagementObject device in collection)
                {
                    using (device)
                    {
                        var name = device["Name"] as string;
                        // The port is taken from a trailing "(COMn)", so "USB Serial Port (COM5)"
                        // gives "COM5". Devices on ports the serial layer did not list are
                        // skipped.
                        var match = Regex.Match(name ?? "", @"\((COM[0-9]+)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                        if (!match.Success || !names.ContainsKey(match.Groups[1].Value))
                            continue;
                        var status = device["Status"] as string;
                        // A missing or empty status counts as usable; any status other than OK
                        // leaves the port with its default description.
                        if (!string.IsNullOrEmpty(status) && !string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase))
                            continue;
                        var identity = device["PNPDeviceID"] as string ?? "";
                        var hardwareIds = device["HardwareID"] as string[] ?? Array.Empty<string>();
                        names[match.Groups[1].Value] = Describe(match.Groups[1].Value, name ?? "", identity, hardwareIds);
                    }
                }
                return new PortDiscoverySnapshot(names.Values.ToArray(), true);
            }
            catch (ManagementException)
            {
                // Entries replaced before the failure stay in the result.
                return new PortDiscoverySnapshot(names.Values.ToArray(), false);
            }
            catch (UnauthorizedAccessException)
            {
                return new PortDiscoverySnapshot(names.Values.ToArray(), false);
            }
            catch (COMException)
            {
                return new PortDiscoverySnapshot(names.Values.ToArray(), false);
            }
        }

        internal static PortDescription Describe(string port, string name, string identity, IEnumerable<string> hardwareIds)
        {
            ushort? vid = default;
            ushort? pid = default;
            // The PnP device ID is tried first, then each hardware ID in turn. The first one that
            // yields both IDs wins; otherwise both stay null.
            foreach (var id in new[] { identity }.Concat(hardwareIds))
            {
                if (TryParseUsbIds(id, out var foundVid, out var foundPid))
                {
                    vid = foundVid;
                    pid = foundPid;
                    break;
                }
            }
            // The fourth argument tells whether the device name contains a fixed marker text,
            // ignoring case; the port type is always left unrecognized here.
            return new PortDescription(
                port.ToUpperInvariant(),
                name,
                identity,
                name.Contains("CYRITO FTDI", StringComparison.OrdinalIgnoreCase),
                PortDescription.PortType.TYPE_UNRECOGNIZED) { VendorId = vid, ProductId = pid };
        }

        internal static bool TryParseUsbIds(string? identity, out ushort vendor, out ushort product)
        {
            vendor = product = 0;
            const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            // Each token must be exactly four hex digits and bounded by the string ends or by \, &
            // or +. For example "USB\VID_1234&PID_ABCD\0001" gives 0x1234 and 0xABCD, while
            // "VID_12345" does not match. Both outputs are 0 when either token is missing.
            var vidMatch = Regex.Match(identity ?? "", @"(?:^|[\\&+])VID_([0-9A-F]{4})(?=$|[\\&+])", options);
            var pidMatch = Regex.Match(identity ?? "", @"(?:^|[\\&+])PID_([0-9A-F]{4})(?=$|[\\&+])", options);
            return vidMatch.Success && pidMatch.Success
                && ushort.TryParse(vidMatch.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out vendor)
                && ushort.TryParse(pidMatch.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out product);
        }

        private static int PortNumber(string name)
        {
            // Names that are not "COM" followed by an integer sort last through int.MaxValue.
            return name.Length > 3 && name.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && int.TryParse(name.AsSpan(3), out var number)
                ? number
                : int.MaxValue;
        }
    }
}
