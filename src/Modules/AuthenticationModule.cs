using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using GameShared;
using VikingEngine;
using System;
using static JsonHelper.Json;

namespace Server.Modules
{
    static class AuthenticationModule
    {
        private static DirectoryInfo authenticationDir = new DirectoryInfo(System.Environment.CurrentDirectory).SubDir("authentication");

        private static List<string> _users;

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

        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name != "."
                && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name.IndexOf(Path.DirectorySeparatorChar) < 0
                && name.IndexOf(Path.AltDirectorySeparatorChar) < 0;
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
                string hash = secret.CalculateSHA512();

                var userFile = authenticationDir.GetFiles().FirstOrDefault(@file => @file.Name.ToLower() == username.ToLower());
                if (userFile == null)
                {
                    if (!IsPlainFileName(username))
                    {
                        return Make("success", false, "id", -1, "username", username);
                    }

                    userFile = authenticationDir.SubFile(username);
                    int id = authenticationDir.GetFiles().Length + 1;
                    
                    Users.Add(username);
                    
                    File.WriteAllText(userFile.FullName, $"{hash}\n{id}");
                    return Make("success", true, "id", id, "username", username);
                }

                username = userFile.Name;

                var lines = File.ReadAllText(userFile.FullName).Split('\n');
                if (lines[0] == hash)
                {
                    return Make("success", true, "id", int.Parse(lines[1]), "username", username);
                }
            }

            return Make("success", false, "id", -1, "username", username);
        }
    }
}
