/*
 * Keeps player accounts as one file per user name in an "authentication" folder under the working
 * directory, with a salted hash on the first line and a numeric id on the second. Authenticate
 * either creates an account on the first use of a name or checks the secret against the stored
 * hash, and after a successful check it upgrades an old unsalted hash to the salted form. Name
 * lookups ignore case.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using GameShared;
using VikingEngine;
using System;
using System.Security.Cryptography;
using System.Text;
using static JsonHelper.Json;

namespace Server.Modules
{
    static class AuthenticationModule
    {
        private static DirectoryInfo authenticationDir = new DirectoryInfo(Environment.CurrentDirectory).SubDir("authentication");

        private const int HashIterations = 210000;

        private static List<string> _users;

        /// <summary>
        /// Built once from the folder's file names on first access. New accounts are appended when
        /// they are created, so files added by other means after that are not seen.
        /// </summary>
        private static List<string> Users
        {
            get
            {
                if (_users == null)
                {
                    _users = new List<string>();
                    foreach (var fileInfo in authenticationDir.GetFiles())
                    {
                        _users.Add(fileInfo.Name);      
                    }
                }

                return _users;
            }
        }

        /// <summary>
        /// Accepts only a name that maps to a single file directly inside the folder: it must not
        /// be empty, ".", or "..", and it must contain no invalid characters and no path
        /// separators.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name != "."
                && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name.IndexOf(Path.DirectorySeparatorChar) < 0
                && name.IndexOf(Path.AltDirectorySeparatorChar) < 0;
        }

        /// <summary>
        /// Returns "salt:hash" in lowercase hex. Without a salt, a new 16-byte random salt (32 hex
        /// chars) is made, and PBKDF2-SHA512 yields 64 bytes (128 hex chars). Passing a stored salt
        /// reproduces the same string for the same secret.
        /// </summary>
        private static string HashSecret(string secret, string salt = null)
        {
            salt ??= Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            return salt + ":" + Convert.ToHexStringLower(Rfc2898DeriveBytes.Pbkdf2(secret, Convert.FromHexString(salt), HashIterations, HashAlgorithmName.SHA512, 64));
        }

        /// <summary>
        /// A hash without ':' is the legacy unsalted form and is compared with the secret's SHA-512
        /// string. Otherwise the secret is rehashed with the stored salt, and the two full strings
        /// are compared in fixed time.
        /// </summary>
        private static bool IsSecret(string secret, string hash)
        {
            return !hash.Contains(':') ? hash == secret.CalculateSHA512()
                : CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(HashSecret(secret, hash.Split(':')[0])), Encoding.UTF8.GetBytes(hash));
        }

        public static bool DoesUserExist(string name)
        {
            return Users.Any(n => n.ToLower() == name.ToLower());
        }
        
        public static JObject Authenticate(JObject data)
        {
            var (success, username, secret) = Unmake<string, string>(data, "username", "secret");
            
            if (success)
            {
                if (!authenticationDir.Exists)
                {
                    authenticationDir.Create();
                }

                authenticationDir.Refresh();

                FileInfo userFile;
                lock (authenticationDir)
                {
                    userFile = authenticationDir.GetFiles().FirstOrDefault(file => file.Name.ToLower() == username.ToLower());
                    if (userFile == null)
                    {
                        if (!IsPlainFileName(username))
                        {
                            return Make("success", false, "id", -1, "username", username);
                        }

                        userFile = authenticationDir.SubFile(username);
                        // The id is the number of files already present plus one, counted before
                        // this user's file is written; with three accounts, the new one gets id 4.
                        int id = authenticationDir.GetFiles().Length + 1;
                        
                        Users.Add(username);
                        
                        File.WriteAllText(userFile.FullName, $"{HashSecret(secret)}\n{id}");
                        return Make("success", true, "id", id, "username", username);
                    }
                }

                // Reports the name in the casing it was first registered with, whatever casing the
                // login used.
                username = userFile.Name;

                var lines = File.ReadAllText(userFile.FullName).Split('\n');
                if (IsSecret(secret, lines[0]))
                {
                    // Rewrites a legacy hash in salted form and keeps the existing id line.
                    if (!lines[0].Contains(':'))
                    {
                        File.WriteAllText(userFile.FullName, $"{HashSecret(secret)}\n{lines[1]}");
                    }
                    return Make("success", true, "id", int.Parse(lines[1]), "username", username);
                }
            }

            return Make("success", false, "id", -1, "username", username);
        }
    }
}
