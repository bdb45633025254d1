/*
 * Once a second, finds proximity-switched objects within 35 units of this player and compares them
 * with the previous pass. Objects that have left the range are deregistered and newly reached ones
 * are registered, so each OnlyActiveWhileNearPlayer counts the players near it. When this
 * component is removed, every object it still holds is deregistered so the object can switch off.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VikingEngine;

namespace Server
{
    class PlayerNearbyObjectEnabler : Component
    {
        private const float ActiveRange = 35;
        private const float UpdateInterval = 1;

        /// <summary>
        /// Objects registered on the last pass; each new scan is compared against this list, and it
        /// is also used for cleanup on removal.
        /// </summary>
        private List<OnlyActiveWhileNearPlayer> previouslyActive = new List<OnlyActiveWhileNearPlayer>();

        public override void Start()
        {
            StartCoroutine(SetActiveCoroutine());
            base.Start();
        }

        IEnumerator SetActiveCoroutine()
        {
            yield return new WaitSeconds(UpdateInterval);

            while (true)
            {
                // get all objects within range of player
                var activeObjects = GameObject.Scene.FindGameObjectsWithinDistance(GameObject.Transform, ActiveRange, OnlyActiveWhileNearPlayer.tag)
                    .Where(go => go.GetComponent<OnlyActiveWhileNearPlayer>() != null)
                    .Select(go => go.GetComponent<OnlyActiveWhileNearPlayer>())
                    .ToList();

                // remove previouslyActive objects if they are too far away
                foreach (var activeObject in previouslyActive)
                {
                    if (!activeObjects.Contains(activeObject))
                    {
                        activeObject.DeregisterPlayer(this);
                    }
                }
                // add additional within range objects
                foreach (var activeObject in activeObjects)
                {
                    if (!previouslyActive.Contains(activeObject))
                    {
                        activeObject.RegisterPlayer(this);
                    }
                }

                // The new scan becomes the baseline for the next pass.
                previouslyActive = activeObjects;

                yield return new WaitSeconds(UpdateInterval);
            }
        }

        public override void BeforeRemoved()
        {
            // Without this, objects near a departing player would keep a registration that never
            // ends and would stay active.
            foreach (var activeObject in previouslyActive)
            {
                activeObject.DeregisterPlayer(this);
            }
            base.BeforeRemoved();
        }
    }
}
