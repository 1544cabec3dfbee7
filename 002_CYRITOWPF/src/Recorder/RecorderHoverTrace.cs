/*
 * Carries what a hover readout needs for each plotted trace: its name, channel kind, brush, offset
 * and value lookup.
 */
using System.Windows.Media;
using CYRITO.Recorder;

namespace NORNEZO.Recorder;

internal sealed record RecorderHoverTrace(string Name,
                                          RecorderChannelKind Kind,
                                          Brush Color,
                                          double Offset,
                                          RecorderTraceLookup Lookup);
