using System.Collections;
using System.Linq;
using GameShared;
using GameShared.Components;
using VikingEngine;
using VikingEngine.Network.Manager;
using Server.Builders;

namespace Server
{
    /// <summary>
    /// Spawns enemies into the zones from MapGenerator. At start it fills each zone to half
    /// capacity, then every 20 seconds it adds at most one enemy to each zone that is below its
    /// maximum.
    /// </summary>
    public class EnemyZoneManager : Component
    {
        private Scene scene;
        private EnemyZone[] zones;
        private NetworkManagerServer net;

        public EnemyZoneManager(Scene scene, NetworkManagerServer net)
        {
            this.scene = scene;
            this.net = net;
            zones = MapGenerator.GetZones();
        }

        public override void Start()
        {
            StartCoroutine(SpawnCoroutine());

            base.Start();
        }

        void SpawnEnemy(EnemyZone zone)
        {
            // Only one boss may exist at a time, where a boss is any enemy above level 10. A boss
            // zone skips its spawn while one is alive.
            if (zone.enemyContent.IsBoss)
            {
                // check if another boss enemy is already in the world
                bool bossIsAlreadySpawned = GameObject.Scene.FindObjectsByTag("enemy")
                    .Select(go => go.GetComponent<EnemyBehavior>()) // get all enemies
                    .Any(enemy => enemy != null && enemy.Level > 10); // check if any of the enemies is a boss

                if (bossIsAlreadySpawned)
                {
                    // already a boss enemy in the world, do not spawn another
                    return;
                }
            }
            var builder = new EnemyBuilder(net, zone);
            net.Instantiate(builder, scene, net.id);
        }

        IEnumerator SpawnCoroutine()
        {
            // spawn enemies in whatever zone that needs enemies
            foreach (var zone in zones)
            {
                // The bound is a float and is not rounded down. With a maximum of 5, the limit is
                // 2.5, so i runs 0, 1, 2 and three enemies spawn.
                for (int i = 0; i < zone.MaxEnemiesInZone() / 2f; i++) // at the start, only fill the zones up to 50% of its capacity
                {
                    SpawnEnemy(zone);
                }
            }

            // periodically spawn enemies in whatever zone needs them and is not at its maximum capacity
            while (true)
            {
                yield return new WaitSeconds(20);

                foreach (var zone in zones)
                {
                    // A single spawn per zone per tick means a depleted zone refills gradually
                    // rather than all at once.
                    if (zone.EnemiesInZone() < zone.MaxEnemiesInZone()) // not full
                    {
                        SpawnEnemy(zone);
                    }
                }
            }
        }


    }
}
