/*
 * Computes a CRC-16 with the same polynomial and bit order as Crc16Ccitt, starting from 0xFFFF.
 * Each table entry is derived on demand with eight shift steps instead of being read from a stored
 * table. An empty array returns 0xFFFF.
 */
using static NORNEZO.Class.Ver5x.CRC;

namespace NORNEZO.Class.Ver5x
{
    public static class CRC
    {
        public static ushort FromByteArray(byte[] byteArray)
        {
            ushort CRC = Constants.CRC16_INIT_VAL;
            for (int i = 0; i < byteArray.Length; i++)
            {
                CRC = UpdateCrc16(CRC, byteArray[i]);
            }
            return CRC;
        }

        public static ushort UpdateCrc16(ushort _CRC, byte _Data)
        {
            // XORs the high byte of the running CRC with the data byte to pick the entry, then
            // shifts the CRC one byte left, truncated to 16 bits.
            _CRC = (ushort)((_CRC << 8) ^ _crcTab16((byte)((_CRC >> 8 ^ _Data) & 0x00FF)));
            return (_CRC);
        }

        public static ushort _crcTab16(byte _Index)
        {
            ushort i, _CRC = 0, _TData;

            _TData = (ushort)(_Index << (Constants.WIDTH_16 - 8));

            for (i = 8; i > 0; i--)
            {
                if (((_CRC ^ _TData) & Constants.TOPBIT_16) > 0)
                    _CRC = (ushort)((_CRC << 1) ^ Constants.POLYNOMIAL_16);
                else
                    _CRC = (ushort)(_CRC << 1);
                _TData <<= 1;
            }
            return _CRC;
        }
        public static class Constants
        {
            public static readonly ushort POLYNOMIAL_16 = 0x1021;
            public static readonly ushort WIDTH_16 = 16;
            public static readonly ushort TOPBIT_16 = (ushort)(1 << (WIDTH_16 - 1));
            public static readonly ushort CRC16_INIT_VAL = 0xFFFF;
        }
    }
    
}
