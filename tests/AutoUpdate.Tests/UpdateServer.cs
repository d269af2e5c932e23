/*
 * Serves files over HTTP on a loopback port for the tests: a background thread takes each request,
 * counts it by path and answers with the file's bytes, a 404, or, for a held name, nothing. The
 * files come from an update-server folder beside the tests, and ServerSet.xml is rewritten so its
 * addresses point at this server. Tests may change Files, Held and ServerSet after construction;
 * Dispose closes the listener, which ends the serving thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AutoUpdate.Tests
{
    /// <summary>
    /// The update server of stubs/update-server, on 127.0.0.1 and a free port: its addresses
    /// point at itself. It counts the requests for each file, answers 404 for a file it lacks,
    /// and never answers for a file in Held.
    /// </summary>
    sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();

        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Concurrent, since the serving thread writes counts while a test reads them.
        /// </summary>
        public readonly ConcurrentDictionary<string, int> Requests = new ConcurrentDictionary<string, int>();
        public readonly HashSet<string> Held = new HashSet<string>();
        public readonly string Url;

        public UpdateServer()
        {
            // Port 0 lets the system pick a free port; the probe stops at once so that
            // HttpListener can bind the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            foreach (string path in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-server")))
            {
                Files[Path.GetFileName(path)] = File.ReadAllBytes(path);
            }
            ServerSet = ServerSet.Replace("http://127.0.0.1:8000/", Url);
            mListener.Prefixes.Add(Url);
            mListener.Start();
            // A background thread, so it does not keep the process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The server's settings, ServerSet.xml.
        /// </summary>
        public string ServerSet
        {
            get { return Encoding.UTF8.GetString(Files["ServerSet.xml"]); }
            set { Files["ServerSet.xml"] = Encoding.UTF8.GetBytes(value); }
        }

        private void Serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once the listener is closed, and that ends the loop.
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            // A request for /Package.zip gives the key Package.zip.
            string name = context.Request.Url.AbsolutePath.TrimStart('/');
            // Counted before the held check, so held requests show in Requests too.
            Requests.AddOrUpdate(name, 1, (key, count) => count + 1);
            if (Held.Contains(name))
            {
                // The response is never closed, so the client keeps waiting.
                return;
            }
            byte[] body;
            if (Files.TryGetValue(name, out body))
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }
}
