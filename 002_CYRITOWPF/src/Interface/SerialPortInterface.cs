/*
 * Runs request/response exchanges with programmer devices over one serial port, using two
 * protocols: a legacy protocol at 1200 baud whose reply is a single status byte, and an MST
 * protocol at 19200 baud whose replies are framed by an "MRT" header and a length byte.
 * SendDataAsync and SendDataMstAsync take an operation lease and the one-slot semaphore, publish a
 * TaskCompletionSource under _activeLock, and write the frame. They then race that source against
 * a Task.Delay timeout. PersistentDataReceived feeds incoming bytes to ProcessReceivedBytes, which
 * completes whichever source is active. The callback overloads run the async methods on the thread
 * pool and report through the WPF dispatcher. The MRT-12 path chains several exchanges through
 * nested callbacks before it sends the programming frame.
 */
using FTD2XX_NET;
using NORNEZO.Class;
using NORNEZO.Class.Ver5x;
using NORNEZO.Localization;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Timer = System.Timers.Timer;

namespace NORNEZO.Interface
{
    public class SerialPortInterface
    {
        /// <summary>
        /// ReceiverCodeToMessage maps these outcome codes to user-facing text. Both protocols
        /// report through them, along with local failures such as a timeout, a failed write or a
        /// failed FTDI reset.
        /// </summary>
        public enum RECEIVER_CODE { ERROR, WRONG_DATA, NO_RESPONSE, OFF, SUCCESS, WRONG_MODE, UNKNOWN_RESPONSE, FTDI_RESET_ERROR, INVALID_FRAME, SENT_WITHOUT_RESPONSE };
        /// <summary>
        /// The send methods set PROCESSING while they wait for a reply and set IDLE in their
        /// finally blocks; IsInUse treats PROCESSING as busy.
        /// </summary>
        public enum INTERFACE_STATE { NOT_INITIALIZED, PROCESSING, IDLE };
        public delegate void PortEventHandler_old(object sender, RECEIVER_CODE code);
        public delegate void ReceiveCallback_MST(object sender, RECEIVER_CODE code, REQ requestFrame, RE_REQ responseFrame);
        public SerialPort Port;
        private Timer ComResponseTimer;
        public INTERFACE_STATE State;
        /// <summary>
        /// Setting the name goes through ChangePort, which closes the port first, because
        /// SerialPort rejects a PortName change while the port is open.
        /// </summary>
        public string PortName { get { return Port.PortName; } set { ChangePort(value); } }

        /// <summary>
        /// Returns true while any operation (send, probe, serial number read, inner retry sequence) is
        /// using this interface. UI code must consult this before reusing the same port — otherwise the
        /// newly selected port is hijacked by a still-pending branch in the previous round trip.
        /// </summary>
        public bool IsInUse => Volatile.Read(ref activeOperations) > 0 || State == INTERFACE_STATE.PROCESSING;

        // Atomically claim a slot on this interface. Returns an idempotent IDisposable that always
        // releases its claim — even if the body throws, even if the caller abandons the Task chain.
        public IDisposable BeginOperation()
        {
            // The count goes up before the lease is handed out, so IsInUse reports busy as soon as
            // this returns; the only matching decrement is in OperationLease.Dispose.
            Interlocked.Increment(ref activeOperations);
            return new OperationLease(this);
        }

        private sealed class OperationLease : IDisposable
        {
            private SerialPortInterface owner;
            internal OperationLease(SerialPortInterface owner) { this.owner = owner; }
            public void Dispose()
            {
                // Exchange swaps owner for null atomically, so only the first Dispose decrements.
                // SendDataAsync disposes its lease both through "using" and in its outer finally,
                // and the counter still drops once, for example from 1 to 0 and not to -1.
                var o = Interlocked.Exchange(ref owner, null);
                if (o != null) Interlocked.Decrement(ref o.activeOperations);
            }
        }

        /// <summary>
        /// Leases nest: the callback SendData holds one and the SendDataAsync it awaits takes
        /// another, so the count is 2 during that exchange and 1 until the dispatcher callback has
        /// run.
        /// </summary>
        int activeOperations = 0;
        /// <summary>
        /// Keeps PersistentDataReceived subscribed only once, although OpenPort runs before every
        /// write.
        /// </summary>
        private volatile bool _persistentHandlerAttached;
        /// <summary>
        /// At most one of these two sources is set at a time by the async send methods, because
        /// each sets its field only while it holds sem. ProcessReceivedBytes routes bytes by which
        /// one is non-null.
        /// </summary>
        private TaskCompletionSource<RECEIVER_CODE> _activeOldTcs;
        private TaskCompletionSource<(RECEIVER_CODE, RE_REQ)> _activeMstTcs;
        private REQ ProcessedRequest;
        // SemaphoreSlim permits cross-thread Release — lock{} release on a different thread than acquire
        // is undefined behaviour and could silently free the wrong claim under contention.
        private SemaphoreSlim sem { get; set; } = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards _recvBuffer and both active sources. The serial event thread takes it in
        /// PersistentDataReceived and ProcessReceivedBytes, and the send methods take it when they
        /// publish or clear a request. The lock is re-entrant, so the nested acquisition in
        /// ProcessReceivedBytes does not block.
        /// </summary>
        private readonly object _activeLock = new object();
        /// <summary>
        /// Collects bytes across DataReceived events, because an MST reply can arrive in several
        /// pieces; it is cleared at the start and end of every request and after each decoded
        /// reply.
        /// </summary>
        private readonly List<byte> _recvBuffer = new List<byte>();

