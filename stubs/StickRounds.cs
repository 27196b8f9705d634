// Stand-in for the companion plug-in "stickfight.stickrounds", which SFQoL's Compat finds through BepInEx: its mode
// flags, its card-pick flag and its bot input device.
namespace StickRounds
{
    using BepInEx;

    [BepInPlugin("stickfight.stickrounds", "Stick Rounds", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }

    public static class RoundsMode
    {
        public static bool Active;
        public static bool Armed { get; set; }
    }

    public static class CardPick
    {
        public static bool Picking;
    }

    public class BotDevice : InControl.InputDevice
    {
    }
}
