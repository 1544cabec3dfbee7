namespace NORNEZO.Class.Ver5x
{
    /// <summary>
    /// Frame type byte of an MST request. The values are numbered in declaration order,
    /// and each answer in <see cref="ResponseType"/> carries the same number as its request.
    /// </summary>
    public enum RequestType
    {
        /// <summary>
        /// REQ_HELLO is 0 and each later member is one more. Inserting or reordering members shifts
        /// every later value and breaks the pairing with ResponseType.
        /// </summary>
        REQ_HELLO,
        REQ_GET_DEV_NAME,
        REQ_GET_DEV_STATUS,
        REQ_GET_FW_REV,
        REQ_GET_PARAM_CFG,
        REQ_GET_PARAM_CFG_NEW,
        REQ_SET_PARAM_CFG,
        REQ_SET_PARAM_CFG_NEW,
        REQ_GET_TEMPERATURE,
        REQ_GET_COUNTER,
        REQ_GET_DEFROST_FORCE,
        REQ_SET_DEFROST_FORCE,
        REQ_GET_DEVICE_DO,
        REQ_SET_DEVICE_DO,
        REQ_GET_LOG_QUANTITY,
        REQ_GET_LOG,
        REQ_GET_POWER_STATE,
        REQ_SET_POWER_STATE,
        REQ_GET_RECORDER_STATE,
        REQ_SET_RECORDER_STATE
    }
}
