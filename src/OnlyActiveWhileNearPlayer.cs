/*
 * Keeps a world object inactive unless at least one player enabler has registered it, tracking the
 * registrations in a list. The first registration activates and syncs the object, and removing the
 * last one deactivates it and syncs it again. Start tags the object so enablers can find it by
 * distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VikingEngine;
using VikingEngine.Network.Manager;

namespace Server
{
    class OnlyActiveWhileNearPlayer : Component
    {
        public const string tag = "only_active_while_near_player";

        private NetworkManagerServer server;
        private List<PlayerNearbyObjectEnabler> players = new List<PlayerNearbyObjectEnabler>();

        public OnlyActiveWhileNearPlayer(NetworkManagerServer server)
        {
            this.server = server;
        }

        public override void Start()
        {
            GameObject.AddTag(tag);
            GameObject.Active = false;
            base.Start();
        }

        public void RegisterPlayer(PlayerNearbyObjectEnabler player)
        {
            // A repeated registration is ignored, so each player counts once.
            if (players.Contains(player))
            {
                return;
            }

            players.Add(player);

            if (!GameObject.Active)
            {
                GameObject.Active = true;
                server.Sync(GameObject);
            }
        }

        public void DeregisterPlayer(PlayerNearbyObjectEnabler player)
        {
            players.Remove(player);

            if (GameObject.Active && players.Count < 1)
            {
                GameObject.Active = false;
                server.Sync(GameObject);
            }
        }
    }
}
