/*
 * Computes a table-driven CRC-16 with polynomial 4129 (0x1021), processing bits most-significant
 * first from a chosen start value. The constructor fills the 256-entry table, and ComputeChecksum
 * then reads it once per input byte.
 */
namespace NORNEZO.Class
{
    public class Crc16Ccitt
    {
        const ushort poly = 4129;
        private ushort initialValue;
        ushort[] table = new ushort[256];


        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = this.initialValue;
            for (int i = 0; i < bytes.Length; ++i)
            {
                // The high byte of the running CRC XORed with the input byte selects a table
                // entry, and the ushort cast drops bits shifted past bit 15. An empty array
                // returns the start value unchanged.
                crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
            }
            return crc;
        }
        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            ushort crc = ComputeChecksum(bytes);
            return BitConverter.GetBytes(crc);
        }
        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            this.initialValue = (ushort)initialValue;


            unchecked
            {
                for (int i = 0; i < table.Length; ++i)
                {
                    ushort temp = 0;
                    // Placing the index in the high byte lets eight shift steps give that byte's
                    // whole contribution.
                    ushort a = (ushort)(i << 8);
                    for (int j = 0; j < 8; ++j)
                    {
                        if (((temp ^ a) & 0x8000) != 0)
                        {
                            temp = (ushort)((temp << 1) ^ poly);
                        }
                        else
                        {
                            temp <<= 1;
                        }
                        a <<= 1;
                    }
                    table[i] = temp;
                }
            }
        }
    }
}
