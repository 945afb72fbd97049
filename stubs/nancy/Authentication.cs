// Stand-in for Nancy.Authentication.Forms and Nancy.Cryptography (not served by NuGet here): the auth cookie
// holds the user's identifier, AES-encrypted and HMAC-signed with the keys of the CryptographyConfiguration.
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Nancy.Bootstrapper;
using Nancy.Cryptography;
using Nancy.Extensions;
using Nancy.Responses;

namespace Nancy.Cryptography
{
    public interface IKeyGenerator { byte[] GetBytes(int count); }

    public class PassphraseKeyGenerator : IKeyGenerator
    {
        private readonly string _passphrase;
        private readonly byte[] _salt;
        private readonly int _iterations;

        public PassphraseKeyGenerator(string passphrase, byte[] salt, int iterations = 10000)
        {
            _passphrase = passphrase; _salt = salt; _iterations = iterations;
        }

        /// <summary>
        /// Each call starts PBKDF2 over SHA-256 afresh, so two calls on one generator share their
        /// first bytes. Nancy keeps one Rfc2898DeriveBytes with its SHA-1 default, and successive
        /// calls on it continue the stream.
        /// </summary>
        public byte[] GetBytes(int count) => Rfc2898DeriveBytes.Pbkdf2(_passphrase, _salt, _iterations, HashAlgorithmName.SHA256, count);
    }

    public interface IEncryptionProvider { string Encrypt(string data); string Decrypt(string data); }

    public interface IHmacProvider { byte[] GenerateHmac(string data); }

    public class AesEncryptionProvider : IEncryptionProvider
    {
        private readonly byte[] _key;

        public AesEncryptionProvider(IKeyGenerator keyGenerator) { _key = keyGenerator.GetBytes(32); }

        public string Encrypt(string data)
        {
            using var aes = Aes.Create();
            aes.Key = _key;
            // A random IV is drawn on every call and placed before the ciphertext, and Decrypt
            // reads the first 16 bytes back as the IV. Nancy's provider uses a fixed IV taken from
            // the key generator, so a cookie made under one scheme does not decrypt under the
            // other.
            aes.GenerateIV();
            return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(data), aes.IV)).ToArray());
        }

        /// <summary>Returns null for anything that does not decrypt.</summary>
        public string Decrypt(string data)
        {
            try
            {
                var bytes = Convert.FromBase64String(data);
                using var aes = Aes.Create();
                aes.Key = _key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
            }
            catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
            {
                return null;
            }
        }
    }

    public class DefaultHmacProvider : IHmacProvider
    {
        private readonly byte[] _key;

        public DefaultHmacProvider(IKeyGenerator keyGenerator) { _key = keyGenerator.GetBytes(64); }

        public byte[] GenerateHmac(string data) => HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(data));
    }

    public class CryptographyConfiguration
    {
        public CryptographyConfiguration(IEncryptionProvider encryptionProvider, IHmacProvider hmacProvider)
        {
            EncryptionProvider = encryptionProvider; HmacProvider = hmacProvider;
        }
        public IEncryptionProvider EncryptionProvider { get; }
        public IHmacProvider HmacProvider { get; }
    }
}

namespace Nancy.Authentication.Forms
{
    public interface IUserMapper
    {
        ClaimsPrincipal GetUserFromIdentifier(Guid identifier, NancyContext context);
    }

    public class FormsAuthenticationConfiguration
    {
        public CryptographyConfiguration CryptographyConfiguration { get; set; }
        public bool DisableRedirect { get; set; }
        public bool RequiresSSL { get; set; }
        public string RedirectUrl { get; set; }
        public IUserMapper UserMapper { get; set; }
    }

    public static class FormsAuthentication
    {
        public const string CookieName = "_ncfa";
        private const int HmacChars = 44; // Base64 of a 32-byte HMAC-SHA256

        /// <summary>Reads the auth cookie before each request; turns a 401 into a redirect to the login page.</summary>
        public static void Enable(IPipelines pipelines, FormsAuthenticationConfiguration configuration)
        {
            // The configuration is not checked here. Nancy's Enable throws when the configuration
            // is not valid, for example when it has no user mapper or no cryptography
            // configuration.
            pipelines.BeforeRequest.Add(context =>
            {
                context.Items[CookieName] = configuration;
                if (context.Request.Cookies.TryGetValue(CookieName, out var cookie) && Decrypt(cookie, configuration) is string id && Guid.TryParse(id, out var guid))
                    context.CurrentUser = configuration.UserMapper.GetUserFromIdentifier(guid, context);
                return null;
            });
            if (!configuration.DisableRedirect)
                pipelines.AfterRequest.Add(context =>
                {
                    if (context.Response.StatusCode == HttpStatusCode.Unauthorized)
                        context.Response = new RedirectResponse(context.ToFullPath(configuration.RedirectUrl) + "?returnUrl=" + Uri.EscapeDataString(context.Request.Path));
                });
        }

        public static Response UserLoggedInRedirectResponse(NancyContext context, Guid userIdentifier, DateTime? cookieExpiry, string fallbackRedirectUrl)
        {
            var configuration = (FormsAuthenticationConfiguration)context.Items[CookieName];
            var crypto = configuration.CryptographyConfiguration;
            var encrypted = crypto.EncryptionProvider.Encrypt(userIdentifier.ToString());
            var value = Convert.ToBase64String(crypto.HmacProvider.GenerateHmac(encrypted)) + encrypted;
            string returnUrl = context.Request.Query["returnUrl"];
            var target = returnUrl != null && returnUrl.StartsWith('/') && !returnUrl.StartsWith("//") ? returnUrl : context.ToFullPath(fallbackRedirectUrl);
            return new RedirectResponse(target).WithCookie(new NancyCookie(CookieName, value, true, configuration.RequiresSSL, cookieExpiry));
        }

        public static Response LogOutAndRedirectResponse(NancyContext context, string redirectUrl)
        {
            var configuration = (FormsAuthenticationConfiguration)context.Items[CookieName];
            return new RedirectResponse(context.ToFullPath(redirectUrl)).WithCookie(new NancyCookie(CookieName, "", true, configuration.RequiresSSL, DateTime.UnixEpoch));
        }

        private static string Decrypt(string cookie, FormsAuthenticationConfiguration configuration)
        {
            if (cookie.Length <= HmacChars)
                return null;
            var encrypted = cookie[HmacChars..];
            var hmac = configuration.CryptographyConfiguration.HmacProvider.GenerateHmac(encrypted);
            return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Convert.ToBase64String(hmac)), Encoding.ASCII.GetBytes(cookie[..HmacChars]))
                ? configuration.CryptographyConfiguration.EncryptionProvider.Decrypt(encrypted) : null;
        }
    }

    public static class ModuleExtensions
    {
        public static Response LoginAndRedirect(this NancyModule module, Guid userIdentifier, DateTime? cookieExpiry = null, string fallbackRedirectUrl = "/")
            => FormsAuthentication.UserLoggedInRedirectResponse(module.Context, userIdentifier, cookieExpiry, fallbackRedirectUrl);

        public static Response LogoutAndRedirect(this NancyModule module, string redirectUrl)
            => FormsAuthentication.LogOutAndRedirectResponse(module.Context, redirectUrl);
    }
}

namespace Nancy.Security
{
    public static class ModuleSecurity
    {
        /// <summary>Every route of the module answers 401 without an authenticated user.</summary>
        public static void RequiresAuthentication(this NancyModule module)
            => module.Before.Add(context => context.CurrentUser?.Identity?.IsAuthenticated == true ? null : HttpStatusCode.Unauthorized);
    }
}
