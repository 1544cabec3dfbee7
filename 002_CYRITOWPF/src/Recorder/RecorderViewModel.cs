/*
 * Drives a recorder data view. It imports a CSV dataset on a background task, builds a timeline
 * from an optional reference year, rebuilds the channel view models and raises PlotChanged so
 * views redraw. Load and save share one busy flag and one cancellation source, so only one of them
 * runs at a time, and Cancel or Dispose stops it. Each load or save opens a diagnostic operation
 * and bumps a generation counter. It ends by completing that operation and publishing its warning.
 * Channel selection changes come back through ChannelChanged, which is muted while SelectChannels
 * updates all channels at once.
 */
using Microsoft.Win32;
using CYRITO.Recorder;
using System.Collections.ObjectModel;
using System.IO.Ports;

namespace NORNEZO.Recorder
{
    public sealed class RecorderViewModel : RecorderObservable, IDisposable
    {
        private readonly RecorderDiagnosticLog _diagnostics;
        private RecorderDiagnosticOperation? _windowDiagnostics;
        /// <summary>
        /// Every load and save increments this counter. OpenDiagnosticsAsync compares it after its
        /// flush, so a late window status can't overwrite the warning of an operation that started
        /// meanwhile.
        /// </summary>
        private int _diagnosticGeneration;
        public string DiagnosticWarning
        {
            get => _diagnosticWarning;
            private set
            {
                _diagnosticWarning = value;
                Notify(nameof(DiagnosticWarning));
                Notify(nameof(HasDiagnosticWarning));
            }
        }

        public bool HasDiagnosticWarning => DiagnosticWarning.Length > 0;

        /// <summary>
        /// The parameterless constructor binds to RecorderDiagnosticLog.Shared; the internal
        /// overload lets another log be supplied.
        /// </summary>
        public RecorderViewModel()
            : this(RecorderDiagnosticLog.Shared)
        {
        }

        private readonly CYRITO.Recorder.RecorderCsvService _csv = new();
        private CancellationTokenSource? _operation;
        private bool _disposed;

        private string _diagnosticWarning = "";
        private string _status = NORNEZO.Localization.LocalizationService.GetString("Recorder_Ready");
        public ObservableCollection<RecorderChannelViewModel> Channels { get; } = [];
        private bool _busy;
        /// <summary>
        /// True only inside SelectChannels, so the per-channel change events it causes don't each
        /// trigger Changed.
        /// </summary>
        private bool _changingSelection;
        private string _referenceYearText = "";
        private bool _allowYearRollover;
        public string ReadNotice { get; private set; } = "";
        public string ReadFilePath { get; private set; } = "";
        public string TimeNotice { get; private set; } = NORNEZO.Localization.LocalizationService.GetString("Recorder_TimeHelp");
        private bool _showExtrema = true;
        public IReadOnlyList<RecorderExtremaSummary> ExtremaSummaries { get; private set; } = Array.Empty<RecorderExtremaSummary>();

        internal RecorderViewModel(RecorderDiagnosticLog diagnostics)
        {
            _diagnostics = diagnostics;
        }

