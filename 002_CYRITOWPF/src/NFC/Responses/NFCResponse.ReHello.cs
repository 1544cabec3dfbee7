/*
 * Represents the reader's hello reply, which carries no payload to decode.
 */
using NORNEZO.NFC.Enums;

namespace NORNEZO.NFC.Responses
{
    public sealed class ReHelloResponse : NFCResponse
    {
        public ReHelloResponse(byte[] data) => Type = MessageType.RE_HELLO;
    }
}
