namespace NORNEZO.Authorization;

/// <summary>
/// Functions of the application that <see cref="AccessPolicy"/> allows per <see cref="AccessMode"/>.
/// </summary>
public enum AppCapability
{
    /// <summary>
    /// Not a [Flags] enum. Values run 0 to 18, so capabilities cannot be ORed into one value.
    /// </summary>
    OpenParameterSets,
    EditParameterSets,
    ManageParameterSets,
    CreateParameterSet,
    EditParameters,
    ReadParameters,
    WriteConfiguration,
    SetDateAndTime,
    ChangeLanguage,
    SelectCommunicationPort,
    ConfigureApplication,
    AccessServiceParameters,
    AccessAkvServiceParameters,
    ReadStatusAndSensors,
    ReadCounters,
    ReadDataLogger,
    OverrideOutputs,
    OverrideAkvOutputs,
    ReadAkvSensors
}
