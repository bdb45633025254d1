/*
 * Hosts the game server inside the test process with its loop stepped by hand, and talks to it as
 * a client over line-based JSON on TCP. TestServer installs a headless engine provider, then
 * builds and starts ServerGame; simulated time only advances through Tick. TestClient connects
 * over TCP, and a background thread parses each received line into a blocking queue. Expect
 * alternates server ticks with draining that queue until a predicate matches. The assembly
 * attribute runs tests one at a time, so only one server holds the fixed port and the static
 * engine provider at once.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Server;
using VikingEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Runs ServerGame on port 12537 with its loop stepped by the test, in a folder of its own.
    public class TestServer : IDisposable
    {
        public readonly HeadlessEngineProvider engine = new HeadlessEngineProvider(120);
        public readonly ServerGame game;

        /// <summary>
        /// As a module initializer this runs once, before other code in the assembly, so every test
        /// of the run shares one fresh temporary directory as its working folder.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTempFolder()
        {
            Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
        }

        public TestServer()
        {
            // Engine is static, so each new TestServer replaces the provider of the previous one;
            // it is set before ServerGame is built and started.
            Engine.SetEngineProvider(engine);
            game = new ServerGame();
            game.OnStart();
            Tick(0.01f);
        }

        public void Tick(float seconds)
        {
            engine.Tick(game, seconds);
        }

        public GameObject Player(string name)
        {
            // Null when no object has that name; the first match when several share it.
            return game.worldScene.GameObjects.FirstOrDefault(go => go.Name == name);
        }

        public bool Until(Func<bool> condition)
        {
            // At most 300 steps of 0.01 s, so 3 simulated seconds; the 5 ms sleep gives the client
            // and network threads real time between steps.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Tick(0.01f);
                Thread.Sleep(5);
            }
            // Checked again after the loop, so the result reflects the final state; an already
            // true condition returns without any tick.
            return condition();
        }

        public void Dispose()
        {
            game.OnClosing();
        }
    }

    public class TestClient : IDisposable
    {
        private readonly TestServer server;
        /// <summary>
        /// Connects while the object is being built, so construction throws if nothing listens on
        /// the port.
        /// </summary>
        private readonly TcpClient tcp = new TcpClient("localhost", 12537);
        private readonly StreamWriter writer;
        private readonly BlockingCollection<JObject> received = new BlockingCollection<JObject>();

        public TestClient(TestServer server)
        {
            this.server = server;
            writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
            var reader = new StreamReader(tcp.GetStream());
            Engine.NewSafeThread(() =>
            {
                // ReadLine returns null once the server closes the connection, which ends the loop
                // and marks the queue complete; a line that is not a JSON object makes
                // JObject.Parse throw.
                while (reader.ReadLine() is string line)
                {
                    received.Add(JObject.Parse(line));
                }
                received.CompleteAdding();
            }).Start();
        }

        public bool Closed => received.IsAddingCompleted;

        public static Func<JObject, bool> Synced(string name)
        {
            // Messages with no sync object give null here and so never match.
            return m => (string)m["sync"]?["name"] == name;
        }

        public static Func<JObject, bool> Message(string message)
        {
            return m => (string)m["data"]?["message"] == message;
        }

        public void Send(JObject json)
        {
            // Formatting.None keeps each message on one line, as the line-based reader expects;
            // AutoFlush sends it at once.
            writer.WriteLine(json.ToString(Formatting.None));
        }

        public void Call(string func, JObject data)
        {
            Send(new JObject { ["func"] = func, ["data"] = data });
        }

        public void Move(GameObject gameObject, float x, float y)
        {
            Send(new JObject { ["move"] = new JObject { ["id"] = gameObject.Id.ToString(), ["x"] = x, ["y"] = y } });
        }

        public void Authenticate(string username, string secret = "secret", string version = "vSA1.0")
        {
            // The token is itself JSON, sent as a string value inside data.
            var token = new JObject { ["username"] = username, ["secret"] = secret }.ToString();
            Call("authenticate", new JObject { ["token"] = token, ["version"] = version });
        }

        // Logs in and returns the join announcement, or the exit_reason.
        public JObject Login(string username, string secret = "secret", string version = "vSA1.0")
        {
            Authenticate(username, secret, version);
            return Expect(m => (string)m["func"] == "exit_reason" || Message(username + " has joined the game!")(m));
        }

        // Steps the server until a message that matches arrives, and returns it; null when none came.
        public JObject Expect(Func<JObject, bool> match, int ticks = 300)
        {
            // Messages that do not match are taken off the queue and dropped, so a later Expect
            // cannot see them; the default of 300 ticks covers 3 simulated seconds.
            for (int i = 0; i < ticks; i++)
            {
                server.Tick(0.01f);
                while (received.TryTake(out var message, 5))
                {
                    if (match(message))
                    {
                        return message;
                    }
                }
            }
            return null;
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
