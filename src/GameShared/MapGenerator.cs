/*
 * Lays out the world and its enemy areas: Generate fills a scene with a 16 by 16 grid of grass
 * tiles, and GetZones returns three fixed zones, each holding an enemy id, center, radius, cap and
 * the list of enemies built into it.
 */
using System.Collections.Generic;
using System.Linq;
using GameShared.JsonContentLoader;
using VikingEngine;

namespace GameShared
{
    public static class MapGenerator
    {
        private const int MapSize = 16;
        private const float TileSize = 10;

        public static void Generate(Scene scene)
        {
            for (int x = 0; x < MapSize; x++)
            {
                for (int y = 0; y < MapSize; y++)
                {
                    var tile = new GameObject { Name = "grass" };
                    // Tile (x, y) sits at (10x, 10y), so tile origins run from 0 to 150 on each
                    // axis.
                    tile.Transform.Position = new Vector2(x * TileSize, y * TileSize);
                    tile.AddTag("world_tile");
                    scene.AddGameObject(tile);
                }
            }
        }

        public static EnemyZone[] GetZones()
        {
            // Each call builds new zones with empty enemy lists, so enemy tracking persists only
            // in the array a caller keeps.
            return new[]
            {
                new EnemyZone("slime", new Vector2(100, 75), 10, 6),
                new EnemyZone("dragon", new Vector2(20, 140), 10, 1),
                new EnemyZone("giant", new Vector2(140, 20), 10, 1)
            };
        }
    }

    public class EnemyZone
    {
        public readonly string enemyId;
        public readonly Vector2 center;
        public readonly float radius;
        public readonly List<GameObject> enemies = new List<GameObject>();
        private readonly int maxEnemies;

        public EnemyZone(string enemyId, Vector2 center, float radius, int maxEnemies)
        {
            this.enemyId = enemyId;
            this.center = center;
            this.radius = radius;
            this.maxEnemies = maxEnemies;
        }

        /// <summary>
        /// Looked up on every access; an id absent from enemies.json throws KeyNotFoundException.
        /// </summary>
        public EnemyContent enemyContent => JsonContent.Enemies[enemyId];

        public int MaxEnemiesInZone()
        {
            return maxEnemies;
        }

        public int EnemiesInZone()
        {
            // Entries whose Scene is null stay in the list but are not counted.
            return enemies.Count(enemy => enemy.Scene != null);
        }
    }
}
