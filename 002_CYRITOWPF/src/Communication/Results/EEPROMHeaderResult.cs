/*
 * Result carrying three header values: a flash write cycle count, a device model number and a
 * parameter revision. The constructor copies them unchanged alongside the success flag and
 * message.
 */
namespace NORNEZO.Communication.Results;

internal class EEPROMHeaderResult : Result
{
    public uint FlashWriteCyclesCnt { get; set; }
    public ushort DevModel { get; set; }
    public ushort ParamRev { get; set; }

    public EEPROMHeaderResult(bool success,
                              string message,
                              uint flashWriteCyclesCnt,
                              ushort devModel,
                              ushort paramRev)
        : base(success, message)
    {
        FlashWriteCyclesCnt = flashWriteCyclesCnt;
        DevModel = devModel;
        ParamRev = paramRev;
    }
}
