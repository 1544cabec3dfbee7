/*
 * Represents an error response whose first two data bytes hold an error code. The code is decoded
 * into ERROR_FRAME_T, with unknown or missing codes mapped to ERROR_UNKNOWN, and GetMessage turns
 * it into localized text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NORNEZO.Class.Ver5x.Response
{
    public class ERROR_FRAME : RE_REQ
    {
        public enum ERROR_FRAME_T
        {
            ERROR_UNKNOWN = 0x00,
            CRC = 1,
            FRAME_SIZE = 2,
            FLASH_ACCESS = 4,
            UNKNOWN_FRAME_TYPE = 0x0010,
            LOG_ACCESS = 0x0020
        }
        public ERROR_FRAME_T ErrType { get; private set; }

        /// <summary>
        /// The map is built per instance, so its texts come from the localization service at
        /// construction time. UNKNOWN_FRAME_TYPE shares the generic unknown-error message.
        /// </summary>
        public readonly Dictionary<ERROR_FRAME_T, String> TypeMessageMapping = new()
        {
            {ERROR_FRAME_T.ERROR_UNKNOWN,Localization.LocalizationService.GetString("Protocol_UnknownError") },
            {ERROR_FRAME_T.CRC,Localization.LocalizationService.GetString("Protocol_CrcError") },
            {ERROR_FRAME_T.FRAME_SIZE,Localization.LocalizationService.GetString("Protocol_FrameSizeError") },
            {ERROR_FRAME_T.FLASH_ACCESS,Localization.LocalizationService.GetString("Protocol_FlashAccessError") },
            {ERROR_FRAME_T.LOG_ACCESS,Localization.LocalizationService.GetString("Protocol_LogAccessError") },
            {ERROR_FRAME_T.UNKNOWN_FRAME_TYPE,Localization.LocalizationService.GetString("Protocol_UnknownError") }
        };
        public ERROR_FRAME(byte[] data) : base(ResponseType.ERROR_FRAME, data)
        {
            if (data.Length < 2)
            {
                ErrType = ERROR_FRAME_T.ERROR_UNKNOWN;
                return;
            };
            // The code is read with BitConverter in platform byte order. Values that are not a
            // single defined member, such as 3, become ERROR_UNKNOWN.
            ErrType = ByteTypeToErrorType(BitConverter.ToInt16(data));
        }

        /// <summary>
        /// Writes the code as two bytes, so the data-parsing constructor reads the same code back.
        /// </summary>
        public ERROR_FRAME(ERROR_FRAME_T errType) : base(ResponseType.ERROR_FRAME, BitConverter.GetBytes((ushort)errType))
        {
            ErrType = errType;
        }

        private ERROR_FRAME_T ByteTypeToErrorType(short type)
        {
            if (Enum.IsDefined(typeof(ERROR_FRAME_T), (int)type))
            {
                return (ERROR_FRAME_T)type;
            }
            else
            {
                return ERROR_FRAME_T.ERROR_UNKNOWN;
            }
        }

        public string GetMessage()
        {
            // The fallback covers codes cast into ERROR_FRAME_T that have no entry in the map.
            if (this.TypeMessageMapping.TryGetValue(ErrType, out var msg)) return msg;
            else return Localization.LocalizationService.GetString("Protocol_UnknownError");
        }
    }
}
