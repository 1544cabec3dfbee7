using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NORNEZO.Class.Extension;
using NORNEZO.Interface;
using Xceed.Wpf.Toolkit;
using static NORNEZO.Class.JSONConverter;

namespace NORNEZO.Class;

/// <summary>
/// The operation log: one entry per parameter read or write with the device, appended to a daily
/// text file <c>Log_dd-MM-yyyy.txt</c> in <c>Settings.LogFolder</c>.
/// </summary>
public static class Logger
{
    /// <summary>
    /// One append at a time, so entries from overlapping calls never interleave within a daily
    /// file.
    /// </summary>
    private static readonly SemaphoreSlim FileGate = new(1, 1);

    /// <summary>
    /// An operation to log. Its parameter codes and values are taken when it is made.
    /// </summary>
    public sealed class Data
    {
        /// <summary>
        /// Taken when the entry is made, not when it is written; this time also picks the daily
        /// file the entry goes to.
        /// </summary>
        public DateTime Time { get; } = DateTime.Now;
        public bool Success { get; }
        public string Message { get; }
        public string SetName { get; }
        public EDeviceType DeviceType { get; }
        public IReadOnlyList<KeyValuePair<string, decimal?>> Parameters { get; }

        /// <summary>Takes the code and value of each control; call it on the controls' thread.</summary>
        public Data(bool success, string message, List<DecimalUpDown> numerics, NastawConf conf)
            : this(success, message,
                numerics.Select(numeric => new KeyValuePair<string, decimal?>(numeric.GetVariableCode(), numeric.Value)),
                conf)
        {
        }

        public Data(bool success, string message, IEnumerable<KeyValuePair<string, decimal?>> parameters, NastawConf conf)
        {
            Success = success;
            Message = message;
            // A null conf leaves SetName null and DeviceType at its default value.
            SetName = conf?.nameNastaw;
            DeviceType = conf?.deviceType ?? default;
            // Copied to a list here, so the lazy Select over the controls runs now, on the
            // constructor's thread.
            Parameters = parameters.ToList();
        }
    }

    /// <summary>Appends <paramref name="data"/> to today's log file; Saved is false when that fails.</summary>
    public static async Task<LogWriteResult> LogDataAsync(Data data)
    {
        try
        {
            string folder = PropertiesInterface.GetLogFolder();
            string path = Path.Combine(folder, "Log_" + data.Time.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) + ".txt");
            // The folder path is read outside the gate; only folder creation and the append are
            // serialized.
            await FileGate.WaitAsync().ConfigureAwait(false);
            try
            {
                Directory.CreateDirectory(folder);
                await File.AppendAllTextAsync(path, Format(data), Encoding.UTF8).ConfigureAwait(false);
            }
            finally
            {
                FileGate.Release();
            }

            return new LogWriteResult(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only file and path errors count as unsaved; any other exception propagates to the
            // caller.
            return new LogWriteResult(false);
        }
    }

    private static string Format(Data data)
    {
        var text = new StringBuilder();
        // Header line: time, OK or ERROR, device type, set name. The invariant culture applies to
        // the interpolated time.
        text.Append(CultureInfo.InvariantCulture,
            $"[{data.Time:yyyy-MM-dd HH:mm:ss}] {(data.Success ? "OK" : "ERROR")} | {data.DeviceType} | {data.SetName}");
        text.AppendLine();
        text.AppendLine(data.Message);
        foreach (var (code, value) in data.Parameters)
            text.AppendLine(code + " = " + (value?.ToString(CultureInfo.InvariantCulture) ?? "-"));
        text.AppendLine();
        return text.ToString();
    }
}
