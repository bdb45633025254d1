/*
 * Runs the headless game server. ServerGame opens the network manager, and its handlers
 * authenticate clients, relay chat and list players. A login passes capacity and version checks,
 * runs AuthenticationModule on a background thread, and then, back on the engine thread, spawns a
 * player object with storage, sync and proximity components, tracked by client id. On disconnect,
 * the player is saved and removed, and every object owned by that client is destroyed. OnStart
 * builds the map, enemy spawning, tile proximity switching and the chat object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using GameShared;
using GameShared.Components;
using Server;
using Server.Builders;
using Server.Modules;
using VikingEngine;
using VikingEngine.Network.Manager;

namespace Server
{
    class Program
    {
        static void Main(string[] args)
        {
            Engine.SetEngineProvider(new HeadlessEngineProvider(120));
            Engine.LetTheFunBegin(new ServerGame());
        }
    }
    
    public class ServerGame : SharedGame
    {
        /// <summary>
        /// Capacity is checked before authentication starts and again when the result arrives.
        /// </summary>
        const int MAX_USERS = 10;

        public readonly NetworkManagerServer net;
        /// <summary>
        /// Holds only authenticated players. The key is the client connection id, which is also the
        /// target for per-player messages.
        /// </summary>
        Dictionary<Guid, GameObject> playerGameobjects = new Dictionary<Guid, GameObject>();
        
        public ServerGame() : base()
        {
            // Listens on port 12537 and routes the named client calls to the handlers below.
            net = new NetworkManagerServer(12537, this);
            net.OnConnectionLost += Net_OnConnectionLost;

            net.SubscribeFunc("authenticate", Authenticate);
            net.SubscribeFunc("RequestPlayerList", RequestPlayerList);
            net.SubscribeFunc("send_message", SendMessage);
        }

        /// <summary>
        /// When the fields can be read, the sender always gets "send_message_callback", echoing the
        /// receiver, message and correlation id along with a MessageResponse code. The code stays
        /// RequestFailed if the sender is not a logged-in player.
        /// </summary>
        void SendMessage(JObject json, System.Net.IPEndPoint endpoint, Guid otherId)
        {
            var (success, receiver, message, correlationId) = JsonHelper.Json.Unmake<string, string, Guid>(json, "receiver", "message", "correlation_id");

            if (success)
            {
                MessageResponse response = MessageResponse.RequestFailed;
                if (playerGameobjects.ContainsKey(otherId))
                {
                    var selfName = playerGameobjects[otherId].Name;
                    // An empty receiver broadcasts the message to every logged-in player as a
                    // world message.
                    if (receiver == "")
                    {
                        net.InvokeFunc("receive_message", JsonHelper.Json.Make("type", "world", "sender", selfName, "message", message), playerGameobjects.Keys.ToArray());
                        response = MessageResponse.Ok;
                    }
                    else
                    {
                        var recvPair = playerGameobjects.FirstOrDefault(pair => pair.Value.Name.ToLower() == receiver.ToLower());

                        // Checks run in this order: messaging oneself, an unknown account, an
                        // account that is not logged in, then a private message. Names are
                        // compared case-insensitively.
                        if (receiver.ToLower() == selfName.ToLower())
                        {
                            response = MessageResponse.Self;
                        }
                        else if (!AuthenticationModule.DoesUserExist(receiver))
                        {
                            response = MessageResponse.UserDoesntExist;
                        }
                        else if (recvPair.Value == null)
                        {
                            response = MessageResponse.RecipientNotOnline;
                        }
                        else
                        {
                            net.InvokeFunc("receive_message", JsonHelper.Json.Make("type", "pm", "sender", selfName, "message", message), recvPair.Key);
                            response = MessageResponse.Ok;
                        }

                        
                    }
                }

                net.InvokeFunc("send_message_callback", JsonHelper.Json.Make("receiver", receiver, "message", message, "correlation_id", correlationId, "response", (int)response), otherId);
            }
        }

        private void Net_OnConnectionLost(string reason, System.Net.IPEndPoint endpoint, Guid otherId)
        {
            Console.WriteLine($"Connection lost to {otherId}: {reason}");
            
            if (playerGameobjects.ContainsKey(otherId))
            {
                ServerChat.I.SendMessageServer(playerGameobjects[otherId].Name + " has disconnected.");
                // The player is saved before the entry is dropped, so the last state gets written.
                playerGameobjects[otherId].GetComponent<PlayerStorageHandler>().Save();
                playerGameobjects.Remove(otherId);
            }

            // Every object with a network component owned by this client is destroyed. The break
            // stops after the first match, so each object is destroyed only once.
            foreach (var gameObject in worldScene.GameObjects)
            {
                foreach (var component in gameObject.AllComponents)
                {
                    if (component is VikingEngine.Network.Components.NetworkComponent networkComponent)
                    {
                        if (networkComponent.Owner == otherId)
                        {
                            net.Destroy(gameObject);
                            break;
                        }
                    }
                }
            }
        }

        void RequestPlayerList(JObject json, System.Net.IPEndPoint endpoint, Guid otherId)
        {
            // The reply goes only to the requester, as "Current players (2): " followed by two
            // names joined by ", ".
            string response = $"Current players ({playerGameobjects.Count}): " + string.Join(", ",
                playerGameobjects.Select(go => go.Value.Name));
            
            ServerChat.I.SendMessageServer(response, otherId);
        }

        private void SendExitReason(string reason, Guid otherId)
        {
            net.InvokeFunc("exit_reason", JsonHelper.Json.Make("exit_reason", reason), otherId);
        }

        void Authenticate(JObject json, System.Net.IPEndPoint endpoint, Guid otherId)
        {
            // A request missing "token" or "version" is ignored without a reply.
            var (exists, token, version) = JsonHelper.Json.Unmake<string, string>(json, "token", "version");

            if (!exists)
            {
                return;
            }
            
            // login logic
            if (playerGameobjects.Count >= MAX_USERS)
            {
                Console.WriteLine($"Authenticate request denied from {otherId} because the server was full. ({playerGameobjects.Count}/{MAX_USERS})");
                SendExitReason($"The server was full. ({playerGameobjects.Count}/{MAX_USERS})", otherId);
                return;
            }

            // Clients must report exactly "vSA1.0", the same version printed at startup.
            if (version != "vSA1.0")
            {
                Console.WriteLine($"Authenticate request denied from {otherId} because they reported version {version} but server is running vSA1.0");
                SendExitReason($"Your version was wrong. The server is running vSA1.0 but your client reported {version}", otherId);
                return;
            }
            
            // Authentication reads and writes files, so it runs off the engine thread; its result
            // is dispatched back before any game state changes.
            Engine.NewSafeThread(() =>
            {
                var result = AuthenticationModule.Authenticate(JsonHelper.Json.Make(token));

                Engine.I.Dispatch(() => NewPlayerAuthenticated(token, otherId, result));
            }).Start();

        }

        void NewPlayerAuthenticated(string token, Guid clientId, JObject data)
        {
            // success tells whether the reply fields could be read; fetched is the module's own
            // success flag.
            var (success, fetched, id, username) = JsonHelper.Json.Unmake<bool, int, string>(data, "success", "id", "username");

            // The client may have disconnected while authentication ran; if so, nothing is
            // created.
            if (!net.Connections.Any(c => c.id == clientId))
            {
                return;
            }

            bool noWorldCollisions = false;
            
            if (success && fetched)
            {
                // A name already in play, in any casing, blocks a second login.
                noWorldCollisions = playerGameobjects.Count < 1 || playerGameobjects.All(go => go.Value.Name.ToLower() != username.ToLower());
                // The count is checked again because other logins may have completed since this
                // request arrived.
                if (noWorldCollisions && playerGameobjects.Count < MAX_USERS)
                {
                    Console.WriteLine($"User with id {id} and username {username} was successfully authenticated");

                    ServerChat.I.SendMessageServer(username + " has joined the game!");
                    var gameObject = net.Instantiate(new PlayerBuilder(username), worldScene, clientId);
                    gameObject.AddComponent(new PlayerStorageHandler(this, id, token, clientId));
                    gameObject.AddComponent(new PlayerGameObjectSyncer(net, clientId));
                    gameObject.AddComponent(new PlayerNearbyObjectEnabler());
                    playerGameobjects.Add(clientId, gameObject);

                    // Sends the chat object to the new client only.
                    net.Sync(ServerChat.I.GameObject, clientId);
                    return;
                }
            }
            
            // failed below
            if (!success)
            {
                SendExitReason("The server was unable to authenticate you. Most likely a problem occured at the login server.", clientId);
            }
            else if (!fetched)
            {
                SendExitReason("Your password was wrong.", clientId);
            }
            else if (!noWorldCollisions)
            {
                SendExitReason("Someone else with your username was already logged in to this server.", clientId);
            }
            else
            {
                SendExitReason($"The server was full. ({playerGameobjects.Count}/{MAX_USERS})", clientId);
            }
            
            Console.WriteLine($"Authentication failed, kicking {clientId}");
            net.Kick(clientId);
        }

        public override void OnClosing()
        {
            net.Close();
            
            base.OnClosing();
        }

        public override void OnStart()
        {
            Console.WriteLine("Server started using version vSA1.0");
            // The map is generated before tiles are tagged below, so every "world_tile" found gets
            // a proximity component and starts inactive.
            MapGenerator.Generate(worldScene);

            EnemyZoneManager enemyZoneManager = new GameObject().AddComponent(new EnemyZoneManager(worldScene, net));
            worldScene.AddGameObject(enemyZoneManager.GameObject);
            
            foreach (var tile in worldScene.FindObjectsByTag("world_tile"))
            {
                tile.AddComponent(new OnlyActiveWhileNearPlayer(net));
            }

            net.Instantiate(new ServerChatBuilder(), worldScene, net.id);
        }
    }
}
