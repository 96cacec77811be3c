using System;

namespace IO.Swagger.Client
{
    /// <summary>
    /// A delegate to ExceptionFactory method
    /// </summary>
    /// <param name="methodName">Method name</param>
    /// <param name="response">Response</param>
    /// <returns>Exceptions</returns>
    public delegate Exception ExceptionFactory(string methodName, RestSharp.RestResponse response);



    /// <summary>
    /// Gives access to an API client's configuration, base path and exception factory
    /// </summary>
    public interface IApiAccessor
    {

        /// <summary>
        /// Shared client settings used by every call made through this accessor.
        /// </summary>
        Configuration Configuration { get; set; }
        string GetBasePath();
        /// <summary>
        /// Builds the exception raised from a failed response, so callers see one error type per
        /// method name.
        /// </summary>
        ExceptionFactory ExceptionFactory { get; set; }
    }
}
