using NORNEZO.Class.Ver5x;
using NORNEZO.Localization;
using System;

namespace NORNEZO.Communication;

/// <summary>
/// Checks the answer to a parameter read (REQ_GET_PARAM_CFG, REQ_GET_PARAM_CFG_NEW or REQ_GET_FW_REV) and decodes its value:
/// int32 LE (u32 for the firmware revision), divided by 10 when the request is marked as a float (F1) parameter.
/// </summary>
internal static class ParameterReadResponseValidator
{
    private const int ValueSize = 4;

    /// <summary>
    /// Returns false, with value 0 and a localized error, in three cases: an unlisted request type,
    /// a response type that does not match it, or data that is not exactly 4 bytes.
    /// </summary>
    public static bool TryDecode(REQ request, RE_REQ response, out decimal value, out string error)
    {
        value = 0;
        ResponseType expected = request.ReqType switch
        {
            RequestType.REQ_GET_PARAM_CFG => ResponseType.RE_REQ_GET_PARAM_CFG,
            RequestType.REQ_GET_PARAM_CFG_NEW => ResponseType.RE_REQ_GET_PARAM_CFG_NEW,
            RequestType.REQ_GET_FW_REV => ResponseType.RE_REQ_GET_FW_REV,
            _ => ResponseType.RES_UNKNOWN
        };
        if (expected == ResponseType.RES_UNKNOWN || response.ResType != expected)
        {
            error = LocalizationService.GetString("Communication_ResponseTypeMismatch");
            return false;
        }
        if (response.Data.Length != ValueSize)
        {
            error = LocalizationService.Format("Communication_UnexpectedByteCountFormat", ValueSize);
            return false;
        }

        // Only the firmware revision is unsigned. FF FF FF FF reads as 4294967295 there and as -1
        // everywhere else.
        value = request.ReqType == RequestType.REQ_GET_FW_REV
            ? BitConverter.ToUInt32(response.Data, 0)
            : BitConverter.ToInt32(response.Data, 0);
        // For an F1 parameter, raw 235 becomes 23.5.
        if (request.IsFloatType())
            value /= 10m;
        error = "";
        return true;
    }
}
