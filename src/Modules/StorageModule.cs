/*
 * Persists each player's state as raw JSON in a "storage" folder, in one file named by the numeric
 * user id. SaveUser reads the id from "user_id" and LoadUser reads it from "id". A loaded object
 * gets "user_exists" set to true; a missing file or an unreadable request yields only
 * "user_exists" set to false.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using VikingEngine;
using static JsonHelper.Json;

namespace Server.Modules
{
    public static class StorageModule
    {
        private static DirectoryInfo storageDir = new DirectoryInfo(Environment.CurrentDirectory).SubDir("storage");

        public static void SaveUser(JObject json)
        {
            var (success, id) = Unmake<int>(json, "user_id");

            if (success)
            {
                if (!storageDir.Exists)
                {
                    storageDir.Create();
                    storageDir.Refresh();
                }

                // The whole incoming object, including "user_id", is written and replaces any
                // earlier file.
                File.WriteAllText(storageDir.SubFile(id.ToString()).FullName, json.ToString());
            }
        }

        public static JObject LoadUser(JObject json)
        {
            var (success, id) = Unmake<int>(json, "id");
            
            if (success)
            {
                var file = storageDir.SubFile(id.ToString());

                if (file.Exists)
                {
                    JObject loadedData = Make(File.ReadAllText(file.FullName));
                    loadedData.Add("user_exists", true);
                    return loadedData;
                }
            }
                
            return Make("user_exists", false);
        }
    }
}
