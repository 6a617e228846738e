/*
 * A small HTTP listener on 127.0.0.1 at a free port. ServerFramework starts it before any test class
 * is created, so it is up before ApiClient reads QUALALIN_BASE_URL, QUALALIN_TV_M3U_URL and
 * QUALALIN_SPORTS_JSON_URL (set here to this listener, the feeds on /m3u and /sports-feed).
 * Answers are registered per device id (the X-App-Device-Id header each ApiClient sends) and path,
 * so tests running in parallel never see each other's answers; every request is recorded with its
 * path, query, method and body.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: Xunit.TestFramework("PelnoNo.Tests.ServerFramework", "PelnoNo.Tests")]

namespace PelnoNo.Tests
{
    public class Req
    {
        public string Dev, Method, Path, Body;
        public NameValueCollection Query;
    }

    /// <summary>
    /// Starts the server when xunit loads the assembly. A module initializer is not enough: Mono
    /// runs it lazily on the first class used, and a test class created on another thread at the
    /// same moment can fix ApiClient's settings before the variables are set.
    /// </summary>
    public class ServerFramework : XunitTestFramework
    {
        public ServerFramework(IMessageSink sink) : base(sink) { TestServer.Start(); }
    }

    public static class TestServer
    {
        public static string Url { get; private set; }
        private static readonly HttpListener Listener = new HttpListener();
        private static readonly ConcurrentDictionary<string, KeyValuePair<int, string>> Answers = new ConcurrentDictionary<string, KeyValuePair<int, string>>();
        private static readonly ConcurrentQueue<Req> Log = new ConcurrentQueue<Req>();

        /// <summary>
        /// Does nothing itself; the first call runs the static constructor that starts the server.
        /// </summary>
        public static void Start() { }

        static TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            Listener.Prefixes.Add(Url + "/");
            Listener.Start();
            Environment.SetEnvironmentVariable("QUALALIN_BASE_URL", Url);
            Environment.SetEnvironmentVariable("QUALALIN_TV_M3U_URL", Url + "/m3u");
            Environment.SetEnvironmentVariable("QUALALIN_SPORTS_JSON_URL", Url + "/sports-feed");
            new Thread(() => { while (true) { var ctx = Listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Answer(ctx)); } }) { IsBackground = true }.Start();
        }

        private static void Answer(HttpListenerContext ctx)
        {
            var rq = ctx.Request;
            var r = new Req { Dev = rq.Headers["X-App-Device-Id"] ?? "", Method = rq.HttpMethod, Path = rq.Url.AbsolutePath, Query = rq.QueryString };
            using (var sr = new StreamReader(rq.InputStream, Encoding.UTF8)) r.Body = sr.ReadToEnd();
            Log.Enqueue(r);
            if (!Answers.TryGetValue(r.Dev + " " + r.Path, out var a)) a = new KeyValuePair<int, string>(404, "");
            byte[] bytes = Encoding.UTF8.GetBytes(a.Value);
            ctx.Response.StatusCode = a.Key;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// Registers the answer for one device's requests to a path; single quotes become double
        /// quotes so JSON reads easily in C# strings.
        /// </summary>
        public static void Set(string dev, string path, string body, int status = 200)
            => Answers[dev + " " + path] = new KeyValuePair<int, string>(status, body.Replace('\'', '"'));

        public static List<Req> Requests(string dev, string path) => Log.Where(r => r.Dev == dev && r.Path == path).ToList();

        /// <summary>
        /// Waits up to the timeout for a request that a fire-and-forget call sends.
        /// </summary>
        public static Req WaitFor(string dev, string path, int ms = 10000)
        {
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(20))
            {
                var r = Requests(dev, path).FirstOrDefault();
                if (r != null) return r;
            }
            return null;
        }
    }
}
