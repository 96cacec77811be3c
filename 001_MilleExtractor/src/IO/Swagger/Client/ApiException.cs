using System;

namespace IO.Swagger.Client
{
    /// <summary>
    /// A failed API call: the HTTP status and the content of the service's answer.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(int errorCode, string message, object errorContent = null) : base(message)
        {
            ErrorCode = errorCode;
            ErrorContent = errorContent;
        }

        public int ErrorCode { get; set; }
        public object ErrorContent { get; private set; }
    }
}
