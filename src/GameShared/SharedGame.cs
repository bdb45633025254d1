/*
 * A game whose single world scene is registered at construction, plus a shared spawn point and the
 * result codes for messages.
 */
using VikingEngine;

namespace GameShared
{
    public class SharedGame : Game
    {
        public static Vector2 SpawnPoint = new Vector2(75, 75);

        public readonly Scene worldScene = new Scene();

        public SharedGame()
        {
            scenes.Add(worldScene);
        }
    }

    public enum MessageResponse
    {
        Ok,
        RequestFailed,
        Self,
        UserDoesntExist,
        RecipientNotOnline
    }
}
