/*
 * Builds the data-less acknowledgements expected after a write request, in the older and the newer
 * response types.
 */
namespace NORNEZO.Class.Ver5x.Response
{
    public class RE_REQ_SET_PARAM_CFG : RE_REQ
    {
        public RE_REQ_SET_PARAM_CFG() : base(ResponseType.RE_REQ_SET_PARAM_CFG)
        {
        }
    }

    public class RE_REQ_SET_PARAM_CFG_NEW : RE_REQ
    {
        public RE_REQ_SET_PARAM_CFG_NEW() : base(ResponseType.RE_REQ_SET_PARAM_CFG_NEW)
        {
        }
    }
}
