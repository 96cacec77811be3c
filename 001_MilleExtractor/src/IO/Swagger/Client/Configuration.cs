namespace IO.Swagger.Client
{
    /// <summary>
    /// Settings shared by the API clients: the service address and the bearer token.
    /// </summary>
    public class Configuration
    {
        public string BasePath { get; set; }
        public string AccessToken { get; set; }
    }
}
