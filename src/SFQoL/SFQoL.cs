namespace SFQoL
{
    using System;
    using System.Collections.Generic;
    using BepInEx;
    using BepInEx.Configuration;
    using HarmonyLib;
    using InControl;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>Who else is installed, and whether the game is in it. Finds the other plugins through BepInEx instead of naming their classes at compile time, so a mod still loads when a companion isn't there.</summary>
    internal static class Compat
    {
        static bool searched;
        static System.Reflection.FieldInfo roundsActive;
        static System.Reflection.PropertyInfo roundsArmed;
        static System.Reflection.FieldInfo cardPicking;
        static bool cardSearched;

        static Type RoundsType(string name)
        {
            PluginInfo info;
            // The other mod is found by its BepInEx GUID and only its assembly is searched, so a
            // missing mod or a missing type yields null instead of a load failure.
            if(!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("stickfight.stickrounds", out info) || info.Instance == null)
                return null;
            return info.Instance.GetType().Assembly.GetType(name, false);
        }

        static void Find()
        {
            if(searched)
                return;
            Type t = RoundsType("StickRounds.RoundsMode");
            // A failed lookup on the first frame is tried again later, since the other plugin may
            // not have loaded yet; after frame 1 a miss is final and the fields stay null.
            searched = t != null || Time.frameCount > 1;
            if(t == null)
                return;
            // The field and property are read reflectively on each call, so their values stay
            // live; either may be null if that member isn't present.
            roundsActive = t.GetField("Active", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            roundsArmed = t.GetProperty("Armed", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        }

        /// <summary>True while a Stick Rounds mode is on - armed or active.</summary>
        public static bool Rounds
        {
            get {
                Find();
                try {
                    // Armed is checked before Active; either being true counts, and a cast or
                    // reflection failure falls through to false.
                    if(roundsArmed != null && (bool) roundsArmed.GetValue(null, null))
                        return true;
                    if(roundsActive != null && (bool) roundsActive.GetValue(null))
                        return true;
                } catch {
                }
                return false;
            }
        }

        /// <summary>True while Stick Rounds is on its own card-pick screen.</summary>
        public static bool CardScreen
        {
            get {
                // Searched separately from Find, with the same rule: retry until found or until
                // the first frame has passed.
                if(!cardSearched) {
                    Type t = RoundsType("StickRounds.CardPick");
                    cardSearched = t != null || Time.frameCount > 1;
                    if(t != null)
                        cardPicking = t.GetField("Picking", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                }
                try {
                    return cardPicking != null && (bool) cardPicking.GetValue(null);
                } catch {
                    return false;
                }
            }
        }

        /// <summary>True only while Stick Rounds is active and the game is out of the menu.</summary>
        public static bool RoundsMatch
        {
            get {
                Find();
                try {
                    // The menu check comes last, so GameManager is only touched when the mode is
                    // active.
                    return roundsActive != null && (bool) roundsActive.GetValue(null) && !GameManager.stillInMenu;
                } catch {
                    return false;
                }
            }
        }

        /// <summary>Whether a device is one of Stick Rounds' bots.</summary>
        public static bool IsBotDevice(InputDevice d)
        {
            // Matched by type name only, so any device class called BotDevice counts, from
            // whatever assembly.
            return d != null && d.GetType().Name == "BotDevice";
        }
    }

    /// <summary>One bool per feature, named "Enabled" in every mod.</summary>
    internal static class QolConfig
    {
        public static ConfigEntry<bool> Enabled(ConfigFile config, string section, string description)
        {
            // Every mod binds the key "Enabled" with a default of true; the section is what keeps
            // features apart.
            return config.Bind(section, "Enabled", true, description);
        }

        static Dictionary<ConfigDefinition, string> Orphans(ConfigFile config)
        {
            // OrphanedEntries is not public on ConfigFile, so it is read through Harmony's
            // Traverse; the result may be null if the property isn't found.
            return Traverse.Create(config).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
        }

        /// <summary>A setting's text in the file last read from disk that nothing has bound yet, or null.</summary>
        public static string Old(ConfigFile config, string section, string key)
        {
            var orphans = Orphans(config);
            string value;
            // Returns null when the pool can't be read or the key isn't in it, so a caller can't
            // tell those two cases apart.
            return orphans != null && orphans.TryGetValue(new ConfigDefinition(section, key), out value) ? value : null;
        }

        /// <summary>Put a value in the orphan pool so the next Save writes it. Re-Binding the same key later returns this value.</summary>
        public static void SetOld(ConfigFile config, string section, string key, string value)
        {
            var orphans = Orphans(config);
            if (orphans != null)
                orphans[new ConfigDefinition(section, key)] = value;
        }

        /// <summary>Drops every setting that isn't among the current ones. BepInEx keeps settings it doesn't recognise and rewrites them on every save.</summary>
        public static void DropOld(ConfigFile config)
        {
            var orphans = Orphans(config);
            // Returning early skips the Save, so the file isn't rewritten when there is nothing to
            // drop.
            if(orphans == null || orphans.Count == 0)
                return;
            // Must be called after every current Bind, or settings that haven't been bound yet are
            // lost from the file.
            orphans.Clear();
            config.Save();
        }

        /// <summary>Drops every setting that isn't among the current ones, except those in the named sections.</summary>
        public static void DropOld(ConfigFile config, params string[] keep)
        {
            var orphans = Orphans(config);
            if(orphans == null || orphans.Count == 0)
                return;
            var drop = new List<ConfigDefinition>();
            foreach(var c in orphans.Keys) {
                // Sections are matched exactly and case-sensitively against the keep list.
                if(Array.IndexOf(keep, c.Section) < 0)
                    drop.Add(c);
            }
            // Save only happens when something was actually removed.
            if(drop.Count == 0)
                return;
            foreach(var c in drop)
                orphans.Remove(c);
            config.Save();
        }
    }

    /// <summary>UI helpers that reuse the game's font, box sprite, menu layer and player colours.</summary>
    internal static class Ui
    {
        static TMP_FontAsset font;
        static Sprite box;
        static bool boxSearched;

        /// <summary>The game's own TextMesh Pro font - the win text's, else any Anton - for a mod's own screens to reuse rather than carrying its own copy.</summary>
        public static TMP_FontAsset Font
        {
            get {
                // Only a non-null result is cached, so a miss is searched again on the next read.
                if(font == null) {
                    var gm = GameManager.Instance;
                    if(gm != null && gm.winText != null)
                        font = gm.winText.font;
                    // Falls back to any loaded font asset whose name starts with "Anton"; the
                    // first one found wins.
                    if(font == null)
                        foreach(var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                            if(f.name.StartsWith("Anton")) { font = f; break; }
                }
                return font;
            }
        }

        /// <summary>The game's "box" sprite, searched for once, or null if it wasn't found.</summary>
        public static Sprite BoxSprite
        {
            get {
                // boxSearched stops the full sprite search from repeating when the sprite doesn't
                // exist.
                if(box == null && !boxSearched) {
                    boxSearched = true;
                    foreach(var s in Resources.FindObjectsOfTypeAll<Sprite>())
                        if(s.name == "box") { box = s; break; }
                }
                return box;
            }
        }

        /// <summary>The game's "MENU" layer, or layer 31 if there is none.</summary>
        public static int MenuLayer
        {
            get {
                int layer = LayerMask.NameToLayer("MENU");
                // NameToLayer returns -1 for an unknown name; 31 is used in that case.
                return layer < 0 ? 31 : layer;
            }
        }

        /// <summary>While the pause camera that renders the menu layer is active, puts the canvas on it in screen-space-camera mode; otherwise back to screen-space overlay. The camera is looked for at most once a second.</summary>
        public static void Attach(Canvas c)
        {
            if(c == null)
                return;
            if(menuCam == null || !menuCam.isActiveAndEnabled) {
                // The camera search walks every camera, so it runs at most once per unscaled
                // second; unscaled time keeps this going while the game is paused.
                if(Time.unscaledTime >= menuCamSearchAt) {
                    menuCamSearchAt = Time.unscaledTime + 1f;
                    // Cleared before the search, so an inactive camera from earlier is dropped
                    // when no active one is found.
                    menuCam = null;
                    foreach(var cam in Camera.allCameras) {
                        // The camera must be named Camera_Pause and must include the menu layer in
                        // its culling mask.
                        if(cam.name == "Camera_Pause" && (cam.cullingMask & (1 << MenuLayer)) != 0) {
                            menuCam = cam;
                            break;
                        }
                    }
                }
            }
            if(menuCam != null && menuCam.isActiveAndEnabled) {
                // Only assigned when something differs, so calling this every frame doesn't keep
                // resetting the canvas.
                if(c.renderMode != RenderMode.ScreenSpaceCamera || c.worldCamera != menuCam) {
                    c.renderMode = RenderMode.ScreenSpaceCamera;
                    c.worldCamera = menuCam;
                    // A plane distance of 1 puts the canvas just in front of the camera.
                    c.planeDistance = 1f;
                }
            } else if(c.renderMode != RenderMode.ScreenSpaceOverlay) {
                c.renderMode = RenderMode.ScreenSpaceOverlay;
            }
        }

        static Camera menuCam;
        static float menuCamSearchAt;

        /// <summary>A canvas on the menu layer that survives scene loads, attached through <see cref="Attach"/> and scaled against a 1920x1080 reference.</summary>
        public static Canvas MakeCanvas(string name, int order)
        {
            var go = new GameObject(name) { layer = MenuLayer };
            // The canvas outlives scene changes, so the caller owns it and must destroy it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            Attach(canvas);
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A value of 0.5 weights width and height equally when scaling to the screen.
            scaler.matchWidthOrHeight = 0.5f;
            return canvas;
        }

        public static RectTransform Rect(Transform parent, string name)
        {
            // The child takes its parent's layer, so it renders on the same camera as the parent.
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            var rt = (RectTransform) go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            return rt;
        }

        /// <summary>A flat coloured panel, optionally using the game's box sprite (sliced when it has borders).</summary>
        public static Image Box(Transform parent, string name, Color color, Vector2 pos, Vector2 size, bool rounded = false)
        {
            var rt = Rect(parent, name);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            if(rounded && BoxSprite != null) {
                img.sprite = BoxSprite;
                // Sliced mode needs sprite borders; without them the sprite is drawn as Simple.
                if(BoxSprite.border.sqrMagnitude > 0) {
                    img.type = Image.Type.Sliced;
                }
            }
            return img;
        }

        /// <summary>Stretches a rect to fill its parent, inset by the given padding.</summary>
        public static void Fill(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>TextMeshPro label in the game's font.</summary>
        public static TextMeshProUGUI Text(Transform parent, string name, string text, float size, Color color, TextAlignmentOptions align)
        {
            var t = Rect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            if(Font != null)
                t.font = Font;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.enableWordWrapping = false;
            t.richText = true;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        public static readonly Color Panel = new Color(0.176f, 0.176f, 0.176f);
        public static readonly Color Strip = new Color(0.147f, 0.147f, 0.147f);
        public static readonly Color Item = new Color(0.265f, 0.265f, 0.265f);
        public static readonly Color Grey = new Color(0.6f, 0.6f, 0.6f);

        /// A controller's colour: live from its own colour renderer, else from the game's colour swatches, else white.
        public static Color PlayerColor(Controller c)
        {
            if(c != null) {
                var sr = c.GetComponentInChildren<SpriteRenderer>();
                var cw = sr != null ? sr.GetComponent<SetColorWhenDamaged>() : null;
                if(cw == null)
                    cw = c.GetComponentInChildren<SetColorWhenDamaged>(true);
                // An alpha of 0 is treated as unset, so the swatch list is used instead; the found
                // colour is forced opaque.
                if(cw != null && cw.startColor.a > 0) {
                    Color col = cw.startColor;
                    col.a = 1f;
                    return col;
                }
                var handler = ControllerHandler.Instance;
                // The swatch is returned with its own alpha, unlike SlotColor, which forces alpha
                // to 1.
                if(handler != null && handler.colors != null && c.playerID >= 0 && c.playerID < handler.colors.Length && handler.colors[c.playerID] != null)
                    return handler.colors[c.playerID].color;
            }
            return Color.white;
        }

        /// A slot's colour from the game's own swatch list, else white.
        public static Color SlotColor(int id)
        {
            var handler = ControllerHandler.Instance;
            if(handler != null && handler.colors != null && id >= 0 && id < handler.colors.Length && handler.colors[id] != null) {
                Color col = handler.colors[id].color;
                col.a = 1f;
                return col;
            }
            return Color.white;
        }

        /// <summary>A colour as "#rrggbb" for rich text.</summary>
        public static string Hex(Color c)
        {
            // Channels are clamped and truncated, not rounded: 0.5 gives 127, which is "7F".
            return "#" + ((int) (Mathf.Clamp01(c.r) * 255f)).ToString("X2") + ((int) (Mathf.Clamp01(c.g) * 255f)).ToString("X2") + ((int) (Mathf.Clamp01(c.b) * 255f)).ToString("X2");
        }

        /// <summary>Text wrapped in a colour tag.</summary>
        public static string Colored(string text, Color c)
        {
            return "<color=" + Hex(c) + ">" + text + "</color>";
        }

        /// <summary>A copy in a set alpha.</summary>
        public static Color WithAlpha(Color c, float a)
        {
            c.a = a;
            return c;
        }
    }
}
