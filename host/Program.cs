/*
 * The plug-in's start. Plays the mod loader (adds the real Plugin to a GameObject, whose Awake
 * binds the settings and applies the patches) and the game (portals, the world map, the rename
 * dialog, other players' calls), one command a line from standard input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SmartPortalColors.Host
{
    /// <summary>
    /// Keeps the portals that commands created, by the name given in the portal command, and runs
    /// one text command at a time against them and the game's singletons.
    /// </summary>
    public class GameHost
    {
        public const string Usage = "commands: portal NAME PREFAB X Z | biome X Z BIOME | word KEY TEXT | link A B | unlink A | update | show A | hover A\n"
            + "  | rename A, then: picker | click biome N | click extra N | click auto | hex TEXT | hex-enter | enter | escape\n"
            + "  | owner A on|off | rpc A HEX | set [SECTION] KEY = VALUE | reload | quit";

        /// <summary>
        /// Static, so the plug-in and its config file exist at most once a process, however many
        /// hosts are made.
        /// </summary>
        private static Plugin s_plugin;
        /// <summary>
        /// A second portal command with the same name replaces the entry here; the earlier portal's
        /// GameObject is not removed.
        /// </summary>
        private readonly Dictionary<string, TeleportWorld> m_portals = new Dictionary<string, TeleportWorld>();

        // The loader's part, done once a process: the plug-in goes on its own GameObject.
        public static Plugin LoadPlugin()
        {
            // A repeated call returns the existing plug-in instead of loading a second one.
            if (s_plugin != null) return s_plugin;
            s_plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // The rename dialog; its Awake sets TextInput.instance, which the rename, hex, enter
            // and escape commands use.
            new GameObject("TextInput").AddComponent<TextInput>();
            return s_plugin;
        }

        public static void Main()
        {
            var host = new GameHost();
            LoadPlugin();
            Console.WriteLine(Usage);
            string line;
            // Reading stops at end of input or at a line that is just "quit", which never reaches
            // Run.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                Console.Write(host.Run(line));
        }

        // Runs one command and gives what it prints.
        public string Run(string line)
        {
            // Splits on spaces only, dropping repeats, so "link  A   B" gives three parts.
            var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # print nothing.
            if (a.Length == 0 || a[0].StartsWith("#")) return "";
            try
            {
                // Command gives null for an unknown command or a wrong argument count, and the
                // usage is printed instead.
                return Command(a, line.Trim()) ?? Usage + "\n";
            }
            catch (Exception e) when (e is FormatException || e is KeyNotFoundException || e is ArgumentException || e is OverflowException)
            {
                // Only these input errors are reported with the usage; any other exception leaves
                // Run.
                return $"{e.Message}\n{Usage}\n";
            }
        }

        private string Command(string[] a, string line)
        {
            switch (a[0])
            {
                case "portal" when a.Length == 5:
                    // The name is used both as the key for later commands and as the portal's
                    // initial tag.
                    m_portals[a[1]] = PortalPrefab.Create(a[1], a[2], new Vector3(Num(a[3]), 0f, Num(a[4])));
                    return $"portal {a[1]} ({a[2]}) at {a[3]} {a[4]}\n";
                case "biome" when a.Length == 4:
                    // The biome name is matched ignoring case; an unknown name throws
                    // ArgumentException, which Run reports.
                    WorldGenerator.instance.MarkBiome(new Vector3(Num(a[1]), 0f, Num(a[2])), Enum.Parse<Heightmap.Biome>(a[3], true));
                    return $"biome at {a[1]} {a[2]}: {a[3]}\n";
                case "word" when a.Length >= 3:
                    // Taken from the whole line rather than the split parts, so a translation
                    // keeps its inner spacing.
                    var w = Regex.Match(line, @"^word\s+(\S+)\s+(.+)$");
                    Localization.instance.AddWord(w.Groups[1].Value, w.Groups[2].Value);
                    return $"word {a[1]} added\n";
                case "link" when a.Length == 3:
                    // Each side stores the other's id, so both portals count as linked.
                    Zdo(a[1]).SetConnection(ZDOExtraData.ConnectionType.Portal, Zdo(a[2]).m_uid);
                    Zdo(a[2]).SetConnection(ZDOExtraData.ConnectionType.Portal, Zdo(a[1]).m_uid);
                    return $"linked {a[1]} <-> {a[2]}\n";
                case "unlink" when a.Length == 2:
                    var other = ZDOMan.instance.GetZDO(Zdo(a[1]).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
                    // The partner is cleared only while it still points back at this portal,
                    // leaving a link it made to a third portal intact.
                    if (other != null && other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == Zdo(a[1]).m_uid)
                        other.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
                    Zdo(a[1]).SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
                    return $"unlinked {a[1]}\n";
                case "update" when a.Length == 1:
                    // The target-found effects change only here, not when link or unlink runs.
                    foreach (var p in m_portals.Values) p.UpdatePortal();
                    return $"updated {m_portals.Count} portal(s)\n";
                case "show" when a.Length == 2:
                    return PortalPrefab.Show(Portal(a[1]));
                case "hover" when a.Length == 2:
                    return Portal(a[1]).GetHoverText() + "\n";
                case "rename" when a.Length == 2:
                    // Opens the dialog with the topic "Tag" and a 10-character limit, prefilled
                    // with the portal's tag.
                    TextInput.instance.RequestText(Portal(a[1]), "Tag", 10);
                    return $"rename dialog open for {a[1]}; picker {(Picker() != null && Picker().activeSelf ? "shown" : "hidden")}\n";
                case "picker" when a.Length == 1:
                    return DescribePicker();
                case "click" when a.Length == 3 && (a[1] == "biome" || a[1] == "extra"):
                    // Swatch numbers run 1 to 8 in each row; anything else is a FormatException.
                    int n = int.Parse(a[2], CultureInfo.InvariantCulture);
                    if (n < 1 || n > 8) throw new FormatException("swatch number 1-8");
                    // Biome N is button N-1 and extra N is button 8+N-1, so "click extra 3"
                    // presses button 10.
                    Buttons()[(a[1] == "biome" ? 0 : 8) + n - 1].onClick.Invoke();
                    return $"clicked {a[1]} {n}\n";
                case "click" when a.Length == 2 && a[1] == "auto":
                    // Auto is the last button in the picker.
                    Buttons().Last().onClick.Invoke();
                    return "clicked auto\n";
                case "hex" when a.Length <= 2:
                    var hex = HexField();
                    hex.ActivateInputField();   // the user clicks into the field, then types
                    // Without a second word the field is emptied.
                    hex.text = a.Length == 2 ? a[1] : "";
                    return $"hex field: {hex.text}{(hex.isFocused ? "" : " (focus left the hex field)")}\n";
                case "hex-enter" when a.Length == 1:
                    // Sends the field's text as if Enter were pressed inside it, then reports
                    // whether the dialog stayed open.
                    HexField().onSubmit.Invoke(HexField().text);
                    return $"dialog {(TextInput.instance.IsVisible() ? "open" : "closed")}\n";
                case "enter" when a.Length == 1:
                    TextInput.instance.OnEnter();
                    return "dialog closed\n";
                case "escape" when a.Length == 1:
                    TextInput.instance.Hide();
                    return "dialog closed\n";
                case "owner" when a.Length == 3 && (a[2] == "on" || a[2] == "off"):
                    Zdo(a[1]).SetOwner(a[2] == "on");
                    return $"{a[1]} owned here: {a[2]}\n";
                case "rpc" when a.Length == 3:
                    // Delivered as from sender 2, a player other than the local one, with the hex
                    // text as the call's single argument; the answer reads back the colour stored
                    // on the world object.
                    Portal(a[1]).GetComponent<ZNetView>().HandleRPC(2L, "TelmeRa_BPC_SetColor", a[2]);
                    return $"{a[1]} colour: {Zdo(a[1]).GetString("TelmeRa.BPC.Color")}\n";
                case "set":
                    // "set [General] Key = value" gives section General, key Key and value
                    // "value"; the value may be empty, and a line that does not match gives the
                    // usage.
                    var m = Regex.Match(line, @"^set\s+\[(.+)\]\s*(.+?)\s*=\s*(.*)$");
                    if (!m.Success) return null;
                    // An unknown section and key throw KeyNotFoundException, which Run reports.
                    ConfigEntryBase entry = s_plugin.Config[m.Groups[1].Value, m.Groups[2].Value];
                    entry.SetSerializedValue(m.Groups[3].Value);
                    return $"[{entry.Section}] {entry.Key} = {entry.GetSerializedValue()}\n";
                case "reload" when a.Length == 1:
                    s_plugin.Config.Reload();
                    return $"reloaded {s_plugin.Config.ConfigFilePath}\n";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Invariant culture, so "1.5" reads the same on any system locale.
        /// </summary>
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// A missing name throws KeyNotFoundException, which Run reports with the usage.
        /// </summary>
        private TeleportWorld Portal(string name) => m_portals.TryGetValue(name, out var p) ? p : throw new KeyNotFoundException($"no portal {name}");
        private ZDO Zdo(string name) => Portal(name).GetComponent<ZNetView>().GetZDO();

        // The picker the plug-in built inside the rename dialog.
        public static GameObject Picker() => TextInput.instance.GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(t => t.name == "SmartPortalColors_Picker")?.gameObject;

        // The 16 swatches in order (biomes, then extras), then Auto.
        public static Button[] Buttons() => OpenPicker().GetComponentsInChildren<Button>(true);
        /// <summary>
        /// The hex entry is the first input field under the picker.
        /// </summary>
        public static TMP_InputField HexField() => OpenPicker().GetComponentsInChildren<TMP_InputField>(true)[0];

        private static GameObject OpenPicker()
        {
            var picker = Picker();
            // The swatch and hex commands work only while the picker is shown, which needs an open
            // rename dialog.
            return picker != null && picker.activeSelf ? picker : throw new ArgumentException("the picker is not open (rename a portal first)");
        }

        public static string DescribePicker()
        {
            var buttons = Buttons();
            // Auto is left out here; index i below 8 prints "biome i+1", later ones "extra i-7",
            // so index 9 is extra 2.
            var lines = buttons.Take(buttons.Length - 1).Select((b, i) =>
                $"{(i < 8 ? "biome " + (i + 1) : "extra " + (i - 7))}: #{ColorUtility.ToHtmlStringRGB(b.targetGraphic.color)}"
                + $"{(b.gameObject.activeSelf ? "" : " hidden")}{(b.GetComponent<Outline>().enabled ? " outlined" : "")}");
            // Auto is printed last with only its outline state, followed by the hex field's
            // current text.
            return string.Join("\n", lines) + $"\nauto{(buttons.Last().GetComponent<Outline>().enabled ? " outlined" : "")}\nhex: {HexField().text}\n";
        }
    }
}
