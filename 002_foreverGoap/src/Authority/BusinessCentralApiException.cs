using System;
using System.Net;

namespace forever.Goap.Authority
{
    public sealed class BusinessCentralApiException : Exception
    {
        public BusinessCentralApiException(HttpStatusCode status, string code)
            : base("Business Central request failed (" + (int)status + ", " + code + ").")
        {
            Status = status;
            Code = code;
        }
        public HttpStatusCode Status { get; }
        public string Code { get; }
    }
}
