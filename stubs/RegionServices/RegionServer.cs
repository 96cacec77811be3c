// Stand-in for the regional web services (token, plans, protocols, antigen tests, vaccination
// registry): an HttpListener on this machine whose routes keep what they receive and answer from it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RegionServices
{
    public interface IRoutes
    {
        void Register(RegionServer server);
    }

    public class Request
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public NameValueCollection Query { get; set; }
        public NameValueCollection Headers { get; set; }
        public string Body { get; set; }

        public JToken Json()
        {
            return string.IsNullOrEmpty(Body) ? new JObject() : JToken.Parse(Body);
        }
    }

    public class Response
    {
        public int Status { get; set; }
        public string ContentType { get; set; }
        public string Body { get; set; }

        public static Response Json(object value, int status = 200)
        {
            return new Response { Status = status, ContentType = "application/json", Body = JsonConvert.SerializeObject(value) };
        }

        public static Response Text(string text, int status = 200, string contentType = "text/plain")
        {
            return new Response { Status = status, ContentType = contentType, Body = text };
        }
    }

    public class RegionServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<Tuple<string, string, Func<Request, Response>>> routes = new List<Tuple<string, string, Func<Request, Response>>>();

        public ConcurrentDictionary<string, object> Store { get; } = new ConcurrentDictionary<string, object>();

        public void Map(string method, string path, Func<Request, Response> handler)
        {
            routes.Add(Tuple.Create(method, path, handler));
        }

        /// <summary>Starts the server on the prefix (for example http://127.0.0.1:18080/) with every route set.</summary>
        public static RegionServer Start(string prefix)
        {
            var server = new RegionServer();
            foreach (Type t in typeof(RegionServer).Assembly.GetTypes().Where(t => typeof(IRoutes).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract))
                ((IRoutes)Activator.CreateInstance(t)).Register(server);
            server.listener.Prefixes.Add(prefix);
            server.listener.Start();
            new Thread(server.Loop) { IsBackground = true }.Start();
            return server;
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            Response res;
            try
            {
                var req = new Request
                {
                    Method = ctx.Request.HttpMethod,
                    Path = ctx.Request.Url.AbsolutePath,
                    Query = ctx.Request.QueryString,
                    Headers = ctx.Request.Headers,
                    Body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd(),
                };
                var route = routes
                    .Where(r => string.Equals(r.Item1, req.Method, StringComparison.OrdinalIgnoreCase)
                                && req.Path.StartsWith(r.Item2, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(r => r.Item2.Length).FirstOrDefault();
                res = route == null ? Response.Text("not found: " + req.Path, 404) : route.Item3(req);
            }
            catch (Exception ex)
            {
                res = Response.Text(ex.Message, 500);
            }
            byte[] body = Encoding.UTF8.GetBytes(res.Body ?? "");
            ctx.Response.StatusCode = res.Status;
            ctx.Response.ContentType = res.ContentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:18080/";
            RegionServer.Start(prefix);
            Console.WriteLine("RegionServices listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
