namespace NORNEZO.View
{
    /// <summary>
    /// Data exchange a parameter view takes part in.
    /// </summary>
    public enum OperationDataFlow
    {
        /// <summary>
        /// IDLE is 0, the default value of an unset field of this type.
        /// </summary>
        IDLE,
        UPLOAD
    }
}
