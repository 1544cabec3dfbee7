/*
 * Tests the parameter frames at byte level, the decoding and checking of read answers, the
 * encoding of sensor offsets by firmware revision, and the mapping of device names to EDeviceType.
 * The expected arrays are complete frames, so a change to any byte of a frame fails these tests.
 */
using NORNEZO.Class;
using NORNEZO.Class.Ver5x;
using NORNEZO.Class.Ver5x.Request;
using NORNEZO.Class.Ver5x.Response;
using NORNEZO.Communication;
using NORNEZO.Localization;
using NORNEZO.Parameter;
using Xunit;

namespace CYRITO.Tests;

public class ParameterProtocolTests
{
    [Fact]
    public void MstFramesCarryTheTwoCharacterCodeAndTheValueLittleEndian()
    {
        Assert.Equal(new byte[] { 0x4D, 0x52, 0x54, 0x05, 0x04, 0xC2, 0xD9, 0x41, 0x31 },
            new REQ_GET_PARAM_CFG("A1").ToBytes());
        Assert.Equal(new byte[] { 0x4D, 0x52, 0x54, 0x09, 0x06, 0x1C, 0x65, 0x41, 0x31, 0xE7, 0xFF, 0xFF, 0xFF },
            new REQ_SET_PARAM_CFG("A1", -25).ToBytes());
    }

    [Fact]
    public void MstxFramesPadATwoCharacterCodeToThreeBytes()
    {
        Assert.Equal(new byte[] { 0x4D, 0x52, 0x54, 0x06, 0x05, 0xF2, 0x4E, 0x38, 0x41, 0x00 },
            new REQ_GET_PARAM_CFG_NEW("8A").ToBytes());
        Assert.Equal(new byte[] { 0x4D, 0x52, 0x54, 0x0A, 0x07, 0x0E, 0x34, 0x38, 0x41, 0x00, 0x2C, 0x01, 0x00, 0x00 },
            new REQ_SET_PARAM_CFG_NEW("8A", 300).ToBytes());
    }

    [Fact]
    public void MstFrameRefusesAThreeCharacterCode()
    {
        // The constructor itself throws a plain Exception whose message is the localized
        // Communication_CreateReadCommandFailed text.
        var error = Assert.Throws<Exception>(() => new REQ_GET_PARAM_CFG("8An"));
        Assert.Equal(LocalizationService.GetString("Communication_CreateReadCommandFailed"), error.Message);
    }

    [Fact]
    public void AnswerToAFloatParameterIsReadInTenths()
    {
        var request = new REQ_GET_PARAM_CFG("A1");
        // With the float type set, the raw value -25 is read in tenths as -2.5.
        request.SetFloatType();

        Assert.True(ParameterReadResponseValidator.TryDecode(request, new RE_REQ_GET_PARAM_CFG(-25), out decimal value, out _));
        Assert.Equal(-2.5m, value);
    }

    [Fact]
    public void AnswerOfAnotherFrameTypeIsRefused()
    {
        var request = new REQ_GET_PARAM_CFG_NEW("8A");

        // A RE_REQ_GET_PARAM_CFG answer to a _NEW request fails and gives a non-empty error text.
        Assert.False(ParameterReadResponseValidator.TryDecode(request, new RE_REQ_GET_PARAM_CFG(5), out _, out string error));
        Assert.NotEmpty(error);
    }

    [Fact]
    public void SensorOffsetIsSentInTenthsOnlyAfterTheLastIntegerFirmware()
    {
        // Above LastIntegerFirmwareRevision the offset is sent in tenths (2.5 gives 25); up to
        // that revision whole degrees go unchanged (3 gives 3), and the next test checks that a
        // fraction throws.
        Assert.Equal(25, SensorOffsetResolution.Encode("A1", 2.5m, SensorOffsetResolution.LastIntegerFirmwareRevision + 1));
        Assert.Equal(3, SensorOffsetResolution.Encode("A1", 3m, SensorOffsetResolution.LastIntegerFirmwareRevision));
    }

    [Fact]
    public void IntegerFirmwareRefusesATenthOfADegree()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            SensorOffsetResolution.Encode("A1", 2.5m, SensorOffsetResolution.LastIntegerFirmwareRevision));
    }

    [Theory]
    [InlineData("MST_AKVmini", EDeviceType.MST_AKVmini)]
    [InlineData("MSTX_v10_PRO", EDeviceType.MSTX)]
    [InlineData("MSTX_v10_MARTA", EDeviceType.MSTX_MARTA)]
    public void DeviceNameGivesItsModel(string name, EDeviceType expected)
    {
        // Text after the model name is accepted: MSTX_v10_PRO maps to MSTX, but MSTX_v10_MARTA
        // maps to MSTX_MARTA.
        Assert.True(DeviceSelectionVerifier.TryGetDeviceType(name, out var model));
        Assert.Equal(expected, model);
    }

    [Fact]
    public void UnknownDeviceNameGivesNoModel()
    {
        // A name that matches no model gives false instead of throwing.
        Assert.False(DeviceSelectionVerifier.TryGetDeviceType("MSTY", out _));
    }
}
