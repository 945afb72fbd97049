/*
 * Sets up the Nancy host. It builds one cookie encryption and signing setup when the bootstrapper
 * is constructed, and it serves the favicon from the Content folder. It registers the user
 * database as the request-scoped user mapper and turns on forms authentication for each request
 * with that shared setup. The keys come from fresh random passphrases and salts, so cookies issued
 * by one process cannot be read by the next, and a restart logs everyone out.
 */
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.Cryptography;
using Nancy.Responses;
using Nancy.TinyIoc;
using System;
using System.Security.Cryptography;
using System.Linq;
using Nancy.Helpers;
using Nancy.ViewEngines;
using Nancy.Responses.Negotiation;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace OBNELIN.ScanfieldCalibrator.WebInterface
{
    public class FormsAuthBootstrapper : DefaultNancyBootstrapper
    { 
        private readonly string _encryptionPassphrase, _hmacPassphrase;
        private readonly byte[] _encryptionSalt, _hmacSalt;
        private readonly CryptographyConfiguration _cryptographyConfiguration;

        /// <summary>
        /// The favicon is read from disk again on every access and re-encoded as PNG, and a missing
        /// favicon.png makes Image.FromFile throw.
        /// </summary>
        protected override byte[] FavIcon
        {
            get
            {
                using (var stream = new MemoryStream())
                {
                    using (var image = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "favicon.png")))
                        image.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }

        public FormsAuthBootstrapper()
        {
            Console.WriteLine("Init webserver");

            // NB! >= NancyFx v2
            StaticConfiguration.AllowFileStreamUploadAsync = false;

            // Each 40-byte random value becomes a 56-character Base64 passphrase. Encryption and
            // HMAC get separate passphrases and 10-byte salts, each stretched with 10000
            // iterations by PassphraseKeyGenerator.
            var rngCSP = new RNGCryptoServiceProvider();
            var encryptionPassBytes = new byte[40];
            rngCSP.GetBytes(encryptionPassBytes);
            _encryptionPassphrase = Convert.ToBase64String(encryptionPassBytes);
            var hmacPassBytes = new byte[40];
            rngCSP.GetBytes(hmacPassBytes);
            _hmacPassphrase = Convert.ToBase64String(hmacPassBytes);

            _encryptionSalt = new byte[10];
            rngCSP.GetBytes(_encryptionSalt);
            _hmacSalt = new byte[10];
            rngCSP.GetBytes(_hmacSalt);

            _cryptographyConfiguration = new CryptographyConfiguration(
                new AesEncryptionProvider(
                    new PassphraseKeyGenerator(_encryptionPassphrase, _encryptionSalt, 10000)),
                new DefaultHmacProvider(
                    new PassphraseKeyGenerator(_hmacPassphrase, _hmacSalt, 10000)));

            Console.WriteLine("Init webserver complete");
        }

        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            // We don't call "base" here to prevent auto-discovery of
            // types/dependencies.
        }

        protected override void ConfigureRequestContainer(TinyIoCContainer container, NancyContext context)
        {
            // Here we register our user mapper as a per-request singleton.
            // As this is now per-request we could add a request scoped database etc.
            base.ConfigureRequestContainer(container, context);

            // The mapper is resolved in RequestStartup below. UserDatabase keeps its users in
            // static fields, so every per-request instance sees the same list.
            container.Register<IUserMapper, UserDatabase>();
        }

        protected override void RequestStartup(TinyIoCContainer requestContainer, IPipelines pipelines, NancyContext context)
        {
            // This is built per request but always holds the single cryptography configuration
            // from the constructor, so cookies stay valid across requests. Requests that need a
            // login are redirected to ~/login, and RequiresSSL makes the auth cookie secure-only.
            var formsAuthConfiguration =
                new FormsAuthenticationConfiguration
                {
                    CryptographyConfiguration = _cryptographyConfiguration,
                    DisableRedirect = false,
                    RequiresSSL= true,
                    RedirectUrl = "~/login",
                    UserMapper = requestContainer.Resolve<IUserMapper>(),
                };

            FormsAuthentication.Enable(pipelines, formsAuthConfiguration);
        }
    }
}
