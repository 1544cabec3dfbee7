/*
 * Defines the layout of a 64-byte report: a report number for each direction, byte offsets for the
 * header, size, type, id and data fields, and a three-byte ASCII header marker.
 */
using System.Buffers.Binary;
using System.Text;

using NORNEZO.NFC.Model;

namespace NORNEZO.NFC.Protocol;

internal static class NFCFrame
{
    public const int BufferSize = 64;
    public const byte ReportNumberPCToReader = 2;
    public const byte ReportNumberReaderToPC = 1;

    public const int HeaderOffset = 1;
    public const int SizeOffset = 4;
    public const int TypeOffset = 5;
    public const int IdOffset = 6;
    public const int DataOffset = 7;
    public const int TypeAndIdSize = 2;

    public static readonly byte[] MagicWord = Encoding.ASCII.GetBytes("MST");
}
