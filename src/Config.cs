/*
 * Registers every setting of the plugin with the BepInEx config file when the plugin loads, builds
 * a table of per-biome color settings, then applies the Harmony patches found in this assembly.
 * Other code reads the static entries and resolves a biome to its settings through GetEntry.
 * ConfigVersion is a counter that changes whenever any setting is edited or the file is reloaded,
 * so one number can show that settings have changed. Binding happens before PatchAll, so the
 * static fields are set before any patch is active.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace SmartPortalColors
{
    /// <summary>
    /// Groups one biome's three settings; Biome is stored too, so an entry found through a flag
    /// match in GetEntry still carries its own key.
    /// </summary>
    public class BiomeColorEntry
    {
        public Heightmap.Biome Biome;
        public ConfigEntry<bool> UseVanilla;
        public ConfigEntry<Color> Color;
        public ConfigEntry<int> Brightness;
    }

    /// <summary>
    /// Smart Portal Colors
    /// The glow is supposed to tell you where a portal leads, but vanilla
    /// always shows the same orange fire regardless of target biome.
    /// This recolors the portal's swirl and light to the biome it sends you
    /// to, or to the biome it is built in, see GlowMode.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "TelmeRa.SmartPortalColors";
        public const string NAME = "Smart Portal Colors";
        public const string VERSION = "1.1.0";

        internal static Plugin Instance;
        /// <summary>
        /// Only changes of this value carry meaning, not the value itself; it starts at 0 and goes
        /// up by one for each change or reload.
        /// </summary>
        internal static int ConfigVersion;

        // 1 - General
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<GlowMode> Mode;
        internal static ConfigEntry<bool> WoodPortals;
        internal static ConfigEntry<bool> StonePortals;
        internal static ConfigEntry<bool> OtherPortals;
        internal static ConfigEntry<bool> RecolorRunes;
        internal static ConfigEntry<int> RuneGlowStrength;
        internal static ConfigEntry<bool> ShowBiomeInHoverText;
        internal static ConfigEntry<int> GlowBrightness;
        internal static ConfigEntry<bool> RecolorExtraEffects;
        internal static ConfigEntry<bool> NeutralizeTextures;
        internal static ConfigEntry<int> FlameBrightness;
        internal static ConfigEntry<bool> DebugLog;

        // 3 - Custom portal colors
        internal static ConfigEntry<bool> AllowCustomColors;
        internal static ConfigEntry<string> ExtraSwatches;

        /// <summary>
        /// Keyed by single biome flags and filled once in Awake; calling AddBiome twice for the
        /// same biome replaces the earlier entry.
        /// </summary>
        internal static readonly Dictionary<Heightmap.Biome, BiomeColorEntry> BiomeColors = new Dictionary<Heightmap.Biome, BiomeColorEntry>();

        internal static ManualLogSource Log;

        /// <summary>
        /// Sets Instance and Log first so the rest of Awake and later code can use them, then binds
        /// settings, then hooks change events and patches.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            Enabled = Config.Bind("1 - General", "Enabled", true,
                "Master switch. Off = all portals use vanilla glow.");
            Mode = Config.Bind("1 - General", "Glow Mode", GlowMode.Destination,
                "Destination = glow color matches the biome the portal SENDS you to.\nThisPortal = glow color matches the biome the portal is BUILT in.");
            WoodPortals = Config.Bind("1 - General", "Wood Portals", true,
                "Recolor wooden portals (portal_wood).");
            StonePortals = Config.Bind("1 - General", "Stone Portals", true,
                "Recolor stone portals (portal_stone / portal).");
            OtherPortals = Config.Bind("1 - General", "Other Portals", true,
                "Recolor portals added by other mods that use the vanilla portal script.");
            RecolorRunes = Config.Bind("1 - General", "Recolor Runes", true,
                "Also recolor the glowing carved runes on the portal frame.");
            // AcceptableValueRange keeps the value between 25 and 300, so a larger number typed
            // into the file is held at 300.
            RuneGlowStrength = Config.Bind("1 - General", "Rune Glow Strength", 100,
                new ConfigDescription("Rune glow brightness in percent of vanilla.", new AcceptableValueRange<int>(25, 300)));
            GlowBrightness = Config.Bind("1 - General", "Glow Brightness", 100,
                new ConfigDescription("Overall swirl and light brightness in percent. 100 = same brightness as the vanilla glow.", new AcceptableValueRange<int>(25, 200)));
            RecolorExtraEffects = Config.Bind("1 - General", "Recolor Extra Portal Effects", true,
                "Also recolor the other glow particles and lights on the portal frame (the orange haze around the spikes). Turn off if another mod's effect on a portal gets recolored by mistake.");
            NeutralizeTextures = Config.Bind("1 - General", "Remove Baked-In Orange", true,
                "The vanilla portal flames get their orange from a built-in color ramp that can't be tinted. This swaps the flames to a tintable glow shader (and grays out any orange baked into glow textures) so the biome color fully replaces the orange. Turn off to see vanilla flames.");
            FlameBrightness = Config.Bind("1 - General", "Flame Brightness", 100,
                new ConfigDescription("Brightness of the recolored portal flames in percent.", new AcceptableValueRange<int>(25, 200)));
            DebugLog = Config.Bind("1 - General", "Debug Log", false,
                "Writes every effect, material and color on a portal to the BepInEx log the first time it is recolored. Only needed for troubleshooting.");
            ShowBiomeInHoverText = Config.Bind("1 - General", "Show Destination In Hover Text", true,
                "Adds 'Leads to: <biome>' (in that biome's color) to the portal hover text.");

            AllowCustomColors = Config.Bind("3 - Custom Portal Colors", "Allow Custom Portal Colors", true,
                "Adds a color picker to the portal rename popup so any single portal can be given its own color, overriding the biome color. The color is saved on the portal, so everyone with the mod sees it. Off = picker hidden and custom colors ignored.");
            // Codes are written without '#'; the default lists exactly eight.
            ExtraSwatches = Config.Bind("3 - Custom Portal Colors", "Extra Swatches", "FFFFFF,FF69B4,00FFFF,008B8B,00FF00,FFB000,8B5A2B,404040",
                "Second row of quick-pick colors in the picker (hex codes, comma separated, up to 8). The first row is always your biome colors.");

            // Meadows and Ocean are the only biomes that keep the vanilla glow by default, and
            // Deep North is the only one whose brightness default is not 100 (it is 80).
            AddBiome("2 - Biome Colors", Heightmap.Biome.Meadows, "Meadows", true, "FF9A2E");
            AddBiome("2 - Biome Colors", Heightmap.Biome.BlackForest, "Black Forest", false, "1F7A3A");
            AddBiome("2 - Biome Colors", Heightmap.Biome.Swamp, "Swamp", false, "7BD12B");
            AddBiome("2 - Biome Colors", Heightmap.Biome.Mountain, "Mountains", false, "45B5FF");
            AddBiome("2 - Biome Colors", Heightmap.Biome.Plains, "Plains", false, "FFD21F");
            AddBiome("2 - Biome Colors", Heightmap.Biome.Mistlands, "Mistlands", false, "9B30FF");
            AddBiome("2 - Biome Colors", Heightmap.Biome.AshLands, "Ashlands", false, "FF0000");
            AddBiome("2 - Biome Colors", Heightmap.Biome.DeepNorth, "Deep North", false, "EAF6FF", 80);
            AddBiome("2 - Biome Colors", Heightmap.Biome.Ocean, "Ocean", true, "00C2B8");

            // Both a single edited setting and a full file reload bump the counter, so either kind
            // of change can be noticed the same way.
            Config.SettingChanged += (s, e) => ConfigVersion++;
            Config.ConfigReloaded += (s, e) => ConfigVersion++;

            // Patches every Harmony-attributed class in this assembly under the plugin GUID.
            new HarmonyLib.Harmony(GUID).PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            Logger.LogInfo(NAME + " " + VERSION + " loaded.");
        }

        /// <summary>
        /// Binds three settings per biome, with keys built from the label, such as "Swamp - Color",
        /// and stores them in BiomeColors, overwriting any entry for that biome.
        /// </summary>
        private void AddBiome(string section, Heightmap.Biome biome, string label, bool vanillaDefault, string hex, int brightness = 100)
        {
            // The parser expects HTML notation, hence the '#'. For example "FF9A2E" becomes r =
            // 255/255 = 1.0, g = 154/255 ≈ 0.60, b = 46/255 ≈ 0.18. This is only the default,
            // since a value already saved in the file takes its place.
            ColorUtility.TryParseHtmlString("#" + hex, out Color col);
            BiomeColors[biome] = new BiomeColorEntry
            {
                Biome = biome,
                UseVanilla = Config.Bind(section, label + " - Use Vanilla Glow", vanillaDefault,
                    "True = portals leading to " + label + " keep the vanilla orange glow and ignore the color below."),
                Color = Config.Bind(section, label + " - Color", col,
                    "Glow color for " + label + "."),
                Brightness = Config.Bind(section, label + " - Brightness", brightness,
                    new ConfigDescription("Brightness for " + label + " (swirl, flames, light and runes) in percent. Lower it if this color is too intense.", new AcceptableValueRange<int>(25, 200))),
            };
        }

        /// <summary>
        /// Tries an exact key match first, then returns the first entry whose flag shares a bit
        /// with the argument, so a combined biome mask still finds a color. Which entry wins among
        /// several matches follows dictionary enumeration order. A value sharing no bit with any
        /// key, such as 0, returns null, so callers must handle null.
        /// </summary>
        internal static BiomeColorEntry GetEntry(Heightmap.Biome biome)
        {
            if (BiomeColors.TryGetValue(biome, out BiomeColorEntry e)) return e;
            foreach (KeyValuePair<Heightmap.Biome, BiomeColorEntry> kv in BiomeColors)
                if ((biome & kv.Key) != 0) return kv.Value;
            return null;
        }
    }
}
