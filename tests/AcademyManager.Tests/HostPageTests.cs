/*
 * Runs the host page's QR and image-download scripts in real headless Chromium. It rewrites
 * index.html so that it holds only the two report containers and a driver script instead of the
 * Blazor app. The test serves that page and the wwwroot files from an HttpListener on a free
 * loopback port. The driver replaces anchor clicks so that, instead of a download, the page calls
 * /result with the file name, the start of the image data URL and the QR container's state. The
 * first such request completes the test's TaskCompletionSource, and the assertions then check
 * those values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace AcademyManager.Tests
{
    /// <summary>
    /// The host page's two scripts, run in headless Chromium (.ci/run installs it) over a server on
    /// the loopback address that hands out src/wwwroot. The page reports the saved image back to it.
    /// </summary>
    public class HostPageTests
    {
        [Fact]
        public async Task HostPageScriptsDrawTheQrCodeAndSaveTheCapture()
        {
            var wwwroot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
            // The non-greedy pattern replaces the app div only up to the first closing div tag.
            // The containers use the same ids that the modal passes to the scripts.
            var page = Regex.Replace(File.ReadAllText(Path.Combine(wwwroot, "index.html")), "<div id=\"app\">.*?</div>",
                "<div id=\"report-capture-container\">Report<div id=\"report-qrcode-container\"></div></div>");
            // The Blazor script is swapped for a driver that calls both functions directly. The
            // first 22 characters kept are exactly "data:image/png;base64,", which is enough to
            // tell that a PNG data URL was produced.
            page = page.Replace("<script src=\"_framework/blazor.webview.js\"></script>", @"<script>
                HTMLAnchorElement.prototype.click = function () {
                    var qr = document.querySelector('#report-qrcode-container');
                    fetch('/result?' + new URLSearchParams({ file: this.download, image: this.href.slice(0, 22), qr: qr.title + ' ' + qr.querySelector('img').src.slice(0, 22) }));
                };
                generateQrCode('report-qrcode-container', 'https://academy.test/terms');
                downloadDivAsImage('report-capture-container', 'report');
            </script>");

            // Binding to port 0 lets the OS choose a free port. The probe is stopped so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            // Set by the first /result request; the test awaits it below.
            var result = new TaskCompletionSource<System.Collections.Specialized.NameValueCollection>();
            // The request loop runs in the background and is discarded; disposing the listener
            // stops it.
            _ = Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    var context = await server.GetContextAsync();
                    var path = context.Request.Url!.AbsolutePath.TrimStart('/');
                    // TrySetResult is used because a repeated /result call must not throw. That
                    // request is still answered, with a 404 since no such file exists.
                    if (path == "result") result.TrySetResult(context.Request.QueryString);
                    var file = Path.Combine(wwwroot, path);
                    // check.html is the rewritten page served from memory. Other paths map to
                    // wwwroot, and anything missing gets a 404 with an empty body.
                    var body = path == "check.html" ? Encoding.UTF8.GetBytes(page) : File.Exists(file) ? File.ReadAllBytes(file) : null;
                    context.Response.StatusCode = body == null ? 404 : 200;
                    context.Response.ContentType = Path.GetExtension(path) switch { ".html" => "text/html; charset=utf-8", ".js" => "text/javascript", ".css" => "text/css", _ => "application/octet-stream" };
                    if (body != null) await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });

            // A new user-data directory on each run keeps profile state from earlier runs out of
            // the browser. The flags cut background network traffic down to the page's own
            // requests.
            using var chromium = Process.Start(new ProcessStartInfo("chromium",
                "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync " +
                $"--user-data-dir={Path.Combine(Path.GetTempPath(), "academy-chromium-" + Guid.NewGuid().ToString("N"))} http://127.0.0.1:{port}/check.html")
            { RedirectStandardError = true })!;
            // Standard error is redirected and then read in the background, so the browser's
            // output cannot fill the pipe and stall it.
            chromium.BeginErrorReadLine();
            try
            {
                // Gives up after 60 seconds if the page never reports back.
                var saved = await result.Task.WaitAsync(TimeSpan.FromSeconds(60));
                // The script sets the container's title to the link and adds a PNG image. The
                // driver joins the two values with a space.
                Assert.Equal("https://academy.test/terms data:image/png;base64,", saved["qr"]);
                Assert.Equal(("report.png", "data:image/png;base64,"), (saved["file"], saved["image"]));
            }
            finally
            {
                // Killing the whole process tree also stops Chromium's child processes, whether
                // the test passed or failed.
                chromium.Kill(true);
            }
        }
    }
}