        /// <summary>
        /// Three signature bytes plus one length byte.
        /// </summary>
        private readonly int HEADER_SIZE = 4;

        /// <summary>
        /// Opened only briefly inside RerunFTDI, on device index 0, and closed again before that
        /// method returns.
        /// </summary>
        private readonly FTDI ftdi = new FTDI();

        public SerialPortInterface(string portName)
        {
            // 1200 baud 8N1 is only the starting setting; WriteFrame sets the baud rate for each
            // protocol before every write.
            Port = new SerialPort(portName, 1200, Parity.None, 8, StopBits.One);
            Port.WriteTimeout = 3000;
            ChangeState(INTERFACE_STATE.IDLE);
        }

        public void ChangePort(string portName)
        {
            try
            {
                // Returning early on the same name keeps an open port from being closed for
                // nothing.
                if (portName == Port.PortName) return;

                ClosePort();
                Port.PortName = portName;
            }
            catch
            {
                // Any failure closes the port and replaces the original exception with a localized
                // message, so callers see only that text.
                ClosePort();
                throw new Exception(LocalizationService.GetString("Communication_PortChangeFailed"));
            }
        }

        public void ChangeBaud(int baud)
        {
            if (Port != null)
            {
                Port.BaudRate = baud;
            }
        }

        ~SerialPortInterface()
        {
            ClosePort();
        }

        public static string[] GetPortsAvailable()
        {
            return SerialPort.GetPortNames();
        }

        public static bool PortExists(string portName)
        {
            // string.Equals here is ordinal and case-sensitive, so "com3" does not match "COM3".
            foreach (var port in GetPortsAvailable())
                if (port.Equals(portName))
                    return true;

            return false;
        }

        private void OpenPort()
        {
            try
            {
                // Open is skipped when the port is already open, so every write can call OpenPort.
                if (!Port.IsOpen)
                {
                    Port.Open();
                }
                // Detaches the per-request handlers so that only the persistent handler reads from
                // the port; otherwise two handlers would each call Port.Read on the same event and
                // split the incoming bytes between them.
                RemoveDelegatesFromPort();
                if (!_persistentHandlerAttached)
                {
                    Port.DataReceived += PersistentDataReceived;
                    _persistentHandlerAttached = true;
                }
            }
            catch
            {
                // The port is closed before the localized exception is thrown. The send methods
                // catch it in their write block and return ERROR.
                ClosePort();
                throw new Exception(LocalizationService.GetString("Communication_PortOpenFailed"));
            }
        }

        private void Add_MST_ReceiveHandler()
        {
            try { Port.DataReceived += ReceiveDataHandler_MST; } catch { /* port disposed */ }
        }

        private void Add_old_ReceiveHandler()
        {
            try { Port.DataReceived += ReceiveDataHandler_old; } catch { /* port disposed */ }
        }

        private void RemoveDelegatesFromPort()
        {
            // `-=` of an absent delegate is a no-op — except when Port has been disposed
            // (reconnect / ClosePort), which throws ObjectDisposedException.
            try { Port.DataReceived -= ReceiveDataHandler_old; } catch { /* already disposed */ }
            try { Port.DataReceived -= ReceiveDataHandler_MST; } catch { /* already disposed */ }
        }

        public void ClosePort()
        {
            // State goes to IDLE before the port calls, so IsInUse stops reporting PROCESSING even
            // when the discard or the close throws.
            ChangeState(INTERFACE_STATE.IDLE);
            try { Port.DiscardOutBuffer(); } catch { /* port disposed or phantom device */ }
            try { Port.Close(); } catch { /* port disposed or phantom device — close-time exception must not leak out of teardown paths (reconnect, app exit) */ }
        }

