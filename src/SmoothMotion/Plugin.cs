namespace SmoothMotion
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Reflection.Emit;
    using BepInEx;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using HarmonyLib;
    using SFQoL;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>
    /// Keeps the game's rigs interpolated at every timescale, switches rigidbodies to interpolation as they spawn, and lets the graphics card queue a single frame while enabled.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "stickfight.smoothmotion";
        public const string Name = "Smooth Motion";
        public const string Version = "1.1.1";

        internal static ConfigEntry<bool> Enabled;
        internal static ManualLogSource Log;

        // The renderer's own queue length, remembered at startup so the toggle can put it back.
        static int gameQueue;

        void Awake()
        {
            Enabled = QolConfig.Enabled(Config, "Smoothing", "Draw players, weapons and props smoothly between physics steps at normal speed (the game only does this in slow motion). Physics is unchanged. Also lets the graphics card queue one frame instead of two, so the picture shows up sooner. Off = the game's own behaviour.");
            QolConfig.DropOld(Config);
            // Read before ApplyQueue changes it, so turning the mod off restores the game's own
            // value.
            gameQueue = QualitySettings.maxQueuedFrames;
            ApplyQueue();
            // Log is set before patching because Spawns.Patch and the transpiler write to it.
            Log = Logger;
            Enabled.SettingChanged += (s, e) => {
                ApplyQueue();
                // Turning the mod on converts rigidbodies that already exist; turning it off
                // leaves converted ones as they are, because ScanAll returns early.
                Spawns.ScanAll();
            };
            Harmony harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            Spawns.Patch(harmony);
            Logger.LogInfo(Name + " " + Version + " loaded (frame queue " + QualitySettings.maxQueuedFrames + ", game's " + gameQueue + ").");
        }

        static void ApplyQueue()
        {
            // Queueing one frame sends input to the screen sooner, in exchange for less slack for
            // the GPU.
            QualitySettings.maxQueuedFrames = Enabled.Value ? 1 : gameQueue;
        }
    }

    /// <summary>
    /// Replaces the time handler's update: the timescale follows pauseTime while paused, else managerTime, with rig interpolation kept on. Every few seconds all rigidbodies are rescanned.
    /// </summary>
    [HarmonyPatch(typeof(TimeHandler), "Update")]
    static class TimePatch
    {
        static readonly AccessTools.FieldRef<TimeHandler, bool> interpolating = AccessTools.FieldRefAccess<TimeHandler, bool>("rigsAreInterpolating");
        const float ScanEvery = 10f;
        static float nextScan;

        static bool Prefix(TimeHandler __instance)
        {
            if(!Plugin.Enabled.Value)
                return true;
            // A pauseTime other than 1 means paused and takes priority; otherwise managerTime sets
            // the scale.
            Time.timeScale = TimeHandler.pauseTime != 1f ? TimeHandler.pauseTime : TimeHandler.managerTime;
            // The game turns rig interpolation on only in slow motion; forcing it here keeps it on
            // at normal speed too.
            interpolating(__instance) = true;
            // Unscaled time keeps the rescan going while the timescale is 0; with ScanEvery at 10,
            // that is at most one full scene scan every 10 seconds.
            if(Time.unscaledTime >= nextScan) {
                nextScan = Time.unscaledTime + ScanEvery;
                Spawns.ScanAll();
            }
            // Returning false skips the game's Update entirely.
            return false;
        }
    }

    /// <summary>
    /// Instead of naming the game's classes, Unity's own instantiate calls are patched: anything one of them creates gets its rigidbodies switched to interpolation. Any spawn path this misses is covered by the periodic scan and the scan on every scene load.
    /// </summary>
    static class Spawns
    {
        static readonly List<Rigidbody> found = new List<Rigidbody>();

        public static void Patch(Harmony h)
        {
            var postfix = new HarmonyMethod(typeof(Spawns), "Spawned");
            int n = 0;
            foreach(var m in typeof(UnityEngine.Object).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                // Methods without an IL body (extern ones) can't be patched, so they are skipped.
                if((m.Name == "Instantiate" || m.Name == "Internal_InstantiateSingle" || m.Name == "Internal_InstantiateSingleWithParent") && m.GetMethodBody() != null) {
                    // Generic overloads with a single parameter are patched closed over UnityEngine.Object.
                    var target = m;
                    if(m.IsGenericMethodDefinition) {
                        // Generic overloads with more than one parameter are skipped, so only a
                        // subset of the generic Instantiate calls gets watched.
                        if(m.GetParameters().Length != 1)
                            continue;
                        target = m.MakeGenericMethod(typeof(UnityEngine.Object));
                    }
                    try {
                        h.Patch(target, postfix: postfix);
                        n++;
                    } catch(Exception e) {
                        // A failed patch is logged and skipped, so the other hooks still get
                        // installed.
                        Plugin.Log.LogWarning("Couldn't watch " + m + ": " + e.Message);
                    }
                }
            }
            // A newly loaded scene's rigidbodies weren't created through Instantiate, so they are
            // caught by a scan instead.
            SceneManager.sceneLoaded += (s, mode) => ScanAll();
            Plugin.Log.LogInfo("Watching " + n + " spawn methods for new rigidbodies.");
        }

        static void Spawned(UnityEngine.Object __result)
        {
            if(!Plugin.Enabled.Value || __result == null)
                return;
            // Instantiate can return either a GameObject or a Component; both are reduced to a
            // GameObject, and any other object type is ignored.
            var go = __result as GameObject;
            if(go == null) {
                var c = __result as Component;
                if(c == null)
                    return;
                go = c.gameObject;
            }
            // Inactive children are included. The shared list is refilled by this call, which is
            // why it is cleared afterwards rather than allocated each time.
            go.GetComponentsInChildren(true, found);
            for(int i = 0; i < found.Count; i++) {
                // Only None is changed, so a rigidbody the game set to Extrapolate keeps that
                // setting.
                if(found[i].interpolation == RigidbodyInterpolation.None) {
                    found[i].interpolation = RigidbodyInterpolation.Interpolate;
                }
            }
            found.Clear();
        }

        public static void ScanAll()
        {
            if(!Plugin.Enabled.Value)
                return;
            // FindObjectsOfType returns active objects only; inactive rigidbodies are left for
            // Spawned or a later scan.
            var all = UnityEngine.Object.FindObjectsOfType<Rigidbody>();
            for(int i = 0; i < all.Length; i++) {
                if(all[i].interpolation == RigidbodyInterpolation.None) {
                    all[i].interpolation = RigidbodyInterpolation.Interpolate;
                }
            }
        }
    }
}
