using System;
using System.Collections.Generic;
using Nancy;
using Nancy.Authentication.Forms;
using System.Security.Claims;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Configuration;
using System.IO;

namespace OBNELIN.ScanfieldCalibrator.WebInterface
{
    public class UserDatabase : IUserMapper
    {
        public const string UserDatabaseName = "/home/webuser/user.config";

        private const string _fallbackConfig = "/opt/OBNELIN/Webinterface/user.config";

        private static byte[] _salt = null;

        private const int _iterations = 210000;
        
        /// <summary>
        /// Each entry is user name, hash text and a login Guid; the Guids are new on every reload,
        /// so a reload invalidates existing sessions.
        /// </summary>
        private static readonly List<Tuple<string, string, Guid>> _users = new List<Tuple<string, string, Guid>>();

        static UserDatabase()
        {
            Init();
        }

        private static void ReadUsers()
        {
            try
            {
                // Only reads when the list is empty; callers must clear it first to force a
                // reload.
                if (_users.Count == 0)
                {
                    bool foundSalt = false;

                    var appConfig = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap() { ExeConfigFilename = UserDatabaseName }, ConfigurationUserLevel.None);

                    // With no salt the loop retries at most three times; GenerateSalt should make
                    // the salt present on the next pass.
                    int nAttempts = 0;
                    while (true)
                    {
                        var settings = appConfig.AppSettings.Settings;
                        foreach (KeyValueConfigurationElement el in settings)
                        {
                            if (el.Key == "salt")
                            {
                                _salt = Convert.FromBase64String(el.Value);
                                foundSalt = true;
                                break;
                            }
                        }

                        foreach (KeyValueConfigurationElement el in settings)
                        {
                            if (el.Key != "salt")
                            {
                                // With a salt present the stored value is a PBKDF2 text, kept as
                                // it is, or (older files) Base64 of a single SHA-512 hash, kept as
                                // the UTF-8 string of those bytes to match ValidateUser.
                                if (foundSalt && !el.Value.StartsWith("PBKDF2$")) _users.Add(new Tuple<string, string, Guid>(el.Key, Encoding.UTF8.GetString(Convert.FromBase64String(el.Value)), Guid.NewGuid()));
                                else _users.Add(new Tuple<string, string, Guid>(el.Key, el.Value, Guid.NewGuid()));
                            }
                        }

                        // Without a salt the stored values are treated as plain passwords and
                        // hashed in place; the list built from them is dropped, so the next pass
                        // reads the hashes.
                        if (!foundSalt && _users.Count > 0)
                        {
                            GenerateSalt(appConfig);
                            _users.Clear();
                        }

                        if (foundSalt) break;

                        nAttempts++;
                        if (nAttempts > 2) break;
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);

            }
        }

        private static void Init()
        {
            ReadUsers();

            if (_users.Count == 0)
            {
	            Console.Error.WriteLine("Could not read user configuration. Trying to fall back to default one!");

                // The user file is deleted before the copy, so a failed copy leaves no user file
                // at all.
                File.Delete(UserDatabaseName);

                try
                {
	                File.Copy(_fallbackConfig, UserDatabaseName);
                }
                catch (Exception e)
                {
	                Console.Error.WriteLine(e);
                }

                // Clearing the salt keeps ValidateUser refusing logins unless the reread finds
                // one.
                _salt = null;

                ReadUsers();

                if (_users.Count == 0)
                {
                    Console.Error.WriteLine("Unable to read anything from user.config. Webinterface will not work!");
                }
            }
        }

