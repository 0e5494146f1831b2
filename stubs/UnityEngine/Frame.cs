// Stand-in for the Unity engine: the frame loop, coroutines, Time, Application, Screen and Debug.
// The host runs frames with PlayerLoop.RunFrame(deltaTime); each frame: input, pending scene loads,
// Start, Update, coroutines, LateUpdate, layout, then pending Destroy calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();

        internal static void QueueDestroy(Object obj, float at) => destroyQueue.Add((obj, at));

        // Runs one frame of deltaTime seconds (unscaled).
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            InputSystem.InputSystem.Update();
            SceneManager.RunPending();
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.destroyed && !mb.started && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    if (Lifecycle.Send(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
                }
            Each("Update");
            foreach (MonoBehaviour mb in behaviours.ToArray())
                foreach (Coroutine c in mb.coroutines.ToArray()) c.Step();
            Each("LateUpdate");
            Canvas.ForceUpdateCanvases();
            foreach ((Object obj, float at) in destroyQueue.ToArray())
                if (at <= Time.time) { destroyQueue.Remove((obj, at)); if (!obj.destroyed) obj.DestroyNow(); }
        }

        static void Each(string message)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.destroyed && mb.isActiveAndEnabled && mb.started) Lifecycle.Send(mb, message);
        }

        internal static void Quit()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.destroyed && mb.gameObject.activeInHierarchy) Lifecycle.Send(mb, "OnApplicationQuit");
            SceneManager.UnloadEverything();
            foreach ((Object obj, float _) in destroyQueue.ToArray()) if (!obj.destroyed) obj.DestroyNow();
            destroyQueue.Clear();
        }
    }

    // Moves on once a frame, after Update; nothing the plug-in's routines yield asks to wait longer.
    public sealed partial class Coroutine
    {
        readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        int steppedFrame = -1;
        bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        internal void Stop() { done = true; owner.coroutines.Remove(this); }

        internal void Step()
        {
            if (done || steppedFrame == Time.frameCount) return;
            steppedFrame = Time.frameCount;
            bool moved;
            try { moved = routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); Stop(); return; }
            if (!moved) Stop();
        }
    }

    public partial class AsyncOperation { }

    public static partial class Time
    {
        /// <summary>
        /// This stopwatch starts when Time is first used. realtimeSinceStartupAsDouble therefore
        /// counts from then, not from player start as in Unity.
        /// </summary>
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static int frameCount { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt;
            // deltaTime and time always equal the unscaled values here, as if timeScale stayed 1,
            // whereas Unity scales them by Time.timeScale.
            deltaTime = dt; time += dt;
        }
    }

    public static partial class Application
    {
        // Set by the host: the game's data folder (<Game>_Data).
        public static string dataPath { get; set; } = "";
        public static string unityVersion => "2022.3.60f1";
        // URLs the plug-in asked to open are recorded; nothing is opened.
        public static readonly List<string> OpenedURLs = new List<string>();
        public static void OpenURL(string url) => OpenedURLs.Add(url);

        // Sends OnApplicationQuit to the behaviours, then unloads every object, as the engine does on exit.
        public static void Quit()
        {
            PlayerLoop.Quit();
        }
    }

    public static partial class Screen
    {
        /// <summary>
        /// This stub fixes the size at 1920 by 1080, and safeArea covers all of it, whereas Unity
        /// reports the real screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static Rect safeArea => new Rect(0, 0, width, height);
    }

    public static partial class Debug
    {
        static void Write(string type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine($"[Unity {type}] {text}");
        }
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);
    }
}
