/*
 * Checks the SmoothMotion plug-in against the game classes it patches: loading and its config, the
 * on/off setting, the time handler, spawned and loaded bodies, and the balance, rotation and
 * pickup patches. Every test shares the one Host. Its constructor switches the plug-in on and sets
 * both time factors back to 1, so each test starts from the same state whatever the previous test
 * left behind. Several tests switch the plug-in off and rely on that reset.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace SmoothMotion.Tests
{
    [Collection("Host")]
    public class PluginTests
    {
        readonly Host host;

        public PluginTests(Host host)
        {
            this.host = host;
            // Setting Value saves the config and fires SettingChanged, so this also undoes any
            // queue or scene change an earlier test made by switching the plug-in off.
            Plugin.Enabled.Value = true;
            TimeHandler.pauseTime = TimeHandler.managerTime = 1f;
        }

        /// <summary>
        /// The file's Enabled = false survives loading, while the old Frames Queue setting is gone
        /// from the file. The file's Save writes unbound settings back, so the plug-in must drop
        /// that one itself. Because the plug-in is off, the queue stays at the game's 2.
        /// </summary>
        [Fact]
        public void LoadHonoursTheFileDropsOldSettingsAndPatches()
        {
            Assert.Contains("Enabled = false", host.FileAtLoad);
            Assert.DoesNotContain("Queue", host.FileAtLoad);
            Assert.DoesNotContain("[Frames]", host.FileAtLoad);
            Assert.Equal(2, host.QueueAtLoad);
            Assert.Contains("Smooth Motion 1.1.1 loaded (frame queue 2, game's 2).", host.Log);
            Assert.Contains("Pickup hover ray from the physics pose (1 reads).", host.Log);
            // Each patched method must list the plug-in's GUID among its Harmony owners, including
            // the one-argument Instantiate overload.
            foreach(var patched in new[] { AccessTools.Method(typeof(TimeHandler), "Update"), AccessTools.Method(typeof(Balance), "StayBalanced"), AccessTools.Method(typeof(Rotation), "Update"), AccessTools.Method(typeof(WeaponPickUp), "Update"), AccessTools.Method(typeof(UnityEngine.Object), "Instantiate", new[] { typeof(UnityEngine.Object) }) })
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(patched).Owners);
        }

        /// <summary>
        /// Switching off leaves the queue at 2. Switching on sets it to 1 and turns a body that
        /// already exists to Interpolate. The setter's save then puts Enabled = true in the file.
        /// </summary>
        [Fact]
        public void ToggleSetsTheQueueAndConvertsTheScene()
        {
            Plugin.Enabled.Value = false;
            Assert.Equal(2, QualitySettings.maxQueuedFrames);
            Rigidbody rb = Make.Body("crate");
            Plugin.Enabled.Value = true;
            Assert.Equal(1, QualitySettings.maxQueuedFrames);
            Assert.Equal(RigidbodyInterpolation.Interpolate, rb.interpolation);
            Assert.Contains("Enabled = true", File.ReadAllText(host.ConfigPath));
        }

        /// <summary>
        /// With pause 0.2 and manager 0.5 the timescale is 0.2, not the game's product of 0.1. Once
        /// pause is back to 1, it is 0.5. With manager time at 1 the rigs still count as
        /// interpolating, while the plug-in is on.
        /// </summary>
        [Fact]
        public void TimeHandlerFollowsPauseThenManagerTimeAndRescans()
        {
            var handler = new GameObject("time").AddComponent<TimeHandler>();
            var interpolating = AccessTools.FieldRefAccess<TimeHandler, bool>("rigsAreInterpolating");
            TimeHandler.managerTime = 0.5f;
            TimeHandler.pauseTime = 0.2f;
            Make.Frame(100f);
            handler.Update();
            Assert.Equal(0.2f, Time.timeScale);
            TimeHandler.pauseTime = 1f;
            handler.Update();
            Assert.Equal(0.5f, Time.timeScale);
            TimeHandler.managerTime = 1f;
            handler.Update();
            Assert.True(interpolating(handler));

            // A body made after the last scan is still None after an Update 5 seconds later, and
            // is converted by the Update after another 5 seconds.
            Rigidbody late = Make.Body("late");
            Make.Frame(5f);
            handler.Update();
            Assert.Equal(RigidbodyInterpolation.None, late.interpolation);
            Make.Frame(5f);
            handler.Update();
            Assert.Equal(RigidbodyInterpolation.Interpolate, late.interpolation);

            // While the plug-in is off, the game's own rule returns: 0.5 × 0.2 = 0.1, and no
            // interpolation at manager time 1.
            Plugin.Enabled.Value = false;
            TimeHandler.managerTime = 0.5f;
            TimeHandler.pauseTime = 0.2f;
            handler.Update();
            Assert.Equal(0.1f, Time.timeScale, 5);
            TimeHandler.managerTime = 1f;
            handler.Update();
            Assert.False(interpolating(handler));
        }

        /// <summary>
        /// The copy's body and its inactive child become Interpolate, and the child set to
        /// Extrapolate keeps it. The prefab itself stays None. Instantiating the Rigidbody directly
        /// also gives a converted copy, but not while the plug-in is off.
        /// </summary>
        [Fact]
        public void SpawnsAndSceneLoadsInterpolate()
        {
            Rigidbody prefab = Make.Body("prefab");
            Rigidbody hidden = Make.Body("hidden", parent: prefab.transform);
            hidden.gameObject.SetActive(false);
            Make.Body("thrown", RigidbodyInterpolation.Extrapolate, prefab.transform);

            GameObject copy = UnityEngine.Object.Instantiate(prefab.gameObject);
            var found = new System.Collections.Generic.List<Rigidbody>();
            copy.GetComponentsInChildren(true, found);
            Assert.Equal(new[] { RigidbodyInterpolation.Interpolate, RigidbodyInterpolation.Interpolate, RigidbodyInterpolation.Extrapolate }, found.ConvertAll(r => r.interpolation));
            Assert.Equal(RigidbodyInterpolation.Interpolate, UnityEngine.Object.Instantiate(prefab).interpolation);
            Assert.Equal(RigidbodyInterpolation.None, prefab.interpolation);

            Plugin.Enabled.Value = false;
            Assert.Equal(RigidbodyInterpolation.None, UnityEngine.Object.Instantiate(prefab).interpolation);
            Plugin.Enabled.Value = true;

            Rigidbody loaded = Make.Body("loaded");
            Rigidbody asleep = Make.Body("asleep");
            asleep.gameObject.SetActive(false);
            // A scene load converts bodies on active objects only.
            SceneManager.LoadScene("arena");
            Assert.Equal(RigidbodyInterpolation.Interpolate, loaded.interpolation);
            Assert.Equal(RigidbodyInterpolation.None, asleep.interpolation);
        }

        /// <summary>
        /// Legs are tilted about the z axis. The balance force is 2, and the player walks unless a
        /// test sets Flinging.
        /// </summary>
        static Balance Player(float leftTilt, float rightTilt)
        {
            var go = new GameObject("player");
            var balance = go.AddComponent<Balance>();
            balance.info = go.AddComponent<CharacterInformation>();
            balance.balanceForce = 2f;
            balance.leftLeg = Make.Body("leftLeg");
            balance.rightLeg = Make.Body("rightLeg");
            balance.leftKnee = Make.Body("leftKnee");
            balance.rightKnee = Make.Body("rightKnee");
            balance.leftLeg.rotation = Quaternion.AngleAxis(leftTilt, Vector3.forward);
            balance.rightLeg.rotation = Quaternion.AngleAxis(rightTilt, Vector3.forward);
            return balance;
        }

        /// <summary>
        /// Traced: lean = −sin 10° + sin 40° ≈ 0.469. Only the knee of the more upright leg is
        /// pushed, along x. Flinging adds the factor 1.5, giving about 0.469 × 6 ≈ 2.81. The 0.01
        /// is the frame time and the 0.02 is the fixedDeltaTime that AddForce multiplies in.
        /// </summary>
        [Fact]
        public void BalancePushesTheUprightKneeByTheLean()
        {
            Make.Frame(0.01f);
            Balance balance = Player(10f, -40f);
            balance.info.paceState = Limb.PaceState.Flinging;
            balance.Update();
            double lean = -Math.Sin(10 * Math.PI / 180) + Math.Sin(40 * Math.PI / 180);
            Assert.Equal(lean * 10000 * 2 * 1.5 * 0.01 * 0.02, balance.leftKnee.velocity.x, 4);
            Assert.Equal(0f, balance.leftKnee.velocity.y, 5);
            Assert.Equal(Vector3.zero, balance.rightKnee.velocity);

            // Walking, with the tilts swapped: the right knee gets the same lean without the 1.5,
            // about 1.88.
            balance = Player(-40f, 10f);
            balance.Update();
            Assert.Equal(lean * 10000 * 2 * 0.01 * 0.02, balance.rightKnee.velocity.x, 4);
            Assert.Equal(Vector3.zero, balance.leftKnee.velocity);

            // With a leg missing, the knee gets the game's straight lift of 2 × 0.02 = 0.04 on y.
            balance.leftLeg = null;
            balance.Update();
            Assert.Equal(2f * 0.02f, balance.leftKnee.velocity.y, 5);
        }

        /// <summary>
        /// The hip is turned 90° about y. An x scale of 2 gives a factor of 5: 0.01 × 3 × 5 × 0.02
        /// = 0.003. The turn is positive even though the player looks right.
        /// </summary>
        [Fact]
        public void RotationTurnsTheHipScaledByFrameTimeAndXScale()
        {
            Make.Frame(0.01f);
            var rotation = new GameObject("player").AddComponent<Rotation>();
            rotation.lookingRight = true;
            rotation.rotationForce = 3f;
            rotation.hip = Make.Body("hip");
            rotation.hip.rotation = Quaternion.AngleAxis(90f, Vector3.up);
            rotation.hip.transform.localScale = new Vector3(2f, 1f, 1f);
            rotation.Update();
            Assert.Equal(0.01f * 3f * 5f * 0.02f, rotation.hip.angularVelocity.y, 5);

            rotation.hip.angularVelocity = Vector3.zero;
            // An x scale of 0 gives a factor of 10, so the turn is 0.006.
            rotation.hip.transform.localScale = new Vector3(0f, 1f, 1f);
            rotation.Update();
            Assert.Equal(0.01f * 3f * 10f * 0.02f, rotation.hip.angularVelocity.y, 5);

            // Without a hip, the player's own body gets the game's −3 × 0.02, with no frame time
            // or scale applied.
            rotation.hip = null;
            Rigidbody own = rotation.gameObject.AddComponent<Rigidbody>();
            rotation.Update();
            Assert.Equal(-3f * 0.02f, own.angularVelocity.y, 5);
        }

        /// <summary>
        /// For an interpolating body, the ray starts at rb.position (x = 2). It starts at the
        /// transform (x = 1) once interpolation is None, or while the plug-in is off.
        /// </summary>
        [Fact]
        public void PickupRayStartsAtThePhysicsPose()
        {
            Rigidbody rb = Make.Body("weapon", RigidbodyInterpolation.Interpolate);
            var pickup = rb.gameObject.AddComponent<WeaponPickUp>();
            rb.transform.position = new Vector3(1f, 0f, 0f);
            rb.position = new Vector3(2f, 0f, 0f);
            pickup.Update();
            Assert.Equal(2f, pickup.rayOrigin.x);

            rb.interpolation = RigidbodyInterpolation.None;
            pickup.Update();
            Assert.Equal(1f, pickup.rayOrigin.x);

            rb.interpolation = RigidbodyInterpolation.Interpolate;
            Plugin.Enabled.Value = false;
            pickup.Update();
            Assert.Equal(1f, pickup.rayOrigin.x);
        }
    }
}
