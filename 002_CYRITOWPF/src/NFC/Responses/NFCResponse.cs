/*
 * Turns a raw HID report from the reader into a typed response. Parse checks the report in order:
 * minimum length, then report number and magic word, then that the size byte covers at least the
 * type and id and fits the received bytes. It then cuts out the payload, builds the subclass for
 * the message type with an exact payload size, and stamps the message id.
 */
using NORNEZO.Localization;
using NORNEZO.NFC.Enums;
using NORNEZO.NFC.Protocol;
using System.IO;

namespace NORNEZO.NFC.Responses
{
    public abstract class NFCResponse
    {
        public MessageType Type { get; protected set; }
        public byte MessageId { get; protected set; }

        public static NFCResponse Parse(byte[] buffer)
        {
            ArgumentNullException.ThrowIfNull(buffer);
            return Parse(buffer.AsSpan());
        }

        internal static NFCResponse Parse(ReadOnlySpan<byte> report)
        {
            if (report.Length < NFCFrame.DataOffset) throw new InvalidDataException(LocalizationService.GetString("Communication_IncompleteFrame"));
            if (report[0] != NFCFrame.ReportNumberReaderToPC || !report.Slice(NFCFrame.HeaderOffset, NFCFrame.MagicWord.Length).SequenceEqual(NFCFrame.MagicWord))
            {
                throw new InvalidDataException(LocalizationService.GetString("Nfc_InvalidResponseHeader"));
            }

            var length = report[NFCFrame.SizeOffset];
            // Example: a size byte of TypeAndIdSize + 1 gives a write reply a 1-byte payload,
            // while a size byte larger than the bytes after the type field means the report is
            // truncated.
            if (report.Length > NFCFrame.BufferSize || length < NFCFrame.TypeAndIdSize || length > report.Length - NFCFrame.TypeOffset)
            {
                throw new InvalidDataException(LocalizationService.GetString("Nfc_InvalidResponseLength"));
            }

            var type = (MessageType)report[NFCFrame.TypeOffset];
            // The payload length excludes the type and id bytes that the size byte also counts.
            var payload = report.Slice(NFCFrame.DataOffset, length - NFCFrame.TypeAndIdSize);
            NFCResponse response = type switch
            {
                MessageType.RE_HELLO => new ReHelloResponse(ValidatePayload(payload, 0, false)),
                MessageType.RE_GET_UID => new ReGetUIDResponse(ValidatePayload(payload, 8)),
                MessageType.RE_READ_DATA => new ReReadDataResponse(ValidatePayload(payload, 17)),
                MessageType.RE_WRITE_DATA => new ReWriteDataResponse(ValidatePayload(payload, 1)),
                MessageType.RE_ENABLE_READ_VERIFICATION => new ReEnableReadVerificationResponse(ValidatePayload(payload, 1)),
                MessageType.RE_DISABLE_READ_VERIFICATION => new ReDisableReadVerificationResponse(ValidatePayload(payload, 1)),
                MessageType.RE_ENABLE_WRITE_VERIFICATION => new ReEnableWriteVerificationResponse(ValidatePayload(payload, 1)),
                MessageType.RE_DISABLE_WRITE_VERIFICATION => new ReDisableWriteVerificationResponse(ValidatePayload(payload, 1)),
                MessageType.RE_ERROR => new ReErrorResponse(ValidatePayload(payload, 1, false)),
                _ => throw new InvalidDataException(LocalizationService.Format("Communication_UnexpectedResponseTypeFormat", $"0x{(byte)type:X2}")),
            };
            // The id is set after construction because the subclass constructors see only the
            // payload.
            response.MessageId = report[NFCFrame.IdOffset];
            return response;
        }

        /// <summary>
        /// Requires the exact size for each type, and unless hasStatus is false, the first byte
        /// must be 0 or 1. ToArray copies the bytes, so responses do not depend on the caller's
        /// buffer.
        /// </summary>
        private static byte[] ValidatePayload(ReadOnlySpan<byte> payload, int expectedSize, bool hasStatus = true)
        {
            if (payload.Length != expectedSize)
            {
                throw new InvalidDataException(LocalizationService.GetString("Nfc_InvalidResponseLength"));
            }

            if (hasStatus && payload[0] is not 1 and not 0)
            {
                throw new InvalidDataException(LocalizationService.Format("Nfc_InvalidResponseStatusFormat", payload[0]));
            }

            return payload.ToArray();
        }
    }
}
