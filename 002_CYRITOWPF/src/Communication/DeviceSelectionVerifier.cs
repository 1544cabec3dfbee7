/*
 * Checks whether the device on a port is the model the user selected, by reading its name and
 * mapping that name to a model. Only models that use the named serial protocol are checked; all
 * others give NotRequired. A failed read or an unknown name gives IdentificationUnavailable, and a
 * detected model gives Match or Mismatch. Mismatch comes with a localized message and is the only
 * status whose RequiresConfirmation is true.
 */
using NORNEZO.Class;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace NORNEZO.Communication;

internal sealed record DeviceSelectionResult(DeviceSelectionStatus Status, string? DeviceName = null, string? Message = null)
{
    public bool RequiresConfirmation => Status == DeviceSelectionStatus.Mismatch;
}

internal static class DeviceSelectionVerifier
{
    /// <summary>
    /// Eight models qualify. The MRT and MSTX types are not listed, so they skip verification.
    /// </summary>
    internal static bool UsesNamedSerialProtocol(EDeviceType model)
    {
        return model is EDeviceType.MST or EDeviceType.MST_5_6 or
               EDeviceType.MST_LITE or EDeviceType.MST_PRO or EDeviceType.MST_BASIC or
               EDeviceType.MST_MARTA or EDeviceType.MST_AKVmini or EDeviceType.AKVmini;
    }

    internal static async Task<DeviceSelectionResult> VerifyAsync(SerialPortInterface port, EDeviceType selected)
    {
        if (!UsesNamedSerialProtocol(selected))
            return new DeviceSelectionResult(DeviceSelectionStatus.NotRequired);

        var result = await DeviceNameReader.GetDeviceName(port);
        // When the read succeeds but the name is unknown, the raw name is still passed on. When
        // the read fails, null is passed, because Message then holds error text rather than a
        // name.
        if (!result.Success || !TryGetDeviceType(result.Message, out var detected))
            return new DeviceSelectionResult(DeviceSelectionStatus.IdentificationUnavailable,
                                             result.Success ? result.Message : null);

        if (detected == selected)
            return new DeviceSelectionResult(DeviceSelectionStatus.Match, result.Message);

        return new DeviceSelectionResult(DeviceSelectionStatus.Mismatch,
                                         result.Message,
                                         LocalizationService.Format("Communication_DeviceModelMismatchFormat",
                                                                    port.PortName,
                                                                    result.Message,
                                                                    Util.GetBoardTypeName(selected)));
    }

    internal static bool TryGetDeviceType(string? name, out EDeviceType model)
    {
        // Keeps only letters and digits and upper-cases them, so separators and case do not
        // matter. For example, "mst-5.6" becomes "MST56" and "MRT V5.x" becomes "MRTV5X".
        var normalized = new string((name ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        switch (normalized)
        {
            case "MRT6":
                model = EDeviceType.MRT_6;
                return true;
            case "MRT12":
                model = EDeviceType.MRT_12;
                return true;
            case "MRTMARTA":
                model = EDeviceType.MRT_MARTA;
                return true;
            // Both the plain name and the MRTV5X name map to MST.
            case "MST":
            case "MRTV5X":
                model = EDeviceType.MST;
                return true;
            case "MST56":
                model = EDeviceType.MST_5_6;
                return true;
            case "MSTMARTA":
                model = EDeviceType.MST_MARTA;
                return true;
            case "MSTAKVMINI":
                model = EDeviceType.MST_AKVmini;
                return true;
            case "AKVMINI":
                model = EDeviceType.AKVmini;
                return true;
        }

        // Variant contract: MSTX_<version>_<variant> (BASIC, LITE, PRO, MARTA).
        var match = Regex.Match(normalized, @"^MSTX(?:V[0-9]+X?)?(BASIC|LITE|PRO|MARTA)?$", RegexOptions.CultureInvariant);
        // Accepts "MSTX", optionally followed by V, digits and an optional X, then an optional
        // variant. For example, "MSTX_V5x_PRO" normalizes to "MSTXV5XPRO" and matches with group
        // PRO.
        if (match.Success)
        {
            // Only MARTA selects MSTX_MARTA; BASIC, LITE, PRO or no variant all give MSTX.
            model = match.Groups[1].Value == "MARTA" ? EDeviceType.MSTX_MARTA : EDeviceType.MSTX;
            return true;
        }

        // When nothing matches, the out value is MRT_6 and the method returns false, so only the
        // return value tells whether the name was recognized.
        model = EDeviceType.MRT_6;
        return false;
    }
}
