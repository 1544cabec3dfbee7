/*
 * Decodes replies to read and write requests, both of which start with a status byte. A read reply
 * then carries 16 data bytes at indices 1-16, which Parse guarantees by requiring a 17-byte
 * payload.
 */
using NORNEZO.NFC.Enums;

namespace NORNEZO.NFC.Responses
{
    public sealed class ReReadDataResponse : NFCResponse
    {
        public ReadStatus Status { get; set; }
        public byte[] Data { get; private set; }

        public ReReadDataResponse(byte[] data)
        {
            Type = MessageType.RE_READ_DATA;
            Status = (ReadStatus)data[0];
            Data = data[1..17];
        }
    }

    public sealed class ReWriteDataResponse : NFCResponse
    {
        public ReadStatus Status { get; set; }

        public ReWriteDataResponse(byte[] data)
        {
            Type = MessageType.RE_WRITE_DATA;
            Status = (ReadStatus)data[0];
        }
    }
}