        /// <summary>
        /// Opens the window-level diagnostic operation at most once. A second call, or a call after
        /// disposal, returns immediately.
        /// </summary>
        internal async Task OpenDiagnosticsAsync(RecorderDiagnosticOperation? readDiagnostics = null)
        {
            if (_windowDiagnostics != null || _disposed) return;
            _windowDiagnostics = _diagnostics.Begin("ANALYSIS_WINDOW", readDiagnostics);
            var generation = _diagnosticGeneration;
            var status = await _windowDiagnostics.FlushAsync();
            // The flush may finish after disposal or after a newer load or save began; in either
            // case its warning is discarded.
            if (_disposed || generation != _diagnosticGeneration) return;
            DiagnosticWarning = status.Warning;
        }
        public event EventHandler? PlotChanged;
        public RecorderDataset? Dataset { get; private set; }
        public CYRITO.Recorder.RecorderTimeline? Timeline { get; private set; }
        /// <summary>
        /// CanOpen and CanSave are re-announced here because both are derived from IsBusy.
        /// </summary>
        public bool IsBusy { get => _busy; private set { _busy = value; Notify(nameof(IsBusy)); Notify(nameof(CanOpen)); Notify(nameof(CanSave)); } }
        public bool CanOpen => !IsBusy;
        public bool CanSave => !IsBusy && Dataset != null;
        public bool HasData => Dataset != null;
        public bool HasCalendarTime => Timeline?.UsesCalendarTime ?? false;
        public string TimeRangeHelp => NORNEZO.Localization.LocalizationService.GetString(HasCalendarTime ? "Recorder_RangeHelp" : "Recorder_RangeNeedsYear");
        public bool NoData => !HasData;
        public string ReferenceYearText { get => _referenceYearText; set { _referenceYearText = value; Notify(nameof(ReferenceYearText)); } }
        public bool AllowYearRollover { get => _allowYearRollover; set { _allowYearRollover = value; Notify(nameof(AllowYearRollover)); } }
        public string Status { get => _status; private set { _status = value; Notify(nameof(Status)); } }
        public bool HasReadNotice => ReadNotice.Length > 0;
        public bool HasReadFile => ReadFilePath.Length > 0;
        public bool ReadNoticeIsError { get; private set; }
        public string SourceSummary => Dataset == null ? NORNEZO.Localization.LocalizationService.GetString("Recorder_NoFile") : NORNEZO.Localization.LocalizationService.Format("Recorder_SourceFormat", Dataset.SourceName, Dataset.Records.Count);
        public bool HasTemperatures => Selected(RecorderChannelKind.Temperature).Any();
        public bool HasDigital => Selected(RecorderChannelKind.Digital).Any();
        public bool HasStates => Selected(RecorderChannelKind.State).Any();
        public bool NoChannelsSelected => HasData && !Channels.Any(c => c.IsSelected);
        /// <summary>
        /// The equality check skips the notification when the value is unchanged.
        /// </summary>
        public bool ShowExtrema { get => _showExtrema; set { if (_showExtrema==value) return; _showExtrema=value; Notify(nameof(ShowExtrema)); } }
        public void SetExtremaSummaries(IReadOnlyList<RecorderExtremaSummary> summaries) { ExtremaSummaries=summaries; Notify(nameof(ExtremaSummaries)); }

        public RecorderChannelViewModel[] Selected(RecorderChannelKind kind) => Channels.Where(c => c.IsSelected && c.Channel.Kind == kind).ToArray();

        public Task<bool> LoadAsync(string path) => LoadCoreAsync(path);

