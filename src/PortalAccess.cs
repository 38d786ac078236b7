/*
 * Gathers the ZDO key and RPC name for a portal's custom color, reflected handles to private
 * TeleportWorld fields, and two helpers that turn a prefab or a biome into a readable name.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SmartPortalColors
{
    // Shared access to TeleportWorld internals and the keys of a portal's
    // player-chosen color. The color lives in the ZDO, so one player setting
    // it is seen by everyone.
    internal static class PortalAccess
    {
        internal const string CustomColorKey = "TelmeRa.BPC.Color";
        internal const string SetColorRpc = "TelmeRa_BPC_SetColor";

        /// <summary>
        /// AccessTools.Field returns null when the field does not exist, so these handles are null
        /// if the game renames them.
        /// </summary>
        internal static readonly FieldInfo NView = AccessTools.Field(typeof(TeleportWorld), "m_nview");
        internal static readonly FieldInfo TargetFoundFx = AccessTools.Field(typeof(TeleportWorld), "m_target_found");
        internal static readonly FieldInfo Model = AccessTools.Field(typeof(TeleportWorld), "m_model");
        internal static readonly FieldInfo ColorTargetFound = AccessTools.Field(typeof(TeleportWorld), "m_colorTargetfound");

        // Strips the "(Clone)" suffix Unity adds to instantiated prefabs.
        internal static string PrefabName(GameObject go)
        {
            string n = go.name;
            int i = n.IndexOf("(Clone)", System.StringComparison.Ordinal);
            // For example "portal_wood(Clone)" becomes "portal_wood"; names without the suffix are
            // only trimmed.
            return (i >= 0 ? n.Substring(0, i) : n).Trim();
        }

        internal static string BiomeName(Heightmap.Biome biome)
        {
            // For example Biome.BlackForest gives the key "$biome_blackforest".
            string key = "$biome_" + biome.ToString().ToLowerInvariant();
            string text = Localization.instance != null ? Localization.instance.Localize(key) : key;
            // A result still starting with '[' or '$' means the key was not translated, so the
            // enum name is used instead.
            return text.StartsWith("[") || text.StartsWith("$") ? biome.ToString() : text;
        }
    }
}
