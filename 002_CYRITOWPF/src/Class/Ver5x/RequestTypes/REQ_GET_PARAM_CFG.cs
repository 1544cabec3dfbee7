/*
 * Builds read requests for a configuration parameter. The older form sends exactly two ASCII code
 * bytes; the newer form sends three bytes, with a two-letter code padded by a zero.
 */
using System;
using System.Text;

namespace NORNEZO.Class.Ver5x.Request
{
    public class REQ_GET_PARAM_CFG : REQ
    {
        static readonly int DATA_SIZE = 2;

        /// <summary>
        /// ConstructData runs as part of the base call, before this body, so its byte-length check
        /// fires first.
        /// </summary>
        public REQ_GET_PARAM_CFG(string paramName) : base(RequestType.REQ_GET_PARAM_CFG, ConstructData(paramName))
        {
            if (paramName.Length != 2)
                throw new Exception(Localization.LocalizationService.GetString("Parameter_InvalidCodeLength"));
        }


        private static byte[] ConstructData(string paramName)
        {
            var data = System.Text.Encoding.ASCII.GetBytes(paramName);
            if (data.Length != DATA_SIZE)
                throw new Exception(Localization.LocalizationService.GetString("Communication_CreateReadCommandFailed"));
            return data;
        }
    }
    public class REQ_GET_PARAM_CFG_NEW : REQ
    {
        public REQ_GET_PARAM_CFG_NEW(string paramName) : base(RequestType.REQ_GET_PARAM_CFG_NEW, ConstructData(paramName))
        {
            if (paramName.Length < 2 || paramName.Length > 3)
                throw new Exception(Localization.LocalizationService.GetString("Parameter_InvalidCodeLength"));
        }


        private static byte[] ConstructData(string paramName)
        {
            var data = new byte[3];
            var paramData = System.Text.Encoding.ASCII.GetBytes(paramName);
            if (paramData.Length < 2 || paramData.Length > 3)
                throw new Exception(Localization.LocalizationService.GetString("Communication_CreateReadCommandFailed"));
            Array.Copy(paramData, data, paramData.Length);
            // "ab" gives 'a', 'b', 0 and "abc" gives 'a', 'b', 'c'.
            if (paramData.Length == 2)
                data[2] = 0;
            return data;
        }
    }
}