        /// <summary>
        /// Returns true only after the dataset, timeline and channels have been replaced. Every
        /// failure path returns false and leaves the reason in Status. A call while busy or after
        /// disposal returns false without touching any state.
        /// </summary>
        private async Task<bool> LoadCoreAsync(string path, RecorderDiagnosticOperation? readDiagnostics = null, string? port = null)
        {
            if (IsBusy || _disposed) return false;
            // Bumping the generation makes any pending window-diagnostic flush ignore its result.
            _diagnosticGeneration++;
            var diagnostics = _diagnostics.Begin("CSV_IMPORT", readDiagnostics,
                ("file", path));
            var outcome = "FAILED";
            var records = 0;
            DiagnosticWarning = "";
            SetReadNotice();
            IsBusy = true;
            _operation = new();
            try
            {
                Status = NORNEZO.Localization.LocalizationService.GetString("Recorder_Loading");
                // Progress reports are ignored once the operation has finished or the model is
                // disposed, so a late report can't overwrite the final status.
                var progress = new Progress<RecorderReadProgress>(p =>
                {
                    if (IsBusy && !_disposed) Status = NORNEZO.Localization.LocalizationService.Format("Recorder_ProgressFormat", p.RecordsRead);
                });
                var dataset = await Task.Run(() => _csv.LoadAsync(path, progress, _operation.Token));
                // Disposal during the background read is treated as cancellation, so no state is
                // replaced.
                if (_disposed) throw new OperationCanceledException();
                _operation.Token.ThrowIfCancellationRequested();
                // The timeline is built before any existing state changes. An invalid reference
                // year therefore throws ArgumentException into the general catch and leaves the
                // previous dataset and channels in place.
                var timeline = CYRITO.Recorder.RecorderTimeline.Build(dataset, ReadReferenceYear(), AllowYearRollover);
                // Handlers are detached from the old channels before Clear, so discarded items no
                // longer call ChannelChanged.
                foreach (var channel in Channels)
                    channel.PropertyChanged -= ChannelChanged;
                Dataset = dataset;
                Timeline = timeline;
                Channels.Clear();
                // One view model is created per known channel, with availability taken from the
                // dataset. Temperature channels and the ids DO5, DI1 and CoolingPhase start
                // visible.
                foreach (var channel in CYRITO.Recorder.RecorderChannels.All)
                {
                    var visible = channel.Kind == RecorderChannelKind.Temperature
                        || channel.Id is "DO5" or "DI1" or "CoolingPhase";
                    var item = new RecorderChannelViewModel(channel, channel.IsAvailable(dataset), visible);
                    item.PropertyChanged += ChannelChanged;
                    Channels.Add(item);
                }
                Notify(nameof(SourceSummary)); Notify(nameof(HasData)); Notify(nameof(NoData));
                UpdateTimeNotice();
                Changed();
                Status = NORNEZO.Localization.LocalizationService.GetString(dataset.IsComplete ? "Recorder_Loaded" : "Recorder_Partial");
                records = dataset.Records.Count;
                outcome = "SUCCESS";
                // The load still counts as a success; a quality warning is only logged when the
                // timeline has gaps or clock discontinuities, or the dataset is incomplete.
                if (timeline.Discontinuities > 0 || timeline.Gaps > 0 || !dataset.IsComplete)
                    diagnostics.Warning("CSV_QUALITY", "Wczytane dane zawierają przerwy lub niepełny zapis.",
                        ("gaps", timeline.Gaps), ("clock_discontinuities", timeline.Discontinuities), ("complete", dataset.IsComplete));
                return true;
            }
            catch (OperationCanceledException)
            {
                outcome = "CANCELLED";
                diagnostics.Warning("IMPORT_CANCELLED", "Anulowano wczytywanie pliku CSV.");
                Status = NORNEZO.Localization.LocalizationService.GetString("Recorder_Cancelled");
            }
            catch (RecorderCsvException ex)
            {
                // The reason text is looked up by appending ex.Error to the Recorder_CsvError_
                // prefix.
                var reason = NORNEZO.Localization.LocalizationService.GetString("Recorder_CsvError_" + ex.Error);
                Status = NORNEZO.Localization.LocalizationService.Format("Recorder_ImportErrorFormat", ex.Row, ex.Field, reason);
                diagnostics.Error("IMPORT_FAILED", "Nieprawidłowy plik CSV.",
                    ("row", ex.Row), ("field", ex.Field), ("error", ex.Error.ToString()), ("reason", reason));
            }
            catch (Exception ex)
            {
                diagnostics.Error("IMPORT_FAILED", "Nie udało się wczytać pliku CSV.",
                    ("exception", ex.GetType().Name), ("reason", ex.Message));
                Status = NORNEZO.Localization.LocalizationService.Format("Recorder_FailedFormat", ex.Message);
            }
            finally
            {
                // This block runs on every path, including the successful return. It completes the
                // diagnostic with the outcome and record count, publishes its warning unless
                // disposed, and clears the busy state.
                var status = await diagnostics.CompleteAsync(outcome, ("records", records), ("file", path));
                if (!_disposed) DiagnosticWarning = status.Warning;
                // _operation is disposed and nulled before IsBusy drops, so Cancel after this
                // point does nothing.
                _operation?.Dispose(); _operation = null; IsBusy = false;
            }
            return false;
        }

