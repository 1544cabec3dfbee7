/*
 * Runs one request-and-reply exchange with a device over a serial port. A subclass sets the
 * expected reply type, queues a frame and waits on a TaskCompletionSource. Each reply comes back
 * through SerialPortResponseCallback. That callback logs failed attempts, resends the same frame
 * while its retry budget lasts, and passes replies of the expected type to OnExpectedResponse for
 * payload checks. When no frames remain the exchange finishes true; any failure it cannot recover
 * from finishes false with a localized reason in Message.
 */
using NORNEZO.Class.Extension;
using NORNEZO.Class.Ver5x;
using NORNEZO.Interface;
using NORNEZO.Localization;
using NORNEZO.Recorder;

namespace NORNEZO.Communication
{
    internal abstract class ConnectionHandler
    {
        /// <summary>
        /// Created for each exchange before the first frame is sent; once it completes, later
        /// callbacks are ignored.
        /// </summary>
        protected TaskCompletionSource<bool>? _tcs { get; set; }
        protected SerialPortInterface _spi { get; set; }
        protected ResponseType _expectedResponse { get; set; }
        /// <summary>
        /// Subclasses compare reply payload size against this in OnExpectedResponse; the base class
        /// never reads it.
        /// </summary>
        protected int _expectedResponseLength { get; set; }
        /// <summary>
        /// Written both here and by subclasses, so callers see whatever was set last before
        /// completion.
        /// </summary>
        protected string Message { get; set; }
        protected CancellationToken OperationCancellation { get; set; }
        protected RecorderDiagnosticOperation? DiagnosticLog { get; set; }


        /// <summary>
        /// New requests go to the tail with AddLast, while RetrySend puts a repeated frame at the
        /// head with AddFirst, ahead of anything else queued.
        /// </summary>
        protected LinkedList<REQ> _frameStack { get; set; } = new LinkedList<REQ>();


        protected ConnectionHandler(SerialPortInterface spi) => _spi = spi;

        /// <summary>
        /// Returning false rejects a reply of the right type, for example one with a wrong payload
        /// length, and triggers a resend while retries remain.
        /// </summary>
        protected abstract bool OnExpectedResponse(REQ requestFrame, RE_REQ? responseFrame);

        protected virtual void SerialPortResponseCallback(object? sender, SerialPortInterface.RECEIVER_CODE code, REQ? requestFrame, RE_REQ? responseFrame)
        {
            // Drops replies that arrive after cancellation or after the result is set, so a stray
            // callback cannot restart sending.
            if (OperationCancellation.IsCancellationRequested || (_tcs?.Task.IsCompleted ?? false))
                return;

            // Zapis błędu do dziennika diagnostycznego
            if (code != SerialPortInterface.RECEIVER_CODE.SUCCESS || responseFrame == null || responseFrame.ResType != _expectedResponse)
            {
                // Logs every attempt that did not give the expected reply type; attempt is
                // RetryCount + 1, so the first send is attempt 1. The reason uses the device's
                // error text first, then the receiver code, then generic unexpected-reply text.
                // device_error is filled only for a two-byte error payload and prints with at
                // least two hex digits, so 5 becomes 0x05.
                DiagnosticLog?.Error(
                    "PREFLIGHT_ATTEMPT_FAILED",
                    "Błąd podczas przygotowania odczytu rejestratora.",
                    ("request", requestFrame?.ReqType.ToString()),
                    ("attempt", (requestFrame?.RetryCount ?? 0) + 1),
                    ("receiver", code.ToString()),
                    ("response", responseFrame?.ResType.ToString()),
                    ("reason", responseFrame?.ResType == ResponseType.ERROR_FRAME
                        ? new Class.Ver5x.Response.ERROR_FRAME(responseFrame.Data).GetMessage()
                        : code != SerialPortInterface.RECEIVER_CODE.SUCCESS
                            ? SerialPortInterface.ReceiverCodeToMessage(code)
                            : LocalizationService.GetString("Communication_UnexpectedResponse")),
                    ("device_error", responseFrame?.ResType == ResponseType.ERROR_FRAME && responseFrame.Data.Length == 2
                        ? $"0x{BitConverter.ToUInt16(responseFrame.Data):X2}" : null));
            }

            if(code == SerialPortInterface.RECEIVER_CODE.SUCCESS)
            {
                if (requestFrame == null || responseFrame == null)
                {
                    // A success code without both frames cannot be checked, so the exchange ends
                    // without a retry.
                    Message = LocalizationService.GetString("Communication_IncompleteFrame");
                    Finish(false);
                    return;
                }

                // When AttemptResend succeeds, the frame is back at the head of the list and the
                // final step below sends it again.
                if (responseFrame.ResType == ResponseType.ERROR_FRAME)
                {
                    // Sytuacja, kiedy wysłana ramka została wykryta jako błędna
                    if (!AttemptResend(requestFrame))
                    {
                        // Retries are used up here, so the device's own error text becomes the
                        // reason.
                        Class.Ver5x.Response.ERROR_FRAME error_content = new(responseFrame.Data);
                        Message = LocalizationService.Format("Communication_DeviceResponseFormat", error_content.GetMessage());
                        Finish(false);
                        return;
                    }
                }
                else if (responseFrame.ResType == _expectedResponse)
                {
                    // Sytuacja kiedy wysłano ramkę i dostaliśmy od razu poprawną odpowiedź - urządzenie żyje
                    if (!OnExpectedResponse(requestFrame, responseFrame))
                    {
                        // The reply type matched but its content was rejected; Message already
                        // holds the subclass's reason.
                        DiagnosticLog?.Error(
                            "PREFLIGHT_INVALID_DATA",
                            "Nieprawidłowe dane odpowiedzi przygotowującej odczyt.",
                            ("request", requestFrame.ReqType.ToString()),
                            ("attempt", requestFrame.RetryCount + 1),
                            ("reason", Message));

                        // There is no return after Finish(false), so control reaches the final
                        // step. Finish(true) there has no effect because the task already holds
                        // false.
                        if (!AttemptResend(requestFrame))
                            Finish(false);
                    }
                    else if (requestFrame.RetryCount > 0)
                    {
                        // Logged only when a retry came before this good reply.
                        DiagnosticLog?.Info("PREFLIGHT_RECOVERED",
                            "Uzyskano odpowiedź przygotowującą odczyt po ponowieniu.",
                            ("request", requestFrame.ReqType.ToString()),
                            ("attempt", requestFrame.RetryCount + 1));
                    }
                }
                else
                {
                    //Sytuacja, kiedy otrzymana ramka jest poprawna, ale niezgodna z wysłaną wcześniej
                    Message = LocalizationService.GetString("Communication_UnexpectedResponse");
                    // A valid frame of another type is not retried.
                    Finish(false);
                    return;
                }
            }
            else if (code == SerialPortInterface.RECEIVER_CODE.NO_RESPONSE)
            {
                // A timeout uses the same retry budget as a device error frame.
                if(!AttemptResend(requestFrame))
                {
                    Message = LocalizationService.GetString("Communication_NoDeviceResponse");
                    Finish(false);
                    return;
                }
            }
            else
            {
                // W każdej innej sytuacji zakończ z błędem
                Message = SerialPortInterface.ReceiverCodeToMessage(code);
                // Any other receiver code ends the exchange at once with that code's own message.
                Finish(false);
                return;
            }

            // Sprawdź czy są kolejne ramki do wysłania. Jeśli nie ma, to wszystko poszło OK i zakończ
            if (!PopFrameStackAndSendIt())
                Finish(true);
        }

