/*
 * Reads or forces the states of a set of digital outputs over the serial link, one request frame
 * per output. Each static entry point builds a handler bound to the port and the caller's
 * collection, queues one frame per output under the port lock, sends the first frame and awaits a
 * completion source. The response callback checks each reply, resends faulty frames, writes
 * read-back states into the matching collection item and then sends the next queued frame.
 * Exceptions are shown in an error message box and give a false result.
 */
using NORNEZO.Class;
using NORNEZO.Class.Ver5x;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace NORNEZO.Communication;

internal class DOForcingHandler : ConnectionHandler
{
    /// <summary>
    /// This is the caller's own collection, so replies to a read update its items in place.
    /// </summary>
    public ObservableCollection<DigitalOutput>? DOs { get; set; }

    /// <summary>
    /// Returns false for every reply, because this handler interprets all responses itself in
    /// SerialPortResponseCallback.
    /// </summary>
    protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
    {
        return false;
    }

    /// <summary>
    /// The constructor is private, so GetDOs and SetDOs are the only way in, and each creates a
    /// fresh handler for every batch.
    /// </summary>
    private DOForcingHandler(SerialPortInterface spi, ObservableCollection<DigitalOutput> dos) : base(spi)
    {
        DOs = dos;
    }

    public static async Task<bool> GetDOs(SerialPortInterface spi, ObservableCollection<DigitalOutput> dos)
    {
        try
        {
            DebugLogger.LogMethodEntry(nameof(GetDOs));
            var getter = new DOForcingHandler(spi, dos);
            return await getter.RetrieveDOs();
        }
        catch (Exception ex)
        {
            // Any exception from building or running the batch ends here: the user sees its
            // message and the caller gets false.
            MessageBox.Show(
                LocalizationService.Format("Communication_DigitalOutputReadErrorFormat", ex.Message),
                LocalizationService.GetString("Common_Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    public static async Task<bool> SetDOs(SerialPortInterface spi, ObservableCollection<DigitalOutput> dos)
    {
        try
        {
            DebugLogger.LogMethodEntry(nameof(SetDOs));
            var setter = new DOForcingHandler(spi, dos);
            return await setter.SetStates();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                LocalizationService.Format("Communication_DigitalOutputReadErrorFormat", ex.Message),
                LocalizationService.GetString("Common_Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Queues one REQ_SET_DEVICE_DO frame per output with two payload bytes, the output number and
    /// the wanted state. Both are cast to byte, so a number above 255 is truncated to its low byte.
    /// </summary>
    private async Task<bool> SetStates()
    {
        try
        {
            // The lock is taken before the queue is filled so that no other exchange on the port
            // can interleave with this batch, and the finally block releases it even if the await
            // throws.
            await PortSynchronization.LockAsync(nameof(SetStates));
            // RunContinuationsAsynchronously keeps the code after the await from running inline
            // inside the callback that completes the source.
            _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            foreach (var DO in DOs!)
            {
                var req = new REQ(RequestType.REQ_SET_DEVICE_DO, [(byte)DO.DO_Number, (byte)DO.DO_State]);
                _frameStack.AddLast(req);
            }
            // Only the first frame goes out here. The remaining frames are sent one at a time from
            // the response callback.
            PopFrameStackAndSendIt();
            return await _tcs.Task;
        }
        finally
        {
            PortSynchronization.TryUnlock(nameof(SetStates));
        }
    }

    /// <summary>
    /// Follows the same flow as SetStates, but each frame carries only the output number, and the
    /// states come back in the replies.
    /// </summary>
    private async Task<bool> RetrieveDOs()
    {
        try
        {
            await PortSynchronization.LockAsync(nameof(RetrieveDOs));
            _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            foreach (var DO in DOs!)
            {
                var req = new REQ(RequestType.REQ_GET_DEVICE_DO, [(byte)DO.DO_Number]);
                _frameStack.AddLast(req);
            }
            PopFrameStackAndSendIt();
            return await _tcs.Task;
        }
        finally
        {
            PortSynchronization.TryUnlock(nameof(RetrieveDOs));
        }
    }

    /// <summary>
    /// Handles one reply per sent frame. An error frame, a reply of the wrong length or no response
    /// causes a resend until the frame's retry limit is reached, and after that the batch fails. An
    /// unknown response type or any other receiver code fails the batch at once. Both the accepted
    /// path and the resend path fall through to the PopFrameStackAndSendIt call at the end.
    /// </summary>
    protected override void SerialPortResponseCallback(object sender, SerialPortInterface.RECEIVER_CODE code, REQ? requestFrame, RE_REQ? responseFrame)
    {
        if (code == SerialPortInterface.RECEIVER_CODE.SUCCESS)
        {
            if (requestFrame is null || responseFrame is null)
            {
                Finish(false);
                return;
            }

            if (responseFrame.ResType == ResponseType.ERROR_FRAME)
            {
                if (!requestFrame.ExceededMaxRetryCount())
                    RetrySend(requestFrame);
                else
                {
                    Finish(false);
                    return;
                }
            }
            else if (responseFrame.ResType == ResponseType.RE_REQ_GET_DEVICE_DO)
            {
                // A read reply must be exactly two bytes: the forced state first, then the
                // confirmed state.
                if (responseFrame.Data.Length != 2)
                {
                    if (!requestFrame.ExceededMaxRetryCount())
                        RetrySend(requestFrame);
                    else
                    {
                        Finish(false);
                        return;
                    }
                }
                else
                {
                    // The output number comes from the request frame, not the reply, which ties
                    // the states to the output that was asked about.
                    byte doNumber = requestFrame.Data[0];
                    byte forcedState = responseFrame.Data[0];
                    byte confirmedState = responseFrame.Data[1];
                    // A reply for a number that is not in the collection is ignored and does not
                    // fail the batch.
                    var DO = DOs!.FirstOrDefault(d => (byte)d.DO_Number == doNumber);
                    if (DO is not null)
                    {
                        // Only a confirmed byte of 1 maps to On, so 0 or 2 both read as Off. The
                        // forced byte is cast straight to DO_State without that mapping.
                        DO.LastConfirmedState = confirmedState == 1 ? DO_State.On : DO_State.Off;
                        DO.LastForcedState = (DO_State)forcedState;
                    }
                }
            }
            else if (responseFrame.ResType == ResponseType.RE_REQ_SET_DEVICE_DO)
            {
                // A set reply carries no payload, so any data in it counts as malformed and
                // triggers a resend.
                if (responseFrame.Data.Length != 0)
                {
                    if (!requestFrame.ExceededMaxRetryCount())
                        RetrySend(requestFrame);
                    else
                    {
                        Finish(false);
                        return;
                    }
                }
            }
            else
            {
                Message = LocalizationService.Format("Communication_UnexpectedResponseTypeFormat", responseFrame.ResType);
                Finish(false);
                return;
            }
        }
        else if (code == SerialPortInterface.RECEIVER_CODE.NO_RESPONSE)
        {
            if (!requestFrame!.ExceededMaxRetryCount())
                RetrySend(requestFrame);
            else
            {
                Finish(false);
                return;
            }
        }
        else
        {
            Finish(false);
            return;
        }

        // When no further frame is sent, the batch ends successfully. For example, with three
        // outputs and no retries, this happens after the third accepted reply.
        if (!PopFrameStackAndSendIt())
            Finish(true);
    }
}
