/*
 * End-to-end tests of enemy spawning limits, of objects that are active only near a player, and of
 * per-client syncing of nearby objects. Each test builds its own TestServer and either steps it
 * directly or waits through TestClient.Expect.
 */
using System.Linq;
using GameShared;
using VikingEngine;
using Xunit;
using static Tests.TestClient;

namespace Tests
{
    public class WorldTests
    {
        [Fact]
        public void EnemyZonesFillUpWithOneBossAtMost()
        {
            using var server = new TestServer();
            // Counts enemy-tagged objects whose name is one of those given.
            int Count(params string[] names) => server.game.worldScene.FindObjectsByTag("enemy").Count(go => names.Contains(go.Name));

            Assert.Equal(3, Count("slime"));
            Assert.Equal(1, Count("dragon", "giant"));
            // One 20-second step adds a fourth slime; five more such steps reach six slimes while
            // the boss count stays at one.
            server.Tick(20);
            Assert.Equal(4, Count("slime"));
            for (int i = 0; i < 5; i++)
            {
                server.Tick(20);
            }
            Assert.Equal(6, Count("slime"));
            Assert.Equal(1, Count("dragon", "giant"));
        }

        [Fact]
        public void ObjectsAreActiveOnlyNearAPlayer()
        {
            using var server = new TestServer();
            var objects = server.game.worldScene.FindObjectsByTag(Server.OnlyActiveWhileNearPlayer.tag);
            // True only when every object's Active flag equals whether it lies within 35 units;
            // squared distances are compared against 35 * 35 = 1225.
            bool ActiveNear(Vector2 position) => objects.All(go => go.Active == Vector2.DistanceSqr(go.Transform.Position, position) <= 35 * 35);
            Assert.All(objects, go => Assert.False(go.Active));

            var client = new TestClient(server);
            client.Login("gina");
            // Indexing the result throws if Expect returned null, so a missing message fails the
            // test.
            Assert.True((bool)client.Expect(m => (bool?)m["sync"]?["active"] == true && (string)m["sync"]["name"] == "grass")["sync"]["active"]);
            Assert.True(ActiveNear(SharedGame.SpawnPoint));

            client.Move(server.Player("gina"), 100, 75);
            Assert.True(server.Until(() => ActiveNear(new Vector2(100, 75))));
            client.Dispose();
            // Once the only client disconnects, every tracked object must become inactive within
            // the Until limit.
            Assert.True(server.Until(() => objects.All(go => !go.Active)));
        }

        [Fact]
        public void NearbyObjectsAreSyncedDesyncedAndResent()
        {
            using var server = new TestServer();
            using var alice = new TestClient(server);
            using var bob = new TestClient(server);
            alice.Login("hana");
            bob.Login("hugo");
            var hugo = server.Player("hugo");
            Assert.NotNull(alice.Expect(Synced("hugo")));

            // At x = 120 alice receives a desync carrying hugo's id; moving back to x = 100 sends
            // hugo's sync again.
            bob.Move(hugo, 75 + 45, 75);
            Assert.NotNull(alice.Expect(m => (string)m["desync"] == hugo.Id.ToString()));
            bob.Move(hugo, 75 + 25, 75);
            Assert.NotNull(alice.Expect(Synced("hugo")));

            server.Tick(60);
            // After 60 seconds the ServerChat sync must arrive within only 5 ticks.
            Assert.NotNull(alice.Expect(Synced("ServerChat"), 5));
        }
    }
}
