// Stand-in for FTD2XX_NET.FTDI, FTDI's managed wrapper of the D2XX device driver, which NuGet here does not serve.
// It answers as if no FTDI device were attached: the device list is empty and opening a device fails.
namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint ID;
            public uint LocId;
            public string Description = string.Empty;
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = 0;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist) => FT_STATUS.FT_OK;

        public FT_STATUS OpenByLocation(uint location) => FT_STATUS.FT_DEVICE_NOT_FOUND;

        public FT_STATUS OpenByIndex(uint index) => FT_STATUS.FT_DEVICE_NOT_FOUND;

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = string.Empty;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetBitMode(byte Mask, byte BitMode) => FT_STATUS.FT_DEVICE_NOT_OPENED;

        public FT_STATUS Close() => FT_STATUS.FT_INVALID_HANDLE;
    }
}
