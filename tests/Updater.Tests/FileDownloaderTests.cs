/*
 * Tests FileDownloader against an HttpListener on a loopback port, where each test sets the _serve
 * delegate that shapes the reply before calling Start. The listener thread hands every request to
 * the thread pool, so a reply that blocks does not hold up later requests. Tests wait on
 * ManualResetEvent signals set from the downloader's Report, Complete and Error events, each with
 * a 20 second limit, and Dispose closes the listener and deletes the temporary save file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Updater.Tests
{
    public class FileDownloaderTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _url;
        private readonly string _saveFileName = Path.GetTempFileName();
        private Action<HttpListenerResponse> _serve;

        public FileDownloaderTests()
        {
            // Binding a TcpListener to port 0 makes the operating system pick a free port, which
            // is then released and used for the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            _url = "http://127.0.0.1:" + port + "/update.zip";
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, and returning here ends
                    // the background thread.
                    try { context = _listener.GetContext(); }
                    catch { return; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // The size request is aborted by the client, so writing to it may fail.
                        try { _serve(context.Response); context.Response.Close(); }
                        catch { }
                    });
                }
            }) {IsBackground = true}.Start();
        }

        public void Dispose()
        {
            _listener.Close();
            File.Delete(_saveFileName);
        }

        private static byte[] Body(int length)
        {
            var body = new byte[length];
            // Seeding Random with the length makes the body the same for a given size on every
            // run.
            new Random(length).NextBytes(body);
            return body;
        }

        [Fact]
        public void DownloadSavesTheServedBytesAndReportsTheirLength()
        {
            var body = Body(300 * 1024);
            _serve = r =>
            {
                r.ContentLength64 = body.Length;
                r.OutputStream.Write(body, 0, body.Length);
            };
            var fd = new FileDownloader(_url, _saveFileName);
            ReportEventArgs last = null;
            Exception error = null;
            var done = new ManualResetEvent(false);
            fd.Report += (s, a) => last = a;
            fd.Complete += (s, a) => done.Set();
            fd.Error += (s, a) => { error = a.Exception; done.Set(); };
            fd.Start();

            Assert.True(done.WaitOne(20000));
            Assert.Null(error);
            Assert.Equal(body, File.ReadAllBytes(_saveFileName));
            // The last Report must show the full body, 307200 bytes for 300 KiB, as both the total
            // and the amount received.
            Assert.Equal(body.Length, last.Total);
            Assert.Equal(body.Length, last.Current);
        }

        [Fact]
        public void MissingFileRaisesErrorAndNotComplete()
        {
            // Only the status code is set and no body is written, so the reply is a bare 404.
            _serve = r => r.StatusCode = 404;
            var fd = new FileDownloader(_url, _saveFileName);
            ErrorEventArgs error = null;
            var done = new ManualResetEvent(false);
            var completed = false;
            fd.Error += (s, a) => { error = a; done.Set(); };
            fd.Complete += (s, a) => { completed = true; done.Set(); };
            fd.Start();

            Assert.True(done.WaitOne(20000));
            Assert.False(completed);
            // The downloader passes the WebException itself to Error, so its response still
            // carries the 404 status.
            var ex = Assert.IsType<WebException>(error.Exception);
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse) ex.Response).StatusCode);
        }

        [Fact]
        public void RunningDownloadRefusesSecondStartAndStopDeletesThePartialFile()
        {
            var body = Body(200 * 1024);
            var release = new ManualResetEvent(false);
            _serve = r =>
            {
                r.ContentLength64 = body.Length;
                // The server writes the first half, 102400 of 204800 bytes, flushes it and then
                // blocks on release, holding the download mid-stream so a second Start is tried
                // while it is still busy.
                r.OutputStream.Write(body, 0, body.Length / 2);
                r.OutputStream.Flush();
                release.WaitOne(20000);
                r.OutputStream.Write(body, body.Length / 2, body.Length - body.Length / 2);
            };
            var fd = new FileDownloader(_url, _saveFileName);
            var received = new ManualResetEvent(false);
            var completed = false;
            fd.Report += (s, a) => { if (a.Current >= body.Length / 2) received.Set(); };
            fd.Complete += (s, a) => completed = true;
            fd.Start();

            Assert.True(received.WaitOne(20000));
            Assert.Equal("Download busy!", Assert.Throws<Exception>(() => fd.Start()).Message);
            // Stop runs before release lets the server finish. The sleep leaves time for a late
            // Complete or file write to show up before the asserts.
            fd.Stop();
            release.Set();
            Thread.Sleep(500);

            Assert.False(completed);
            Assert.False(File.Exists(_saveFileName));
        }
    }
}
