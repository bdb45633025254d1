/*
 * Loads a player's saved gold, position, equipment and hp into the PlayerStats component, and
 * writes them back every 60 seconds and whenever Save is called. Start applies defaults, the
 * stored record is read on a background thread and applied on the engine thread through Dispatch,
 * and only then are saves allowed and the object synced. Save builds the JSON on the calling
 * thread and writes it on a background thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using GameShared;
using GameShared.Components;
using GameShared.JsonContentLoader;
using Server.Modules;
using VikingEngine;
using static JsonHelper.Json;

namespace Server
{
    class PlayerStorageHandler : Component
    {
        private const float SaveInterval = 60;

        private readonly int databaseId;
        private string token;
        private Guid playerGuid;
        private readonly ServerGame game;
        private bool loaded;

        /// <summary>
        /// Looked up on every access; the properties below read and write through it.
        /// </summary>
        private PlayerStats Stats => GameObject.GetComponent<PlayerStats>();
        private Vector2 Position
        {
            get { return GameObject.Transform.Position; }
            set { GameObject.Transform.Position = value; }
        }
        private int Gold {
            get => Stats.Gold;
            set => Stats.Gold = value;
        }
        private int Hp
        {
            get => Stats.Hp;
            set => Stats.Hp = value;
        }
        private string WeaponId
        {
            get => Stats.WeaponId;
            set => Stats.WeaponId = value;
        }
        private string ArmorId
        {
            get => Stats.ArmorId;
            set => Stats.ArmorId = value;
        }
        
        
        public PlayerStorageHandler(ServerGame game, int databaseId, string token, Guid playerGuid)
        {
            this.game = game;
            this.databaseId = databaseId;
            this.token = token;
            this.playerGuid = playerGuid;
        }

        public override void Start()
        {
            SetDefault();
            Load();

            StartCoroutine(SaveCoroutine());
        }

        IEnumerator SaveCoroutine()
        {
            while (true)
            {
                yield return new WaitSeconds(SaveInterval);
                Save();
            }
        }
        
        public void Save()
        {
            // Until the stored record has been applied, a save would overwrite it with the
            // defaults set in Start.
            if (!loaded)
            {
                return;
            }

            Console.WriteLine($"Saving Player {databaseId}");
            // Values are captured here, before the background write, so the thread does not read
            // live component state.
            var json = Make(
                "user_id", databaseId, 
                "gold", Gold,
                "hp", Hp,
                "pos_x", Position.X,
                "pos_y", Position.Y,
                "weapon_id", WeaponId, 
                "armor_id", ArmorId
            );

            Engine.NewSafeThread(() => StorageModule.SaveUser(json)).Start();
        }

        public void Load()
        {
            Engine.NewSafeThread(() =>
            {
                var result = StorageModule.LoadUser(Make("id", databaseId));

                // The result is handed back to the engine thread before the game object is
                // touched.
                Engine.I.Dispatch(() => LoadUser(result));

            }).Start();
        }

        void LoadUser(JObject data)
        {
            // The player may have been removed while the load ran; the result is then dropped and
            // loaded stays false.
            if (GameObject.Scene == null)
            {
                return;
            }

            var (success, userExists, gold, hp, posX, posY, weaponId, armorId) = Unmake<bool, int, int, float, float, string, string>(data, "user_exists", "gold", "hp", "pos_x", "pos_y", "weapon_id", "armor_id");

            if (success && userExists)
            {
                Gold = gold;
                Position = new Vector2(posX, posY);
                WeaponId = weaponId;
                ArmorId = armorId;
                Hp = hp;
                
            }
            else // load failed, apperantly no storage exists, so just setting some defaults
            {
                // A missing file, or a record that lacks any of these fields, falls back to fresh
                // defaults.
                SetDefault();
            }

            loaded = true;
            Sync();
        }

        void SetDefault()
        {
            Gold = 0;
            Position = SharedGame.SpawnPoint;

            // Starting gear is picked at random from the level-1 weapons and armors.
            KeyValuePair<string, WeaponContent> [] baseWeapons = JsonContent.Weapons.Where(w => w.Value.level == 1).ToArray();
            KeyValuePair<string, ArmorContent> [] baseArmors = JsonContent.Armors.Where(a => a.Value.level == 1).ToArray();
            WeaponId = Rng.RandomElement(baseWeapons).Key;
            ArmorId = Rng.RandomElement(baseArmors).Key;
            // Gives full hp from Stats.MaxHp, read after the equipment has been assigned.
            Hp = Stats.MaxHp;
        }


        private void Sync()
        {
            game.net.Sync(GameObject);
        }
    }
}
