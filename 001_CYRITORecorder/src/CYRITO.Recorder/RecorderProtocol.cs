/*
 * A single member, Unknown, which is also the default value 0.
 */
namespace CYRITO.Recorder;

public enum RecorderProtocol {
    Unknown = 0
}
