// Stand-in for the VikingEngine networking: one JSON object a line over TCP, handled on the engine's loop thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VikingEngine.Network.Components;

namespace VikingEngine.Network
{
    public interface IGameObjectBuilder
    {
        GameObject Build();
    }
}

namespace VikingEngine.Network.Components
{
    public class NetworkComponent : Component
    {
        public Guid Owner;
        public Manager.NetworkManagerServer Manager;
    }
}

namespace VikingEngine.Network.Manager
{
    public class Connection
    {
        public Guid id = Guid.NewGuid();
        public List<NetworkComponent> components = new List<NetworkComponent>();
        internal TcpClient client;
        internal StreamWriter writer;
        internal IPEndPoint endpoint;

        internal void Send(JObject json)
        {
            try
            {
                writer.WriteLine(json.ToString(Formatting.None));
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
        }
    }

    public class NetworkManagerServer
    {
        public readonly Guid id = Guid.NewGuid();
        public readonly List<Connection> Connections = new List<Connection>();
        public event Action<string, IPEndPoint, Guid> OnConnectionLost;

        private readonly Game game;
        private readonly TcpListener listener;
        private readonly Dictionary<string, Action<JObject, IPEndPoint, Guid>> funcs = new Dictionary<string, Action<JObject, IPEndPoint, Guid>>();

        public NetworkManagerServer(int port, Game game)
        {
            this.game = game;
            listener = TcpListener.Create(port);
            listener.Start();
            Engine.NewSafeThread(Accept).Start();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                var stream = client.GetStream();
                var connection = new Connection
                {
                    client = client,
                    writer = new StreamWriter(stream) { AutoFlush = true },
                    endpoint = (IPEndPoint)client.Client.RemoteEndPoint
                };
                Engine.I.Dispatch(() => Connections.Add(connection));
                Engine.NewSafeThread(() => Read(connection, new StreamReader(stream))).Start();
            }
        }

        private void Read(Connection connection, StreamReader reader)
        {
            try
            {
                while (reader.ReadLine() is string line)
                {
                    Engine.I.Dispatch(() => Receive(connection, line));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            Engine.I.Dispatch(() => Lost(connection, "Connection closed"));
        }

        private void Receive(Connection connection, string line)
        {
            try
            {
                var json = JObject.Parse(line);
                if (json["func"] != null && funcs.TryGetValue((string)json["func"], out var handler))
                {
                    handler(json["data"] as JObject, connection.endpoint, connection.id);
                }

                if (json["move"] is JObject move)
                {
                    var gameObject = game.scenes.SelectMany(scene => scene.GameObjects)
                        .FirstOrDefault(go => go.Id.ToString() == (string)move["id"] && go.GetComponent<NetworkComponent>()?.Owner == connection.id);
                    if (gameObject != null)
                    {
                        gameObject.Transform.Position = new Vector2((float)move["x"], (float)move["y"]);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Bad message from {connection.id}: {e.Message}");
            }
        }

        private void Lost(Connection connection, string reason)
        {
            if (Connections.Remove(connection))
            {
                connection.client.Close();
                OnConnectionLost?.Invoke(reason, connection.endpoint, connection.id);
            }
        }

        public void SubscribeFunc(string name, Action<JObject, IPEndPoint, Guid> handler)
        {
            funcs[name] = handler;
        }

        public void InvokeFunc(string name, JObject data, params Guid[] clientIds)
        {
            foreach (var connection in Connections.Where(c => clientIds.Contains(c.id)))
            {
                connection.Send(new JObject { ["func"] = name, ["data"] = data });
            }
        }

        public GameObject Instantiate(IGameObjectBuilder builder, Scene scene, Guid ownerId)
        {
            var gameObject = builder.Build();
            gameObject.AddComponent(new NetworkComponent { Owner = ownerId, Manager = this });
            scene.AddGameObject(gameObject);
            return gameObject;
        }

        public void Sync(GameObject gameObject)
        {
            foreach (var connection in Connections)
            {
                Sync(gameObject, connection);
            }
        }

        public void Sync(GameObject gameObject, Guid clientId)
        {
            foreach (var connection in Connections.Where(c => c.id == clientId))
            {
                Sync(gameObject, connection);
            }
        }

        private void Sync(GameObject gameObject, Connection connection)
        {
            var networkComponent = gameObject.GetComponent<NetworkComponent>();
            if (networkComponent != null && !connection.components.Contains(networkComponent))
            {
                connection.components.Add(networkComponent);
            }
            connection.Send(new JObject
            {
                ["sync"] = new JObject
                {
                    ["id"] = gameObject.Id,
                    ["name"] = gameObject.Name,
                    ["x"] = gameObject.Transform.Position.X,
                    ["y"] = gameObject.Transform.Position.Y,
                    ["active"] = gameObject.Active,
                    ["owner"] = networkComponent?.Owner,
                    ["tags"] = new JArray(gameObject.Tags)
                }
            });
        }

        public void Desync(GameObject gameObject, Guid clientId)
        {
            foreach (var connection in Connections.Where(c => c.id == clientId))
            {
                connection.components.Remove(gameObject.GetComponent<NetworkComponent>());
                connection.Send(new JObject { ["desync"] = gameObject.Id });
            }
        }

        public void Destroy(GameObject gameObject)
        {
            gameObject.Scene?.RemoveGameObject(gameObject);
            var networkComponent = gameObject.GetComponent<NetworkComponent>();
            foreach (var connection in Connections.Where(c => c.components.Contains(networkComponent)).ToArray())
            {
                Desync(gameObject, connection.id);
            }
        }

        public void Kick(Guid clientId)
        {
            foreach (var connection in Connections.Where(c => c.id == clientId).ToArray())
            {
                connection.client.Client.Shutdown(SocketShutdown.Send);
                Lost(connection, "Kicked");
            }
        }

        public void Close()
        {
            listener.Stop();
            foreach (var connection in Connections)
            {
                connection.client.Close();
            }
        }
    }
}
