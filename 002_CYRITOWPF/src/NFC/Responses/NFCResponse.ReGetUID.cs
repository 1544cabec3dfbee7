/*
 * Reads the status byte and a 7-byte UID from the get-UID reply. UId zero-extends those seven
 * bytes to eight and reads them with BitConverter, so byte 1 is the least significant on
 * little-endian hosts.
 */
using NORNEZO.NFC.Enums;

namespace NORNEZO.NFC.Responses
{
    public sealed class ReGetUIDResponse : NFCResponse
    {
        public ReadStatus Status { get; set; }
        public byte[] UIdBytes { get; private set; }
        public ulong UId { get; private set; }

        public ReGetUIDResponse(byte[] data)
        {
            Type = MessageType.RE_GET_UID;
            Status = (ReadStatus)data[0];
            UIdBytes = data[1..8];
            var uIdBytes = data.AsSpan(1, 7);
            var uIdBytes8 = new byte[8];
            uIdBytes.CopyTo(uIdBytes8);
            UId = BitConverter.ToUInt64(uIdBytes8);
        }
    }
}
