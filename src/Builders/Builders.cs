/*
 * Creates game objects ready to be instantiated: a player named after its username with
 * PlayerStats, an enemy placed at random around its zone's center and recorded in that zone's
 * list, and an object holding ServerChat. Build never adds the object to a scene itself.
 */
using System;
using GameShared;
using GameShared.Components;
using VikingEngine;
using VikingEngine.Network;
using VikingEngine.Network.Manager;

namespace Server.Builders
{
    public class PlayerBuilder : IGameObjectBuilder
    {
        private readonly string username;

        public PlayerBuilder(string username)
        {
            this.username = username;
        }

        public GameObject Build()
        {
            var gameObject = new GameObject { Name = username };
            gameObject.AddTag("auto_sync");
            gameObject.AddComponent(new PlayerStats());
            return gameObject;
        }
    }

    public class EnemyBuilder : IGameObjectBuilder
    {
        private readonly NetworkManagerServer net;
        private readonly EnemyZone zone;

        public EnemyBuilder(NetworkManagerServer net, EnemyZone zone)
        {
            this.net = net;
            this.zone = zone;
        }

        public GameObject Build()
        {
            var gameObject = new GameObject { Name = zone.enemyId };
            // Each axis is offset on its own by a value in [-radius, radius), so enemies land in a
            // square rather than a circle; for the slime zone (center 100, 75, radius 10) x falls
            // in [90, 110) and y in [65, 85).
            gameObject.Transform.Position = new Vector2(
                zone.center.X + (Random.Shared.NextSingle() * 2 - 1) * zone.radius,
                zone.center.Y + (Random.Shared.NextSingle() * 2 - 1) * zone.radius);
            gameObject.AddTag("enemy");
            gameObject.AddTag("auto_sync");
            gameObject.AddComponent(new EnemyBehavior { Level = zone.enemyContent.level });
            gameObject.AddComponent(new OnlyActiveWhileNearPlayer(net));
            // Recording the enemy here lets the zone count it once it belongs to a scene.
            zone.enemies.Add(gameObject);
            return gameObject;
        }
    }

    public class ServerChatBuilder : IGameObjectBuilder
    {
        public GameObject Build()
        {
            var gameObject = new GameObject { Name = "ServerChat" };
            gameObject.AddComponent(new ServerChat());
            return gameObject;
        }
    }
}
