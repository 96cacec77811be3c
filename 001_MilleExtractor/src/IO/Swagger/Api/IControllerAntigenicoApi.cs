using System.Threading.Tasks;
using IO.Swagger.Client;
using IO.Swagger.Model;

namespace IO.Swagger.Api
{ 
    /// <summary>
    /// Contract for posting antigen test records to the remote service, in blocking and task-based
    /// forms, each with an optional raw-response variant.
    /// </summary>
    public interface IControllerAntigenicoApi : IO.Swagger.Client.IApiAccessor
    {
        /// <summary>
        /// sendAntigenici
        /// </summary>
        /// <param name="input">input</param>
        /// <returns>AntigeniciOutput</returns>
        AntigeniciOutput SendAntigeniciUsingPOST(AntigeniciInput input);

        /// <summary>
        /// sendAntigenici
        /// </summary>
        /// <param name="input">input</param>
        /// <returns>ApiResponse of AntigeniciOutput</returns>
        ApiResponse<AntigeniciOutput> SendAntigeniciUsingPOSTWithHttpInfo(AntigeniciInput input);
        /// <summary>
        /// sendAntigenici
        /// </summary>
        /// <param name="input">input</param>
        /// <returns>Task of AntigeniciOutput</returns>
        System.Threading.Tasks.Task<AntigeniciOutput> SendAntigeniciUsingPOSTAsync(AntigeniciInput input);

        /// <summary>
        /// sendAntigenici
        /// </summary>
        /// <param name="input">input</param>
        /// <returns>Task of ApiResponse (AntigeniciOutput)</returns>
        System.Threading.Tasks.Task<IO.Swagger.Client.ApiResponse<AntigeniciOutput>> SendAntigeniciUsingPOSTAsyncWithHttpInfo(AntigeniciInput input);
    }
}
