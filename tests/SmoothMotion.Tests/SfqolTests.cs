/*
 * Tests cover three SFQoL helpers: config handling for settings no plugin has bound, detection of
 * the StickRounds companion, and UI building. The tests set static game state directly
 * (Time.frameCount, Time.unscaledTime, GameManager.stillInMenu, LayerMask.Names) and read the
 * results back through the helpers.
 */
using System.IO;
using BepInEx.Configuration;
using InControl;
using SFQoL;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SmoothMotion.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one at a time, which matters because these tests
    /// change static state.
    /// </summary>
    [Collection("Host")]
    public class SfqolTests
    {
        [Fact]
        public void QolConfigReadsSetsAndDropsUnboundSettings()
        {
            // A fresh GUID name keeps each run's file separate.
            string path = Path.Combine(Path.GetTempPath(), "qol-" + System.Guid.NewGuid() + ".cfg");
            // Keep and Gone are never bound, so they stay orphaned; Feature.Enabled is bound below
            // by Enabled.
            File.WriteAllText(path, "[Keep]\nColour = red\n\n[Gone]\nSpeed = 3\n\n[Feature]\nEnabled = false\n");
            var config = new ConfigFile(path, true);
            Assert.Equal("red", QolConfig.Old(config, "Keep", "Colour"));
            Assert.Null(QolConfig.Old(config, "Keep", "Size"));
            // The file's false wins over any default, and once bound the entry no longer shows up
            // through Old.
            Assert.False(QolConfig.Enabled(config, "Feature", "d").Value);
            Assert.Null(QolConfig.Old(config, "Feature", "Enabled"));

            // Old-style values can be written back; Save persists them, and a later Bind parses
            // "5" as 5 instead of its default 1.
            QolConfig.SetOld(config, "Moved", "Size", "5");
            config.Save();
            Assert.Contains("Size = 5", File.ReadAllText(path));
            Assert.Equal(5, config.Bind("Moved", "Size", 1, "d").Value);

            // Naming a section keeps that section's orphans and removes the rest, such as
            // Gone.Speed; the file is already rewritten without a Save call.
            QolConfig.DropOld(config, "Keep");
            string file = File.ReadAllText(path);
            Assert.Contains("Colour = red", file);
            Assert.DoesNotContain("Speed", file);
            // A repeat call with the same section is harmless; the call with no section then drops
            // every remaining orphan.
            QolConfig.DropOld(config, "Keep");
            QolConfig.DropOld(config);
            Assert.DoesNotContain("Colour", File.ReadAllText(path));

            // With nothing left to drop, DropOld leaves the file as it is.
            File.WriteAllText(path, "untouched");
            QolConfig.DropOld(config);
            Assert.Equal("untouched", File.ReadAllText(path));
        }

        [Fact]
        public void CompatFollowsTheCompanionOnceItLoads()
        {
            Time.frameCount = 1;
            Assert.False(Compat.Rounds);
            Assert.False(Compat.CardScreen);
            Assert.False(Compat.RoundsMatch);
            // The bot device type is recognised even before the companion plugin object exists.
            Assert.False(Compat.IsBotDevice(new InputDevice()));
            Assert.True(Compat.IsBotDevice(new StickRounds.BotDevice()));

            // The companion plugin object is created before the frame count moves to 100 and
            // Compat is queried again.
            new GameObject("BepInEx_Manager").AddComponent<StickRounds.Plugin>();
            Time.frameCount = 100;
            // Rounds is true when the mode is either armed or active; RoundsMatch also needs
            // Active with stillInMenu false.
            StickRounds.RoundsMode.Armed = true;
            Assert.True(Compat.Rounds);
            Assert.False(Compat.RoundsMatch);
            StickRounds.RoundsMode.Armed = false;
            StickRounds.RoundsMode.Active = true;
            GameManager.stillInMenu = true;
            Assert.True(Compat.Rounds);
            Assert.False(Compat.RoundsMatch);
            GameManager.stillInMenu = false;
            Assert.True(Compat.RoundsMatch);
            // CardScreen follows CardPick.Picking.
            StickRounds.CardPick.Picking = true;
            Assert.True(Compat.CardScreen);
            StickRounds.RoundsMode.Active = StickRounds.CardPick.Picking = false;
            Assert.False(Compat.Rounds);
            Assert.False(Compat.CardScreen);
        }

        [Fact]
        public void UiBuildsOnTheGamesLayerCameraFontSpriteAndColours()
        {
            // MenuLayer is 31 until a layer named MENU exists; after that, canvases land on that
            // layer, here 9.
            Assert.Equal(31, Ui.MenuLayer);
            LayerMask.Names[9] = "MENU";
            var game = new GameObject("GameManager").AddComponent<GameManager>();
            game.winText = new GameObject("win").AddComponent<TextMeshProUGUI>();
            game.winText.font = new TMP_FontAsset { name = "Anton SDF" };
            new Sprite("box", new Vector4(4, 4, 4, 4));

            Canvas canvas = Ui.MakeCanvas("Menu", 5);
            Assert.Equal(9, canvas.gameObject.layer);
            Assert.Equal(RenderMode.ScreenSpaceOverlay, canvas.renderMode);
            Assert.Equal(1920f, canvas.GetComponent<CanvasScaler>().referenceResolution.x);
            var pause = new GameObject("Camera_Pause").AddComponent<Camera>();
            // Attach uses this camera only because it is active and its culling mask includes
            // layer 9; unscaled time moves on 2 seconds before each Attach.
            pause.cullingMask = 1 << 9;
            Time.unscaledTime += 2f;
            Ui.Attach(canvas);
            Assert.Equal(RenderMode.ScreenSpaceCamera, canvas.renderMode);
            Assert.Same(pause, canvas.worldCamera);
            // With the pause camera inactive, the canvas falls back to overlay mode.
            pause.gameObject.SetActive(false);
            Time.unscaledTime += 2f;
            Ui.Attach(canvas);
            Assert.Equal(RenderMode.ScreenSpaceOverlay, canvas.renderMode);

            Image box = Ui.Box(canvas.transform, "panel", Ui.Panel, Vector2.zero, new Vector2(100, 50), true);
            Assert.Equal(Image.Type.Sliced, box.type);
            Assert.Equal(9, box.gameObject.layer);
            TextMeshProUGUI label = Ui.Text(box.transform, "label", "hi", 30, Color.white, TextAlignmentOptions.Center);
            // The label reuses the font of the game's win text.
            Assert.Same(game.winText.font, label.font);
            Assert.Same(box.transform, label.transform.parent);

            var handler = new GameObject("handler").AddComponent<ControllerHandler>();
            // Without a damage-colour component, the player colour comes from the handler's
            // material, with alpha kept at 0.5; SlotColor makes the same colour opaque, and slot 1
            // has no material, so it gives white.
            handler.colors = new[] { new Material { color = new Color(1f, 0.5f, 0f, 0.5f) } };
            var player = new GameObject("player").AddComponent<Controller>();
            Assert.Equal(new Color(1f, 0.5f, 0f, 0.5f), Ui.PlayerColor(player));
            Assert.Equal(new Color(1f, 0.5f, 0f, 1f), Ui.SlotColor(0));
            Assert.Equal(Color.white, Ui.SlotColor(1));
            var body = new GameObject("body");
            body.transform.SetParent(player.transform, false);
            body.AddComponent<SpriteRenderer>();
            // A SetColorWhenDamaged child takes precedence, and its alpha of 0.5 becomes 1.
            body.AddComponent<SetColorWhenDamaged>().startColor = new Color(0f, 0f, 1f, 0.5f);
            Assert.Equal(new Color(0f, 0f, 1f), Ui.PlayerColor(player));
            // Red 1 gives FF and green 0.5 gives 7F, and the tag carries no alpha.
            Assert.Equal("<color=#FF7F00>x</color>", Ui.Colored("x", Ui.SlotColor(0)));
        }
    }
}