        /// <summary>
        /// Sends the next queued frame with this callback attached and reports whether it sent one.
        /// False means the queue is empty or the operation was cancelled.
        /// </summary>
        protected bool PopFrameStackAndSendIt()
        {
            if (OperationCancellation.IsCancellationRequested)
            {
                // Completes the task as cancelled, so the caller's Finish(true) after this false
                // return is swallowed by Finish.
                _tcs?.TrySetCanceled(OperationCancellation);
                return false;
            }

            if (_frameStack.TryDequeue(out var frame))
            {
                // The reply, timeout or error for this frame comes back through
                // SerialPortResponseCallback, which continues the chain.
                _spi.SendData_MST(frame, SerialPortResponseCallback, timeout: 500);
                return true;
            }
            return false;
        }

        protected void RetrySend(REQ requestFrame)
        {
            // The count goes up before logging, so the logged attempt is the one about to be sent:
            // after the first failure RetryCount is 1 and attempt 2 is logged.
            requestFrame.IncrementRetryCount();
            DiagnosticLog?.Warning("PREFLIGHT_RETRY", "Ponowienie żądania przygotowującego odczyt.",
                ("request", requestFrame.ReqType.ToString()),
                ("attempt", requestFrame.RetryCount + 1));
            _frameStack.AddFirst(requestFrame);
        }

        /// <summary>
        /// SetResult throws when the task is already completed; the empty catch turns every call
        /// after the first into a no-op, so the first outcome wins.
        /// </summary>
        protected void Finish(bool success)
        {
            try
            {
                _tcs?.SetResult(success);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Sends <paramref name="request"/> under the port lock and waits for the exchange to finish.</summary>
        protected async Task<bool> ExchangeAsync(REQ request, string owner)
        {
            await PortSynchronization.LockAsync(owner);
            try
            {
                // RunContinuationsAsynchronously stops the awaiting code from running inline on
                // the thread that completes the task inside the serial callback.
                _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _frameStack.AddLast(request);
                PopFrameStackAndSendIt();
                // WaitAsync throws on cancellation without waiting for the device, and finally
                // still releases the port lock.
                return await _tcs.Task.WaitAsync(OperationCancellation);
            }
            finally
            {
                // Runs on success, failure and cancellation, using the same owner that was passed
                // to LockAsync.
                PortSynchronization.TryUnlock(owner);
            }
        }

        protected bool AttemptResend(REQ requestFrame)
        {
            // The retry limit is kept in REQ; once it is reached, the caller decides how to fail.
            if(!requestFrame.ExceededMaxRetryCount())
            {
                RetrySend(requestFrame);
                return true;
            }
            return false;
        }
    }
}
