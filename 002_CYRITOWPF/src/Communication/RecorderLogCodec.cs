using NORNEZO.Class;
using NORNEZO.Class.Ver5x;
using NORNEZO.Localization;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NORNEZO.Communication;

/// <summary>
/// Device log format (the CSV header's fields, all little-endian):
/// <list type="bullet">
/// <item>RE_REQ_GET_LOG_QUANTITY data: the record count as an unsigned integer of 1..4 bytes; its width is <see cref="IndexSize"/>.</item>
/// <item>REQ_GET_LOG data: the record index (0 .. Quantity-1) in <see cref="IndexSize"/> bytes.</item>
/// <item>RE_REQ_GET_LOG data, 18 bytes: [0] month 1-12, [1] day 1-31, [2] hour 0-23, [3] minute 0-59,
/// [4-5] A1, [6-7] A2, [8-9] A3 as int16 in 0.1 °C, [10] TSErrReg, [11] DOReg, [12] DIReg, [13] DI2 (written to the CSV for MSTX only),
/// [14] WorkingMode, [15] CoolingPhase, [16] AlarmReg, [17] NightMode.</item>
/// </list>
/// A record whose values do not fit the recorder CSV (<c>RecorderCsvService</c>) is rejected as invalid data.
/// </summary>
internal sealed class RecorderLogCodec
{
    /// <summary>
    /// Bytes 0-3 hold the timestamp, bytes 4-9 hold three int16 temperatures, and bytes 10-17 hold
    /// the eight registers.
    /// </summary>
    private const int RecordSize = 18;
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    // Largest value RecorderCsvService accepts for bytes 10..17.
    private static readonly (string Name, byte Max)[] Registers =
    {
        ("TSErrReg", 7), ("DOReg", 127), ("DIReg", 1), ("DI2", 1), ("WorkingMode", 3), ("CoolingPhase", 2), ("AlarmReg", 3), ("NightMode", 1)
    };

    public uint Quantity { get; }
    public int IndexSize { get; }

    public RecorderLogCodec(byte[] quantityResponseData)
    {
        // Accepts 1 to 4 bytes. An empty answer or one longer than 4 bytes throws.
        if (quantityResponseData.Length is < 1 or > sizeof(uint))
            throw new InvalidDataException(LocalizationService.Format("Communication_UnexpectedByteCountFormat", sizeof(uint)));
        // The width of the count also sets the width of every index sent by CreateRequest.
        IndexSize = quantityResponseData.Length;
        // Assembled little-endian from the last byte down. For example, bytes 2C 01 give 0x012C,
        // which is 300 records.
        for (int i = IndexSize - 1; i >= 0; i--)
            Quantity = (Quantity << 8) | quantityResponseData[i];
    }

    /// <summary>
    /// On a little-endian host, Take keeps the low bytes. Index 300 with IndexSize 2 sends 2C 01.
    /// Indexes below Quantity fit, because Quantity came from IndexSize bytes.
    /// </summary>
    public REQ CreateRequest(uint index) => new(RequestType.REQ_GET_LOG, BitConverter.GetBytes(index).Take(IndexSize).ToArray());

    public string DecodeCsv(byte[] data, uint index, EDeviceType deviceType)
    {
        if (data.Length != RecordSize)
            throw new InvalidDataException(LocalizationService.Format("Communication_UnexpectedByteCountFormat", RecordSize));
        int month = data[0], day = data[1], hour = data[2], minute = data[3];
        // 2000 is a leap year, so 29 February passes. 30 February and 31 April are rejected.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(2000, month) || hour > 23 || minute > 59)
            throw Invalid(index, "Timestamp");

        // The row starts as "MM.dd HH:mm;". Month 3, day 7 at 9:05 gives "03.07 09:05;". Every
        // field, including the last, ends with ';'.
        var row = new System.Text.StringBuilder($"{month:00}.{day:00} {hour:00}:{minute:00};");
        for (int sensor = 0; sensor < 3; sensor++)
        {
            // Raw values are in 0.1 °C. Bytes 38 FF (-200) give -20.0.
            decimal temperature = BitConverter.ToInt16(data, 4 + 2 * sensor) / 10m;
            if (temperature is < -128 or > 127)
                throw Invalid(index, $"TempA{sensor + 1}");
            row.Append(temperature.ToString("0.0", Invariant)).Append(';');
        }
        // Only MSTX and MSTX_MARTA get a DI2 column. For other types byte 13 is still present but
        // neither checked nor written.
        bool hasDI2 = deviceType == EDeviceType.MSTX || deviceType == EDeviceType.MSTX_MARTA;
        for (int i = 0; i < Registers.Length; i++)
        {
            if (Registers[i].Name == "DI2" && !hasDI2)
                continue;
            // Registers[i] maps to data[10 + i], so the table order must match the byte order.
            if (data[10 + i] > Registers[i].Max)
                throw Invalid(index, Registers[i].Name);
            row.Append(data[10 + i].ToString(Invariant)).Append(';');
        }
        return row.ToString();
    }

    /// <summary>
    /// The message names the record index and field, for example "(#12: DOReg)".
    /// </summary>
    private static InvalidDataException Invalid(uint index, string field)
        => new($"{LocalizationService.GetString("Communication_UnexpectedResponse")} (#{index}: {field})");
}
