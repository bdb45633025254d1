/*
 * Reads weapon, armor and enemy definitions, each keyed by id, from JSON files in a Content folder
 * beside the application, once when JsonContent is first touched. A missing or malformed file
 * throws during type initialization, after which every access fails with
 * TypeInitializationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace GameShared.JsonContentLoader
{
    public class WeaponContent
    {
        public int level;
    }

    public class ArmorContent
    {
        public int level;
    }

    public class EnemyContent
    {
        public int level;

        /// <summary>
        /// Level 11 and above counts as a boss.
        /// </summary>
        public bool IsBoss => level > 10;
    }

    public static class JsonContent
    {
        public static readonly Dictionary<string, WeaponContent> Weapons = Load<WeaponContent>("weapons.json");
        public static readonly Dictionary<string, ArmorContent> Armors = Load<ArmorContent>("armors.json");
        public static readonly Dictionary<string, EnemyContent> Enemies = Load<EnemyContent>("enemies.json");

        private static Dictionary<string, T> Load<T>(string fileName)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Content", fileName);
            return JsonConvert.DeserializeObject<Dictionary<string, T>>(File.ReadAllText(path));
        }
    }
}
