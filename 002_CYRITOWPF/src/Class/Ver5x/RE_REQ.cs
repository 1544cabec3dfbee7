/*
 * Represents a response frame, either built locally as the expected answer to a request or parsed
 * from received bytes. FromBytes validates the magic bytes, the length and the CRC before reading
 * the fields, and keeps the received size and CRC as given. Compare checks a received frame
 * against an expected one and returns a localized reason together with the result.
 */
using NORNEZO.Class.Ver5x.Response;
using System;
using System.Linq;
using System.Text;

namespace NORNEZO.Class.Ver5x
{
    public class RE_REQ : BaseFrame
    {
        public ResponseType ResType { get; private set; }
        protected RE_REQ(ResponseType type) :base((byte)type)
        {
            ResType = type;
        }
        protected RE_REQ(ResponseType type, byte[] data) : base((byte)type,data)
        {
            ResType = type;
        }
        private RE_REQ(byte size, byte type, ushort crc) : base(size, type, crc)
        {
            ResType = ByteTypeToResponseType(type);
        }

        private RE_REQ(byte size, byte type, ushort crc, byte[] data) : base(size, type, crc, data)
        {
            ResType = ByteTypeToResponseType(type);
        }

        private ResponseType ByteTypeToResponseType(byte type)
        {
            // Type bytes with no ResponseType member become RES_UNKNOWN instead of an undefined
            // enum value.
            if (Enum.IsDefined(typeof(ResponseType), (int)type))
            {
                return (ResponseType)type;
            }
            else
            {
                return ResponseType.RES_UNKNOWN;
            }
        }

        public static RE_REQ FromBytes(byte[] b)
        {
            ValidateBytes(b);
            var size = b[3];
            var type = b[4];
            // Offsets match BaseFrame.ToBytes: size at 3, type at 4, CRC at 5 and 6, and data from
            // 7 on. A 7-byte frame with Size 3 has no data and gets an empty array.
            var crc = BitConverter.ToUInt16(b, 5);
            if (b.Length > 7)
            {
                var data = b.Skip(7).ToArray();
                return new RE_REQ(size, type, crc, data);
            }
            return new RE_REQ(size, type, crc);
        }

        internal static void ValidateBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 7)
            {
                throw new FormatException(Localization.LocalizationService.GetString("Communication_IncompleteFrame"));
            }
            // The total length must equal Size plus 4 for the magic and size bytes, so Size 5
            // needs a 9-byte array. A Size below 3 cannot hold the type and the CRC.
            if (bytes[0] != 0x4D ||
                bytes[1] != 0x52 ||
                bytes[2] != 0x54 ||
                bytes[3] < 3 || (
                bytes.Length != (bytes[3] + 4)))
            {
                throw new FormatException(Localization.LocalizationService.GetString("Protocol_FrameSizeError"));
            }
            ushort CRC = NORNEZO.Class.Ver5x.CRC.Constants.CRC16_INIT_VAL;
            // The CRC covers every byte except the CRC field itself, matching the ToBytes(false)
            // input used when frames are built.
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i == 5)
                    continue;
                if (i == 6)
                    continue;
                CRC = NORNEZO.Class.Ver5x.CRC.UpdateCrc16(CRC, bytes[i]);
            }
            // The received CRC is read low byte first.
            ushort CRCReceived = (ushort)(bytes[5] | (bytes[6] << 8));
            if (CRC != CRCReceived) 
            {
                throw new FormatException(Localization.LocalizationService.GetString("Protocol_CrcError"));
            }
        }

        public (string, bool) Compare(RE_REQ adversary)
        {
            if (adversary == null)
            {
                return (Localization.LocalizationService.GetString("Communication_ComparedFrameMissing"), false);
            }
            // Checks run in the order data, type, CRC, and the first mismatch decides the message.
            // Size is not compared on its own but is covered by the CRC.
            if (!adversary.Data.SequenceEqual(Data))
            {
                return (Localization.LocalizationService.GetString("Communication_ReadValueMismatch"), false);
            }
            if (adversary.Type != this.Type)
            {
                return (Localization.LocalizationService.GetString("Communication_ResponseTypeMismatch"), false);
            }
            if (adversary.CRC != this.CRC)
            {
                return (Localization.LocalizationService.GetString("Protocol_CrcError"), false);
            }
            return ("ok", true);
        }

        public string GetStringCode()
        {
            var b = this.Data;
            return $"{(char)b[0]}{(char)b[1]}";
        }

        public override string ToString()
        {
            StringBuilder sb = new();
            sb.AppendLine("Response");
            sb.AppendLine($"\t{this.ResType}");
            sb.Append($"\tData:");
            foreach (var item in this.Data)
            {
                sb.Append($" {item}");
            }
            return sb.ToString();
        }
    }
}
