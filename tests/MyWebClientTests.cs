/*
 * Checks that MyWebClient, built with a timeout in milliseconds, downloads a string from a local
 * HTTP server. It must also give up with a timeout status when a server accepts the connection but
 * never replies. Both servers bind to loopback and are closed in finally blocks, so a failed
 * assertion does not leave a port open.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FenvoTro;
using Xunit;

namespace Security.Tests
{
    public class MyWebClientTests
    {
        [Fact]
        public void DownloadsFromALoopbackServer()
        {
            string url = "http://127.0.0.1:" + TestFiles.FreeLoopbackPort() + "/";
            var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            try
            {
                // The background task serves exactly one request, and the download below is that
                // request.
                Task.Run(() =>
                {
                    HttpListenerContext context = server.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("verdicts");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                Assert.Equal("verdicts", new MyWebClient(10000).DownloadString(url + "list"));
            }
            finally
            {
                server.Close();
            }
        }

        [Fact]
        public void RequestToAServerThatNeverAnswersTimesOut()
        {
            // Port 0 lets the OS choose the port. The listener never accepts, so connections wait
            // in the OS queue and no HTTP reply ever comes.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                string url = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/";
                var watch = Stopwatch.StartNew();

                var error = Assert.Throws<WebException>(() => new MyWebClient(1000).DownloadString(url));

                Assert.Equal(WebExceptionStatus.Timeout, error.Status);
                // With a 1000 ms timeout, the elapsed time must be between 900 and 5000 ms. That
                // shows the client neither fails early nor ignores its timeout.
                Assert.InRange(watch.ElapsedMilliseconds, 900, 5000);
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
