/*
 * Builds request messages for the NFC reader. Each command fills its Payload in its constructor,
 * and Serialize frames that payload into a fixed-size report buffer. The buffer holds the report
 * number, the magic word, a size byte, the message type, a fresh message id and the payload.
 * Passwords occupy 16-byte fields: shorter ones are zero-padded, and longer ones make CopyTo
 * throw.
 */
using NORNEZO.NFC.Enums;
using NORNEZO.NFC.Protocol;

namespace NORNEZO.NFC.Commands
{
    internal sealed class DisableReadVerificationCommand : NFCCommand
    {
        public override MessageType Type => MessageType.REQ_DISABLE_READ_VERIFICATION;

        public DisableReadVerificationCommand(byte[] writePassword)
        {
            Payload = new byte[16];
            writePassword.CopyTo(Payload, 0);
        }
    }

    internal sealed class DisableWriteVerificationCommand : NFCCommand
    {
        public override MessageType Type => MessageType.REQ_DISABLE_WRITE_VERIFICATION;

        public DisableWriteVerificationCommand(byte[] writePassword)
        {
            Payload = new byte[16];
            writePassword.CopyTo(Payload, 0);
        }
    }

    internal sealed class EnableReadVerificationCommand : NFCCommand
    {
        public override MessageType Type => MessageType.REQ_ENABLE_READ_VERIFICATION;

        /// <summary>
        /// Layout: the current write password fills bytes 0-15 and the new read password fills
        /// bytes 16-31.
        /// </summary>
        public EnableReadVerificationCommand(byte[] writePassword, byte[] newReadPassword)
        {
            Payload = new byte[32];
            writePassword.CopyTo(Payload, 0);
            newReadPassword.CopyTo(Payload, 16);
        }
    }

    internal sealed class EnableWriteVerificationCommand : NFCCommand
    {
        public override MessageType Type => MessageType.REQ_ENABLE_WRITE_VERIFICATION;

        public EnableWriteVerificationCommand(byte[] writePassword, byte[] newWritePassword)
        {
            Payload = new byte[32];
            writePassword.CopyTo(Payload, 0);
            newWritePassword.CopyTo(Payload, 16);
        }
    }
    internal sealed class GetUIDCommand : NFCCommand
    {
        public override MessageType Type => MessageType.REQ_GET_UID;

        /// <summary>
        /// Get-UID and hello requests carry an empty payload, so only the type and id follow the
        /// size byte.
        /// </summary>
        public GetUIDCommand() => Payload = [];
    }

    internal sealed class HelloCommand : NFCCommand
    {
        public override MessageType Type => MessageType.REQ_HELLO;

        public HelloCommand() => Payload = [];
    }

    internal abstract class NFCCommand
    {
        /// <summary>
        /// Shared by every command. Interlocked.Increment returns the incremented value, so the
        /// first id sent is 67, and the byte cast wraps 255 back to 0.
        /// </summary>
        private static int _messageId = 66;

        public abstract MessageType Type { get; }
        protected byte[] Payload { get; init; }

        public byte[] Serialize()
        {
            var payload = Payload;
            var buffer = new byte[NFCFrame.BufferSize];
            buffer[0] = NFCFrame.ReportNumberPCToReader;
            NFCFrame.MagicWord.CopyTo(buffer, NFCFrame.HeaderOffset);
            // The size byte counts the type and id plus the payload; for example, a 19-byte read
            // payload gives TypeAndIdSize + 19.
            buffer[NFCFrame.SizeOffset] = (byte)(NFCFrame.TypeAndIdSize + payload.Length);
            buffer[NFCFrame.TypeOffset] = (byte)Type;
            buffer[NFCFrame.IdOffset] = (byte)Interlocked.Increment(ref _messageId);
            payload.CopyTo(buffer, NFCFrame.DataOffset);

            return buffer;
        }
    }

    internal sealed class ReadDataCommand : NFCCommand
    {
        public override MessageType Type => MessageType.REQ_READ_DATA;

        /// <summary>
        /// Layout: the read password fills bytes 0-15, the address fills bytes 16-17 in host byte
        /// order via BitConverter, and the byte count sits in byte 18.
        /// </summary>
        public ReadDataCommand(byte[] readPassword, ushort address, byte size)
        {
            Payload = new byte[19];
            readPassword.CopyTo(Payload, 0);
            BitConverter.GetBytes(address).CopyTo(Payload, 16);
            Payload[18] = size;
        }
    }

    internal sealed class WriteDataCommand : NFCCommand
    {
        public override MessageType Type => MessageType.REQ_WRITE_DATA;

        /// <summary>
        /// Uses the same header as a read, with the data in bytes 19-34. Data longer than 16 bytes
        /// makes CopyTo throw, and shorter data leaves trailing zeros.
        /// </summary>
        public WriteDataCommand(byte[] writePassword, ushort address, byte size, byte[] data)
        {
            if (data.Length != size)
            {
                throw new ArgumentException("Data length does not match specified size.");
            }

            Payload = new byte[35];
            writePassword.CopyTo(Payload, 0);
            BitConverter.GetBytes(address).CopyTo(Payload, 16);
            Payload[18] = size;
            data.CopyTo(Payload, 19);
        }
    }
}