        /// <summary>
        /// Replaces any previous timer with a one-shot timer (AutoReset false) that raises
        /// notifyOnElapsed once after interval milliseconds.
        /// </summary>
        private void InitComTimer(double interval, ElapsedEventHandler notifyOnElapsed)
        {
            try
            {
                if (ComResponseTimer != null)
                {
                    try { ComResponseTimer.Elapsed -= notifyOnElapsed; } catch { /* notifyOnElapsed wasn't attached */ }
                    try { ComResponseTimer.Stop();                       } catch { /* already disposed */ }
                    try { ComResponseTimer.Dispose();                    } catch { /* already disposed */ }
                    ComResponseTimer = null;
                }

                ComResponseTimer = new();
                ComResponseTimer.Elapsed += notifyOnElapsed;
                ComResponseTimer.Interval = interval;
                ComResponseTimer.AutoReset = false;
                ComResponseTimer.Start();
            }
            catch { /* Timer creation/start failed — ignored */ }
        }

        /// <summary>
        /// The timeout path for the legacy event: it stops the timer, returns State to IDLE, and
        /// reports NO_RESPONSE to the subscribers of ReceiverUpdated.
        /// </summary>
        private void ComTimer_Tick_old(object sender, EventArgs e)
        {
            try
            {
                ComResponseTimer?.Stop();
                FinishDataReceiving();
                ReceiverUpdated?.Invoke(this, RECEIVER_CODE.NO_RESPONSE);
            }
            catch { /* Elapsed handler thread must not die */ }
        }

        /// <summary>
        /// The MST counterpart of the handler above; it reports NO_RESPONSE with a null response to
        /// the subscribers of ReceiverUpdated_MST.
        /// </summary>
        private void ComTimer_Tick_MST(object sender, EventArgs e)
        {
            try
            {
                ComResponseTimer?.Stop();
                FinishDataReceiving();
                ReceiverUpdated_MST?.Invoke(this, RECEIVER_CODE.NO_RESPONSE, ProcessedRequest, null);
            }
            catch { /* Elapsed handler thread must not die */ }
        }

