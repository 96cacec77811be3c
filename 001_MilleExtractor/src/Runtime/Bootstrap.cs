/*
 * Provides a static Prepare entry point that, as written, performs no work when called.
 */
using IO.Swagger.Api;
using IO.Swagger.Client;
using IO.Swagger.Model;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.Windows.Forms;

namespace Runtime
{
    internal class Bootstrap
    {
        private static bool prepared;

        internal static void Prepare()
        {
        }
    }
}
