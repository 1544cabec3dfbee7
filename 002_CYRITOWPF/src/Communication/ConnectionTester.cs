/*
 * Checks that a device answers by sending a hello request with an empty payload under the port
 * lock; any reply of the hello type counts as success. CheckConnection wraps the outcome in a
 * Result with localized success or failure text, and turns any exception into a failed Result
 * carrying the exception's message.
 */
using NORNEZO.Class.Ver5x;
using NORNEZO.Class.Ver5x.Response;
using NORNEZO.Communication.Results;
using NORNEZO.Communication;
using NORNEZO.Interface;
using NORNEZO.Localization;
using NORNEZO.Recorder;

namespace NORNEZO.Communication
{
    internal class ConnectionTester : ConnectionHandler
    {
        /// <summary>
        /// Any reply of the expected hello type is accepted; the payload is not inspected.
        /// </summary>
        protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
        {
            Message = "Hello received";
            return true;
        }

        private ConnectionTester(SerialPortInterface spi) : base(spi)
        {
            _expectedResponse = ResponseType.RE_REQ_HELLO;
            _expectedResponseLength = 0;
        }
    
        /// <summary>
        /// Uses CancellationToken.None and no diagnostic log, so this exchange cannot be cancelled.
        /// </summary>
        public static Task<Result> CheckConnection(SerialPortInterface spi)
            => CheckConnection(spi, CancellationToken.None, null);

        /// <summary>
        /// The object initializer sets cancellation and diagnostics before SendHello runs, so the
        /// base callback and WaitAsync both see them.
        /// </summary>
        public static async Task<Result> CheckConnection(SerialPortInterface spi, CancellationToken cancellationToken, RecorderDiagnosticOperation? diagnostics = null)
        {
            DebugLogger.LogMethodEntry();
            try {
                bool success = await new ConnectionTester(spi) {
                    OperationCancellation = cancellationToken,
                    DiagnosticLog = diagnostics
                }.SendHello();
                return new Result(success,
                    LocalizationService.GetString(success ? "Communication_ConnectionTestSucceeded" : "Communication_ConnectionTestFailed"));
            }
            catch (Exception ex)
            {
                return new Result(false, ex.Message ?? "");
            }
        }

        private async Task<bool> SendHello()
        {
            await PortSynchronization.LockAsync();

            try
            {
                _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                REQ frame = new(RequestType.REQ_HELLO, Array.Empty<byte>());
                _frameStack.AddLast(frame);

                PopFrameStackAndSendIt();

                // On cancellation WaitAsync throws, and the catch below turns that into false.
                return await _tcs.Task.WaitAsync(OperationCancellation);
            }
            catch (Exception)
            {
                // Completes the source so that any late callback finds it done and returns early.
                _tcs.TrySetResult(false);
                return false;
            }
            finally
            {
                PortSynchronization.TryUnlock();
            }
        }
    }
}
