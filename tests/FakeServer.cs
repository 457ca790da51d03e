/*
 * An in-process HTTP endpoint for the connector tests. The constructor picks a free loopback port,
 * starts an HttpListener and starts a background loop that handles one request at a time. Tests
 * queue answers with Answer before calling the connector and read Requests afterwards. Both
 * collections are shared between the test thread and that loop, so answers must be queued before
 * the connector sends anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ERacunConnector.Tests
{
    /// <summary>
    /// An HTTP listener on 127.0.0.1 (a free port) that records each request and answers with the
    /// next queued status and body, or 200 with an empty body once the queue is empty.
    /// </summary>
    internal sealed class FakeServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Queue<KeyValuePair<int, string>> _answers = new Queue<KeyValuePair<int, string>>();

        public FakeServer()
        {
            // Port 0 lets the operating system pick a free port. The probe is stopped straight
            // away so that HttpListener can bind the same port number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The loop is started but not awaited. It ends when Dispose closes the listener,
            // because GetContextAsync then throws and the catch returns.
            Task.Run(ServeAsync);
        }

        public string Url { get; }

        public List<Request> Requests { get; } = new List<Request>();

        /// <summary>
        /// Queues one answer per future request, in order, and returns this so calls can be
        /// chained, as in new FakeServer().Answer(a).Answer(b).
        /// </summary>
        public FakeServer Answer(string body, int status = 200)
        {
            _answers.Enqueue(new KeyValuePair<int, string>(status, body));
            return this;
        }

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    // The request is recorded before any response byte is written, so by the time
                    // the client has its answer the entry is already in Requests. The headers are
                    // copied into a new collection so they can still be read after the context is
                    // closed.
                    Requests.Add(new Request(context.Request.HttpMethod, context.Request.RawUrl,
                        new NameValueCollection(context.Request.Headers), reader.ReadToEnd()));
                }

                var answer = _answers.Count > 0 ? _answers.Dequeue() : new KeyValuePair<int, string>(200, string.Empty);
                var bytes = Encoding.UTF8.GetBytes(answer.Value);
                context.Response.StatusCode = answer.Key;
                // Content length is set before the body is written. An empty answer gives length
                // 0, which the connectors see as an empty body.
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        internal sealed class Request
        {
            public Request(string method, string path, NameValueCollection headers, string body)
            {
                Method = method;
                Path = path;
                Headers = headers;
                Body = body;
            }

            public string Method { get; }

            public string Path { get; }

            public NameValueCollection Headers { get; }

            public string Body { get; }
        }
    }
}
