/*
 * Reads one numbered counter from the device. The counter number is sent as a two-byte payload,
 * and the reply must carry exactly four bytes, read as an unsigned 32-bit value. GetCounterValue
 * returns a CounterResult with the value and message on success. On failure it returns the
 * localized read-failed text instead of the handler's own message.
 */
using NORNEZO.Class.Ver5x;
using NORNEZO.Class.Ver5x.Response;
using NORNEZO.Communication.Results;
using NORNEZO.Communication;
using NORNEZO.Interface;
using NORNEZO.Localization;

namespace NORNEZO.Communication
{
    internal class CounterReader : ConnectionHandler
    {
        /// <summary>
        /// Stays null until a four-byte reply has been accepted.
        /// </summary>
        private uint? _counterValue;
        protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
        {
            if(responseFrame.Data.Length == _expectedResponseLength)
            {
                // BitConverter uses the machine's byte order; on a little-endian machine the bytes
                // 0x10 0x00 0x00 0x00 give 16.
                _counterValue = BitConverter.ToUInt32(responseFrame.Data);
                Message = LocalizationService.Format("Communication_CounterReadFormat", _counterValue);
                return true;
            }

            // Returning false makes the base class resend the request while retries remain.
            Message = LocalizationService.Format("Communication_UnexpectedByteCountFormat", _expectedResponseLength);
            return false;
        }

        private CounterReader(SerialPortInterface spi) : base(spi)
        {
            _expectedResponse = ResponseType.RE_REQ_GET_COUNTER;
            _expectedResponseLength = 4;
        }
        
        public static async Task<CounterResult> GetCounterValue(SerialPortInterface spi, UInt16 counterNo)
        {
            DebugLogger.LogMethodEntry();

            try
            {
                CounterReader reader = new CounterReader(spi);

                // A false result throws, so the catch builds the failed CounterResult; the
                // reader's Message is not carried into it.
                if (await reader.RetrieveCounterValue(counterNo))
                    return new CounterResult(true, reader.Message, reader._counterValue);
                else
                    throw new Exception(LocalizationService.GetString("Communication_CounterReadFailed"));
            }
            catch (Exception ex)
            {
                return new CounterResult(false, ex.Message ?? "", null);
            }
        }

        private async Task<bool> RetrieveCounterValue(UInt16 counterNo)
        {
            await PortSynchronization.LockAsync();

            try
            {
                _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // On a little-endian machine, counter 3 is sent as the bytes 0x03 0x00.
                REQ frame = new(RequestType.REQ_GET_COUNTER, BitConverter.GetBytes(counterNo));
                _frameStack.AddLast(frame);

                PopFrameStackAndSendIt();

                // Awaited without a cancellation token; this reader sets no OperationCancellation,
                // so only the callback chain completes the task.
                return await _tcs.Task;
            }
            catch (Exception ex)
            {
                Message = LocalizationService.Format("Communication_CounterReadErrorFormat", ex.Message);
                return false;
            }
            finally
            {
                PortSynchronization.TryUnlock();
            }
        }
    }
}
