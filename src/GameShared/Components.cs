/*
 * Components for player stats, enemy level and server-wide chat; ServerChat reaches the network
 * manager through its object's NetworkComponent and sends receive_message calls whose data marks
 * the type as server.
 */
using System;
using System.Linq;
using VikingEngine;
using VikingEngine.Network.Components;
using VikingEngine.Network.Manager;
using static JsonHelper.Json;

namespace GameShared.Components
{
    public class PlayerStats : Component
    {
        public int Gold;
        public int Hp;
        public string WeaponId;
        public string ArmorId;
        public readonly int MaxHp = 100;
    }

    public class EnemyBehavior : Component
    {
        public int Level;
    }

    public class ServerChat : Component
    {
        public static ServerChat I { get; private set; }

        public ServerChat()
        {
            I = this;
        }

        private NetworkManagerServer Net => GameObject.GetComponent<NetworkComponent>().Manager;

        public void SendMessageServer(string message)
        {
            SendMessageServer(message, Net.Connections.Select(c => c.id).ToArray());
        }

        public void SendMessageServer(string message, params Guid[] clientIds)
        {
            Net.InvokeFunc("receive_message", Make("type", "server", "message", message), clientIds);
        }
    }
}
