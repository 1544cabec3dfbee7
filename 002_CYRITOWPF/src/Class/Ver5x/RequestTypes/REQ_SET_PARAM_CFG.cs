/*
 * Builds write requests for a configuration parameter: an ASCII code followed by the 32-bit value
 * in BitConverter byte order. The older form is 6 bytes long; the newer form is 7, with a
 * zero-padded three-byte code.
 */
using System;
using System.Linq;
using System.Text;

namespace NORNEZO.Class.Ver5x.Request
{
    public class REQ_SET_PARAM_CFG : REQ
    {
        static readonly int DATA_SIZE = 6;

        public REQ_SET_PARAM_CFG(string paramName, int value) : base(RequestType.REQ_SET_PARAM_CFG, ConstructData(paramName, value))
        {
            if(paramName.Length!=2)
                throw new Exception(Localization.LocalizationService.GetString("Parameter_InvalidCodeLength"));
        }

        private static byte[] ConstructData(string paramName, int value)
        {
            var b1 = System.Text.Encoding.ASCII.GetBytes(paramName);
            var b2 = BitConverter.GetBytes(value);
            // For example, "rb" with 0 gives 'r', 'b', 0, 0, 0, 0, the layout that
            // REQ.IsResetCommand detects.
            var data = b1.Concat(b2).ToArray();
            if(data.Length!=DATA_SIZE)
                throw new Exception(Localization.LocalizationService.GetString("Communication_CreateWriteCommandFailed"));
            return data;
        }
    }
    public class REQ_SET_PARAM_CFG_NEW : REQ
    {
        static readonly int DATA_SIZE = 7;
        public REQ_SET_PARAM_CFG_NEW(string paramName, int value) : base(RequestType.REQ_SET_PARAM_CFG_NEW, ConstructData(paramName, value))
        {
            if (paramName.Length < 2 || paramName.Length > 3)
                throw new Exception(Localization.LocalizationService.GetString("Parameter_InvalidCodeLength"));
        }

        private static byte[] ConstructData(string paramName, int value)
        {
            var data = new byte[DATA_SIZE];
            var paramData = System.Text.Encoding.ASCII.GetBytes(paramName);
            if (paramData.Length < 2 || paramData.Length > 3)
                throw new Exception(Localization.LocalizationService.GetString("Communication_CreateWriteCommandFailed"));
            Array.Copy(paramData, data, paramData.Length);
            if (paramData.Length == 2)
                data[2] = 0;
            // The value fills offsets 3 to 6; on a little-endian machine "ab" with 258 gives 'a',
            // 'b', 0, 0x02, 0x01, 0, 0.
            Array.Copy(BitConverter.GetBytes(value), 0, data, 3, 4);

            return data;
        }
    }
}
