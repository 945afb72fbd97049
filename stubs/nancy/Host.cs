// Stand-in for Nancy.Hosting.Self (not served by NuGet here): serves the application's bootstrapper on
// System.Net.HttpListener.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Nancy.Helpers;

namespace Nancy.Hosting.Self
{
    public class HostConfiguration
    {
        /// <summary>Listen on all interfaces when the base URI names localhost.</summary>
        public bool RewriteLocalhost { get; set; } = true;
    }

    public class NancyHost : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly DefaultNancyBootstrapper _bootstrapper;

        public NancyHost(HostConfiguration configuration, params Uri[] baseUris)
        {
            foreach (var uri in baseUris)
                _listener.Prefixes.Add(configuration.RewriteLocalhost && uri.IsLoopback && uri.Host == "localhost" ? $"{uri.Scheme}://+:{uri.Port}/" : uri.ToString());
            // The application's own bootstrapper, as Nancy finds it: a subclass of the default one.
            var type = System.Reflection.Assembly.GetEntryAssembly().GetTypes()
                .FirstOrDefault(t => t.IsSubclassOf(typeof(DefaultNancyBootstrapper)) && !t.IsAbstract) ?? typeof(DefaultNancyBootstrapper);
            _bootstrapper = (DefaultNancyBootstrapper)Activator.CreateInstance(type);
            _bootstrapper.Initialise();
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { break; }
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        public void Dispose() => _listener.Close();

        private void Serve(HttpListenerContext http)
        {
            Response response;
            try
            {
                var context = new NancyContext { Request = ReadRequest(http.Request) };
                _bootstrapper.Handle(context);
                response = context.Response;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response = "<h1>500 Internal Server Error</h1><pre>" + WebUtility.HtmlEncode(e.Message) + "</pre>";
                response.StatusCode = HttpStatusCode.InternalServerError;
            }
            try
            {
                http.Response.StatusCode = (int)response.StatusCode;
                http.Response.ContentType = response.ContentType;
                foreach (var (name, value) in response.Headers)
                    http.Response.AddHeader(name, value);
                foreach (var cookie in response.Cookies)
                    http.Response.AppendHeader("Set-Cookie", cookie.ToString());
                if (http.Request.HttpMethod != "HEAD")
                    response.Contents(http.Response.OutputStream);
                http.Response.Close();
            }
            catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException)
            {
            }
        }

        private static Request ReadRequest(HttpListenerRequest http)
        {
            var request = new Request { Method = http.HttpMethod, Path = Uri.UnescapeDataString(http.Url.AbsolutePath) };
            HttpUtility.ParseQueryString(http.Url.Query, request.Query);
            foreach (var part in (http.Headers["Cookie"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var kv = part.Split('=', 2);
                request.Cookies[kv[0]] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            }
            var body = new MemoryStream();
            // The whole body is read into memory before it is parsed. Nancy's request stream moves
            // a body larger than its size threshold to a temporary file.
            http.InputStream.CopyTo(body);
            var type = http.ContentType ?? "";
            if (type.StartsWith("application/x-www-form-urlencoded"))
                HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body.ToArray()), request.Form);
            else if (type.StartsWith("multipart/form-data"))
                ReadMultipart(body.ToArray(), Regex.Match(type, "boundary=\"?([^\";]+)").Groups[1].Value, request);
            return request;
        }

        /// <summary>Form fields and uploaded files (a file input left empty sends no file) of a multipart body.</summary>
        private static void ReadMultipart(byte[] body, string boundary, Request request)
        {
            var delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            var data = new byte[] { 13, 10 }.Concat(body).ToArray();
            int pos = data.AsSpan().IndexOf(delimiter);
            while (pos >= 0)
            {
                int start = pos + delimiter.Length;
                if (start + 2 > data.Length || data[start] == '-')
                    break;
                int headEnd = data.AsSpan(start).IndexOf("\r\n\r\n"u8) + start;
                int next = data.AsSpan(headEnd).IndexOf(delimiter) + headEnd;
                if (headEnd < start || next < headEnd)
                    break;
                var head = Encoding.UTF8.GetString(data, start, headEnd - start);
                var name = Regex.Match(head, "; *name=\"([^\"]*)\"").Groups[1].Value;
                var file = Regex.Match(head, "filename=\"([^\"]*)\"");
                int dataStart = headEnd + 4;
                if (!file.Success)
                    request.Form[name] = Encoding.UTF8.GetString(data, dataStart, next - dataStart);
                else if (file.Groups[1].Value.Length > 0)
                    request.Files.Add(new HttpFile
                    {
                        Key = name,
                        Name = file.Groups[1].Value,
                        Value = new MemoryStream(data, dataStart, next - dataStart),
                    });
                pos = next;
            }
        }
    }
}
