/*
 * Switches the device power state. SetPowerState stores the wanted state and sends it as the
 * single payload byte of REQ_SET_POWER_STATE, then expects an answer with no data. A failed
 * exchange is rethrown and caught, so every failure yields a Result with success false.
 */
using NORNEZO.Class.Ver5x;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Threading.Tasks;

namespace NORNEZO.Communication;

/// <summary>
/// Turns the device on or off: REQ_SET_POWER_STATE [state], empty answer.
/// </summary>
internal class PowerSetter : ConnectionHandler
{
    private readonly DevicePowerState _powerState;

    protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
    {
        // Any payload byte in the answer makes it invalid, because the expected length is 0.
        if (responseFrame.Data.Length == _expectedResponseLength)
        {
            Message = LocalizationService.GetString("Communication_TransmissionSucceeded");
            return true;
        }

        Message = LocalizationService.Format("Communication_UnexpectedByteCountFormat", _expectedResponseLength);
        return false;
    }

    private PowerSetter(SerialPortInterface spi, DevicePowerState state) : base(spi)
    {
        _expectedResponse = ResponseType.RE_REQ_SET_POWER_STATE;
        _expectedResponseLength = 0;
        _powerState = state;
    }

    public static async Task<Result> SetPowerState(SerialPortInterface spi, DevicePowerState state)
    {
        DebugLogger.LogMethodEntry(nameof(SetPowerState));
        try
        {
            var setter = new PowerSetter(spi, state);
            // The enum is byte-based, so the cast gives the wire value directly: Off becomes 0 and
            // On becomes 1.
            if (await setter.ExchangeAsync(new REQ(RequestType.REQ_SET_POWER_STATE, [(byte)setter._powerState]), nameof(PowerSetter)))
                return new Result(true, setter.Message);
            throw new Exception(setter.Message);
        }
        catch (Exception ex)
        {
            return new Result(false, ex.Message ?? "");
        }
    }
}
