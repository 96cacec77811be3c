using System.Collections.Generic;

namespace IO.Swagger.Client
{
    /// <summary>
    /// A service answer: its HTTP status, headers and the deserialized body.
    /// </summary>
    public class ApiResponse<T>
    {
        public ApiResponse(int statusCode, IDictionary<string, string> headers, T data)
        {
            StatusCode = statusCode;
            Headers = headers;
            Data = data;
        }

        public int StatusCode { get; private set; }
        public IDictionary<string, string> Headers { get; private set; }
        public T Data { get; private set; }
    }
}