        /// <summary>
        /// Loads the file written by a device read and merges the read's warning with the load's.
        /// It then shows a notice naming the record count, port and file, or an error notice
        /// carrying the failure status.
        /// </summary>
        internal async Task LoadDeviceReadAsync(RecorderReadFile read)
        {
            var loaded = await LoadCoreAsync(read.FilePath, read.ReadDiagnostics, read.PortName);
            if (_disposed) return;
            // Warnings are joined line by line with empty ones dropped and duplicates removed. For
            // example, read "A" and load "A" give just "A", while read "A" and load "" give "A".
            if (read.DiagnosticWarning.Length > 0)
                DiagnosticWarning = string.Join(Environment.NewLine,
                    new[] { read.DiagnosticWarning, DiagnosticWarning }
                        .Where(s => s.Length > 0).Distinct());
            // Dataset is non-null when loaded is true, because LoadCoreAsync returns true only
            // after assigning it.
            SetReadNotice(loaded
                ? NORNEZO.Localization.LocalizationService.Format("Recorder_DeviceReadLoadedFormat", Dataset!.Records.Count, read.PortName, read.FilePath)
                : NORNEZO.Localization.LocalizationService.Format("Recorder_DeviceReadAnalysisFailedFormat", read.FilePath, Status),
                !loaded,
                read.FilePath);
        }

        public void DismissReadNotice() => SetReadNotice();

        /// <summary>
        /// Called with no arguments, it clears the notice. All five dependent properties are
        /// re-announced together.
        /// </summary>
        private void SetReadNotice(string message = "", bool isError = false, string filePath = "")
        {
            ReadNotice = message;
            ReadNoticeIsError = isError;
            ReadFilePath = filePath;
            Notify(nameof(ReadNotice)); Notify(nameof(HasReadNotice));
            Notify(nameof(ReadNoticeIsError)); Notify(nameof(ReadFilePath)); Notify(nameof(HasReadFile));
        }

        /// <summary>
        /// The failure is written to the window diagnostic only if OpenDiagnosticsAsync has opened
        /// one; Status is set regardless.
        /// </summary>
        internal void ReportFolderError(string path, Exception error)
        {
            Status = NORNEZO.Localization.LocalizationService.Format("Recorder_FolderAccessFailedFormat", path, error.Message);
            _windowDiagnostics?.Error("FOLDER_FAILED", "Nie udało się uzyskać dostępu do folderu CSV.",
                ("folder", path), ("reason", error.Message));
        }

        /// <summary>
        /// Follows the same busy, cancellation and diagnostic pattern as loading. It returns
        /// quietly when there is no data, an operation is running, or the model is disposed.
        /// Dataset is not replaced, so a failure leaves the loaded data untouched.
        /// </summary>
        public async Task SaveAsync(string path)
        {
            if (!CanSave || _disposed) return;
            _diagnosticGeneration++;
            var diagnostics = _diagnostics.Begin("CSV_EXPORT", null, ("file", path));
            var outcome = "FAILED";
            DiagnosticWarning = "";
            IsBusy = true; _operation = new();
            try
            {
                Status = NORNEZO.Localization.LocalizationService.GetString("Recorder_Saving");
                // Dataset is non-null here because CanSave checked it.
                await Task.Run(() => _csv.SaveAsync(Dataset!, path, _operation.Token));
                Status = NORNEZO.Localization.LocalizationService.Format("Recorder_SavedFormat", path);
                outcome = "SUCCESS";
            }
            catch (OperationCanceledException)
            {
                outcome = "CANCELLED";
                diagnostics.Warning("EXPORT_CANCELLED", "Anulowano eksport CSV.");
                Status = NORNEZO.Localization.LocalizationService.GetString("Recorder_Cancelled");
            }
            catch (Exception ex)
            {
                diagnostics.Error("EXPORT_FAILED", "Nie udało się zapisać pliku CSV.",
                    ("exception", ex.GetType().Name), ("reason", ex.Message));
                Status = NORNEZO.Localization.LocalizationService.Format("Recorder_FailedFormat", ex.Message);
            }
            finally
            {
                var status = await diagnostics.CompleteAsync(outcome,
                    ("records", Dataset?.Records.Count), ("file", path));
                if (!_disposed) DiagnosticWarning = status.Warning;
                _operation?.Dispose(); _operation = null; IsBusy = false;
            }
        }

