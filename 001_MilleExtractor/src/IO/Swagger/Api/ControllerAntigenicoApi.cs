/*
 * Sends an antigen-test input to the regional service and returns its answer, either blocking or
 * awaited. Both paths share NewSendRequest, which checks the input and builds the JSON POST, and
 * ReadSendResponse, which lets ExceptionFactory raise errors before turning headers and body into
 * an ApiResponse. The service address is read from Configuration at each send.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using IO.Swagger.Client;
using IO.Swagger.Model;
using Newtonsoft.Json;
using RestSharp;

namespace IO.Swagger.Api
{
    /// <summary>
    /// Client of the regional antigen-test service: posts an AntigeniciInput as JSON with the
    /// configuration's bearer token and reads back the AntigeniciOutput.
    /// </summary>
    public class ControllerAntigenicoApi : IControllerAntigenicoApi
    {
        public ControllerAntigenicoApi(Configuration configuration = null)
        {
            // With no configuration given, a new one is made, whose BasePath falls back to the
            // host setting.
            Configuration = configuration ?? new Configuration();
            // ExceptionFactory can be replaced; set to null, ReadSendResponse raises nothing and
            // deserializes whatever content came back.
            ExceptionFactory = Configuration.DefaultExceptionFactory;
        }

        public Configuration Configuration { get; set; }

        public ExceptionFactory ExceptionFactory { get; set; }

        public string GetBasePath()
        {
            return Configuration.BasePath;
        }

        public AntigeniciOutput SendAntigeniciUsingPOST(AntigeniciInput input)
        {
            return SendAntigeniciUsingPOSTWithHttpInfo(input).Data;
        }

        public ApiResponse<AntigeniciOutput> SendAntigeniciUsingPOSTWithHttpInfo(AntigeniciInput input)
        {
            RestRequest request = NewSendRequest(input);
            // A new client is built per call from the current BasePath, so a changed Configuration
            // applies from the next send.
            RestResponse response = new RestClient(GetBasePath()).Execute(request);
            return ReadSendResponse(response);
        }

        public async Task<AntigeniciOutput> SendAntigeniciUsingPOSTAsync(AntigeniciInput input)
        {
            return (await SendAntigeniciUsingPOSTAsyncWithHttpInfo(input)).Data;
        }

        public async Task<ApiResponse<AntigeniciOutput>> SendAntigeniciUsingPOSTAsyncWithHttpInfo(AntigeniciInput input)
        {
            RestRequest request = NewSendRequest(input);
            RestResponse response = await new RestClient(GetBasePath()).ExecuteAsync(request);
            return ReadSendResponse(response);
        }

        private RestRequest NewSendRequest(AntigeniciInput input)
        {
            // A null input fails with code 400 before any request goes out.
            if (input == null)
                throw new ApiException(400, "Missing required parameter 'input' when calling ControllerAntigenicoApi->SendAntigeniciUsingPOST");
            RestRequest request = new RestRequest("sendAntigenici", Method.Post);
            request.AddHeader("Accept", "application/json");
            // A null or empty token sends no Authorization header at all.
            if (!string.IsNullOrEmpty(Configuration.AccessToken))
                request.AddHeader("Authorization", "Bearer " + Configuration.AccessToken);
            request.AddStringBody(input.ToJson(), "application/json");
            return request;
        }

        private ApiResponse<AntigeniciOutput> ReadSendResponse(RestResponse response)
        {
            if (ExceptionFactory != null)
            {
                System.Exception exception = ExceptionFactory("SendAntigeniciUsingPOST", response);
                if (exception != null) throw exception;
            }
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // A missing header collection counts as empty; a repeated header name keeps its last
            // value.
            foreach (HeaderParameter header in response.Headers ?? new List<HeaderParameter>())
                headers[header.Name] = header.Value?.ToString();
            return new ApiResponse<AntigeniciOutput>((int)response.StatusCode, headers, JsonConvert.DeserializeObject<AntigeniciOutput>(response.Content));
        }
    }
}
