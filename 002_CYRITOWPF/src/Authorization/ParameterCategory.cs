namespace NORNEZO.Authorization;

/// <summary>
/// UI category of a parameter. Each name has the text key <c>ParameterCategory_{name}</c>.
/// </summary>
public enum ParameterCategory
{
    Uncategorized,
    General,
    Temperature,
    Defrost,
    Fans,
    Compressor,
    Alarms,
    Sensors,
    InputsOutputs,
    Lighting,
    NightMode,
    WorkdaySchedule,
    NonWorkdaySchedule,
    DataLogger,
    Advanced
}
