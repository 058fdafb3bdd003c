/*
 * A listener on 127.0.0.1 for the upload host the tests stand in for: each request goes to the
 * test's handler, which returns a status and a JSON body.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ShopierPanel.Tests
{
    internal sealed class YerelDinleyici : IDisposable
    {
        private readonly HttpListener _dinleyici = new HttpListener();
        public string Adres { get; }

        /// <summary>
        /// Requests are served one at a time on a background task. The handler's tuple gives the
        /// status code and the JSON body text, which is sent as UTF-8.
        /// </summary>
        public YerelDinleyici(Func<HttpListenerRequest, Tuple<int, string>> isleyici)
        {
            Adres = "http://127.0.0.1:" + BosPort() + "/";
            _dinleyici.Prefixes.Add(Adres);
            _dinleyici.Start();
            Task.Run(() =>
            {
                while (_dinleyici.IsListening)
                {
                    HttpListenerContext c;
                    // Close in Dispose makes the blocked GetContext throw, and that ends the loop.
                    try { c = _dinleyici.GetContext(); } catch (Exception) { return; }
                    var cevap = isleyici(c.Request);
                    byte[] govde = Encoding.UTF8.GetBytes(cevap.Item2);
                    c.Response.StatusCode = cevap.Item1;
                    c.Response.ContentType = "application/json";
                    c.Response.OutputStream.Write(govde, 0, govde.Length);
                    c.Response.Close();
                }
            });
        }

        public static int BosPort()
        {
            // Port 0 lets the OS pick a free loopback port. The port is released before
            // HttpListener binds it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() { _dinleyici.Close(); }
    }
}
