/*
 * Names the three recorder channel kinds, numbered 0, 1 and 2.
 */
namespace CYRITO.Recorder;

public enum RecorderChannelKind {
    Temperature = 0,
    Digital,
    State
}