        /// <summary>
        /// Each value becomes one byte. Negative values wrap by adding 256, and the decimal-to-byte
        /// cast truncates and throws OverflowException outside 0 to 255. For example, prefix {0x80}
        /// with values {10, -2, 5.7} gives 0x80 0x0A 0xFE 0x05, and -257 throws.
        /// </summary>
        private byte[] CreateProgramFrame(IEnumerable<byte> prefixBytes, IEnumerable<decimal> values, IEnumerable<byte> suffixBytes = null)
        {
            List<byte> result = new(prefixBytes);

            foreach (var val in values)
            {
                byte byteToAdd;
                if (val < 0)
                {
                    byteToAdd = (byte)(256 + val);
                }
                else
                {
                    byteToAdd = (byte)val;
                }
                result.Add(byteToAdd);
            }

            if (suffixBytes != null)
            {
                result.AddRange(suffixBytes);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Opens the first FTDI device and applies two SetBitMode calls 100 ms apart. It returns
        /// true only if the device count, the open and both mode calls all report FT_OK. On any
        /// failure it sets State to IDLE, reports FTDI_RESET_ERROR to onError and returns false.
        /// </summary>
        private bool RerunFTDI(PortEventHandler_old onError)
        {
            uint numOfDevices = 0;
            if(ftdi.GetNumberOfDevices(ref numOfDevices) == FTDI.FT_STATUS.FT_OK && ftdi.OpenByIndex(0) == FTDI.FT_STATUS.FT_OK)
            {
                bool reset = ftdi.SetBitMode(0xf0, 0x20) == FTDI.FT_STATUS.FT_OK;
                Thread.Sleep(100);
                reset &= ftdi.SetBitMode(0xff, 0x20) == FTDI.FT_STATUS.FT_OK;
                ftdi.Close();
                if (reset) return true;
            }
            FinishDataReceiving();
            onError?.Invoke(this, RECEIVER_CODE.FTDI_RESET_ERROR);
            return false;
        }

        public void SendData(decimal[] values, JSONConverter.NastawConf conf, PortEventHandler_old eventHandler)
        {
            // For devices with this feature, the serial port is closed and the FTDI reset runs
            // before any frame is sent. The 100 ms pause comes before WriteFrame reopens the port.
            if (conf.deviceFeature.HasFlag(JSONConverter.NastawConf.DeviceFeature.REJESTRATOR))
            {
                ClosePort();
                if (!RerunFTDI(eventHandler)) return; // FTDI_RESET_ERROR already delivered to eventHandler
                Thread.Sleep(100);
            }

            switch (conf.deviceType)
            {
                // One exchange: 0x80 followed by one byte per value, with a 3 s timeout; the reply
                // code goes straight to eventHandler.
                case EDeviceType.MRT_6:
                    List<byte> MRT6_prefix = new() { 0x80 };
                    byte[] MRT6_data = CreateProgramFrame(MRT6_prefix, values);
                    SendData(MRT6_data, eventHandler, 3000);
                    break;
                // The 0x93 probe comes first. WRONG_DATA leads to the switch frame 0x91 0x92 and
                // then a second 0x93 check, and programming proceeds only if that check returns
                // SUCCESS. SUCCESS on the first probe programs directly. Any other code ends the
                // chain at eventHandler.
                case EDeviceType.MRT_12:
                    byte[] MRT12_READY = { 0x93 };

                    PortEventHandler_old MRT12_1 = new((_, code) =>
                    {
                        if (code == RECEIVER_CODE.WRONG_DATA)
                        {
                            byte[] MRT12_SWITCH_TYPE = { 0x91, 0x92 };
                            PortEventHandler_old MRT12_2 = new((_, code) =>
                            {
                                byte[] MRT12_SWITCH_TYPE_CHECK = { 0x93 };
                                PortEventHandler_old MRT12_3 = new((_, code) =>
                                {
                                    if (code == RECEIVER_CODE.SUCCESS) ProgramMRT12(values, eventHandler);
                                    else eventHandler?.Invoke(this, code);
                                });
                                // With expectingAnswer false, State is not set to PROCESSING, but
                                // SendDataAsync still waits up to the 300 ms timeout for a reply
                                // byte and returns its code.
                                SendData(MRT12_SWITCH_TYPE_CHECK, MRT12_3, 300, false);
                            });
                            // The reply code to the switch frame is not examined; only the
                            // following 0x93 check decides whether programming continues.
                            SendData(MRT12_SWITCH_TYPE, MRT12_2, 300, false);
                        }
                        else if (code == RECEIVER_CODE.SUCCESS) ProgramMRT12(values, eventHandler);
                        else eventHandler?.Invoke(this, code);
                    });

                    SendData(MRT12_READY, MRT12_1, 3000);
                    break;
                case EDeviceType.MRT_MARTA:
                    List<byte> MRTMARTA_prefix = new() { 0x80 };
                    byte[] MRTMARTA_data = CreateProgramFrame(MRTMARTA_prefix, values);
                    SendData(MRTMARTA_data, eventHandler, 3000);
                    break;
                // For these device types no frame is sent and eventHandler is not invoked.
                case EDeviceType.MST:
                case EDeviceType.MST_AKVmini:
                case EDeviceType.AKVmini:
                case EDeviceType.MST_MARTA:
                case EDeviceType.MSTX:
                case EDeviceType.MSTX_MARTA:
                case EDeviceType.MST_5_6:
                    break;
                default:
                    // An unknown device type throws synchronously to the caller, after any FTDI
                    // reset above has already run.
                    throw new Exception(LocalizationService.GetString("Message_UnsupportedDeviceType"));
            };
        }

        private void ProgramMRT12(decimal[] values, PortEventHandler_old eventHandler)
        {
            List<byte> prefixBytes = new() { 0x80, 0xFE, 0xFE, 0xFE };
            // Combining delegates appends this lambda after the caller's handler, so the caller
            // sees the programming result first and the follow-up sequence is sent whatever the
            // code was. With a null eventHandler, the lambda alone remains.
            eventHandler += (o, receiverCode) =>
            {
                byte[] afterProgram = { 0x93, 0x91, 0x92, 0x93 }; //REST-OFF - this will disable trigged output too 
                SendData(afterProgram, null, 500);
            };
            // The frame is 0x80 0xFE 0xFE 0xFE followed by one byte per value.
            byte[] data = CreateProgramFrame(prefixBytes, values);
            SendData(data, eventHandler, 3000);
        }

        // ============================================================
        // SendDataAsync — old protocol, awaitable version
        // Clean alternative to the Task.Run + Dispatcher callback pattern.
        // ============================================================
        /// <summary>
        /// Claims an operation lease, waits for inflight SendData* to drain (sem.WaitAsync), holds the
        /// lease for the entire request/response lifetime, and rejects requests on unavailable ports.
        /// </summary>
        public async Task<RECEIVER_CODE> SendDataAsync(byte[] nastawFrame, double timeout = 3000, bool expectingAnswer = true)
        {
            using var operation = BeginOperation();
            try
            {
                // Invalid timeouts throw here, inside the try, so the lease is still released; for
                // example 3000.9 becomes 3000.
                int timeoutMs = GetTimeoutMilliseconds(timeout);
                // The same limit bounds the wait for the semaphore and then the wait for the
                // reply, so with 3000 a call can take about 6 s before NO_RESPONSE.
                if (!await sem.WaitAsync(timeoutMs).ConfigureAwait(false)) return RECEIVER_CODE.NO_RESPONSE;
                try
                {
                    // The port's presence is checked after the semaphore is held, so a port
                    // removed while the call was queued gives ERROR and not a write attempt.
                    if (!IsPortAvailable()) return RECEIVER_CODE.ERROR;

                    if (expectingAnswer) ChangeState(INTERFACE_STATE.PROCESSING);

                    var tcs = new TaskCompletionSource<RECEIVER_CODE>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // The buffer is cleared and the source published before the write. Bytes that
                    // arrive right after the write are therefore routed to this request;
                    // ProcessReceivedBytes would discard them if no source were active.
                    lock (_activeLock)
                    {
                        _recvBuffer.Clear();
                        _activeOldTcs = tcs;
                    }

                    try
                    {
                        Port.WriteTimeout = timeoutMs;
                        // The legacy protocol writes without discarding the buffers first.
                        WriteFrame(nastawFrame, 1200, discardBuffers: false);
                    }
                    catch (TimeoutException) { DiscardPortBuffers(); return RECEIVER_CODE.NO_RESPONSE; }
                    catch { return RECEIVER_CODE.ERROR; }

                    var timeoutTask = Task.Delay(timeoutMs);
                    // Result does not block here, because WhenAny returned the completed task.
                    return await Task.WhenAny(tcs.Task, timeoutTask).ConfigureAwait(false) == tcs.Task
                        ? tcs.Task.Result
                        : RECEIVER_CODE.NO_RESPONSE;
                }
                finally
                {
                    // With the source cleared under the lock, a reply arriving after the timeout
                    // is thrown away by ProcessReceivedBytes and does not complete the next
                    // request.
                    lock (_activeLock)
                    {
                        _activeOldTcs = null;
                        _recvBuffer.Clear();
                    }
                    try { FinishDataReceiving(); } catch { /* ChangeState(IDLE) should never throw, but action must never skip Release */ }
                    // The semaphore is released last, after the shared state is reset, so the next
                    // queued send starts from an empty buffer.
                    sem.Release();
                }
            }
            finally { operation.Dispose(); }
        }

        // ============================================================
        // SendData — old protocol, callback version (Task.Run + Dispatcher).
        // Holds its own operation lease until the callback has run, and catches any exception of the
        // awaited send so the lease is always released.
        // ============================================================
        public void SendData(byte[] nastawFrame, PortEventHandler_old eventHandler, double timeout = 3000, bool expectingAnswer = true)
        {
            // The lease is taken before Task.Run, so IsInUse is true as soon as this method
            // returns, not only once the pool thread starts.
            var taskOperation = BeginOperation();
            _ = Task.Run(async () =>
            {
                RECEIVER_CODE res;
                try { res = await SendDataAsync(nastawFrame, timeout, expectingAnswer).ConfigureAwait(false); }
                catch { res = RECEIVER_CODE.ERROR; }
                // The lease passes to CompleteOnDispatcher, which releases it after the handler
                // has run on the UI thread, or at once if no callback is queued.
                CompleteOnDispatcher(() => eventHandler?.Invoke(this, res), taskOperation);
            });
        }

        // ============================================================
        // MST protocol — awaitable version, same architecture as SendDataAsync
        // ============================================================
        public async Task<(RECEIVER_CODE, RE_REQ)> SendDataMstAsync(REQ req, double timeout = 3000)
        {
            using var operation = BeginOperation();
            try
            {
                int timeoutMs = GetTimeoutMilliseconds(timeout);
                if (!await sem.WaitAsync(timeoutMs).ConfigureAwait(false)) return (RECEIVER_CODE.NO_RESPONSE, null);
                try
                {
                    if (!IsPortAvailable()) return (RECEIVER_CODE.ERROR, null);
                    // Unlike the legacy path, MST always marks the interface PROCESSING while it
                    // waits for a reply.
                    ChangeState(INTERFACE_STATE.PROCESSING);

                    var tcs = new TaskCompletionSource<(RECEIVER_CODE, RE_REQ)>(TaskCreationOptions.RunContinuationsAsynchronously);
                    lock (_activeLock)
                    {
                        _recvBuffer.Clear();
                        _activeMstTcs = tcs;
                    }

                    try
                    {
                        Port.WriteTimeout = timeoutMs;
                        byte[] frame = req.ToBytes(true);
                        // Buffers are discarded before the MST write, so stale input cannot sit in
                        // front of the reply header.
                        WriteFrame(frame, 19200, discardBuffers: true);
                    }
                    catch (TimeoutException) { DiscardPortBuffers(); return (RECEIVER_CODE.NO_RESPONSE, null); }
                    catch { return (RECEIVER_CODE.ERROR, null); }

                    var timeoutTask = Task.Delay(timeoutMs);
                    if (await Task.WhenAny(tcs.Task, timeoutTask).ConfigureAwait(false) == tcs.Task)
                        return tcs.Task.Result;

                    // After a timeout, a reset command that expects no reply is reported as
                    // SENT_WITHOUT_RESPONSE rather than as NO_RESPONSE.
                    bool sentWithoutResponse = req.IsResetCommand() && req.DoesNotRequireResponse();
                    return (sentWithoutResponse ? RECEIVER_CODE.SENT_WITHOUT_RESPONSE : RECEIVER_CODE.NO_RESPONSE, null);
                }
                finally
                {
                    lock (_activeLock)
                    {
                        _activeMstTcs = null;
                        _recvBuffer.Clear();
                    }
                    try { FinishDataReceiving(); } catch { /* ChangeState(IDLE) should never throw, but action must never skip Release */ }
                    sem.Release();
                }
            }
            finally { operation.Dispose(); }
        }

        /// <summary>
        /// Follows the same pattern as the callback SendData, adding the original request and the
        /// decoded response to the callback; a thrown exception becomes ERROR with a null response.
        /// </summary>
        public virtual void SendData_MST(REQ req, ReceiveCallback_MST receiverUpdated_MST, double timeout = 3000)
        {
            var taskOperation = BeginOperation();
            _ = Task.Run(async () =>
            {
                RECEIVER_CODE code;
                RE_REQ response;
                try
                {
                    var result = await SendDataMstAsync(req, timeout).ConfigureAwait(false);
                    code = result.Item1;
                    response = result.Item2;
                }
                catch { code = RECEIVER_CODE.ERROR; response = null; }
                CompleteOnDispatcher(() => receiverUpdated_MST?.Invoke(this, code, req, response), taskOperation);
            });
        }

        /// <summary>
        /// NaN, values below 1 and values above int.MaxValue (including infinity) throw; other
        /// values are truncated, so 0.5 throws and 1.9 gives 1.
        /// </summary>
        private static int GetTimeoutMilliseconds(double timeout)
        {
            if (double.IsNaN(timeout) || timeout < 1 || timeout > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(timeout));

            return (int)timeout;
        }

        /// <summary>
        /// The async send methods touch the device only through this method and WriteFrame, so an
        /// override of both changes how requests reach the port.
        /// </summary>
        protected virtual bool IsPortAvailable()
        {
            return SerialPortInterface.PortExists(PortName);
        }

        /// <summary>
        /// The order is baud rate, then OpenPort (which also makes sure the persistent handler is
        /// attached), then an optional discard, then the write. The caller sets WriteTimeout
        /// beforehand.
        /// </summary>
        protected virtual void WriteFrame(byte[] bytes, int baudRate, bool discardBuffers)
        {
            ChangeBaud(baudRate);
            OpenPort();
            if (discardBuffers)
                DiscardPortBuffers();
            Port.Write(bytes, 0, bytes.Length);
        }

        private static void CompleteOnDispatcher(Action callback, IDisposable operation)
        {
            // Without a WPF Application, for example when no application object exists, the
            // callback runs inline on the calling thread.
            var dispatcher = Application.Current?.Dispatcher;
            // finish releases the lease in a finally, so even a throwing callback frees its claim.
            void finish() { try { callback(); } finally { operation.Dispose(); } }
            if (dispatcher == null) { finish(); return; }

            // The WPF UI dispatcher may already be shut down when a slow serial
            // operation completes during teardown. Treat completion as best effort:
            // dispose the operation lease unless we actually queued the callback.
            try
            {
                // When shutdown has begun, the callback is dropped and only the lease is released.
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    operation.Dispose();
                else
                    _ = dispatcher.BeginInvoke(new Action(finish));
            }
            catch { operation.Dispose(); }
        }

        private void DiscardPortBuffers()
        {
            // A timed-out or shut-down port must not convert an async serial error
            // into an unobserved UI dispatcher exception.
            try { Port.DiscardInBuffer(); } catch { /* phantom USB device — port unplugged during operation */ }
            try { Port.DiscardOutBuffer(); } catch { /* phantom USB device — port unplugged during operation */ }
        }

        /// <summary>
        /// Runs on the SerialPort event thread and drains every available byte under the lock. Only
        /// the count that Read actually returned is passed on, since it can be smaller than
        /// BytesToRead.
        /// </summary>
        private void PersistentDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                lock (_activeLock)
                {
                    int available = Port.BytesToRead;
                    if (available == 0) return;
                    var tmp = new byte[available];
                    int read = Port.Read(tmp, 0, tmp.Length);
                    ProcessReceivedBytes(tmp.AsSpan(0, read));
                }
            }
            catch { /* SerialPort handler throw kills the subscription — persistent handler must survive */ }
        }

