/*
 * Runs WebService against a local HttpListener on a free loopback port. Each test starts Answer
 * first, so the listener is already waiting when the client call is made, then awaits the client's
 * result and afterwards the Answer task, whose returned request and body let the test check what
 * was sent. A temporary folder holds downloaded and uploaded files and is removed, with the
 * listener, on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace ValleTo.Tests
{
    public class WebServiceTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string url;
        private readonly string folder = Directory.CreateTempSubdirectory("valleto-web").FullName;

        public WebServiceTests()
        {
            // Port 0 lets the system pick a free port; the TcpListener is stopped again so
            // HttpListener can bind that port under the prefix.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
        }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Answers one request with status and body, and gives back what the request sent.
        /// </summary>
        private async Task<(HttpListenerRequest request, byte[] body)> Answer(int status, byte[] body)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            MemoryStream sent = new MemoryStream();
            // The request body is read to the end before answering, so uploads and posted data can
            // be compared afterwards.
            await context.Request.InputStream.CopyToAsync(sent);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(body);
            // Closing the response sends it and ends the client's wait.
            context.Response.Close();
            return (context.Request, sent.ToArray());
        }

        [Fact]
        public async Task StartDownloadSavesTheServedFile()
        {
            byte[] firmware = { 1, 2, 3, 4 };
            string path = Path.Combine(folder, "FirmwareFile.zip");
            Task answer = Answer(200, firmware);

            Assert.True(await WebService.StartDownload(url + "FirmwareFile.zip", path));
            // Awaiting the answer surfaces any failure on the listener side.
            await answer;
            Assert.Equal(firmware, File.ReadAllBytes(path));
        }

        [Fact]
        public async Task StartDownloadFailsOnNotFound()
        {
            // A 404 must make StartDownload return false rather than throw.
            Task answer = Answer(404, Array.Empty<byte>());

            Assert.False(await WebService.StartDownload(url + "missing.zip", Path.Combine(folder, "missing.zip")));
            await answer;
        }

        [Fact]
        public async Task UploadFileAsyncPutsTheFileAndTakes200AsSuccess()
        {
            string path = Path.Combine(folder, "log.zip");
            File.WriteAllBytes(path, new byte[] { 9, 8, 7 });
            var answer = Answer(200, Array.Empty<byte>());

            Assert.True(await WebService.UploadFileAsync(url + "upload", path));
            var (request, body) = await answer;
            Assert.Equal("PUT", request.HttpMethod);
            Assert.Equal(new byte[] { 9, 8, 7 }, body);
        }

        [Fact]
        public async Task GetObjectAsyncSendsTheHeadersAndParsesTheAnswer()
        {
            var answer = Answer(200, System.Text.Encoding.UTF8.GetBytes("{\"ResultCode\":\"9906\"}"));

            // Each dictionary entry is sent as a request header, and the JSON answer is parsed so
            // its fields can be read by name.
            var json = await WebService.GetObjectAsync(url + "check", new Dictionary<string, string> { { "Action", "CheckAndroidVerInfo" } });
            var (request, _) = await answer;
            Assert.Equal("9906", json["ResultCode"].ToString());
            Assert.Equal("CheckAndroidVerInfo", request.Headers["Action"]);
        }

        [Fact]
        public async Task QueryPostsTheDataAndReturnsTheAnswer()
        {
            var answer = Answer(200, System.Text.Encoding.UTF8.GetBytes("{\"result_code\":2001}"));
            // After the URL come the header dictionary, here null, then two media-type strings and
            // the HTTP method.
            HttpWebRequest request = WebService.CreateHttpWebRequest(url + "latestVersion", null, "application/json", "application/json", "POST");

            Assert.Equal("{\"result_code\":2001}", await WebService.Query(request, "{\"model\":\"SW242Q\"}"));
            var (_, body) = await answer;
            Assert.Equal("{\"model\":\"SW242Q\"}", System.Text.Encoding.UTF8.GetString(body));
        }

        [Fact]
        public async Task QueryRetriesWithTheSameDataAndHeadersAfterAFailedAttempt()
        {
            // The first attempt gets no answer before its timeout.
            var answer = Task.Run(async () =>
            {
                // The first request is accepted and held without a reply, so the timeout passed as
                // the last argument below runs out and Query sends again; only that second request
                // is answered, and the first is aborted afterwards.
                HttpListenerContext unanswered = await listener.GetContextAsync();
                var second = await Answer(200, System.Text.Encoding.UTF8.GetBytes("{\"result_code\":200}"));
                unanswered.Response.Abort();
                return second;
            });
            HttpWebRequest request = WebService.CreateHttpWebRequest(url + "latestVersion", new Dictionary<string, string> { { "Signature", "c2lnbg==" } },
                "application/json", "application/json", "POST", 500);

            Assert.Equal("{\"result_code\":200}", await WebService.Query(request, "{\"model\":\"SW242Q\"}"));
            // The returned request is the retry, so its Signature header, content type and body
            // show that Query resent the same data and headers.
            var (sent, body) = await answer;
            Assert.Equal("c2lnbg==", sent.Headers["Signature"]);
            Assert.Equal("application/json", sent.ContentType);
            Assert.Equal("{\"model\":\"SW242Q\"}", System.Text.Encoding.UTF8.GetString(body));
        }

        [Fact]
        public void GenerateHmacSha1SignsAsTheServerChecks()
        {
            // RFC 2202, test case 2.
            Assert.Equal("7/zfauXrL6LSdBbV8YTfnCWafHk=", WebService.GenerateHmacSha1("what do ya want for nothing?", "Jefe"));
        }
    }
}
