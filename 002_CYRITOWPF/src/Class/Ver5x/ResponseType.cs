namespace NORNEZO.Class.Ver5x
{
    /// <summary>
    /// Frame type byte of an MST answer (int, as <c>RE_REQ</c> checks it with <c>Enum.IsDefined(typeof(ResponseType), (int)type)</c>).
    /// Each answer carries the number of its request in <see cref="RequestType"/>,
    /// then ERROR_FRAME and RES_UNKNOWN follow in declaration order.
    /// </summary>
    public enum ResponseType : int
    {
        RE_REQ_HELLO,
        RE_REQ_GET_DEV_NAME,
        RE_REQ_GET_DEV_STATUS,
        RE_REQ_GET_FW_REV,
        RE_REQ_GET_PARAM_CFG,
        RE_REQ_GET_PARAM_CFG_NEW,
        RE_REQ_SET_PARAM_CFG,
        RE_REQ_SET_PARAM_CFG_NEW,
        RE_REQ_GET_TEMPERATURE,
        RE_REQ_GET_COUNTER,
        RE_REQ_GET_DEFROST_FORCE,
        RE_REQ_SET_DEFROST_FORCE,
        RE_REQ_GET_DEVICE_DO,
        RE_REQ_SET_DEVICE_DO,
        RE_REQ_GET_LOG_QUANTITY,
        RE_REQ_GET_LOG,
        RE_REQ_GET_POWER_STATE,
        RE_REQ_SET_POWER_STATE,
        RE_REQ_GET_RECORDER_STATE,
        RE_REQ_SET_RECORDER_STATE,
        /// <summary>
        /// ERROR_FRAME comes right after the twenty answers, so it is 20 and RES_UNKNOWN is 21.
        /// Adding a request without its answer here shifts both.
        /// </summary>
        ERROR_FRAME,
        RES_UNKNOWN
    }
}
