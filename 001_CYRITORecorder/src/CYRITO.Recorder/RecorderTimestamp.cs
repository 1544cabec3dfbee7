/*
 * Holds a date and time whose year may be unknown; ToDateTime takes a missing year from
 * referenceYear, and ToCsv writes either year-less "MM.dd HH:mm" text or a full ISO-style
 * timestamp.
 */
using System.Globalization;

namespace CYRITO.Recorder;

public sealed record RecorderTimestamp(
    int? Year,
    int Month,
    int Day,
    int Hour,
    int Minute,
    int Second = 0)
{
    public DateTime? ToDateTime(int? referenceYear = null)
    {
        int? year = Year ?? referenceYear;
        return year is null ? null : new DateTime(year.Value, Month, Day, Hour, Minute, Second, DateTimeKind.Unspecified);
    }

    public string ToCsv() => Year is null
        ? $"{Month:00}.{Day:00} {Hour:00}:{Minute:00}"
        : ToDateTime()!.Value.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
}
