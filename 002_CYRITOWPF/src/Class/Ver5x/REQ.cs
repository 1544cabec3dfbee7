/*
 * Adds request bookkeeping to a frame: a request type, flags that say whether and how a response
 * is awaited and whether the value is a float, the expected response, and a retry counter. Helpers
 * read the ASCII parameter code from the first data bytes and recognize the "rb" reset command.
 */
using System.Linq;
using System.Text;

namespace NORNEZO.Class.Ver5x
{
    public class REQ : BaseFrame
    {
        public RequestType ReqType { get; set; }
        public RequestFlags ReqFlags { get; set; }
        public static readonly int MAX_RETRY_COUNT = 3;
        public RE_REQ ExpectedRes { get; protected set; }
        public int RetryCount { get; protected set; } = 0;
        /// <summary>
        /// This is a public field, so a single request can allow more or fewer tries than
        /// MAX_RETRY_COUNT.
        /// </summary>
        public int MaxRetryCount = MAX_RETRY_COUNT;


        [System.Flags]
        public enum RequestFlags
        {
            AwaitsSpecificResponse = 1,
            AwaitsValueResponse = 2,
            DoesNotRequireResponse = 4,
            IsFloat = 8
        }
        public REQ(RequestType type,byte[] data) : base((byte)type,data)
        {
            ReqType = type;
        }

        public string GetParamName()
        {
            return GetParamName(2);
        }

        public string GetParamName(int length)
        {
            // Returns an empty string when Data is shorter than requested. Each byte becomes one
            // char, so {0x72, 0x62} gives "rb".
            if (Data.Length < length)
                return string.Empty;
            string ret = "";
            for (int i = 0; i < length; i++)
            {
                ret += ((char)Data[i]);
            }
            return ret;
        }

        public bool IsFloatType() => ReqFlags.HasFlag(RequestFlags.IsFloat);

        public void SetFloatType() 
        {
            ReqFlags |= RequestFlags.IsFloat;
        }

        public void SetIntType()
        {
            ReqFlags &= ~RequestFlags.IsFloat;
        }

        public void SetExpectedData(RE_REQ res)
        {
            ExpectedRes = res;
            // Both expectation setters store the same ExpectedRes and only add their own flag, so
            // both flags can end up set together.
            ReqFlags |= RequestFlags.AwaitsSpecificResponse;
        }
        public bool AwaitsSpecificResponse() => ReqFlags.HasFlag(RequestFlags.AwaitsSpecificResponse);

        public void SetExpectedValue(RE_REQ res)
        {
            ExpectedRes = res;
            ReqFlags |= RequestFlags.AwaitsValueResponse;
        }

        public bool AwaitsValueResponse() => ReqFlags.HasFlag(RequestFlags.AwaitsValueResponse);

        public void IncrementRetryCount()
        {
            RetryCount++;
        }

        public bool ExceededMaxRetryCount()
        {
            // With MaxRetryCount at 3, this turns true after the third IncrementRetryCount.
            return RetryCount >= MaxRetryCount;
        }

        public void SetDoesNotRequireResponse() => ReqFlags |= RequestFlags.DoesNotRequireResponse;

        public bool DoesNotRequireResponse() => ReqFlags.HasFlag(RequestFlags.DoesNotRequireResponse);

        internal bool IsResetCommand()
        {
            //It is request to set command
            if (Data != null && Data.Length >= 2)
            {
                //"rb" is sent as reset command
                if (Data[0] == 'r' && Data[1] == 'b')
                {
                    //rb\0\0\0\0
                    //type: request
                    //size: 6
                    if (this.ReqType == RequestType.REQ_SET_PARAM_CFG && Data.Length == 6)
                        return true;
                    // The old set format carries exactly two code bytes and a four-byte value. The
                    // new format adds a third code byte, which must be 0 for a two-letter code,
                    // before the value.
                    if (this.ReqType == RequestType.REQ_SET_PARAM_CFG_NEW && Data.Length == 7 && Data[2] == 0)
                        return true;
                }
            }
            return false;
        }

        public string GetStringCode()
        {
            var b = this.Data;
            // Expects at least two data bytes; shorter Data throws IndexOutOfRangeException, which
            // ToString also hits.
            return $"{(char)b[0]}{(char)b[1]}";
        }

        public override string ToString()
        {
            StringBuilder sb = new();
            sb.AppendLine("Request");
            sb.AppendLine($"\t{this.ReqType}");
            sb.AppendLine($"\tCode: {this.GetStringCode()}");
            sb.Append($"\tData:");
            foreach (var item in this.Data)
            {
                sb.Append($" {item}");
            }
            return sb.ToString();
        }
    }
}
