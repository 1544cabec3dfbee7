namespace NORNEZO.Recorder;

/// <summary>A CSV read from the device, handed from the read window to the analysis window.</summary>
internal sealed record RecorderReadFile(string FilePath,
                                        RecorderDiagnosticOperation? ReadDiagnostics,
                                        string PortName,
                                        string DiagnosticWarning);
