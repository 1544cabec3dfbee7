/*
 * Downloads recorder log records from a device over a serial port and writes them as a
 * semicolon-separated CSV. SaveLogsAsync holds the port lock, asks for the record count through
 * ReadAsync, then requests each record in order and writes the decoded rows to a hidden temporary
 * file next to the target, which is finally moved or swapped into place. If a record read fails
 * for good, WritePartialCsvAsync copies the rows already read with an extra IsComplete column, and
 * PublishPartialCsv gives the copy a free "_partial" name. ReadAsync sends one request, checks the
 * reply and resends the same request, counting into a ReadStatistics object that feeds the closing
 * diagnostic summary.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NORNEZO.Class;
using NORNEZO.Class.Ver5x;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using NORNEZO.Recorder;

namespace NORNEZO.Communication {
    internal static class DeviceLogReader {
        /// <summary>
        /// Reads all records and saves a CSV through a temporary file.
        /// A faulty/aborted transfer may leave a clearly marked partial CSV.
        /// </summary>
        public static async Task<DeviceLogReadResult> SaveLogsAsync(SerialPortInterface spi, string filePath, EDeviceType deviceType, CancellationToken ct = default, ProgressBar? pb = null, RecorderDiagnosticOperation? diagnostics = null) {
            // The codec is set only inside the quantity request's accept callback. ReadAsync
            // returns normally only after that callback has run without throwing, so the codec is
            // non-null from the next statement on.
            RecorderLogCodec? codec = null;
            string? temporaryPath = null, partialTemporaryPath = null;
            Exception? failure = null;
            uint? failedRecord = null;
            // When the caller supplies a diagnostic operation, this method logs into it but leaves
            // Finish and FlushAsync to the caller. Only an operation created here is finished and
            // flushed in the finally block.
            bool ownsDiagnostics = diagnostics is null;
            diagnostics ??= RecorderDiagnosticLog.Shared.Begin("DEVICE_READ", null, ("port", spi.PortName), ("device", deviceType.ToString()), ("csv", filePath));
            var statistics = new ReadStatistics();
            DeviceLogReadResult? persistedResult = null;
            // The stage value is reported by the error and cancellation diagnostics. The outcome
            // starts as FAILED, so any path that does not set it is summarised as a failure.
            string stage = "quantity", deviceOutcome = "FAILED";
            try {
                ct.ThrowIfCancellationRequested();
                await PortSynchronization.LockAsync();
                REQ logQuantityReq = new(RequestType.REQ_GET_LOG_QUANTITY, Array.Empty<byte>());
                await ReadAsync(spi, logQuantityReq, ResponseType.RE_REQ_GET_LOG_QUANTITY, data => codec = new RecorderLogCodec(data), null, ct, diagnostics, statistics);
                statistics.Quantity = codec.Quantity;
                diagnostics.Info("READ_FORMAT", "Rozpoznano format i liczbę rekordów.", ("quantity", codec.Quantity), ("index_bytes", codec.IndexSize), ("device", deviceType.ToString()));
                // With zero records the method returns before any file is created, so nothing
                // needs cleanup and no CSV is written.
                if (codec.Quantity == 0) {
                    deviceOutcome = "EMPTY";
                    var emptyResult = new DeviceLogReadResult(false, LocalizationService.GetString("DataLogger_NoRecords"), true, null, 0, null);
                    persistedResult = emptyResult;
                    return emptyResult;
                }

                ct.ThrowIfCancellationRequested();
                // Progress updates run on the bar's dispatcher thread. The lambda checks
                // cancellation again so a cancelled read leaves the bar untouched. Maximum is the
                // record count and each written row sets Value to index + 1; after record 0 the
                // bar shows 1.
                if (pb is not null) await pb.Dispatcher.InvokeAsync(() => {
                    if (ct.IsCancellationRequested) return;
                    pb.Visibility = Visibility.Visible;
                    pb.Minimum = 0;
                    pb.Maximum = codec.Quantity;
                    pb.Value = 0;
                });

                stage = "prepare_csv";
                string fullPath = Path.GetFullPath(filePath);
                string directory = Path.GetDirectoryName(fullPath)!;
                // The temporary file sits in the target's own directory, so the final Replace or
                // Move stays within that directory. For "logs.csv" the name is a leading dot,
                // "logs.csv", a dashless GUID and ".tmp". CreateNew fails rather than overwrite an
                // existing file.
                temporaryPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
                await using (FileStream output = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true)) {
                    await using StreamWriter writer = new(output, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), 64 * 1024);
                    // deviceType also goes to DecodeCsv, so the header and the rows depend on the
                    // same value.
                    string extraInputColumn = deviceType == EDeviceType.MSTX || deviceType == EDeviceType.MSTX_MARTA ? "DI2;" : "";
                    // Every header entry ends with ';'. WritePartialCsvAsync relies on this when
                    // it appends "IsComplete;".
                    await writer.WriteLineAsync($"Timestamp (mm.dd hh:mm);TempA1;TempA2;TempA3;TSErrReg;DOReg;DIReg;{extraInputColumn}WorkingMode;CoolingPhase;AlarmReg;NightMode;");
                    // Records are requested strictly by index from 0 to Quantity - 1, and each
                    // index gets its own request object.
                    for (uint index = 0; index < codec.Quantity; index++) {
                        ct.ThrowIfCancellationRequested();
                        string? row = null;
                        stage = "read_record";
                        try {
                            await ReadAsync(spi, codec.CreateRequest(index), ResponseType.RE_REQ_GET_LOG, data => row = codec.DecodeCsv(data, index, deviceType), index, ct, diagnostics, statistics);
                        } catch (Exception ex) when (!ct.IsCancellationRequested) {
                            failure = ex;
                            failedRecord = index;
                            diagnostics.Error("READ_FAILED", "Nie udało się odczytać rekordu; zatrzymano pobieranie.", ("stage", stage), ("index", index), ("exception", ex.GetType().Name), ("reason", ex.Message));
                            break;
                        }
                        statistics.RecordsReceived++;
                        ct.ThrowIfCancellationRequested();
                        stage = "write_csv";
                        await writer.WriteLineAsync(row);
                        if (pb is not null) await pb.Dispatcher.InvokeAsync(() => {
                            if (!ct.IsCancellationRequested) pb.Value = index + 1;
                        });
                    }
                    // The writer and then the OS buffers are flushed before the stream closes, so
                    // the file is complete on disk before it is read back or committed.
                    await writer.FlushAsync();
                    output.Flush(flushToDisk: true);
                }

                ct.ThrowIfCancellationRequested();
                if (failure is not null) {
                    stage = "write_partial_csv";
                    // Both temporary paths are tracked so that the finally block deletes whichever
                    // one is still unpublished.
                    partialTemporaryPath = temporaryPath + ".partial";
                    await WritePartialCsvAsync(temporaryPath, partialTemporaryPath, ct);
                    ct.ThrowIfCancellationRequested();
                    stage = "commit_partial_csv";
                    string partialPath = PublishPartialCsv(partialTemporaryPath, fullPath);
                    // The partial path is cleared after the move so that cleanup does not delete
                    // the published file.
                    partialTemporaryPath = null;
                    deviceOutcome = "PARTIAL";
                    diagnostics.Warning("CSV_PARTIAL_SAVED", "Zapisano niepełny CSV bez błędnego rekordu i kolejnych rekordów.", ("records_saved", statistics.RecordsReceived), ("quantity", statistics.Quantity), ("failed_index", failedRecord), ("csv", partialPath));
                    var partialResult = new DeviceLogReadResult(false, LocalizationService.Format("DataLogger_PartialSavedFormat", partialPath, statistics.RecordsReceived, statistics.Quantity, failure.Message), false, partialPath, statistics.RecordsReceived, failedRecord);
                    persistedResult = partialResult;
                    return partialResult;
                }

                stage = "commit_csv";
                // An existing target is swapped in place with no backup copy; otherwise the
                // temporary file is simply renamed. The path is then cleared so cleanup leaves the
                // result alone.
                if (File.Exists(fullPath)) File.Replace(temporaryPath, fullPath, null);
                else File.Move(temporaryPath, fullPath);
                temporaryPath = null;
                deviceOutcome = "SUCCESS";
                var result = new DeviceLogReadResult(true, LocalizationService.Format("DataLogger_RecordsSavedFormat", codec.Quantity, fullPath), false, fullPath, statistics.RecordsReceived);
                persistedResult = result;
                return result;
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                deviceOutcome = "CANCELLED";
                diagnostics.Warning("READ_CANCELLED", "Anulowano pobieranie danych.", ("stage", stage));
                var cancelledResult = new DeviceLogReadResult(false, LocalizationService.GetString("DataLogger_OperationCancelled"), false, null, 0, null);
                persistedResult = cancelledResult;
                return cancelledResult;
            } catch (Exception ex) {
                // If failure is already set, a record read failed earlier and this exception came
                // from writing or publishing the partial CSV. It is therefore logged as
                // CSV_SAVE_FAILED, and the message combines both reasons.
                diagnostics.Error(failure is null ? "READ_FAILED" : "CSV_SAVE_FAILED", "Pobieranie lub zapis CSV nie powiodły się.", ("stage", stage), ("exception", ex.GetType().Name), ("reason", ex.Message));
                string message = failure is null ? ex.Message : LocalizationService.Format("DataLogger_PartialSaveFailedFormat", failure.Message, ex.Message);
                var failedResult = new DeviceLogReadResult(false, message, false, null, 0, null);
                persistedResult = failedResult;
                return failedResult;
            } finally {
                // A null path means the file was committed or never created. A failed delete is
                // logged, not rethrown, so it cannot replace the result being returned.
                foreach (string path in new[] { temporaryPath, partialTemporaryPath }) {
                    if (path is null) continue;
                    try { File.Delete(path); }
                    catch (Exception ex) { diagnostics.Error("TEMP_CLEANUP_FAILED", "Nie usunięto pliku tymczasowego.", ("path", path), ("reason", ex.Message)); }
                }
                PortSynchronization.TryUnlock();
                // After cancellation the diagnostic recorder is drained only briefly (<=100 ms).
                diagnostics.Info("READ_SUMMARY", "Podsumowanie pobierania danych.", ("outcome", deviceOutcome), ("quantity", statistics.Quantity), ("records_received", statistics.RecordsReceived), ("records_saved", persistedResult?.RecordsSaved ?? 0), ("failed_index", failedRecord), ("failed_attempts", statistics.Failures), ("retries", statistics.Retries), ("csv_saved", persistedResult?.CsvSaved ?? false), ("complete", persistedResult?.Success ?? false), ("csv", persistedResult?.SavedFilePath ?? filePath));
                if (ownsDiagnostics) {
                    diagnostics.Finish(deviceOutcome);
                    // The flush status is attached to the returned result only when this method
                    // owns the diagnostic operation.
                    RecorderDiagnosticStatus diagnosticStatus = await diagnostics.FlushAsync(ct.IsCancellationRequested ? TimeSpan.FromMilliseconds(100) : null);
                    if (persistedResult is not null)
                        persistedResult.DiagnosticLog = diagnosticStatus;
                }
            }
        }

        /// <summary>
        /// Reads the temporary CSV back with strict UTF-8, so invalid bytes throw. Appends
        /// "IsComplete;" to the header and "0;" to every data row, marking each saved row as part
        /// of an incomplete download. Cancellation is checked once per row.
        /// </summary>
        private static async Task WritePartialCsvAsync(string source, string destination, CancellationToken ct) {
            using StreamReader reader = new(source, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true));
            await using FileStream stream = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
            await using StreamWriter writer = new(stream, new UTF8Encoding(false), 64 * 1024);
            string? header = await reader.ReadLineAsync();
            await writer.WriteLineAsync($"{header}IsComplete;");
            string? row;
            while ((row = await reader.ReadLineAsync()) is not null) {
                ct.ThrowIfCancellationRequested();
                await writer.WriteLineAsync(row + "0;");
            }
            await writer.FlushAsync();
            stream.Flush(flushToDisk: true);
        }

        /// <summary>
        /// Tries "name_partial.ext", then "name_partial_2.ext", "_3" and so on. For "C:\d\log.csv"
        /// the first candidate is "log_partial.csv". A move that fails because the name is taken by
        /// a file or directory moves on to the next number; any other IOException propagates. There
        /// is no upper bound on the number.
        /// </summary>
        private static string PublishPartialCsv(string temporaryPath, string destination) {
            string? directory = Path.GetDirectoryName(destination);
            string stem = Path.GetFileNameWithoutExtension(destination) + "_partial";
            string extension = Path.GetExtension(destination);
            for (int ordinal = 1; ; ordinal++) {
                string candidate = Path.Combine(directory!, stem + (ordinal == 1 ? "" : $"_{ordinal}") + extension);
                try {
                    File.Move(temporaryPath, candidate);
                    return candidate;
                } catch (IOException) when (File.Exists(candidate) || Directory.Exists(candidate)) {
                }
            }
        }

        /// <summary>
        /// Mutable counters shared by SaveLogsAsync and every ReadAsync call. A record that
        /// succeeds on its third attempt adds 2 Failures and 2 Retries. A request that gives up
        /// adds one more failure than retry.
        /// </summary>
        private sealed class ReadStatistics {
            public uint Quantity;
            public uint RecordsReceived;
            public int Failures;
            public int Retries;
        }

        private static async Task ReadAsync(SerialPortInterface spi, REQ request, ResponseType expected, Action<byte[]> accept, uint? index, CancellationToken ct, RecorderDiagnosticOperation diagnostics, ReadStatistics statistics) {
            while (true) {
                ct.ThrowIfCancellationRequested();
                // RunContinuationsAsynchronously keeps the awaiting code off the thread that
                // raises the receive callback. TrySetResult ignores any second callback.
                TaskCompletionSource<(SerialPortInterface.RECEIVER_CODE Code, RE_REQ? Response)> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
                // The same 500 passed here is logged as timeout_ms in failed-attempt diagnostics.
                spi.SendData_MST(request, (_, code, _, response) => completion.TrySetResult((code, response)), 500);
                // WaitAsync(ct) stops waiting on cancellation. A later callback then completes a
                // source that nobody observes.
                var outcome = await completion.Task.WaitAsync(ct);
                ct.ThrowIfCancellationRequested();

                // Replies with a SUCCESS code that fail any check are always retryable. For other
                // receiver codes, only NO_RESPONSE and INVALID_FRAME are retried.
                bool retryable = true;
                bool positiveDeviceResponse = false;
                string reason;
                if (outcome.Code == SerialPortInterface.RECEIVER_CODE.SUCCESS) {
                    try {
                        if (outcome.Response is null)
                            throw new InvalidDataException(LocalizationService.GetString("Communication_IncompleteFrame"));
                        // positiveDeviceResponse becomes true only after the frame validates. The
                        // device_error diagnostic is therefore filled in only for a validated
                        // error frame.
                        RE_REQ.ValidateBytes(outcome.Response.ToBytes(true));
                        positiveDeviceResponse = true;
                        // A device error frame must carry exactly 2 data bytes. It is turned into
                        // a message and retried like any other bad reply.
                        if (outcome.Response.ResType == ResponseType.ERROR_FRAME) {
                            if (outcome.Response.Data.Length != 2) throw new InvalidDataException(LocalizationService.GetString("Protocol_FrameSizeError"));
                            var error = new NORNEZO.Class.Ver5x.Response.ERROR_FRAME(outcome.Response.Data);
                            throw new InvalidDataException(LocalizationService.Format("Communication_DeviceResponseFormat", error.GetMessage()));
                        }
                        if (outcome.Response.ResType != expected) throw new InvalidDataException(LocalizationService.Format("Communication_UnexpectedResponseTypeFormat", outcome.Response.ResType));
                        // accept runs inside the try, so a FormatException or InvalidDataException
                        // from decoding resends the same request. Other exceptions leave ReadAsync
                        // without a retry.
                        accept(outcome.Response.Data);
                        if (request.RetryCount > 0)
                            diagnostics.Info("READ_RECOVERED", "Uzyskano poprawną odpowiedź po ponowieniu.", ("request", request.ReqType.ToString()), ("index", index), ("attempt", request.RetryCount + 1));
                        return;
                    } catch (Exception ex) when (ex is FormatException or InvalidDataException) {
                        reason = ex.Message;
                    }
                } else {
                    reason = SerialPortInterface.ReceiverCodeToMessage(outcome.Code);
                    retryable = outcome.Code == SerialPortInterface.RECEIVER_CODE.NO_RESPONSE || outcome.Code == SerialPortInterface.RECEIVER_CODE.INVALID_FRAME;
                }

                Trace.TraceWarning("Recorder request {0}, index {1}, attempt {2}: {3}", request.ReqType, index, request.RetryCount + 1, reason);
                statistics.Failures++;
                // The device error code is the two data bytes read as a UInt16 in host byte order
                // and shown in hex.
                diagnostics.Error("READ_ATTEMPT_FAILED", "Nieudana próba odczytu.", ("request", request.ReqType.ToString()), ("index", index), ("quantity", statistics.Quantity), ("attempt", request.RetryCount + 1), ("max_attempts", request.MaxRetryCount + 1), ("timeout_ms", 500), ("receiver", outcome.Code.ToString()), ("response", outcome.Response?.ResType.ToString()), ("device_error", positiveDeviceResponse && outcome.Response?.ResType == ResponseType.ERROR_FRAME && outcome.Response.Data.Length == 2 ? $"0x{BitConverter.ToUInt16(outcome.Response.Data):X2}" : null), ("reason", reason));
                // attempt is RetryCount + 1. A null index marks the quantity request and selects
                // its message; otherwise the message names the failed record.
                if (!retryable || request.ExceededMaxRetryCount())
                    throw new IOException(index is null ? LocalizationService.Format("DataLogger_QuantityReadFailedFormat", request.RetryCount + 1, reason) : LocalizationService.Format("DataLogger_LogReadFailedFormat", index.Value, request.RetryCount + 1, reason));
                // Retry the same request/index; never silently advance past a record.
                request.IncrementRetryCount();
                // Retry state lives on the request object. Each record gets a fresh request from
                // CreateRequest, so the count starts over per record.
                statistics.Retries++;
                diagnostics.Warning("READ_RETRY", "Ponowienie tego samego żądania.", ("request", request.ReqType.ToString()), ("index", index), ("attempt", request.RetryCount + 1));
            }
        }
    }
}
