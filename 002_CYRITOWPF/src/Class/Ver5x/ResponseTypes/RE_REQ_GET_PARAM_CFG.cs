/*
 * Builds expected read responses, in the older or the newer response type, whose data is the four
 * bytes of the given value, so Compare can check a received value.
 */
using System;
using System.Text;

namespace NORNEZO.Class.Ver5x.Response
{
    public class RE_REQ_GET_PARAM_CFG : RE_REQ
    {
        public RE_REQ_GET_PARAM_CFG(int value) : base(ResponseType.RE_REQ_GET_PARAM_CFG, BitConverter.GetBytes(value))
        {

        }
    }

    internal class RE_REQ_GET_PARAM_CFG_NEW : RE_REQ
    {
        public RE_REQ_GET_PARAM_CFG_NEW(int value) : base(ResponseType.RE_REQ_GET_PARAM_CFG_NEW, BitConverter.GetBytes(value))
        {

        }
    }
}
