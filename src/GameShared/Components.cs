using System;
using System.Linq;
using VikingEngine;
using VikingEngine.Network.Components;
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

        public void SendMessageServer(string message)
        {
            var net = GameObject.GetComponent<NetworkComponent>().Manager;
            SendMessageServer(message, net.Connections.Select(c => c.id).ToArray());
        }

        public void SendMessageServer(string message, params Guid[] clientIds)
        {
            var net = GameObject.GetComponent<NetworkComponent>().Manager;
            net.InvokeFunc("receive_message", Make("type", "server", "message", message), clientIds);
        }
    }
}
