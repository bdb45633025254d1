/*
 * End-to-end tests that drive a TestServer with TestClients, covering login and its refusals, chat
 * routing and replies, the player list, saving and loading player data, and disconnects; the last
 * test instead launches the built Server executable and stops it with SIGINT.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using GameShared.Components;
using GameShared.JsonContentLoader;
using Newtonsoft.Json.Linq;
using Server.Modules;
using Xunit;
using static JsonHelper.Json;
using static Tests.TestClient;

namespace Tests
{
    public class ServerTests
    {
        [Fact]
        public void LoginIsAnnouncedAndSendsChatAndPlayer()
        {
            using var server = new TestServer();
            using var alice = new TestClient(server);
            using var bob = new TestClient(server);

            // The first player receives the chat object and its own player as syncs, and learns of
            // later logins through chat.
            Assert.NotNull(alice.Login("alice"));
            Assert.NotNull(alice.Expect(Synced("ServerChat")));
            Assert.NotNull(alice.Expect(Synced("alice")));
            Assert.Equal("server", (string)bob.Login("bob")["data"]["type"]);
            Assert.NotNull(alice.Expect(Message("bob has joined the game!")));
        }

        [Fact]
        public void AuthenticateRefusals()
        {
            using var server = new TestServer();
            // Each call opens a client that is never disposed, so every accepted login stays
            // connected: rex plus ray1 to ray9 make ten, and roy is then refused as full (10/10).
            string Refusal(string username, string version = "vSA1.0")
            {
                return (string)new TestClient(server).Login(username, "secret", version)["data"]["exit_reason"];
            }

            Assert.Null(Refusal("rex"));
            // Usernames are compared ignoring case, so REX collides with the logged-in rex.
            Assert.Equal("Someone else with your username was already logged in to this server.", Refusal("REX"));
            var wrong = new TestClient(server);
            Assert.Equal("Your password was wrong.", (string)wrong.Login("rex", "wrong")["data"]["exit_reason"]);
            // A wrong password also closes the connection.
            Assert.True(server.Until(() => wrong.Closed));
            Assert.StartsWith("Your version was wrong.", Refusal("roy", "v0"));
            for (int i = 1; i < 10; i++)
            {
                Assert.Null(Refusal("ray" + i));
            }
            Assert.Equal("The server was full. (10/10)", Refusal("roy"));
        }

        [Fact]
        public void MessagesReachTheWorldOrOnePlayer()
        {
            using var server = new TestServer();
            using var alice = new TestClient(server);
            using var bob = new TestClient(server);
            alice.Login("bea");
            bob.Login("ben");

            // An empty receiver sends to everyone as a world message; a named receiver, matched
            // ignoring case, gets a pm.
            alice.Call("send_message", Make("receiver", "", "message", "hi", "correlation_id", Guid.Empty));
            Assert.Equal("world", (string)bob.Expect(Message("hi"))["data"]["type"]);
            alice.Call("send_message", Make("receiver", "BEN", "message", "psst", "correlation_id", Guid.Empty));
            Assert.Equal("pm", (string)bob.Expect(Message("psst"))["data"]["type"]);
            // 0 is MessageResponse.Ok.
            Assert.Equal(0, (int)alice.Expect(m => (string)m["func"] == "send_message_callback")["data"]["response"]);
        }

        [Fact]
        public void SendMessageAnswersEachResponse()
        {
            using var server = new TestServer();
            using var sam = new TestClient(server);
            using var stranger = new TestClient(server);
            sam.Login("sam");
            // Registers sid directly, so the account exists but has no connection.
            AuthenticationModule.Authenticate(Make("username", "sid", "secret", "s"));

            int Response(TestClient client, string receiver)
            {
                client.Call("send_message", Make("receiver", receiver, "message", "m", "correlation_id", Guid.Empty));
                return (int)client.Expect(m => (string)m["func"] == "send_message_callback")["data"]["response"];
            }

            // Sam matches the sender's own name ignoring case, and a client that never logged in
            // gets RequestFailed.
            Assert.Equal((int)GameShared.MessageResponse.Self, Response(sam, "Sam"));
            Assert.Equal((int)GameShared.MessageResponse.UserDoesntExist, Response(sam, "nobody"));
            Assert.Equal((int)GameShared.MessageResponse.RecipientNotOnline, Response(sam, "sid"));
            Assert.Equal((int)GameShared.MessageResponse.RequestFailed, Response(stranger, ""));
        }

        [Fact]
        public void PlayerListGoesToTheAskerAlone()
        {
            using var server = new TestServer();
            using var alice = new TestClient(server);
            using var bob = new TestClient(server);
            alice.Login("cara");
            bob.Login("carl");

            alice.Call("RequestPlayerList", new JObject());
            Assert.NotNull(alice.Expect(Message("Current players (2): cara, carl")));
            // Bob must not receive the list sent to alice.
            Assert.Null(bob.Expect(Message("Current players (2): cara, carl"), 50));
        }

        [Fact]
        public void PlayerIsStoredAndLoaded()
        {
            using var server = new TestServer();
            var client = new TestClient(server);
            client.Login("dora");
            // The storage file is named after the second line of the account file.
            var file = Path.Combine("storage", File.ReadAllLines("authentication/dora")[1]);
            var stats = server.Player("dora").GetComponent<PlayerStats>();
            // WeaponId is filled in some time after login, so the test waits for it.
            Assert.True(server.Until(() => stats.WeaponId != null));

            // Ticking 60 has to lead to the save file being written.
            server.Tick(60);
            Assert.True(server.Until(() => File.Exists(file)));
            var saved = JObject.Parse(File.ReadAllText(file));
            // A new player is saved with 0 gold, full hp of 100 and at the spawn point (75, 75),
            // with a level 1 weapon and armor.
            Assert.Equal(new[] { 0, stats.MaxHp, 75, 75 }, new[] { "gold", "hp", "pos_x", "pos_y" }.Select(key => (int)saved[key]));
            Assert.Equal(1, JsonContent.Weapons[(string)saved["weapon_id"]].level);
            Assert.Equal(1, JsonContent.Armors[(string)saved["armor_id"]].level);

            stats.Gold = 7;
            client.Dispose();
            // Disconnecting saves again; the check expects indented JSON with a space after the
            // colon.
            Assert.True(server.Until(() => File.ReadAllText(file).Contains("\"gold\": 7")));

            // joins and leaves in the same tick, before its storage is loaded
            var quick = new TestClient(server);
            quick.Authenticate("dora");
            Thread.Sleep(100);
            server.Tick(0.01f);
            Thread.Sleep(1000);
            quick.Dispose();
            Thread.Sleep(100);
            server.Tick(0.01f);
            using var again = new TestClient(server);
            again.Login("dora");
            // The quick client left before its data loaded, and the saved gold of 7 must survive
            // it.
            Assert.True(server.Until(() => server.Player("dora").GetComponent<PlayerStats>().Gold == 7));
        }

        [Fact]
        public void LeavingIsAnnouncedAndDesynced()
        {
            using var server = new TestServer();
            using var alice = new TestClient(server);
            var bob = new TestClient(server);
            alice.Login("eve");
            bob.Login("eric");
            var eric = server.Player("eric");

            bob.Dispose();
            Assert.NotNull(alice.Expect(Message("eric has disconnected.")));
            // The departed player is desynced by its object id and removed from the server.
            Assert.NotNull(alice.Expect(m => (string)m["desync"] == eric.Id.ToString()));
            Assert.Null(server.Player("eric"));

            // A client that only authenticates and drops leaves its account file, and the name can
            // log in normally later.
            var gone = new TestClient(server);
            gone.Authenticate("ivy");
            gone.Dispose();
            Assert.True(server.Until(() => File.Exists("authentication/ivy")));
            using var ivy = new TestClient(server);
            Assert.Equal("server", (string)ivy.Login("ivy")["data"]["type"]);
        }

        [Fact]
        public void CtrlCClosesTheNetworkAndEnds()
        {
            // Starts the compiled Server from the test output folder and expects its first output
            // line to name the version.
            using var process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Server")) { RedirectStandardOutput = true });
            Assert.Equal("Server started using version vSA1.0", process.StandardOutput.ReadLine());
            using var tcp = new TcpClient("localhost", 12537) { ReceiveTimeout = 10000 };

            // Sends SIGINT through the kill command, so this test needs a POSIX system.
            Process.Start("kill", "-INT " + process.Id).WaitForExit();
            // A read of 0 bytes means the server closed the socket during shutdown.
            Assert.Equal(0, tcp.GetStream().Read(new byte[1]));
            // It must exit within ten seconds, with code 0.
            Assert.True(process.WaitForExit(10000));
            Assert.Equal(0, process.ExitCode);
        }
    }
}
