/*
 * Reads whether the device is on or off. GetPower sends REQ_GET_POWER_STATE with an empty payload,
 * and OnExpectedResponse accepts only a 1-byte answer whose value is a DevicePowerState member.
 * The success flag and message go straight into a PowerResult, without the throw-and-catch step
 * the setters use.
 */
using NORNEZO.Class.Ver5x;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Threading.Tasks;

namespace NORNEZO.Communication;

/// <summary>
/// Reads the device power state: REQ_GET_POWER_STATE, answer 1 byte (<see cref="DevicePowerState"/>).
/// </summary>
internal class PowerGetter : ConnectionHandler
{
    /// <summary>
    /// Stays at its default, Off, unless a valid answer is decoded, and a failed read still reports
    /// it.
    /// </summary>
    public DevicePowerState _powerState;

    protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
    {
        if (responseFrame.Data.Length == _expectedResponseLength)
        {
            // The length check above ensures that Data[0] exists. Only 0 and 1 are members of the
            // enum.
            if (!Enum.IsDefined(typeof(DevicePowerState), responseFrame.Data[0]))
            {
                Message = LocalizationService.GetString("Communication_UnexpectedResponse");
                return false;
            }
            _powerState = (DevicePowerState)responseFrame.Data[0];
            Message = LocalizationService.Format("Communication_PowerStateReadFormat", _powerState);
            return true;
        }

        Message = LocalizationService.Format("Communication_UnexpectedByteCountFormat", _expectedResponseLength);
        return false;
    }

    private PowerGetter(SerialPortInterface spi) : base(spi)
    {
        _expectedResponse = ResponseType.RE_REQ_GET_POWER_STATE;
        _expectedResponseLength = 1;
    }

    public static async Task<PowerResult> GetPower(SerialPortInterface spi)
    {
        DebugLogger.LogMethodEntry(nameof(GetPower));
        try
        {
            var getter = new PowerGetter(spi);
            var success = await getter.ExchangeAsync(new REQ(RequestType.REQ_GET_POWER_STATE, []), nameof(PowerGetter));
            return new PowerResult(success, getter.Message, getter._powerState);
        }
        catch (Exception ex)
        {
            // Any exception maps to a failure that reports Off as the state.
            return new PowerResult(false, ex.Message ?? "", DevicePowerState.Off);
        }
    }
}
