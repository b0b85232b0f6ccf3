using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Belnevex.Tests
{
    /// <summary>
    /// An HTTP listener on 127.0.0.1 that keeps each request (method, path, Authorization header,
    /// body) and answers with Status and Reply.
    /// </summary>
    internal sealed class LocalPortal : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<string[]> _requests = new List<string[]>();

        public HttpStatusCode Status = HttpStatusCode.OK;
        public string Reply = "true";

        public LocalPortal()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        public List<string[]> Requests
        {
            get { lock (_requests) return new List<string[]>(_requests); }
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        var request = new[] { context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], reader.ReadToEnd() };
                        lock (_requests) _requests.Add(request);
                    }
                    context.Response.StatusCode = (int)Status;
                    var reply = Encoding.UTF8.GetBytes(Reply);
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
