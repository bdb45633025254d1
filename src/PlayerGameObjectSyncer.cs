/*
 * Limits each player's client view to tagged "auto_sync" objects near that player. Once a second
 * it desyncs known objects farther than 40 units and syncs newly found ones within 30, so an
 * object between 30 and 40 units away keeps its current state instead of flickering. Every 60
 * seconds it also resends every object the connection already has. Both coroutines look up the
 * connection once, when they start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VikingEngine;
using VikingEngine.Network;
using VikingEngine.Network.Components;
using VikingEngine.Network.Manager;

namespace Server
{
    class PlayerGameObjectSyncer : Component
    {
        private NetworkManagerServer net;
        private Guid clientId;

        private const float DesyncRange = 40;
        private const float SyncRange = 30;
        private const float SyncInterval = 1;
        private const float ResyncInterval = 60;
        
        public PlayerGameObjectSyncer(NetworkManagerServer net, Guid clientId)
        {
            this.net = net;
            this.clientId = clientId;
        }

        public override void Start()
        {
            StartCoroutine(SyncCoroutine());

            StartCoroutine(ResyncSynced());
            base.Start();
        }

        IEnumerator ResyncSynced()
        {
            var connection = net.Connections.FirstOrDefault(c => c.id == clientId);

            while (true) // resync every so often
            {
                yield return new WaitSeconds(ResyncInterval);

                List<GameObject> ownedGos = new List<GameObject>();
                // Iterates a copy of the components and collects each game object once, since one
                // object can hold several network components.
                foreach (var networkComponent in connection.components.ToArray())
                {
                    if (!ownedGos.Contains(networkComponent.GameObject))
                    {
                        ownedGos.Add(networkComponent.GameObject);
                    }
                }

                foreach (var gameObject in ownedGos)
                {
                    net.Sync(gameObject, clientId);
                }
            }
        }

        IEnumerator SyncCoroutine()
        {
            var connection = net.Connections.FirstOrDefault(c => c.id == clientId);

            while (true)
            {
                List<GameObject> synced = new List<GameObject>();
                List<GameObject> unsynced = new List<GameObject>();

                #region Not in range of player -> desync
                // Objects already known to the client come from this connection's network
                // components. Each object is classed once, even if it has several components.
                foreach (var networkComponent in connection.components.ToArray())
                {
                    if (!networkComponent.GameObject.HasTag("auto_sync"))
                    {
                        continue;
                    }
                    if (unsynced.Contains(networkComponent.GameObject))
                    {
                        continue;
                    }
                    if (synced.Contains(networkComponent.GameObject))
                    {
                        continue;
                    }

                    // Compares squared distances (1600 for 40 units) to avoid a square root.
                    if (Vector2.DistanceSqr(networkComponent.GameObject.Transform.Position, GameObject.Transform.Position) > (DesyncRange * DesyncRange))
                    {
                        unsynced.Add(networkComponent.GameObject);
                        continue;
                    }

                    synced.Add(networkComponent.GameObject);
                }

                foreach (var gameObject in unsynced)
                {
                    net.Desync(gameObject, clientId);
                }
                #endregion
                #region Nearby players
                List<GameObject> nearby = new List<GameObject>();

                // Skipping objects already classed means only objects new to this client are
                // synced. An object already known at 35 units stays as it is, while a new one at
                // 35 units waits until it comes within 30.
                foreach (var gameObject in GameObject.Scene.FindGameObjectsWithinDistance(GameObject.Transform, SyncRange, "auto_sync"))
                {
                    if (unsynced.Contains(gameObject))
                    {
                        continue;
                    }
                    if (synced.Contains(gameObject))
                    {
                        continue;
                    }

                    nearby.Add(gameObject);
                }

                foreach (var gameObject in nearby)
                {
                    net.Sync(gameObject, clientId);
                }
                #endregion
                // The first check runs as soon as the coroutine starts; later checks run once per
                // second.
                yield return new WaitSeconds(SyncInterval);
            }
        }
    }
}
