/*
 * Models a protocol frame laid out as three magic bytes, a size byte, a type byte, a two-byte CRC
 * and then the data. Constructors that take no CRC compute it over the frame without the CRC
 * field. Constructors that take a size and a CRC keep the given values unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NORNEZO.Class.Ver5x
{
    public abstract class BaseFrame
    {
        public byte[] MagicWord { get; } = { 0x4D, 0x52, 0x54 }; // MRT
        public byte Size { get; set; }
        public byte Type { get; set; }
        public ushort CRC { get; set; }
        public byte[] Data { get; set; }
        public FrameFlags Flags { get; set; }

        private readonly int TYPE_SIZE_B = 1;
        private readonly int CRC_SIZE_B = 2;

        [System.Flags]
        public enum FrameFlags
        {
            HasData = 1
        }

        protected BaseFrame(byte size,byte type, ushort crc, byte[] data)
        {
            Type = type;
            Size = size; //type + crc + data.lenght
            CRC = crc;
            Data = data;
            Flags |= FrameFlags.HasData;

        }

        protected BaseFrame(byte size, byte type, ushort crc)
        {
            Type = type;
            Size = size; //type + crc + data.lenght
            CRC = crc;
            Data = System.Array.Empty<byte>();

        }

        protected BaseFrame(byte type, byte[] data)
        {
            Type = type;
            Data = data;
            // Size counts the type byte, the CRC and the data, so a frame with 2 data bytes has
            // Size 5 and is 9 bytes long in all. The byte cast wraps above 252 data bytes.
            Size = (byte)(TYPE_SIZE_B + CRC_SIZE_B + Data.Length);
            // Size and Data must be set before this call, because ToBytes(false) includes both.
            CRC = NORNEZO.Class.Ver5x.CRC.FromByteArray(ToBytes(false));
            Flags |= FrameFlags.HasData;
        }
        protected BaseFrame(byte type)
        {
            Type = type;
            Data = System.Array.Empty<byte>();
            Size = (byte)(TYPE_SIZE_B + CRC_SIZE_B + Data.Length);
            CRC = NORNEZO.Class.Ver5x.CRC.FromByteArray(ToBytes(false));
        }

        public byte[] ToBytes(bool withCRC = true)
        {
            List<byte> ret = new();
            ret.AddRange(MagicWord);
            ret.Add(Size);
            ret.Add(Type);
            if (withCRC)
                ret.AddRange(BitConverter.GetBytes(CRC));
            ret.AddRange(Data);
            return ret.ToArray();
        }
    }
}