        /// <summary>
        /// Rebuilds only the timeline from the current year inputs. A bad year keeps the old
        /// timeline and shows the error in Status. The call is ignored while busy or with no data.
        /// </summary>
        public void ApplyTime()
        {
            if (Dataset == null || IsBusy) return;
            try
            {
                Timeline = CYRITO.Recorder.RecorderTimeline.Build(Dataset, ReadReferenceYear(), AllowYearRollover); UpdateTimeNotice(); PlotChanged?.Invoke(this, EventArgs.Empty);
                Status = NORNEZO.Localization.LocalizationService.GetString("Recorder_TimeApplied");
            }
            catch (Exception ex) { Status = NORNEZO.Localization.LocalizationService.Format("Recorder_FailedFormat", ex.Message); }
        }

        /// <summary>
        /// Blank text returns null, meaning no reference year. Otherwise only plain digits from 100
        /// to 9998 are accepted: NumberStyles.None rejects signs and inner spaces. For example, "
        /// 2024 " trims to 2024, while "-5" or "99" throw ArgumentException.
        /// </summary>
        private int? ReadReferenceYear()
        {
            if (string.IsNullOrWhiteSpace(ReferenceYearText)) return null;
            if (!int.TryParse(ReferenceYearText.Trim(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var year) || year is < 100 or > 9998)
                throw new ArgumentException(NORNEZO.Localization.LocalizationService.GetString("Recorder_InvalidYear"));
            return year;
        }

        /// <summary>
        /// Requires Timeline and Dataset to be set. With calendar time it picks a notice by whether
        /// the year was assumed, taken from file data, or recorded. Without calendar time it picks
        /// relative time or missing year. It then appends counts of clock breaks and gaps.
        /// </summary>
        private void UpdateTimeNotice()
        {
            Notify(nameof(HasCalendarTime)); Notify(nameof(TimeRangeHelp));
            TimeNotice = Timeline!.UsesCalendarTime
                ? NORNEZO.Localization.LocalizationService.GetString(Dataset!.HasMissingYear ? "Recorder_AssumedYear"
                    : Dataset.Records.Any(r => r.TimeBasis == RecorderTimeBasis.FileDataTime) ? "Recorder_FileAssumedYear" : "Recorder_RecordedTime")
                : NORNEZO.Localization.LocalizationService.GetString(Timeline.UsesRelativeTime ? "Recorder_RelativeTimeNotice" : "Recorder_MissingYear");
            if (Timeline.Discontinuities > 0)
                TimeNotice += " " + NORNEZO.Localization.LocalizationService.Format("Recorder_ClockBreaksFormat", Timeline.Discontinuities);
            // The gap note quotes the typical interval in total minutes; for example, 90 seconds
            // gives 1.5.
            if (Timeline.Gaps > 0)
                TimeNotice += " " + NORNEZO.Localization.LocalizationService.Format("Recorder_TimeGapsFormat", Timeline.Gaps, Timeline.TypicalInterval!.Value.TotalMinutes);
            Notify(nameof(TimeNotice));
        }
        private void ChannelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { if (!_changingSelection) Changed(); }
        /// <summary>
        /// Re-announces every selection-derived flag and asks the plot to redraw.
        /// </summary>
        private void Changed() { Notify(nameof(HasTemperatures)); Notify(nameof(HasDigital)); Notify(nameof(HasStates)); Notify(nameof(NoChannelsSelected)); PlotChanged?.Invoke(this, EventArgs.Empty); }
        /// <summary>
        /// Sets each channel's selection with per-channel notifications muted, then calls Changed
        /// once. The finally block resets the flag even if a setter throws.
        /// </summary>
        public void SelectChannels(bool selected)
        {
            _changingSelection = true;
            try { foreach (var channel in Channels) channel.IsSelected = selected; }
            finally { _changingSelection = false; }
            Changed();
        }
        /// <summary>
        /// Cancels the running load or save; when nothing is running, _operation is null and
        /// nothing happens.
        /// </summary>
        public void Cancel() => _operation?.Cancel();
        /// <summary>
        /// Repeat calls return at once. The disposed flag is set first so pending continuations
        /// stop updating state. The active operation is then cancelled, the window diagnostic is
        /// completed without awaiting, and the channel handlers are detached.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return; _disposed = true; Cancel();
            if (_windowDiagnostics != null)
                _ = _windowDiagnostics.CompleteAsync("CLOSED");
            foreach (var channel in Channels)
                channel.PropertyChanged -= ChannelChanged;
        }
    }
}
