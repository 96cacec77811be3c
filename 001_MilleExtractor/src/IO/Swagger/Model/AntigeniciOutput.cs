using System.Runtime.Serialization;

namespace IO.Swagger.Model
{
    /// <summary>
    /// Answer of the antigen-test service: its message carries the regional protocol or the error.
    /// </summary>
    [DataContract]
    public class AntigeniciOutput
    {
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
