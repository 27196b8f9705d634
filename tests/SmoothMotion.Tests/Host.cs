/*
 * Does BepInEx's part once for the whole SmoothMotion test run. It makes a temporary working
 * directory holding an older config file, then adds the plug-in to a GameObject while console
 * output is captured. The log, the file text and the frame queue right after loading are kept for
 * the tests. The tests receive them through the Host collection and run one at a time, since they
 * change shared static state.
 */
using System;
using System.IO;
using SmoothMotion;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmoothMotion.Tests
{
    /// <summary>Does BepInEx's part once for the whole run: a config file of an older version, then the plug-in created on a GameObject.</summary>
    public sealed class Host
    {
        public readonly string ConfigPath;
        public readonly string Log;
        public readonly string FileAtLoad;
        public readonly int QueueAtLoad;

        public Host()
        {
            string dir = Path.Combine(Path.GetTempPath(), "smoothmotion-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            // The plug-in base class builds its config path from the current directory, so this
            // points the plug-in's file here.
            Directory.SetCurrentDirectory(dir);
            ConfigPath = Path.Combine(dir, "BepInEx", "config", Plugin.Guid + ".cfg");
            // Enabled is off and an old Frames Queue setting is present. The load test expects the
            // first to be kept and the second dropped.
            File.WriteAllText(ConfigPath, "[Smoothing]\nEnabled = false\n\n[Frames]\n# from 1.0\nQueue = 3\n");
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // The log source writes to the console, so swapping Console.Out captures the load
            // messages. The finally block restores the console even if loading throws.
            Console.SetOut(output);
            try {
                new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            } finally {
                Console.SetOut(console);
            }
            Log = output.ToString();
            FileAtLoad = File.ReadAllText(ConfigPath);
            QueueAtLoad = QualitySettings.maxQueuedFrames;
        }
    }

    [CollectionDefinition("Host")]
    public sealed class HostCollection : ICollectionFixture<Host>
    {
    }

    static class Make
    {
        public static Rigidbody Body(string name, RigidbodyInterpolation interpolation = RigidbodyInterpolation.None, Transform parent = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rb = go.AddComponent<Rigidbody>();
            rb.interpolation = interpolation;
            return rb;
        }

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
        }
    }
}
