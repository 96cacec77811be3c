// Stand-in for the host's JWT check: a token is valid when it has three base64url parts and its
// "exp" claim, when present, is still in the future.
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Utility
{
    public static partial class GenericUtils
    {
        public static bool IsValidJwt(string token)
        {
            if (string.IsNullOrEmpty(token))
                return false;
            string[] parts = token.Split('.');
            if (parts.Length != 3)
                return false;
            try
            {
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                JObject claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                JToken exp = claims["exp"];
                return exp == null || DateTimeOffset.FromUnixTimeSeconds((long)exp) > DateTimeOffset.UtcNow;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
