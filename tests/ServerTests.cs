using Xunit;

namespace Tests
{
    public class ServerTests
    {
        [Fact]
        public void LoginIsAnnouncedToAll()
        {
            using var server = new TestServer();
            using var alice = new TestClient(server);
            using var bob = new TestClient(server);

            Assert.NotNull(alice.Login("alice"));
            Assert.Equal("server", (string)bob.Login("bob")["data"]["type"]);
            Assert.NotNull(alice.Expect(m => (string)m["data"]?["message"] == "bob has joined the game!"));
        }
    }
}
