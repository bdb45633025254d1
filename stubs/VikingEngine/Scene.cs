// Stand-in for the VikingEngine scene graph: objects, components and coroutines stepped in loop time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace VikingEngine
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static float DistanceSqr(Vector2 a, Vector2 b)
        {
            return (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);
        }
    }

    public class Transform
    {
        public Vector2 Position;
    }

    public class WaitSeconds
    {
        public readonly float seconds;

        public WaitSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class Scene
    {
        private readonly List<GameObject> gameObjects = new List<GameObject>();

        public GameObject[] GameObjects => gameObjects.ToArray();

        public void AddGameObject(GameObject gameObject)
        {
            gameObject.Scene = this;
            gameObjects.Add(gameObject);
        }

        public void RemoveGameObject(GameObject gameObject)
        {
            if (gameObjects.Remove(gameObject))
            {
                gameObject.Scene = null;
                foreach (var component in gameObject.AllComponents)
                {
                    component.BeforeRemoved();
                }
            }
        }

        public GameObject[] FindObjectsByTag(string tag)
        {
            return gameObjects.Where(go => go.HasTag(tag)).ToArray();
        }

        public GameObject[] FindGameObjectsWithinDistance(Transform transform, float distance, string tag)
        {
            return gameObjects.Where(go => go.HasTag(tag)
                && Vector2.DistanceSqr(go.Transform.Position, transform.Position) <= distance * distance).ToArray();
        }

        public void Update(float seconds)
        {
            foreach (var gameObject in GameObjects)
            {
                gameObject.Update(this, seconds);
            }
        }
    }

    public class GameObject
    {
        public readonly Guid Id = Guid.NewGuid();
        public string Name = "";
        public Scene Scene { get; internal set; }
        public readonly Transform Transform = new Transform();
        public bool Active = true;
        private readonly HashSet<string> tags = new HashSet<string>();
        private readonly List<Component> components = new List<Component>();

        public Component[] AllComponents => components.ToArray();
        public IEnumerable<string> Tags => tags;

        public void AddTag(string tag)
        {
            tags.Add(tag);
        }

        public bool HasTag(string tag)
        {
            return tags.Contains(tag);
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T AddComponent<T>(T component) where T : Component
        {
            component.GameObject = this;
            components.Add(component);
            return component;
        }

        internal void Update(Scene scene, float seconds)
        {
            foreach (var component in AllComponents)
            {
                if (!Active || Scene != scene)
                {
                    return;
                }
                component.Update(seconds);
            }
        }
    }

    public abstract class Component
    {
        private class Coroutine
        {
            public IEnumerator routine;
            public float wait;
        }

        private bool started;
        private readonly List<Coroutine> coroutines = new List<Coroutine>();

        public GameObject GameObject { get; internal set; }

        public virtual void Start()
        {
        }

        public virtual void BeforeRemoved()
        {
        }

        public void StartCoroutine(IEnumerator routine)
        {
            coroutines.Add(new Coroutine { routine = routine });
        }

        internal void Update(float seconds)
        {
            if (!started)
            {
                started = true;
                Start();
            }

            foreach (var coroutine in coroutines.ToArray())
            {
                coroutine.wait -= seconds;
                if (coroutine.wait > 0 || !GameObject.Active || GameObject.Scene == null)
                {
                    continue;
                }
                if (!coroutine.routine.MoveNext())
                {
                    coroutines.Remove(coroutine);
                    continue;
                }
                coroutine.wait = coroutine.routine.Current is WaitSeconds waitSeconds ? waitSeconds.seconds : 0;
            }
        }
    }
}
