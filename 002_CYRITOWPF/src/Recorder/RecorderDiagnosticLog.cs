/*
 * Writes recorder diagnostics as numbered, wrapped text entries into one log file per local day.
 * An operation comes from Begin, writes its START line at once, and sends each Info, Warning or
 * Error through Enqueue. Enqueue turns the code and details into text lines through
 * RecorderDiagnosticText and chains the file write onto one queue per log instance. Each append is
 * serialized by a per-path semaphore inside the process and a named mutex across processes. Write
 * failures never reach the caller; the operation keeps the first one, and CompleteAsync or
 * FlushAsync reports it with any timeout as a RecorderDiagnosticStatus.
 */
using NORNEZO.Interface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NORNEZO.Recorder;

/// <summary>
/// Result of flushing one operation: the file it wrote to, the first write failure, and whether
/// waiting timed out.
/// </summary>
internal sealed record RecorderDiagnosticStatus(string? FilePath, Exception? Error, bool Pending = false)
{
    /// <summary>
    /// Pending takes priority over Error when choosing the message format; with neither, the
    /// warning is empty.
    /// </summary>
    internal string Warning => Error != null || Pending
        ? Localization.LocalizationService.Format(
            Pending ? "Recorder_DiagnosticPendingFormat" : "Recorder_DiagnosticFailedFormat",
            FilePath ?? "?", Error?.Message ?? "")
        : "";
}