        /// <summary>
        /// The new salt is saved first so that the file always has a salt before its values become
        /// hashes; a crash in between leaves plain passwords under a salt. The salt marks the values
        /// as hashed and checks the older single SHA-512 hashes; each new hash has a salt of its own.
        /// </summary>
        private static void GenerateSalt(Configuration config)
        {
            try
            {

                var rngCSP = new RNGCryptoServiceProvider();
                var saltbytes = new byte[40];
                rngCSP.GetBytes(saltbytes);

                var appSettings = config.AppSettings.Settings;
                config.AppSettings.Settings.Add(new KeyValueConfigurationElement("salt", Convert.ToBase64String(saltbytes)));
                config.Save(ConfigurationSaveMode.Minimal);
                ConfigurationManager.RefreshSection("appSettings");

                foreach (KeyValueConfigurationElement el in appSettings)
                {
                    // Hash password with a salt of its own
                    if (el.Key != "salt")
                    {
                        config.AppSettings.Settings[el.Key].Value = HashPassword(el.Value);
                    }
                }

                config.Save(ConfigurationSaveMode.Minimal);
                ConfigurationManager.RefreshSection("appSettings");

            }
            catch(Exception e)
            {
                Console.WriteLine(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Salted PBKDF2 (HMAC-SHA512) of a password, stored as "PBKDF2$iterations$salt$hash" with
        /// salt and hash in Base64.
        /// </summary>
        private static string HashPassword(string password)
        {
            var saltbytes = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, saltbytes, _iterations, HashAlgorithmName.SHA512, 64);
            return $"PBKDF2${_iterations}${Convert.ToBase64String(saltbytes)}${Convert.ToBase64String(hash)}";
        }

        /// <summary>
        /// True when the stored text is a PBKDF2 text of HashPassword and the password gives its hash.
        /// </summary>
        private static bool MatchesPbkdf2(string stored, string password)
        {
            var parts = stored.Split('$');
            if (parts.Length != 4 || parts[0] != "PBKDF2") return false;
            var hash = Convert.FromBase64String(parts[3]);
            return CryptographicOperations.FixedTimeEquals(hash, Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[2]), int.Parse(parts[1]), HashAlgorithmName.SHA512, hash.Length));
        }

        public ClaimsPrincipal GetUserFromIdentifier(Guid identifier, NancyContext context)
        {
            Tuple<string, string, Guid> user;
            lock (_users) user = _users.FirstOrDefault(u => u.Item3 == identifier);

            if (user != null)
            {
                return new ClaimsPrincipal(new System.Security.Principal.GenericIdentity(user.Item1));
            }

            return null;
        }

        public static Guid? ValidateUser(string username, string password)
        {
            // With no salt no login can succeed, including when the user file could not be read.
            if (_salt == null) return null;

            var pwbytes = Encoding.UTF8.GetBytes(password);

            var mixedbytes = new byte[pwbytes.Length + _salt.Length];
            for(int n = 0; n < pwbytes.Length; n++)
            {
                mixedbytes[n] = pwbytes[n];
            }
            for(int n = 0; n < _salt.Length; n++)
            {
                mixedbytes[pwbytes.Length + n] = _salt[n];
            }

            byte[] hash = null;
            using (var sha512 = new SHA512Managed())
            {
                hash = sha512.ComputeHash(mixedbytes);
            }

            Tuple<string, string, Guid> user = null;
            // An older single SHA-512 hash compares against the hash decoded as UTF-8 text, the same
            // form ReadUsers keeps, so the two sides must be built the same way.
            lock (_users) user = _users.Where(u => u.Item1 == username && (u.Item2 == Encoding.UTF8.GetString(hash) || MatchesPbkdf2(u.Item2, password))).FirstOrDefault();
            if (user == null) return null;
            // An older hash is rewritten as PBKDF2; that reloads the users, so look the user up again.
            if (!user.Item2.StartsWith("PBKDF2$") && ChangePassword(username, password)) return ValidateUser(username, password);
            Console.WriteLine($"ValidateUser: {username} -> {user.Item3}");
            return user.Item3;
        }

        public static bool ChangePassword(string username, string password)
        {
            if (_salt == null) return false;

            try
            {
                var appConfig = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap() { ExeConfigFilename = UserDatabaseName }, ConfigurationUserLevel.None);
                var settings = appConfig.AppSettings.Settings;
                // Throws for a user name not in the file, and the catch then returns false.
                settings[username].Value = HashPassword(password);

                appConfig.Save(ConfigurationSaveMode.Minimal);
                ConfigurationManager.RefreshSection("appSettings");

                // Clearing forces Init to reload, which gives every user a new Guid and logs out
                // all sessions.
                lock (_users)
                {
                    _users.Clear();

                    Init();
                }

                return true;

            } catch(Exception )
            {
                Console.WriteLine("Could not change password!");
            }

            return false;
        }
    }
}