        /// <summary>
        /// Routes bytes to the active MST request first, and to the legacy request otherwise.
        /// </summary>
        internal void ProcessReceivedBytes(ReadOnlySpan<byte> bytes)
        {
            lock (_activeLock)
            {
                // Bytes nobody asked for must not sit in the buffer waiting for a future claim to eat them.
                if ((_activeMstTcs == null || _activeMstTcs.Task.IsCompleted)
                    && (_activeOldTcs == null || _activeOldTcs.Task.IsCompleted)) { _recvBuffer.Clear(); return; }

                foreach (byte b in bytes) _recvBuffer.Add(b);

                // Example: buffer 0x00 'M' 'R' 'T' 0x05 … The 0x00 is dropped, the header is
                // found, and totalExpected is 4 + 5 = 9. With only 7 bytes present the loop breaks
                // and waits for the next event.
                if (_activeMstTcs != null)
                {
                    while (_recvBuffer.Count >= 4)
                    {
                        // Skip leading bytes until we find the MST sync pattern "MRT"
                        if (_recvBuffer[0] != 0x4D || _recvBuffer[1] != 0x52 || _recvBuffer[2] != 0x54)
                        {
                            _recvBuffer.RemoveAt(0);
                            continue;
                        }

                        // We have the header. Index 3 is the declared message length (does NOT include MST + length bytes)
                        int msgLen = _recvBuffer[3];

                        // The parser requires a message-type byte after the MST+length header — reject anything shorter
                        if (msgLen < 3)
                        {
                            // A declared length below 3 fails the request at once, as
                            // INVALID_FRAME, instead of waiting for more bytes.
                            _activeMstTcs.TrySetResult((RECEIVER_CODE.INVALID_FRAME, null));
                            _recvBuffer.Clear();
                            return;
                        }

                        int totalExpected = 4 + msgLen; // 4 = "MRT" sync + length byte
                        if (_recvBuffer.Count < totalExpected)
                        {
                            break;
                        }

                        var frame = _recvBuffer.GetRange(0, totalExpected).ToArray();
                        try
                        {
                            RE_REQ answer = RE_REQ.FromBytes(frame);
                            _activeMstTcs.TrySetResult((RECEIVER_CODE.SUCCESS, answer));
                        }
                        catch (FormatException)
                        {
                            _activeMstTcs.TrySetResult((RECEIVER_CODE.INVALID_FRAME, null));
                        }
                        // One decoded frame ends the request. Any bytes after it in the buffer are
                        // discarded with the rest.
                        _recvBuffer.Clear();
                        break; // done
                    }
                    return;
                }

                // Only the first byte decides the code; anything received with it is cleared. For
                // example, 0x88 0x00 arriving together gives SUCCESS.
                if (_activeOldTcs != null && _recvBuffer.Count > 0)
                {
                    // old protocol: first byte == response code
                    RECEIVER_CODE code = _recvBuffer[0] switch
                    {
                        0x88 => RECEIVER_CODE.SUCCESS,
                        0xEA => RECEIVER_CODE.WRONG_DATA,
                        0x00 => RECEIVER_CODE.OFF,
                        0x80 => RECEIVER_CODE.WRONG_MODE,
                        _    => RECEIVER_CODE.UNKNOWN_RESPONSE
                    };
                    _activeOldTcs.TrySetResult(code);
                    _recvBuffer.Clear();
                }
            }
        }

