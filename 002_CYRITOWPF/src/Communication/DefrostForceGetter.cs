/*
 * Reads the device's defrost-force state with an empty request and expects a one-byte reply that
 * maps to a DEFROST_FORCE value. GetDefrostForce returns the outcome, the handler's message and
 * the decoded state together. A thrown exception gives a failed result with NoOrder.
 */
using NORNEZO.Class.Ver5x;
using NORNEZO.Class.Ver5x.Response;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using static NORNEZO.Interface.SerialPortInterface;

namespace NORNEZO.Communication
{
    internal class DefrostForceGetter : ConnectionHandler
    {
        /// <summary>
        /// Keeps its default value until a valid reply is decoded, and is returned as it stands
        /// even when the read fails.
        /// </summary>
        public DEFROST_FORCE _defrostForce;
        protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
        {
            if (responseFrame.Data.Length == _expectedResponseLength)
            {
                // Only 0 and 1 are accepted: 0 maps to NoOrder and 1 to ActiveOrder. Any other
                // byte is rejected, which makes the base class resend while retries remain.
                byte value = responseFrame.Data[0];
                if (value == 0)
                    _defrostForce = DEFROST_FORCE.NoOrder;
                else if (value == 1)
                    _defrostForce = DEFROST_FORCE.ActiveOrder;
                else
                {
                    Message = LocalizationService.GetString("Communication_DefrostStateUnknown");
                    return false;
                }

                Message = LocalizationService.Format("Communication_DefrostStateReadFormat", _defrostForce);
                return true;
            }

            Message = LocalizationService.Format("Communication_UnexpectedByteCountFormat", _expectedResponseLength);
            return false;
        }

        private DefrostForceGetter(SerialPortInterface spi) : base(spi)
        {
            _expectedResponse = ResponseType.RE_REQ_GET_DEFROST_FORCE;
            _expectedResponseLength = 1;
        }

        public static async Task<DefrostResult> GetDefrostForce(SerialPortInterface spi)
        {
            DebugLogger.LogMethodEntry();
            try
            {
                DefrostForceGetter getter = new DefrostForceGetter(spi);
                // Message is whatever was set last, so on failure it holds the reason from the
                // base callback or from OnExpectedResponse.
                return new DefrostResult(await getter.GetDefrostForceInternal(), getter.Message, getter._defrostForce);
            }
            catch (Exception ex)
            {
                return new DefrostResult(false, ex.Message ?? "", DEFROST_FORCE.NoOrder);
            }
        }

        private async Task<bool> GetDefrostForceInternal()
        {
            await PortSynchronization.LockAsync();
            try
            {
                _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                REQ frame = new(RequestType.REQ_GET_DEFROST_FORCE, Array.Empty<byte>());
                _frameStack.AddLast(frame);

                PopFrameStackAndSendIt();

                return await _tcs.Task;
            }
            catch (Exception ex)
            {
                // Message takes the exception's text, and the source is completed with false so
                // that late callbacks return early.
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
