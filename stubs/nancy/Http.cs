// Stand-in for Nancy (not served by NuGet here): request, response and context types, on System.Net.HttpListener.
using System.Dynamic;
using System.Security.Claims;

namespace Nancy
{
    /// <summary>
    /// Only these five codes are named here, while Nancy's HttpStatusCode lists the full set of
    /// standard HTTP status codes.
    /// </summary>
    public enum HttpStatusCode { OK = 200, SeeOther = 303, Unauthorized = 401, NotFound = 404, InternalServerError = 500 }

    public static class StaticConfiguration
    {
        public static bool AllowFileStreamUploadAsync { get; set; }
    }

    /// <summary>Form fields, query values and route captures; missing names read as null.</summary>
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
        public string this[string name] { get => _values.GetValueOrDefault(name); set => _values[name] = value; }
        public override bool TryGetMember(GetMemberBinder binder, out object result) { result = this[binder.Name]; return true; }
    }

    public class HttpFile
    {
        public string Name { get; init; }
        public string Key { get; init; }
        public Stream Value { get; init; }
    }

    public class Request
    {
        public string Method { get; init; }
        public string Path { get; init; }
        public dynamic Query { get; } = new DynamicDictionary();
        public dynamic Form { get; } = new DynamicDictionary();
        public List<HttpFile> Files { get; } = new();
        public Dictionary<string, string> Cookies { get; } = new();
    }

    public class NancyCookie
    {
        public NancyCookie(string name, string value, bool httpOnly, bool secure, DateTime? expires)
        {
            Name = name; Value = value; HttpOnly = httpOnly; Secure = secure; Expires = expires;
        }
        public string Name { get; }
        public string Value { get; }
        public bool HttpOnly { get; }
        public bool Secure { get; }
        public DateTime? Expires { get; }

        public override string ToString() =>
            $"{Name}={Uri.EscapeDataString(Value)}; path=/" + (Expires is DateTime e ? $"; expires={e.ToUniversalTime():R}" : "") + (Secure ? "; Secure" : "") + (HttpOnly ? "; HttpOnly" : "");
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; } = "text/html; charset=utf-8";
        public Dictionary<string, string> Headers { get; } = new();
        public List<NancyCookie> Cookies { get; } = new();
        public Action<Stream> Contents { get; set; } = _ => { };

        public static implicit operator Response(HttpStatusCode statusCode) => new() { StatusCode = statusCode };
        public static implicit operator Response(string text) => FromBytes(System.Text.Encoding.UTF8.GetBytes(text), "text/html; charset=utf-8");

        public static Response FromBytes(byte[] bytes, string contentType) => new() { ContentType = contentType, Contents = s => s.Write(bytes) };

        public Response WithCookie(NancyCookie cookie) { Cookies.Add(cookie); return this; }
    }

    public class NancyContext
    {
        public Request Request { get; init; }
        public Response Response { get; set; }
        public ClaimsPrincipal CurrentUser { get; set; }
        public Dictionary<string, object> Items { get; } = new();
    }
}

namespace Nancy.Responses
{
    public class RedirectResponse : Response
    {
        public RedirectResponse(string location)
        {
            StatusCode = HttpStatusCode.SeeOther;
            Headers["Location"] = location;
        }
    }
}

namespace Nancy.Responses.Negotiation
{
    /// <summary>What a module's View[...] gives back: the rendered view.</summary>
    public class Negotiator
    {
        internal Negotiator(Response response) { Response = response; }
        internal Response Response { get; }
    }
}

namespace Nancy.Extensions
{
    /// <summary>
    /// ToFullPath here only drops the leading tilde, so "~/login" always resolves against the
    /// server root. Nancy replaces the tilde with the request's base path, which differs when the
    /// application is served below a sub-path.
    /// </summary>
    public static class ContextExtensions
    {
        /// <summary>Resolves an application-relative path ("~/login") against the site root.</summary>
        public static string ToFullPath(this NancyContext context, string path) => path.StartsWith("~") ? path[1..] : path;
    }
}

namespace Nancy.Helpers
{
    public static class HttpUtility
    {
        /// <summary>Adds the fields of a URL-encoded query or form body.</summary>
        public static void ParseQueryString(string text, DynamicDictionary into)
        {
            foreach (var pair in text.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                into[Decode(kv[0])] = kv.Length > 1 ? Decode(kv[1]) : "";
            }
        }

        private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }
}
