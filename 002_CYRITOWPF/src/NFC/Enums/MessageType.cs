/*
 * Request codes run from 0x00 to 0x07, and their answers from 0x80 to 0x87.
 */
namespace NORNEZO.NFC.Enums
{
    /// <summary>Message type byte of an NFC reader report (byte 5). Every answer is its request with bit 0x80 set.</summary>
    public enum MessageType : byte
    {
        REQ_HELLO = 0x00,
        REQ_GET_UID = 0x01,
        REQ_READ_DATA = 0x02,
        REQ_WRITE_DATA = 0x03,
        REQ_ENABLE_READ_VERIFICATION = 0x04,
        REQ_DISABLE_READ_VERIFICATION = 0x05,
        REQ_ENABLE_WRITE_VERIFICATION = 0x06,
        REQ_DISABLE_WRITE_VERIFICATION = 0x07,

        RE_HELLO = REQ_HELLO | 0x80,
        RE_GET_UID = REQ_GET_UID | 0x80,
        RE_READ_DATA = REQ_READ_DATA | 0x80,
        RE_WRITE_DATA = REQ_WRITE_DATA | 0x80,
        RE_ENABLE_READ_VERIFICATION = REQ_ENABLE_READ_VERIFICATION | 0x80,
        RE_DISABLE_READ_VERIFICATION = REQ_DISABLE_READ_VERIFICATION | 0x80,
        RE_ENABLE_WRITE_VERIFICATION = REQ_ENABLE_WRITE_VERIFICATION | 0x80,
        RE_DISABLE_WRITE_VERIFICATION = REQ_DISABLE_WRITE_VERIFICATION | 0x80,
        /// <summary>
        /// 0x88 follows the answer pattern for request code 0x08, which no request uses, so it
        /// matches no other answer.
        /// </summary>
        RE_ERROR = 0x88,
    }
}
