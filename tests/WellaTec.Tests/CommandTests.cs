using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bribelia.Common;
using Xunit;

namespace WellaTec.Tests
{
    // One loopback HTTP server per test; each request is answered by the handler and recorded.
    sealed class LoopbackHttp : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly HttpClient Client;
        public string Method, RawUrl, Body, Range, IfRange;

        public LoopbackHttp(Action<HttpListenerResponse, Uri> answer)
        {
            string root = "http://127.0.0.1:" + FreePort() + "/api/";
            listener.Prefixes.Add(root);
            listener.Start();
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(root) };
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    var request = context.Request;
                    Method = request.HttpMethod;
                    RawUrl = request.RawUrl;
                    Range = request.Headers["Range"];
                    IfRange = request.Headers["If-Range"];
                    using (var reader = new StreamReader(request.InputStream))
                        Body = reader.ReadToEnd();
                    answer(context.Response, Client.BaseAddress);
                    context.Response.Close();
                }
            });
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static void Write(HttpListenerResponse response, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            Client.Dispose();
            listener.Close();
        }
    }

    public class CommandTests
    {
        static NameValueCollection Query()
        {
            var query = new NameValueCollection();
            query.Add("name", "a b&c");
            query.Add("name", "d");
            query.Add("id", "7");
            return query;
        }

        [Fact]
        public async Task GetSendsEscapedQueryStringAndPostSendsFormBody()
        {
            using (var server = new LoopbackHttp((r, _) => r.StatusCode = 200))
            {
                using (var get = new Command(HttpMethod.Get, "device/noop", Query()))
                    await get.ExecuteAsync(server.Client, CancellationToken.None);
                Assert.Equal("GET", server.Method);
                Assert.Equal("/api/device/noop?name=a%20b%26c&name=d&id=7", server.RawUrl);

                using (var post = new Command(HttpMethod.Post, "device/login", Query()))
                    await post.ExecuteAsync(server.Client, CancellationToken.None);
                Assert.Equal("POST", server.Method);
                Assert.Equal("/api/device/login", server.RawUrl);
                Assert.Equal("name=a+b%26c&name=d&id=7", server.Body);
            }
        }

        [Theory]
        [InlineData("login?next=noop", typeof(SessionExpiredException))]
        [InlineData("files", typeof(HttpRequestException))]
        public async Task FoundRedirectToLoginMeansExpiredSessionOtherRedirectsFail(string location, Type expected)
        {
            using (var server = new LoopbackHttp((r, root) => { r.StatusCode = 302; r.RedirectLocation = new Uri(root, location).ToString(); }))
            using (var command = new Command(HttpMethod.Get, "device/noop"))
            {
                Exception error = await Record.ExceptionAsync(() => command.ExecuteAsync(server.Client, CancellationToken.None));
                Assert.IsType(expected, error);
            }
        }

        static void FileAnswer(HttpListenerResponse response, int status, string etag, string contentRange)
        {
            response.StatusCode = status;
            response.AddHeader("ETag", "\"" + etag + "\"");
            response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''clip.mp4");
            if (contentRange != null)
                response.AddHeader("Content-Range", contentRange);
            LoopbackHttp.Write(response, "application/octet-stream", "0123456789");
        }

        [Fact]
        public async Task FullAnswerRestartsDownloadWithServersVersionExtensionAndSize()
        {
            using (var server = new LoopbackHttp((r, _) => FileAnswer(r, 200, "5", null)))
            using (var command = new DownloadCommand("file/3", 4, 2, "jpg", 99))
            {
                await command.ExecuteAsync(server.Client, CancellationToken.None);
                Assert.Equal("bytes=4-", server.Range);
                Assert.Equal("\"2\"", server.IfRange);
                Assert.Equal(0, command.Position);
                Assert.Equal(5, command.Version);
                Assert.Equal("mp4", command.Extension);
                Assert.Equal(10, command.Size);
                var output = new MemoryStream();
                await command.WriteToAsync(output, CancellationToken.None);
                Assert.Equal("0123456789", Encoding.UTF8.GetString(output.ToArray()));
            }
        }

        [Theory]
        [InlineData("2", "bytes 4-13/14", true)]
        [InlineData("2", "bytes 0-9/14", false)]
        [InlineData("2", "bytes 4-13/20", false)]
        [InlineData("3", "bytes 4-13/14", false)]
        public async Task PartialAnswerMustMatchRequestedVersionAndRange(string etag, string contentRange, bool accepted)
        {
            using (var server = new LoopbackHttp((r, _) => FileAnswer(r, 206, etag, contentRange)))
            using (var command = new DownloadCommand("file/3", 4, 2, "jpg", 14))
            {
                Exception error = await Record.ExceptionAsync(() => command.ExecuteAsync(server.Client, CancellationToken.None));
                if (accepted)
                {
                    Assert.Null(error);
                    Assert.Equal(4, command.Position);
                    Assert.Equal("jpg", command.Extension);
                }
                else
                    Assert.IsType<HttpRequestException>(error);
            }
        }

        [DataContract]
        public class Item
        {
            [DataMember(Name = "id", IsRequired = true)] public int Id { get; set; }
            [DataMember(Name = "name", IsRequired = true)] public string Name { get; set; }
        }

        [Fact]
        public async Task JsonCommandReadsArray()
        {
            string json = "[{\"id\":1,\"name\":\"Ä\"},{\"id\":2,\"name\":\"b\"}]";
            using (var server = new LoopbackHttp((r, _) => LoopbackHttp.Write(r, "application/json", json)))
            using (var command = new JsonCommand<Item[]>(HttpMethod.Get, "json/files"))
            {
                Item[] items = await command.ExecuteWithResultAsync(server.Client, CancellationToken.None);
                Assert.Equal(new[] { 1, 2 }, Array.ConvertAll(items, i => i.Id));
                Assert.Equal(new[] { "Ä", "b" }, Array.ConvertAll(items, i => i.Name));
            }
        }
    }
}