/// <summary>Daily files (local time) with INFO, BŁĄD and UWAGA entries; ≤110-char lines.</summary>
internal sealed class RecorderDiagnosticLog
{
    /// <summary>
    /// The folder delegate runs again on every Begin, so a changed log folder applies to operations
    /// started afterwards.
    /// </summary>
    internal static RecorderDiagnosticLog Shared { get; } = new(PropertiesInterface.GetLogFolder);
    /// <summary>
    /// The clock and append delegates are injectable; with an append override, entries go to the
    /// delegate instead of the file, and no header or mutex is used.
    /// </summary>
    private readonly Func<string> _folder; private readonly Func<DateTimeOffset> _clock; private readonly Func<string, string, Task>? _appendOverride;
    private readonly object _queueLock = new();
    /// <summary>
    /// Tail of the write chain; every Enqueue replaces it under _queueLock, so writes from one
    /// instance run strictly in call order.
    /// </summary>
    private Task _pending = Task.CompletedTask;
    /// <summary>
    /// Static, so separate instances writing the same path still share one gate inside the process;
    /// keys ignore case, as Windows paths do.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileGates = new(StringComparer.OrdinalIgnoreCase);
    internal RecorderDiagnosticLog(Func<string> folder, Func<DateTimeOffset>? clock = null, Func<string, string, Task>? append = null) => (_folder, _clock, _appendOverride) = (folder, clock ?? (() => DateTimeOffset.Now), append);
    /// <summary>
    /// Passing an earlier operation as read reuses its context, so the new operation logs under
    /// that operation's label and number.
    /// </summary>
    internal RecorderDiagnosticOperation Begin(string kind, RecorderDiagnosticOperation? read = null, params (string, object?)[] details)
    {
        // A folder that can't be resolved doesn't throw here; the operation keeps the exception as
        // its failure, and its writes are skipped because the path stays null.
        string? folder = null; Exception? failure = null; try { folder = Path.GetFullPath(_folder()); } catch (Exception ex) { failure = ex; }
        var operation = new RecorderDiagnosticOperation(this, kind, read?.Context ?? new RecorderDiagnosticContext(kind), folder, failure);
        operation.Info("START", "Rozpoczęcie operacji.", details);
        return operation;
    }
    internal Task Enqueue(RecorderDiagnosticOperation operation, string level, string code, string message, (string, object?)[] details)
    {
        // The file name comes from the clock at enqueue time, so an operation that runs past
        // midnight moves into the next day's file.
        var time = _clock(); var fileName = "RejestratorDiagnostic_" + time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log";
        var path = operation.Folder == null ? null : Path.Combine(operation.Folder, fileName);
        operation.FilePath = path;
        // Describe can throw, for example on a duplicate detail key; the exception reaches Write,
        // which records it as the operation's failure.
        var content = RecorderDiagnosticText.Describe(operation, code, message, details);
        lock (_queueLock)
        {
            // Codes that describe to no lines, such as CSV_PARTIAL_SAVED, write nothing and return
            // the current tail.
            if (content.Length == 0) return _pending;
            // Unwrap makes the tail finish only when the async append does. Exceptions are caught
            // inside, so one failed write doesn't fault the chain for later entries.
            _pending = _pending.ContinueWith(async _ => { if (path == null) return; try { await AppendAsync(path, operation.Context, time, level, content).ConfigureAwait(false); } catch (Exception ex) { operation.RecordFailure(ex, path); } },
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
            return _pending;
        }
    }
    internal async Task<bool> FlushAsync(TimeSpan? timeout = null)
    {
        // Takes a snapshot of the tail, so entries queued after this call aren't awaited. A
        // timeout only stops waiting; the queued writes still run.
        Task pending; lock (_queueLock) pending = _pending;
            try { await pending.WaitAsync(timeout ?? TimeSpan.FromSeconds(2)).ConfigureAwait(false); return true; }
        catch (TimeoutException) { return false; }
    }
    private async Task AppendAsync(string path, RecorderDiagnosticContext context, DateTimeOffset time, string level, string[] content)
    {
        // The gate for a path is created once and reused for every later write to that path.
        var gate = FileGates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // With the override, the number is the one this context already holds for the path, or
            // 1; it is stored only after the delegate succeeds.
            if (_appendOverride != null) { var number = context.Numbers.TryGetValue(path, out var existing) ? existing : 1; await _appendOverride(path, RecorderDiagnosticText.Format(time, level, context.Label, context.IsNumbered ? number : (int?)null, content)).ConfigureAwait(false); context.Numbers.TryAdd(path, number); return; }
            await Task.Run(() => AppendLocked(path, context, time, level, content)).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }
    private static void AppendLocked(string path, RecorderDiagnosticContext context, DateTimeOffset time, string level, string[] content)
    {
        // Mutex names can't contain backslashes, so the upper-cased path is hashed; the same file
        // under different casing maps to one mutex.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))); bool own = false;
        using var mutex = new Mutex(false, "Local\\CYRITO_RecorderLog_" + key);
        try
        {
            // An abandoned mutex is still acquired by this thread, so the write continues and the
            // finally releases it.
            try { own = mutex.WaitOne(TimeSpan.FromSeconds(5)); } catch (AbandonedMutexException) { own = true; }
            if (!own) throw new IOException("Nie uzyskano dostępu do dziennika rejestratora w wymaganym czasie.");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var stream = OpenForAppend(path);
            // missing is true for the first write of a numbered context to this path; the number
            // then comes from scanning the file.
            int? number = null; bool missing = context.IsNumbered && !context.Numbers.TryGetValue(path, out _);
            if (context.IsNumbered) number = missing ? NextNumber(stream, context) : context.Numbers[path];
            // Checks the last byte so a file left without a trailing newline doesn't get the new
            // entry glued onto its last line.
            bool empty = stream.Length == 0; bool needsNewLine = false; if (!empty) { stream.Seek(-1, SeekOrigin.End); needsNewLine = stream.ReadByte() != '\n'; }
            // The explicit seek is needed because NextNumber's reader leaves the stream position
            // wherever its buffering stopped. StreamWriter writes the UTF-8 BOM only at position
            // 0, which means only into a new file.
            stream.Seek(0, SeekOrigin.End); using var writer = new StreamWriter(stream, new UTF8Encoding(true), 4096, true);
            if (needsNewLine) writer.WriteLine();
            // Only a new, empty file gets the header with its date and the note about zero-based
            // record indexes.
            if (empty) { writer.WriteLine("REJESTRATOR CYRITO | " + time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); writer.WriteLine("Indeksy rekordów liczone od 0."); }
            // When a numbered operation that started on an earlier day first writes to a new day's
            // file, a continuation line naming the start day comes first.
            if (missing && context.FirstDay is DateTime day && day != time.Date) writer.WriteLine(RecorderDiagnosticText.Format(time, "INFO", context.Label, number, ["Kontynuacja operacji z " + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "."]));
            writer.WriteLine(RecorderDiagnosticText.Format(time, level, context.Label, number, content)); writer.Flush();
            // The number is stored only after a successful write, so a failed first write makes
            // the next one scan the file again.
            if (number.HasValue) context.Numbers.TryAdd(path, number.Value);
            context.FirstDay ??= time.Date;
        }
        finally { if (own) mutex.ReleaseMutex(); }
    }
    private static FileStream OpenForAppend(string path)
    {
        // Opens at most four times. After each IOException on attempts 0 to 2, it sleeps 25, 50
        // and 100 ms (175 ms in total); the fourth failure propagates.
        for (int attempt = 0; ; attempt++)
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read); }
            catch (IOException) when (attempt < 3) { Thread.Sleep(25 << attempt); }
    }
    /// <summary>
    /// Picks the next free number for this label in the file. With entries #1 and #3 and two
    /// matching START lines, it returns max(3, 2) + 1 = 4.
    /// </summary>
    private static int NextNumber(FileStream stream, RecorderDiagnosticContext context)
    {
        int max = 0; int totalOperations = 0; stream.Position = 0;
        using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true);
        // Matches the prefix built by Format, so only numbered entries with this exact label
        // count.
        var pattern = new Regex(@"^\d{2}:\d{2}:\d{2} \[(?:INFO|BŁĄD|UWAGA)\] \[" + Regex.Escape(context.Label) + @" #([1-9]\d*)\] ");
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            var match = pattern.Match(line);
            if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number)) max = Math.Max(max, number);
            // Lines containing the kind=…event=START text also count, so the number stays above
            // their count even when no #N entry exists.
            if (line.Contains("kind=" + context.Kind + " event=START", StringComparison.Ordinal)) totalOperations++;
        }
        // checked turns int overflow into an OverflowException, which the queue records as the
        // operation's failure.
        checked { return Math.Max(max, totalOperations) + 1; }
    }
}

