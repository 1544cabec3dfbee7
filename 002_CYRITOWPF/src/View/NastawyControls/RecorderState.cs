namespace NORNEZO.View.NastawyControls
{
    /// <summary>
    /// Data logger state byte of REQ_SET_RECORDER_STATE / RE_REQ_GET_RECORDER_STATE, numbered in declaration order.
    /// </summary>
    public enum RecorderState : byte
    {
        /// <summary>
        /// Declaration order is the byte value: Off is 0, On is 1.
        /// </summary>
        Off,
        On
    }
}