        /// <summary>
        /// Acts only once at least HEADER_SIZE bytes are waiting; with fewer, it returns before
        /// reading, so the bytes stay in the driver buffer for the next event.
        /// </summary>
        private void ReceiveDataHandler_MST(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                int available = Port.BytesToRead;
                if (available < HEADER_SIZE) return;
                byte[] buffer = new byte[available];
                Port.Read(buffer, 0, available);

                // Verify "MRT" signature
                if (buffer[0] != 0x4D || buffer[1] != 0x52 || buffer[2] != 0x54) return;

                int replyFrameSize = buffer[3];
                if (available - HEADER_SIZE < replyFrameSize) return;

                // Invoke blocks the serial event thread until the UI thread has decoded the reply
                // and notified the subscribers.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        ComResponseTimer?.Stop();
                        FinishDataReceiving();

                        Port.DiscardInBuffer();
                        RE_REQ receivedReq = RE_REQ.FromBytes(buffer);

                        ReceiverUpdated_MST?.Invoke(this, RECEIVER_CODE.SUCCESS, ProcessedRequest, receivedReq);
                    }
                    catch (Exception ex)
                    {
                        ReceiverUpdated_MST?.Invoke(this, RECEIVER_CODE.ERROR, ProcessedRequest, null);
                        Static.ShowErrorBox(LocalizationService.Format("Communication_ReceiveDataErrorFormat", ex.Message), LocalizationService.GetString("Error_DataTitle"));
                    }
                });
            }
            catch (Exception ex)
            {
                App.Current.Dispatcher.Invoke(() =>
                {
                    ReceiverUpdated_MST?.Invoke(this, RECEIVER_CODE.ERROR, ProcessedRequest, null);
                    Static.ShowErrorBox(LocalizationService.Format("Communication_ReceiveDataErrorFormat", ex.Message), LocalizationService.GetString("Error_DataTitle"));
                });
            }
        }

        private void ReceiveDataHandler_old(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                int bytes = Port.BytesToRead;
                byte[] buffer = new byte[bytes];

                Port.Read(buffer, 0, bytes);
                string s = Util.ToHexString(buffer);
                // Bytes are read before this check, so data arriving while State is IDLE is
                // consumed and ignored.
                if (s.Equals("") || State == INTERFACE_STATE.IDLE) return;

                ComResponseTimer?.Stop();
                FinishDataReceiving();
                //the device should send when the command is processed and its RESPONSE
                switch (s)
                {
                    case "88": ReceiverUpdated?.Invoke(this, RECEIVER_CODE.SUCCESS); break; 
                    case "EA": ReceiverUpdated?.Invoke(this, RECEIVER_CODE.WRONG_DATA); break; 
                    case "00": ReceiverUpdated?.Invoke(this, RECEIVER_CODE.OFF); break; //turned off due to burnout or turned off
                    case "80": ReceiverUpdated?.Invoke(this, RECEIVER_CODE.WRONG_MODE); break; 
                    default: ReceiverUpdated?.Invoke(this, RECEIVER_CODE.UNKNOWN_RESPONSE); break; 
                } 
            }
            catch (Exception exception)
            {
                try { ReceiverUpdated?.Invoke(this, RECEIVER_CODE.ERROR); } catch { /* subscriber threw while reporting error — already on exception path */ }
                // After subscribers have been told ERROR, the failure is rethrown on the serial
                // event thread with a localized message.
                throw new Exception(LocalizationService.Format("Communication_ReceiveDataErrorFormat", exception.Message));
            }
        }

        //------------------------------------------
        //--------HANDLERS SECTION
        //------------------------------------------

        private event ReceiveCallback_MST ReceiverUpdated_MST;

        /// <summary>
        /// Assignment replaces any earlier subscriber rather than adding to it.
        /// </summary>
        private void SetPortEventHandler_MST(ReceiveCallback_MST receiverUpdated_MST)
        {
            ReceiverUpdated_MST = receiverUpdated_MST;
        }

        private event PortEventHandler_old ReceiverUpdated;

        private void SetPortEventHandler_old(PortEventHandler_old eventHandler)
        {
            ReceiverUpdated = eventHandler;
        }

        /// <summary>
        /// Only resets State to IDLE; the async send methods call it in their finally blocks,
        /// wrapped so the semaphore release cannot be skipped.
        /// </summary>
        private void FinishDataReceiving()
        {
            ChangeState(INTERFACE_STATE.IDLE);
        }

        /// <summary>
        /// A plain field write with no lock; IsInUse reads State from other threads.
        /// </summary>
        public void ChangeState(INTERFACE_STATE state)
        {
            State = state;
        }

        /// <summary>
        /// Scans the USB ports and asks the selection policy for an automatic choice, with no prior
        /// or manual selection; the result is null when the policy picks no port.
        /// </summary>
        public string GetPreferedPort()
        {
            var members = UsbPortDiscovery.Scan();
            var decision = SerialPortSelectionPolicy.Decide(members, selectedPort: null,
                selectedManually: false, automaticSelection: true, isCurrentDiscoveryRequest: false);
            return decision.Port?.PortName;
        }

        /// <summary>
        /// SENT_WITHOUT_RESPONSE and any unlisted value fall through to the restart message.
        /// </summary>
        public static string ReceiverCodeToMessage(RECEIVER_CODE code) => code switch
        {
            RECEIVER_CODE.ERROR => LocalizationService.GetString("Communication_TransmissionError"),
            RECEIVER_CODE.SUCCESS => LocalizationService.GetString("Communication_TransmissionSucceeded"),
            RECEIVER_CODE.NO_RESPONSE => LocalizationService.GetString("Communication_ProgrammingNoResponse"),
            RECEIVER_CODE.WRONG_DATA => LocalizationService.GetString("Communication_ProgrammingWrongSettings"),
            RECEIVER_CODE.OFF => LocalizationService.GetString("Communication_DeviceDisconnected"),
            RECEIVER_CODE.WRONG_MODE => LocalizationService.GetString("Communication_ProgrammingWrongMode"),
            RECEIVER_CODE.FTDI_RESET_ERROR => LocalizationService.GetString("Communication_ReconnectProgrammer"),
            RECEIVER_CODE.UNKNOWN_RESPONSE => LocalizationService.GetString("Communication_UnknownResponse"),
            RECEIVER_CODE.INVALID_FRAME => LocalizationService.GetString("Communication_InvalidFrame"),
            _ => LocalizationService.GetString("Communication_RestartApplication"),
        };
    }
}
