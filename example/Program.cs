// The host's part, which BepInEx and the game do in a real install: load the plug-ins, build and play a small scene,
// spawn a prefab. Then SFQoL used the way a plug-in uses it. Config: BepInEx/config/ under the working directory.
using System;
using System.Collections.Generic;
using SFQoL;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

// As BepInEx: each plug-in is created on the loader's GameObject.
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<StickRounds.Plugin>();
loader.AddComponent<SmoothMotion.Plugin>();

// As the game: a time handler, a player with legs and a hip, and a weapon lying on the floor.
LayerMask.Names[9] = "MENU";
var time = new GameObject("TimeHandler").AddComponent<TimeHandler>();
var player = new GameObject("Player 2");
player.AddComponent<Controller>().playerID = 1;
Rigidbody Body(string name, float tilt, Vector3 axis, Transform parent)
{
    var go = new GameObject(name);
    go.transform.SetParent(parent, false);
    var rb = go.AddComponent<Rigidbody>();
    rb.rotation = Quaternion.AngleAxis(tilt, axis);
    return rb;
}
var balance = player.AddComponent<Balance>();
balance.info = player.AddComponent<CharacterInformation>();
balance.leftLeg = Body("LeftLeg", 8f, Vector3.forward, player.transform);
balance.rightLeg = Body("RightLeg", -20f, Vector3.forward, player.transform);
balance.leftKnee = Body("LeftKnee", 0f, Vector3.forward, player.transform);
balance.rightKnee = Body("RightKnee", 0f, Vector3.forward, player.transform);
var rotation = player.AddComponent<Rotation>();
rotation.hip = Body("Hip", 30f, Vector3.up, player.transform);
rotation.lookingRight = true;
rotation.rotationForce = 50f;
Rigidbody weapon = Body("Weapon", 0f, Vector3.up, null);
var pickup = weapon.gameObject.AddComponent<WeaponPickUp>();
SceneManager.LoadScene("Arena");

// The player loop at 60 frames a second: normal speed, then slow motion, then paused. The physics pose of the
// sliding weapon leads; its transform shows the pose of the step before.
const float frame = 1f / 60f;
for(int i = 0; i < 12; i++) {
    TimeHandler.managerTime = i < 4 ? 1f : 0.25f;
    TimeHandler.pauseTime = i < 8 ? 1f : 0f;
    Time.frameCount++;
    Time.unscaledTime += frame;
    Time.deltaTime = frame * Time.timeScale;
    weapon.transform.position = weapon.position;
    weapon.position += new Vector3(3f, 0f, 0f) * Time.deltaTime;
    time.Update();
    balance.Update();
    rotation.Update();
    pickup.Update();
    Console.WriteLine($"frame {i,2}: timescale {Time.timeScale:F2}  left knee {balance.leftKnee.velocity}  right knee {balance.rightKnee.velocity}  hip spin {rotation.hip.angularVelocity.y:F3}  pickup ray from {pickup.rayOrigin}");
}

// A prefab spawned by the game: a crate with a folded-away lid and a thrown part that extrapolates.
var crate = new GameObject("Crate");
crate.AddComponent<Rigidbody>();
var lid = Body("Lid", 0f, Vector3.up, crate.transform);
lid.gameObject.SetActive(false);
Body("Splinter", 0f, Vector3.up, crate.transform).interpolation = RigidbodyInterpolation.Extrapolate;
var spawned = new List<Rigidbody>();
UnityEngine.Object.Instantiate(crate).GetComponentsInChildren(true, spawned);
foreach(var rb in spawned)
    Console.WriteLine($"spawned {rb.name}: {rb.interpolation}");
Console.WriteLine("frame queue: " + QualitySettings.maxQueuedFrames);

// SFQoL as a plug-in uses it: a label in the player's colour, and whether the companion's mode is on.
var handler = new GameObject("ControllerHandler").AddComponent<ControllerHandler>();
handler.colors = new[] { new Material { color = new Color(1f, 0.3f, 0.3f) }, new Material { color = new Color(0.3f, 0.5f, 1f) } };
StickRounds.RoundsMode.Armed = true;
Canvas canvas = Ui.MakeCanvas("Scoreboard", 10);
var label = Ui.Text(canvas.transform, "Name", Ui.Colored(player.name, Ui.PlayerColor(player.GetComponent<Controller>())), 40, Color.white, TextAlignmentOptions.Center);
Console.WriteLine($"label on layer {label.gameObject.layer} ({canvas.renderMode}): {label.text}; rounds mode: {Compat.Rounds}");
