/*
 * Holds a recorder's protocol, model and revision strings, plus an optional device id.
 */
namespace CYRITO.Recorder;

public sealed record RecorderDeviceInfo(
    RecorderProtocol Protocol,
    string Model,
    string FirmwareRevision,
    string ProtocolRevision,
    string? DeviceId = null);
