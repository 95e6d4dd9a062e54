/*
 * BepInEx entry point. Awake binds every configuration entry into static fields, then applies each
 * Harmony patch class in the assembly separately, and finally adds the Menu, Preview, Dive and
 * ArrivalLock components to the plugin's game object. Instance is set first, so other code can
 * start coroutines on it and log through Log. A patch class that throws is counted and logged
 * while the rest still apply; a failure outside that loop skips the components.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Worldgate
{
    [BepInIncompatibility("yay.otherauthor.xportal")]
    [BepInPlugin(Guid, "Lanrorio's Portal Network", Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so every patch this plugin applies is registered under it.
        /// </summary>
        public const string Guid = "com.lanrorio.portalnetwork";
        public const string Version = "0.1.0";

        /// <summary>
        /// Set at the start of Awake; Log and the coroutines started elsewhere through it depend on
        /// that.
        /// </summary>
        internal static Plugin Instance;

        internal static ConfigEntry<float> OpenRange;
        internal static ConfigEntry<float> MistAmount;
        internal static ConfigEntry<float> MistEdgeAmount;
        internal static ConfigEntry<float> Alive;
        internal static ConfigEntry<bool> AllowAllItems;
        internal static ConfigEntry<bool> TakeFollowers;
        internal static ConfigEntry<bool> ShortNearbyJump;
        internal static ConfigEntry<bool> ServerTravelCheck;
        internal static ConfigEntry<bool> ListOnlyExplored;
        internal static ConfigEntry<bool> FilterNames;
        internal static ConfigEntry<bool> UiAnimations;
        internal static ConfigEntry<bool> UiRunes;
        internal static ConfigEntry<bool> UiRespectWindows;
        internal static ConfigEntry<bool> PortalZoom;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<float> ArrivalClosedSeconds;
        internal static ConfigEntry<float> ArrivalClosedFeet;
        internal static ConfigEntry<float> UiSpeed;
        internal static ConfigEntry<float> UiAmbient;
        internal static ConfigEntry<float> UiHover;
        internal static ConfigEntry<float> UiParticles;

        /// <summary>
        /// GetStableHashCode gives the same number in every process, unlike string.GetHashCode, so
        /// the value agrees across machines.
        /// </summary>
        internal static readonly int SelKey = "wg_selected".GetStableHashCode();

        /// <summary>
        /// Animations run when the Enabled entry is on and either FollowWindowsSetting is off or
        /// Motion.Reduced is false.
        /// </summary>
        internal static bool Animate => UiAnimations.Value && (!UiRespectWindows.Value || !Motion.Reduced);

        /// <summary>
        /// Reads Instance on every access, so it throws if used before Awake has run.
        /// </summary>
        internal static ManualLogSource Log => Instance.Logger;

        private void Awake()
        {
            Instance = this;
            // Config.Bind returns the entry already in the config file if there is one, or else
            // creates it with this default. AcceptableValueRange makes BepInEx clamp the value to
            // 0 to 2.
            MistAmount = Config.Bind("Mist", "FloorAmount", 0.5f, new ConfigDescription(
                "Mist pouring out of the front of the portal along the ground, as a fraction of the normal amount. 0 turns it off.",
                new AcceptableValueRange<float>(0f, 2f)));
            MistEdgeAmount = Config.Bind("Mist", "FrameEdgeAmount", 0.25f, new ConfigDescription(
                "Mist wisping off the inside edge of the frame, as a fraction of the normal amount. 0 turns it off.",
                new AcceptableValueRange<float>(0f, 2f)));
            AllowAllItems = Config.Bind("Passage", "AllowAllItems", false,
                "Off by default. When on, ore, metal and every other item vanilla stops from going through a portal is allowed, on every portal.");
            TakeFollowers = Config.Bind("Passage", "TakeFollowers", false,
                "Off by default. When on, tamed animals that are following you (by vanilla's follow command or a mod that uses it) come through the portal with you.");
            ShortNearbyJump = Config.Bind("Passage", "ShortNearbyJump", true,
                "On by default. When the destination is already loaded, a portal jump takes about 2 seconds instead of vanilla's 8 or more. Turn off to use vanilla timing everywhere.");
            ServerTravelCheck = Config.Bind("Passage", "ServerTravelCheck", true,
                "On by default. Before a portal jump the server checks the portal is linked, the destination still exists, you are standing at it, and the world allows portals. If the server has no Portal Network, jumps work as vanilla.");
            Alive = Config.Bind("Portal", "Alive", 1f, new ConfigDescription(
                "How much the opening moves: the edge breathes, the view ripples, the rune glow pulses. 1 is the slight default, 0 is still.",
                new AcceptableValueRange<float>(0f, 3f)));
            ListOnlyExplored = Config.Bind("Menu", "ListOnlyExplored", false,
                "Off by default: the screen lists every portal in the world, explored or not. When on, it lists only portals whose spot is on your map (explored), so a portal you have not been near stays hidden. Each player sets this for themselves.");
            FilterNames = Config.Bind("Menu", "FilterNames", false,
                "Off by default. When on, portal names in the screen go through the game's own text filter (the one the hover text uses), so names it would censor show censored. Set by each player for themselves.");
            UiAnimations = Config.Bind("Menu animation", "Enabled", true,
                "On by default. Turns the frame's light, the opening and closing and the activation effects on. Off shows a still, lit frame.");
            UiRespectWindows = Config.Bind("Menu animation", "FollowWindowsSetting", true,
                "On by default. When Windows has \"Show animations in Windows\" switched off (Settings > Accessibility > Visual effects), the menu shows its still, lit frame instead of animating.");
            // Clamped to 0.5 to 2, so the speed can at most halve or double.
            UiSpeed = Config.Bind("Menu animation", "Speed", 1f, new ConfigDescription(
                "How fast the menu animations run. 1 is the default, 2 is twice as fast.",
                new AcceptableValueRange<float>(0.5f, 2f)));
            UiAmbient = Config.Bind("Menu animation", "AmbientGlow", 1.4f, new ConfigDescription(
                "How much the frame's light breathes while the menu is open. 0 holds it steady, 1 was the first version, 1.4 is the default.",
                new AcceptableValueRange<float>(0f, 1.5f)));
            UiHover = Config.Bind("Menu animation", "HoverGlow", 1.4f, new ConfigDescription(
                "Strength of the light under a hovered or selected row. 0 is none, 1 was the first version, 1.4 is the default.",
                new AcceptableValueRange<float>(0f, 1.5f)));
            UiParticles = Config.Bind("Menu animation", "Streaks", 1.4f, new ConfigDescription(
                "Strength of the thin light streaks (the ones that run out from a row when a portal is activated). 0 is none, 1 was the first version, 1.4 is the default.",
                new AcceptableValueRange<float>(0f, 1.5f)));
            UiRunes = Config.Bind("Menu animation", "TravellingLight", true,
                "On by default. A faint light travels round the frame's carved channels, one circuit about every 8 seconds. Off keeps the channels steady.");
            PortalZoom = Config.Bind("Portal", "PortalZoom", true,
                "On by default. When you step into a portal the camera flies into it (its swirl and the picture of the other side fill the screen while the jump loads), and on the other side it starts at the far portal and pulls back. Off keeps the normal black loading screen.");
            // Clamped to 0 to 300 seconds.
            ArrivalClosedSeconds = Config.Bind("Portal", "ArrivalClosedSeconds", 10f, new ConfigDescription(
                "After a portal jump, you cannot walk back into the portal you arrive at for this many seconds (or until you walk away from it, or open its menu), and it stays shut while you are the only one near it; anyone else who comes near opens it as normal. 0 turns it off.",
                new AcceptableValueRange<float>(0f, 300f)));
            // The lower bound of 3 means the walk-away distance cannot be set below 3 feet.
            ArrivalClosedFeet = Config.Bind("Portal", "ArrivalClosedFeet", 5f, new ConfigDescription(
                "Walk this many feet away from the portal you arrived at and you may use it again straight away, without waiting out the time above.",
                new AcceptableValueRange<float>(3f, 100f)));
            SoundVolume = Config.Bind("Portal", "SoundVolume", 0.56f, new ConfigDescription(
                "How loud the portal sounds are (opening, hum while open, closing, and the hum while a jump loads). The default, 0.56, makes the hum as loud as the vanilla portal hum (measured: -16.1 against -16.2 LUFS); 1 is five decibels above it; 0 is silent. They also get quieter with distance, like the vanilla hum.",
                new AcceptableValueRange<float>(0f, 1.5f)));
            // Bound with a plain string description and no range, so unlike the other float
            // entries any value from the file is used unclamped.
            OpenRange = Config.Bind("Portal", "OpenRange", 8f,
                "Distance in metres at which a portal with a destination opens. Vanilla portals use 5.");

            try
            {
                // A Harmony instance under the plugin's Guid. Patching class by class, and not all
                // at once, lets one bad patch fail alone.
                var harmony = new Harmony(Guid);
                int failed = 0;
                foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
                {
                    // Only types carrying a HarmonyPatch attribute are processed; the true
                    // argument also counts inherited attributes.
                    if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
                        continue;
                    try
                    {
                        // CreateClassProcessor applies the prefixes, postfixes and finalizers
                        // declared on this one class.
                        harmony.CreateClassProcessor(type).Patch();
                    }
                    catch (Exception e)
                    {
                        // A failed class is counted and logged, and the loop goes on with the
                        // remaining types.
                        failed++;
                        Logger.LogWarning("Portal Network patch " + type.Name + " failed: " + e.Message);
                    }
                }
                // Components are added only after the patch loop, so they are skipped if the outer
                // try throws before here.
                gameObject.AddComponent<Menu>();
                gameObject.AddComponent<Preview>();
                gameObject.AddComponent<Dive>();
                gameObject.AddComponent<ArrivalLock>();
                Logger.LogInfo(failed == 0
                    ? "Portal Network " + Version + ": all patches applied"
                    : "Portal Network " + Version + ": " + failed + " patch(es) FAILED, see warnings above");
            }
            catch (Exception e)
            {
                // Catches failures outside the per-class handler, such as in the Harmony
                // constructor or the type enumeration. Patches applied before the throw stay in
                // place, and the components are not added.
                Logger.LogWarning("Portal Network patching failed, some patches may be active: " + e);
            }
        }
    }
}
