/*
 * Replaces three per-frame game routines with Harmony patches that act only while the mod setting
 * is on. Each prefix returns true to run the game's own method when the setting is off or a needed
 * reference is null. Otherwise it applies its own force and returns false to skip the original.
 * The balance and rotation forces are multiplied by Time.deltaTime, so they follow the real frame
 * time. The pickup transpiler redirects position reads to the physics pose, because an
 * interpolated transform is drawn between physics steps.
 */
namespace SmoothMotion
{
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
/// Balance.StayBalanced: pushes the knee of the more upright leg along the legs' horizontal lean, scaled by the real frame time.
/// </summary>
[HarmonyPatch(typeof(Balance), "StayBalanced")]
static class BalancePatch
{
    static readonly AccessTools.FieldRef<Balance, CharacterInformation> info = AccessTools.FieldRefAccess<Balance, CharacterInformation>("info");
    static readonly AccessTools.FieldRef<Balance, Rigidbody> leftKnee = AccessTools.FieldRefAccess<Balance, Rigidbody>("leftKnee");
    static readonly AccessTools.FieldRef<Balance, Rigidbody> rightKnee = AccessTools.FieldRefAccess<Balance, Rigidbody>("rightKnee");
    static readonly AccessTools.FieldRef<Balance, Rigidbody> leftLeg = AccessTools.FieldRefAccess<Balance, Rigidbody>("leftLeg");
    static readonly AccessTools.FieldRef<Balance, Rigidbody> rightLeg = AccessTools.FieldRefAccess<Balance, Rigidbody>("rightLeg");

    static bool Prefix(Balance __instance)
    {
        if(!Plugin.Enabled.Value)
            return true;
        Rigidbody ll = leftLeg(__instance), rl = rightLeg(__instance);
        if(ll == null || rl == null)
            return true;
        Vector3 leftUp = ll.rotation * Vector3.up;
        Vector3 rightUp = rl.rotation * Vector3.up;
        // The knee of the leg whose up axis is nearer world up gets the push. Equal angles pick
        // the right knee, since the comparison is strict.
        Rigidbody knee = Vector3.Angle(leftUp, Vector3.up) < Vector3.Angle(rightUp, Vector3.up) ? leftKnee(__instance) : rightKnee(__instance);
        if(knee == null)
            return true;
        // The y part is removed so only the horizontal lean is left. For example, leftUp (0.5,
        // 0.87, 0) plus rightUp (0.3, 0.95, 0) gives a lean of (0.8, 0, 0). Upright legs give
        // zero, and then no force is added.
        Vector3 lean = leftUp + rightUp;
        lean.y = 0f;
        float fling = info(__instance).paceState == Limb.PaceState.Flinging ? 1.5f : 1f;
        // Acceleration mode ignores the knee's mass. A flinging pace makes the push 1.5 times
        // stronger.
        knee.AddForce(lean * 10000f * __instance.balanceForce * fling * Time.deltaTime, ForceMode.Acceleration);
        return false;
    }
}

/// <summary>
/// Rotation.Update: turns the hip toward the side it looks at, with a torque scaled by the real frame time.
/// </summary>
[HarmonyPatch(typeof(Rotation), "Update")]
static class RotationPatch
{
    static readonly AccessTools.FieldRef<Rotation, Rigidbody> hip = AccessTools.FieldRefAccess<Rotation, Rigidbody>("hip");

    static bool Prefix(Rotation __instance)
    {
        if(!Plugin.Enabled.Value)
            return true;
        Rigidbody body = hip(__instance);
        if(body == null)
            return true;
        Vector3 target = body.position + (__instance.lookingRight ? Vector3.forward : Vector3.back) * 10f;
        Vector3 local = Quaternion.Inverse(body.rotation) * (target - body.position);
        float lossy = body.transform.lossyScale.x;
        // The hip's x scale is divided out, falling back to 1 when it is zero so the division
        // never fails. The torque opposes the sideways offset of the target.
        float side = local.x / (lossy != 0f ? lossy : 1f);
        body.AddTorque(Vector3.up * Time.deltaTime * __instance.rotationForce * -side, ForceMode.Acceleration);
        return false;
    }
}

/// <summary>
/// WeaponPickUp.Update with every Transform.position read taken from the rigidbody's physics position instead of the render-interpolated transform.
/// </summary>
[HarmonyPatch(typeof(WeaponPickUp), "Update")]
static class PickupPatch
{
    static readonly MethodInfo getPosition = AccessTools.PropertyGetter(typeof(Transform), "position");
    static readonly MethodInfo pose = AccessTools.Method(typeof(PickupPatch), "PhysicsPosition");

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        int swapped = 0;
        foreach(var c in instructions) {
            // Both call forms are matched. The replacement static call takes the Transform already
            // on the stack, so the stack stays the same. Labels and blocks are copied so that
            // branches and exception regions still reach it.
            if((c.opcode == OpCodes.Callvirt || c.opcode == OpCodes.Call) && Equals(c.operand, getPosition)) {
                swapped++;
                yield return new CodeInstruction(OpCodes.Call, pose) { labels = c.labels, blocks = c.blocks };
            } else {
                yield return c;
            }
        }
        // This runs only once Harmony has read the whole sequence.
        Plugin.Log.LogInfo("Pickup hover ray from the physics pose (" + swapped + " reads).");
    }

    /// <summary>The rigidbody's physics position when it interpolates; otherwise, or with the mod off, the transform's own position.</summary>
    static Vector3 PhysicsPosition(Transform t)
    {
        if(!Plugin.Enabled.Value)
            return t.position;
        // Only a rigidbody on the same object counts; parent objects are not searched.
        var rb = t.GetComponent<Rigidbody>();
        if(rb == null || rb.interpolation == RigidbodyInterpolation.None)
            return t.position;
        return rb.position;
    }
}
}
