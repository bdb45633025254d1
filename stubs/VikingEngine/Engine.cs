// Stand-in for the VikingEngine game engine: a plain headless loop, just enough for the server to run.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VikingEngine
{
    public static class Engine
    {
        public static HeadlessEngineProvider I { get; private set; }

        public static void SetEngineProvider(HeadlessEngineProvider provider)
        {
            I = provider;
        }

        public static void LetTheFunBegin(Game game)
        {
            var stop = new ManualResetEventSlim();
            Action<PosixSignalContext> onSignal = context =>
            {
                context.Cancel = true;
                stop.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
            {
                game.OnStart();
                I.Run(game, stop);
                game.OnClosing();
            }
        }

        public static Thread NewSafeThread(Action action)
        {
            return new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }) { IsBackground = true };
        }
    }

    public class HeadlessEngineProvider
    {
        private readonly int ticksPerSecond;
        private readonly ConcurrentQueue<Action> dispatched = new ConcurrentQueue<Action>();

        public HeadlessEngineProvider(int ticksPerSecond)
        {
            this.ticksPerSecond = ticksPerSecond;
        }

        public void Dispatch(Action action)
        {
            dispatched.Enqueue(action);
        }

        public void Tick(Game game, float seconds)
        {
            while (dispatched.TryDequeue(out var action))
            {
                action();
            }

            foreach (var scene in game.scenes)
            {
                scene.Update(seconds);
            }
        }

        internal void Run(Game game, ManualResetEventSlim stop)
        {
            var watch = Stopwatch.StartNew();
            while (!stop.Wait(1000 / ticksPerSecond))
            {
                Tick(game, (float)watch.Elapsed.TotalSeconds);
                watch.Restart();
            }
        }
    }

    public abstract class Game
    {
        public readonly List<Scene> scenes = new List<Scene>();

        public virtual void OnStart()
        {
        }

        public virtual void OnClosing()
        {
        }
    }

    public static class Rng
    {
        public static T RandomElement<T>(T[] array)
        {
            return array[Random.Shared.Next(array.Length)];
        }
    }

    public static class Extensions
    {
        public static DirectoryInfo SubDir(this DirectoryInfo dir, string name)
        {
            return new DirectoryInfo(Path.Combine(dir.FullName, name));
        }

        public static FileInfo SubFile(this DirectoryInfo dir, string name)
        {
            return new FileInfo(Path.Combine(dir.FullName, name));
        }

        public static string CalculateSHA512(this string text)
        {
            return Convert.ToHexStringLower(SHA512.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