internal sealed class RecorderDiagnosticContext
{
    internal string Kind { get; } internal string Label { get; } internal bool IsNumbered { get; }
    internal DateTime? FirstDay { get; set; } internal ConcurrentDictionary<string, int> Numbers { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal RecorderDiagnosticContext(string kind)
    {
        // Any kind not listed logs under the generic label.
        Kind = kind; Label = kind switch { "DEVICE_READ" => "Odczyt", "CSV_IMPORT" => "Import CSV", "CSV_EXPORT" => "Eksport CSV", "READ_WINDOW" => "Okno odczytu", "ANALYSIS_WINDOW" => "Okno analizy", _ => "Rejestrator" };
        // Only these three kinds get #N numbers; window kinds log without one.
        IsNumbered = kind is "DEVICE_READ" or "CSV_IMPORT" or "CSV_EXPORT";
    }
}

internal sealed class RecorderDiagnosticOperation
{
    private readonly RecorderDiagnosticLog _log; private readonly Stopwatch _duration = Stopwatch.StartNew();
    /// <summary>
    /// Counters are changed with Interlocked, so Warning and Error may be called from several
    /// threads.
    /// </summary>
    private Task _lastWrite = Task.CompletedTask; private Exception? _failure; private string? _failedFilePath; private int _errors, _warnings, _completed; private bool _hasReadSummary;
    internal bool HasReadAttemptFailures { get; private set; }
    internal RecorderDiagnosticContext Context { get; } internal string Kind { get; } internal string? Folder { get; } internal string? FilePath { get; set; }
    internal double DurationSeconds => _duration.Elapsed.TotalSeconds;
    internal RecorderDiagnosticOperation(RecorderDiagnosticLog log, string kind, RecorderDiagnosticContext context, string? folder, Exception? failure) => (_log, Kind, Context, Folder, _failure) = (log, kind, context, folder, failure);
    internal void Info(string code, string message, params (string, object?)[] details) => Write("INFO", code, message, details);
    internal void Warning(string code, string message, params (string, object?)[] details) { Interlocked.Increment(ref _warnings); Write("UWAGA", code, message, details); }
    internal void Error(string code, string message, params (string, object?)[] details) { Interlocked.Increment(ref _errors); Write("BŁĄD", code, message, details); }
    /// <summary>
    /// Flags are set before Enqueue because Describe reads HasReadAttemptFailures while it builds
    /// the text of this same entry.
    /// </summary>
    private void Write(string level, string code, string message, (string, object?)[] details)
    {
        if (code == "READ_SUMMARY") _hasReadSummary = true;
        if (code == "READ_ATTEMPT_FAILED") HasReadAttemptFailures = true;
        // _lastWrite becomes the shared queue tail, so waiting on it also waits for every earlier
        // entry of this log instance.
        try { _lastWrite = _log.Enqueue(this, level, code, message, details); } catch (Exception ex) { RecordFailure(ex); }
    }
    /// <summary>
    /// Only the first failure and its path are kept; later failures are ignored.
    /// </summary>
    internal void RecordFailure(Exception error, string? path = null) { if (Interlocked.CompareExchange(ref _failure, error, null) == null) _failedFilePath = path; }
    internal async Task<RecorderDiagnosticStatus> CompleteAsync(string outcome, params (string, object?)[] details) { Finish(outcome, details); return await FlushAsync().ConfigureAwait(false); }
    internal void Finish(string outcome, params (string, object?)[] details)
    {
        // The Exchange runs first, so completion is marked even when a DEVICE_READ with a
        // READ_SUMMARY skips its FINISH line.
        if (Interlocked.Exchange(ref _completed, 1) != 0 || (Kind == "DEVICE_READ" && _hasReadSummary)) return;
        Info("FINISH", "Zakończenie operacji.", [("outcome", outcome), ("errors", _errors), ("warnings", _warnings), .. details]);
    }
        internal async Task<RecorderDiagnosticStatus> FlushAsync(TimeSpan? timeout = null)
    {
        bool pending = false;
        // Waits up to 2 s by default; a timeout sets Pending instead of throwing.
        try { await _lastWrite.WaitAsync(timeout ?? TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch (TimeoutException) { pending = true; }
        return new RecorderDiagnosticStatus(_failedFilePath ?? FilePath, _failure, pending);
    }
}
internal static class RecorderDiagnosticText
{
    internal const int LineWidth = 110;
    /// <summary>
    /// Builds the message lines for one entry. Known codes get fixed Polish text built from their
    /// details; any other code falls back to the cleaned message plus index, reason and path.
    /// </summary>
    internal static string[] Describe(RecorderDiagnosticOperation operation, string code, string message, (string Key, object? Value)[] details)
    {
        // ToDictionary throws ArgumentException when a detail key appears twice.
        var values = details.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        string V(string key) => values.TryGetValue(key, out var o) ? Clean(Convert.ToString(o, CultureInfo.InvariantCulture) ?? "") : "";
        bool Has(string key) => V(key).Length > 0;
        string Subject() => Has("index") ? "Rekord " + V("index") : V("request") switch { "REQ_GET_LOG_QUANTITY" => "Liczba rekordów", "REQ_HELLO" => "Test połączenia", "REQ_GET_DEV_NAME" => "Nazwa sterownika", _ => "Odpowiedź sterownika" };
        // Order of precedence: a NO_RESPONSE receiver, then device error 0x20, then any other
        // device error with the reason, then the reason alone, then the fallback.
        string Reason() => V("receiver") == "NO_RESPONSE" ? "Brak odpowiedzi sterownika (timeout)." : V("device_error") == "0x20" ? "Sterownik zgłosił brak dostępu do rekordu (0x20)." : Has("device_error") ? V("reason") + " (kod sterownika " + V("device_error") + ")." : Has("reason") ? V("reason") : "Brak poprawnej odpowiedzi.";
        string Seconds() => operation.DurationSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";
        string State() => V("outcome") switch { "SUCCESS" => "poprawnie", "PARTIAL" => "zapis niepełny", "FAILED" => "błąd", "CANCELLED" => "anulowano", "EMPTY" => "brak rekordów", "CLOSED" => "zamknięto", _ => V("outcome") };
        string[] WithFile(string text, string key) => Has(key) ? [text, "Plik: " + V(key)] : [text];
        // A READ_FAILED without an index falls through to the default branch; READ_SUMMARY
        // compares with "True", the text of a boxed true.
        return code switch
        {
            "START" => operation.Kind switch { "READ_WINDOW" => ["Otwarto okno odczytu."], "ANALYSIS_WINDOW" => ["Otwarto okno analizy."], "DEVICE_READ" => ["Rozpoczęto odczyt" + (Has("port") ? " (" + V("port") + ")." : ".")], "CSV_IMPORT" => WithFile("Rozpoczęto import CSV.", "file"), "CSV_EXPORT" => WithFile("Rozpoczęto eksport CSV.", "file"), _ => ["Rozpoczęto operację."] },
            "FINISH" => operation.Kind is "READ_WINDOW" or "ANALYSIS_WINDOW" ? ["Zamknięto okno."] : [$"Zakończono: {State()}; czas: {Seconds()}; błędy: {V("errors")}; ostrzeżenia: {V("warnings")}.{(Has("records") ? " Rekordy: " + V("records") + "." : "")}"],
            "DEVICE_IDENTIFIED" => ["Sterownik: " + V("device") + "."],
            "READ_FORMAT" => ["Rekordów do pobrania: " + V("quantity") + "."],
            "READ_ATTEMPT_FAILED" or "PREFLIGHT_ATTEMPT_FAILED" or "PREFLIGHT_INVALID_DATA" => [Subject() + (Has("attempt") ? ", próba " + V("attempt") + (Has("max_attempts") ? "/" + V("max_attempts") : "") : "") + ": " + Reason()],
            "READ_RETRY" or "PREFLIGHT_RETRY" => ["Ponowienie: " + Subject().ToLowerInvariant() + ", próba " + V("attempt") + "."],
            "PREFLIGHT_RECOVERED" or "READ_RECOVERED" => [Subject() + " - poprawna odpowiedź po ponowieniu (próba " + V("attempt") + ")."],
            "READ_FAILED" when Has("index") => operation.HasReadAttemptFailures ? ["Przerwano odczyt na rekordzie " + V("index") + "."] : ["Przerwano odczyt na rekordzie " + V("index") + ".", "Powód: " + Reason()],
            "CSV_PARTIAL_SAVED" => [],
            "READ_SUMMARY" => V("csv_saved") == "True"
                ? [$"Wynik: {State()}. Rekordy: {V("records_received")}/{V("quantity")}; czas: {Seconds()}.", $"Błędne próby: {V("failed_attempts")}; ponowienia: {V("retries")}." + " Rekordów w CSV: " + V("records_saved") + ".", "Plik: " + V("csv")]
                : [$"Wynik: {State()}. Rekordy: {V("records_received")}/{V("quantity")}; czas: {Seconds()}.", $"Błędne próby: {V("failed_attempts")}; ponowienia: {V("retries")}." + " CSV nie został zapisany."],
            "IMPORT_FAILED" => ["Błąd importu CSV" + (Has("row") ? ": wiersz " + V("row") : "") + (Has("field") ? ", pole " + V("field") : "") + ".", "Powód: " + Reason()],
            "CSV_QUALITY" => ["Jakość danych: przerwy " + V("gaps") + ", cofnięcia czasu " + V("clock_discontinuities") + (V("complete") == "False" ? "; odczyt niepełny." : ".")],
            "FOLDER_FAILED" => ["Nie udało się uzyskać dostępu do folderu CSV.", "Folder: " + V("folder"), "Powód: " + Reason()],
            _ => [Clean(message) + (Has("index") ? " Rekord: " + V("index") + "." : ""), ..(Has("reason") ? new[] { "Powód: " + Reason() } : []), ..(Has("path") ? new[] { "Plik: " + V("path") } : [])]
        };
    }
    internal static string Format(DateTimeOffset time, string level, string label, int? number, string[] content)
    {
        // Builds a prefix such as "12:34:56 [INFO] [Odczyt #2] ", the shape NextNumber's pattern
        // parses.
        var prefix = time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " [" + level + "] [" + label + (number.HasValue ? " #" + number.Value.ToString(CultureInfo.InvariantCulture) : "") + "] ";
        var lines = new List<string>();
        // The first content line follows the prefix; later lines are indented four spaces, and
        // each is wrapped separately.
        for (int i = 0; i < content.Length; i++) Wrap(Clean(content[i]), i == 0 ? prefix : "    ", lines);
        return string.Join(Environment.NewLine, lines);
    }
    private static void Wrap(string text, string prefix, List<string> lines)
    {
        for (; prefix.Length + text.Length > LineWidth; prefix = "    ")
        {
            // Searches backward for a space in the first space characters of text. The loop
            // condition guarantees text is longer than that, so the start index is valid.
            int space = LineWidth - prefix.Length, index = text.LastIndexOf(' ', space - 1, space);
            // A break point in the first half, or none (-1), gives a hard cut instead. With a
            // 4-space prefix, space is 106; a last space at 40 is below 53, so the cut falls at
            // 106.
            if (index < space / 2) index = space;
            lines.Add(prefix + text[..index]); text = text[index..].TrimStart(' ');
        }
        lines.Add(prefix + text);
    }
    private static string Clean(string text)
    {
        // Long values are cut to 4096 characters plus an ellipsis before escaping.
        if (text.Length > 4096) text = text[..4096] + "…";
        var value = new StringBuilder(text.Length);
        // Escaping CR, LF and TAB keeps one logical line per physical line, so the line-based scan
        // in NextNumber still works; other control characters become '?'.
        foreach (var c in text) value.Append(c switch { '\r' => "\\r", '\n' => "\\n", '\t' => "\\t", _ when char.IsControl(c) => "?", _ => c.ToString() });
        return value.ToString();
    }
}
