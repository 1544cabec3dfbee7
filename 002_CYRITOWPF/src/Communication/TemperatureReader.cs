/*
 * Reads three sensor temperatures over a serial connection. GetTemperature creates a reader whose
 * RetrieveTemperature takes the shared port lock, queues a GET_TEMPERATURE request with an empty
 * payload and sends it. It then awaits a completion source created fresh for that request.
 * OnExpectedResponse decodes a six-byte reply into three signed 16-bit values. Every failure path,
 * including exceptions, comes back as a failed TemperatureResult with null temperatures rather
 * than a thrown exception.
 */
using NORNEZO.Class.Ver5x;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Threading.Tasks;

namespace NORNEZO.Communication
{
    internal class TemperatureReader : ConnectionHandler
    {

        /// <summary>
        /// Three slots that OnExpectedResponse fills and GetTemperature reads after the await
        /// completes.
        /// </summary>
        private short[] _temperatures { get; set; } = new short[3];

        /// <summary>
        /// Sets up the request with a correct length, correct response type
        /// </summary>
        private TemperatureReader(SerialPortInterface spi) : base(spi)
        {
            this._expectedResponse = ResponseType.RE_REQ_GET_TEMPERATURE;
            // Six bytes means three two-byte values.
            this._expectedResponseLength = 6;
        }

        protected override bool OnExpectedResponse(REQ requestFrame,
                                                   RE_REQ responseFrame)
        {
            // BitConverter.ToInt16 uses the platform byte order, which is little-endian on x86 and
            // x64; for example, bytes 0xFB 0x00 at offset 0 give 251.
            if (responseFrame.Data.Length == this._expectedResponseLength)
            {
                this._temperatures[0] = BitConverter.ToInt16(responseFrame.Data, 0);
                this._temperatures[1] = BitConverter.ToInt16(responseFrame.Data, 2);
                this._temperatures[2] = BitConverter.ToInt16(responseFrame.Data, 4);
                this.Message = LocalizationService.GetString("Communication_TemperaturesRead");
                return true;
            }
            else
            {
                // Any other length fails with a message naming the expected count; the slots keep
                // their earlier values, which are zeros on a fresh reader.
                this.Message = LocalizationService.Format("Communication_UnexpectedByteCountFormat", this._expectedResponseLength);
                return false;
            }
        }

        /// <summary>
        /// Creates a new Reader and sends a GET_TEMPERATURE REQUEST
        /// </summary>
        /// <param name="spi">The serial port that is used for communication and exchanging data</param>
        /// <returns>A TemperatureResult Class holding the temperatures of sensor 1, 2 and 3 respectivelly</returns>
        public static async Task<TemperatureResult> GetTemperature(SerialPortInterface spi)
        {

            DebugLogger.LogMethodEntry();
            try
            {
                TemperatureReader tr = new TemperatureReader(spi);

                if (await tr.RetrieveTemperature())
                {
                    return new TemperatureResult(true,
                        LocalizationService.GetString("Common_Success"),
                        (tr._temperatures[0], tr._temperatures[1], tr._temperatures[2]));
                }
                // On failure, the message set by OnExpectedResponse is used if there is one;
                // otherwise a generic localized failure text.
                return new TemperatureResult(false, tr.Message ?? LocalizationService.GetString("Communication_TemperaturesReadFailed"),
                         (null, null, null));
            }
            catch (Exception ex)
            {
                // Any exception, including one from construction or the port lock, becomes a
                // failed result instead of propagating to the caller.
                return new TemperatureResult(false, ex.Message ?? "",
                    (null, null, null));
            }
        }

        private async Task<bool> RetrieveTemperature()
        {
            await PortSynchronization.LockAsync();
            try
            {
                // RunContinuationsAsynchronously stops the code after the await from running
                // inline on whatever thread completes the source.
                _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var req = new REQ(RequestType.REQ_GET_TEMPERATURE, Array.Empty<byte>());

                // Appending to the end of the frame list and then popping sends this request
                // through the shared send path.
                _frameStack.AddLast(req);

                PopFrameStackAndSendIt();

                return await _tcs.Task;
            }
            finally
            {
                // Runs even when the send or the await throws, so a failed read still releases the
                // port for other requests.
                PortSynchronization.TryUnlock();
            }
        }
    }
}
