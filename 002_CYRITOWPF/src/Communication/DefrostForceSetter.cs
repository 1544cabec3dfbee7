/*
 * Sends the requested defrost-force state to the device as a single byte and expects an empty
 * acknowledgement of the matching reply type. SetDefrostForceState returns a successful Result
 * with the confirming message. On failure it returns a Result carrying the handler's failure
 * reason or an exception's text.
 */
using NORNEZO.Class.Ver5x;
using NORNEZO.Class.Ver5x.Response;
using NORNEZO.Interface;
using NORNEZO.Communication.Results;
using NORNEZO.Communication;
using static NORNEZO.Interface.SerialPortInterface;
using NORNEZO.Localization;

namespace NORNEZO.Communication
{
    internal class DefrostForceSetter : ConnectionHandler
    {
        /// <summary>
        /// Holds the state to send; the constructor sets it, and OnExpectedResponse reports it back
        /// in the message.
        /// </summary>
        public DEFROST_FORCE _defrostForce;
        protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
        {
            // Any payload in the acknowledgement counts as a wrong length and leads to a resend
            // while retries remain.
            if(responseFrame.Data.Length == _expectedResponseLength)
            {
                Message = LocalizationService.Format("Communication_DefrostStateSetFormat", _defrostForce);
                return true;
            }

            Message = LocalizationService.Format("Communication_UnexpectedByteCountFormat", _expectedResponseLength);
            return false;
        }

        private DefrostForceSetter(SerialPortInterface spi, DEFROST_FORCE state) : base(spi)
        {
            _expectedResponse = ResponseType.RE_REQ_SET_DEFROST_FORCE;
            _expectedResponseLength = 0;
            _defrostForce = state;
        }

        public static async Task<Result> SetDefrostForceState(SerialPortInterface spi, DEFROST_FORCE state)
        {
            DebugLogger.LogMethodEntry();
            try
            {
                DefrostForceSetter setter = new DefrostForceSetter(spi, state);
                // A failure throws with the setter's message, so the catch below builds the failed
                // Result from that same text.
                if (await setter.SetDefrostForceStateInternal())
                    return new Result(true, setter.Message);
                else
                    throw new Exception(setter.Message);
            }
            catch (Exception ex)
            {
                return new Result(false, ex.Message ?? "");
            }
        }

        private async Task<bool> SetDefrostForceStateInternal()
        {
            await PortSynchronization.LockAsync();

            try
            {
                _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // The enum is cast to one byte, so the device receives the state's underlying
                // value.
                REQ frame = new(RequestType.REQ_SET_DEFROST_FORCE, new byte[] { (byte)_defrostForce});
                _frameStack.AddLast(frame);

                PopFrameStackAndSendIt();

                return await _tcs.Task;
            }
            catch (Exception ex)
            {
                // The exception's text becomes the message, and the source is completed with false
                // so that a later callback returns early.
                Message = ex.Message;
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
