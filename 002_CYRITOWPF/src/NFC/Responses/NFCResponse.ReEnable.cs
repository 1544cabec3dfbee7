/*
 * Holds the reader's replies to the verification enable and disable requests, plus its error
 * reply. Each verification reply reads its status from the first payload byte. Parse has already
 * checked that this payload is exactly one byte and that the byte is 0 or 1.
 */
using NORNEZO.Localization;
using NORNEZO.NFC.Enums;

namespace NORNEZO.NFC.Responses
{
    public sealed class ReDisableReadVerificationResponse : NFCResponse
    {
        public ReadStatus Status { get; set; }

        public ReDisableReadVerificationResponse(byte[] data)
        {
            Type = MessageType.RE_DISABLE_READ_VERIFICATION;
            Status = (ReadStatus)data[0];
        }
    }

    public sealed class ReDisableWriteVerificationResponse : NFCResponse
    {
        public ReadStatus Status { get; set; }

        public ReDisableWriteVerificationResponse(byte[] data)
        {
            Type = MessageType.RE_DISABLE_WRITE_VERIFICATION;
            Status = (ReadStatus)data[0];
        }
    }
    public sealed class ReEnableReadVerificationResponse : NFCResponse
    {
        public ReadStatus Status { get; set; }

        public ReEnableReadVerificationResponse(byte[] data)
        {
            Type = MessageType.RE_ENABLE_READ_VERIFICATION;
            Status = (ReadStatus)data[0];
        }
    }

    public sealed class ReEnableWriteVerificationResponse : NFCResponse
    {
        public ReadStatus Status { get; set; }

        public ReEnableWriteVerificationResponse(byte[] data)
        {
            Type = MessageType.RE_ENABLE_WRITE_VERIFICATION;
            Status = (ReadStatus)data[0];
        }
    }

    public sealed class ReErrorResponse : NFCResponse
    {
        public ErrorCode Code { get; }

        public ReErrorResponse(byte[] data)
        {
            Type = MessageType.RE_ERROR;
            // Parse always passes exactly one byte here; when the constructor gets an empty array
            // instead, it falls back to ErrorCode value 2.
            Code = (ErrorCode)(data.Length == 0 ? (byte)2 : data[0]);
        }
    }
}
