/*
 * Displays three temperature readings and a device status read over a serial port, refreshing them
 * on demand or once per second. UpdateSensors is the single read path used by the Loaded handler,
 * the timer tick and the refresh button. It admits one caller at a time, reads temperatures first
 * and reads device status only when that succeeds. The window binds to itself, and each setter
 * raises change notifications only on a real change. After Closed sets _isClosed, reads still in
 * progress discard their results and report no error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static NORNEZO.Class.Static;
using NORNEZO.Communication;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;

namespace NORNEZO.Form
{
	public partial class TemperatureForm : Window, System.ComponentModel.INotifyPropertyChanged
	{
		private DispatcherTimer _autoRefreshTimer;
		private bool _isAutoRefreshEnabled;
		private bool _isClosed;
		private bool _hasInitialReading;
		private bool _isUpdating;
		/// <summary>
		/// Capacity one; WaitAsync(0) returns at once, so an overlapping refresh is dropped, not
		/// queued.
		/// </summary>
		private SemaphoreSlim _updateLock { get; set; } = new SemaphoreSlim(1, 1);
		private short? _tempA1;
		private short? _tempA2;
		private short? _tempA3;
		private DEV_STATUS _devStatus;
		private SerialPortInterface _serialPortInterface;
		private readonly Action<string> _showError;

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		public bool IsAutoRefreshEnabled
		{
			get
			{
				return _isAutoRefreshEnabled;
			}
			set
			{
				if (_isAutoRefreshEnabled != value)
				{
					_isAutoRefreshEnabled = value;
					OnPropertyChanged(nameof(IsAutoRefreshEnabled));
					// CanRefresh depends on this flag, so bindings on it must be told as well.
					OnPropertyChanged(nameof(CanRefresh));
				}
			}
		}

		public bool IsUpdating => _isUpdating;

		/// <summary>
		/// Manual refresh is offered only while the window is open, no read is running and
		/// auto-refresh is off.
		/// </summary>
		public bool CanRefresh => !_isClosed && !_isUpdating && !IsAutoRefreshEnabled;

		public short? TempA1
		{
			get
			{
				return _tempA1;
			}
			private set
			{
				if (_tempA1 != value)
				{
					_tempA1 = value;
					OnPropertyChanged(nameof(TempA1));
				}
			}
		}

		public short? TempA2
		{
			get
			{
				return _tempA2;
			}
			private set
			{
				if (_tempA2 != value)
				{
					_tempA2 = value;
					OnPropertyChanged(nameof(TempA2));
				}
			}
		}

		public short? TempA3
		{
			get
			{
				return _tempA3;
			}
			private set
			{
				if (_tempA3 != value)
				{
					_tempA3 = value;
					OnPropertyChanged(nameof(TempA3));
				}
			}
		}

		public DEV_STATUS DevStatus
		{
			get
			{
				return _devStatus;
			}
			private set
			{
				if (_devStatus != value)
				{
					_devStatus = value;
					OnPropertyChanged(nameof(DevStatus));
				}
			}
		}

		public TemperatureForm(SerialPortInterface spi)
			: this(spi, (message) => Class.Static.ShowErrorBox(message, null))
		{
		}

		internal TemperatureForm(SerialPortInterface spi, Action<string> showError)
		{
			_showError = showError;
			_serialPortInterface = spi;

			InitializeComponent();
			// Binding to itself lets the XAML read the temperature, status and flag properties
			// directly.
			DataContext = this;

			TempA1 = null;
			TempA2 = null;
			TempA3 = null;

			// The timer is started in Loaded, but each tick reads only while IsAutoRefreshEnabled
			// is true.
			_autoRefreshTimer = new DispatcherTimer();
			_autoRefreshTimer.Interval = TimeSpan.FromSeconds(1);
			_autoRefreshTimer.Tick += AutoRefreshTimer_Tick;

			Loaded += async (s, e) =>
			{
				// _hasInitialReading is true only after a fully successful read, so a later Loaded
				// skips the first read.
				if (!_hasInitialReading)
				{
					await UpdateSensors();
				}

				// The window may have closed during the awaited read; starting the timer then
				// would leave it running.
				if (!_isClosed)
				{
					_autoRefreshTimer.Start();
				}
			};

			Closed += (s, e) =>
			{
				_isClosed = true;
				_autoRefreshTimer.Stop();
				// Detaches the handler so a stopped timer holds no reference back into this
				// window.
				_autoRefreshTimer.Tick -= AutoRefreshTimer_Tick;
			};
		}

		public async Task<bool> UpdateSensors()
		{
			// Returns false immediately when closed or when another read holds the lock.
			if (_isClosed || !await _updateLock.WaitAsync(0))
			{
				return false;
			}

			_isUpdating = true;
			OnPropertyChanged(nameof(IsUpdating));
			OnPropertyChanged(nameof(CanRefresh));
			try
			{
				if (!await UpdateTemps())
				{
					return false;
				}

				// Closing during the temperature read skips the status read.
				if (_isClosed)
				{
					return false;
				}

				bool success = await UpdateDevStatus();
				// A failed status read resets this to false, so the next Loaded reads again.
				_hasInitialReading = success;
				return success;
			}
			finally
			{
				_isUpdating = false;
				OnPropertyChanged(nameof(IsUpdating));
				OnPropertyChanged(nameof(CanRefresh));
				// Released in finally so a thrown exception cannot leave every later refresh
				// locked out.
				_updateLock.Release();
			}
		}

		private async void AutoRefreshTimer_Tick(object sender, EventArgs e)
		{
			if (IsAutoRefreshEnabled && !_isClosed)
			{
				await UpdateSensors();
			}
		}

		private async Task<bool> UpdateDevStatus()
		{
			try
			{
				if (_serialPortInterface == null)
				{
					throw new Exception(LocalizationService.GetString("Communication_PortDoesNotExist"));
				}

				DevStatusResult result = await DevStatusGetter.GetDevStatus(_serialPortInterface);
				// Results arriving after close are dropped without touching properties.
				if (_isClosed)
				{
					return false;
				}

				if (result.Success)
				{
					DevStatus = result.DevStatus;
					return true;
				}

				// Rethrowing the failure message lets the catch below report it alongside other
				// exceptions.
				throw new Exception(result.Message);
			}
			catch (Exception ex)
			{
				ReportReadError("Status_ReadStatusErrorFormat", ex);
				return false;
			}
		}

		private async Task<bool> UpdateTemps()
		{
			try
			{
				if (_serialPortInterface == null)
				{
					throw new Exception(LocalizationService.GetString("Communication_PortDoesNotExist"));
				}

				TemperatureResult result = await TemperatureReader.GetTemperature(_serialPortInterface);
				if (_isClosed)
				{
					return false;
				}

				if (result.Success)
				{
					TempA1 = result.TempA1;
					TempA2 = result.TempA2;
					TempA3 = result.TempA3;
					return true;
				}

				throw new Exception(result.Message);
			}
			catch (Exception ex)
			{
				ReportReadError("Status_ReadTemperatureErrorFormat", ex);
				return false;
			}
		}

		private void ReportReadError(string resourceKey, Exception exception)
		{
			// No dialog appears for a read that finishes after the window closed.
			if (_isClosed)
			{
				return;
			}

			// Turning auto-refresh off stops the timer from reading, so one failure does not
			// produce a dialog every second.
			IsAutoRefreshEnabled = false;
			TempA1 = null;
			TempA2 = null;
			TempA3 = null;
			DevStatus = null;
			_showError(LocalizationService.Format(resourceKey, exception.Message));
		}


		/// <summary>
		/// Goes through UpdateSensors, so a click during a running read is ignored.
		/// </summary>
		private async void refresh_btn_Click(object sender, RoutedEventArgs e)
		{
			await UpdateSensors();
		}
	}
}
