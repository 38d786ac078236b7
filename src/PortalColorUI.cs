/*
 * Builds a picker panel inside the vanilla text-input dialog once, then uses it to drive a
 * per-portal colour preview. Three Harmony patches connect it to the dialog: a portal's
 * RequestText calls Open, OnEnter raises the shared Committing flag, and Hide calls OnHide. Swatch
 * clicks and hex-field edits go through Pick or OnHexChanged, which set PreviewHex on the target
 * PortalGlowState, refresh it and redraw the outline highlight. On hide, the owner writes a
 * committed preview to the ZDO and an RPC sends it, but only if it differs from the value saved at
 * open; otherwise the preview is dropped. All UI state is static, and Pick ignores input until
 * Open has set a target.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SmartPortalColors
{
    /// <summary>
    /// Color picker for vanilla portal labels, attached to the TextInput dialog.
    ///   - Swatches are biome colors, resolved from the config at display time,
    ///     so editing the BiomeColors config updates them.
    ///   - The hex field accepts any valid #RRGGBB; clearing it selects Auto.
    ///   - The picked color is previewed live on the portal label (PreviewHex).
    ///   - Escape (which skips OnEnter and calls Hide) reverts the preview.
    ///   - Enter commits: OnEnter sets Committing, Hide then writes the ZDO +
    ///     RPC before cancelling the preview, so the new color survives.
    /// </summary>
    internal static class PortalColorUI
    {
        /// <summary>
        /// Private TextInput members reached by reflection: the dialog panel that parents the
        /// picker, the topic label whose font is borrowed, the vanilla input field used for
        /// placement and refocus, and OnEnter, invoked when Enter is pressed in the hex field.
        /// </summary>
        private static readonly FieldInfo f_panel = AccessTools.Field(typeof(TextInput), "m_panel");
        private static readonly FieldInfo f_topic = AccessTools.Field(typeof(TextInput), "m_topic");
        private static readonly FieldInfo f_input = AccessTools.Field(typeof(TextInput), "m_inputField");
        private static readonly MethodInfo m_onEnter = AccessTools.Method(typeof(TextInput), "OnEnter");

        // Row 1: the 8 biomes, in swatch order.
        private static readonly Heightmap.Biome[] BiomeOrder = {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };
        // Row 2: config-driven extra swatches (9-16). Empty or unparseable entries are hidden.
        private static readonly List<Image> s_swatches = new List<Image>();
        /// <summary>
        /// Parallel to s_swatches: index i holds the outline of swatch i, with 0-7 being biome
        /// swatches and 8-15 extra swatches in creation order.
        /// </summary>
        private static readonly List<Outline> s_outlines = new List<Outline>();

        /// <summary>
        /// Layout sizes in UI units; with 8 swatches per row the panel is 12 + 8*34 + 7*6 + 12 =
        /// 338 wide.
        /// </summary>
        private const float Swatch = 34f;
        private const float Gap = 6f;
        private const float Pad = 12f;

        private static GameObject s_root;            // the picker, enabled only while editing
        private static TMP_InputField s_hex;
        private static Image s_autoBg;            // the "Auto" swatch
        private static Outline s_autoOutline;       // (highlight border)
        /// <summary>
        /// True while code writes the hex field, so OnHexChanged ignores that write; otherwise Open
        /// showing the saved hex would start a preview, and Pick's own write would run the preview
        /// a second time.
        /// </summary>
        private static bool s_suppressHexEvent;

        private static PortalGlowState s_target;    // owner of the preview while open
        private static string s_original;     // saved hex when open (revert target)
        internal static bool Committing;                 // set by OnEnter, read by OnHide

        // ------------------------------------------------------------------

        internal static void Open(TextInput ti, TeleportWorld portal)
        {
            // With the feature off, a picker left from an earlier open is hidden and no target is
            // set, so OnHide finds the root inactive and commits nothing.
            if (!Plugin.Enabled.Value || !Plugin.AllowCustomColors.Value)
            {
                HideRoot();
                return;
            }

            // Reuses the portal's PortalGlowState or adds one on its first open.
            var state = portal.GetComponent<PortalGlowState>() ?? portal.gameObject.AddComponent<PortalGlowState>();
            state.Tick(portal);
            s_target = state;
            // No saved colour gives the empty string, so Auto is highlighted; clearing PreviewHex
            // drops any preview left on this component.
            s_original = state.GetSavedHex() ?? string.Empty;
            state.PreviewHex = null;

            // The UI is built only on the first call, but colours are refreshed on every open so
            // config edits show up, and the panel is placed under the current input field each
            // time.
            EnsureBuilt(ti);
            RefreshSwatchColors();
            Position(ti);

            s_root.SetActive(true);
            // SetHexField suppresses the change event, so showing the saved value starts no
            // preview.
            SetHexField(s_original);
            Highlight(s_original);
        }

        internal static void OnHide()
        {
            // Hide also fires for dialogs that never opened the picker; clearing the flag here
            // keeps a stale true from committing on a later open.
            if (s_root == null || !s_root.activeSelf)
            {
                Committing = false;
                return;
            }
            s_root.SetActive(false);
            if (s_target != null)
            {
                // The preview is read before it is cleared, and only a committed, changed value is
                // stored. Example: opened with "" (Auto), picked #FF0000, then Enter stores it;
                // picking Auto then Enter on a coloured portal stores "", since Pick(null) left an
                // empty preview.
                string preview = s_target.PreviewHex;
                s_target.PreviewHex = null;
                if (Committing && preview != null && preview != s_original)
                {
                    var nv = s_target.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                    {
                        // Only the ZDO owner writes the value directly; the RPC is sent in every
                        // valid case so other clients are told.
                        if (nv.IsOwner())
                            nv.GetZDO().Set(PortalAccess.CustomColorKey, preview);
                        nv.InvokeRPC(PortalAccess.SetColorRpc, preview);
                    }
                }
                // Redraws after PreviewHex is cleared, so the label no longer shows the preview.
                s_target.ForceRefresh();
            }
            // With no target, late Pick or OnHexChanged calls do nothing until the next Open.
            s_target = null;
            Committing = false;
        }

        private static void HideRoot() { if (s_root != null) s_root.SetActive(false); }

        // ========================================================= interaction

        // Pick(null) = Auto; the empty string is saved, clearing the custom color.
        private static void Pick(string hex, bool fromHexField = false)
        {
            if (s_target == null) return;
            // A null PreviewHex means "no preview" to OnHide, so Auto must become "" to be
            // committable.
            s_target.PreviewHex = hex ?? string.Empty;
            s_target.ForceRefresh();
            Highlight(hex);
            // A hex-field edit already shows the typed text, so it is not rewritten mid-typing,
            // and the hex field keeps the focus.
            if (!fromHexField)
            {
                SetHexField(hex);
                RefocusVanillaInput();
            }
        }

        // Clicking a swatch blurs the vanilla field; refocus it so Enter still commits.
        private static void RefocusVanillaInput()
        {
            var ti = TextInput.instance;
            if (ti == null) return;
            var field = (f_input == null ? null : f_input.GetValue(ti)) as TMP_InputField;
            if (field != null) field.ActivateInputField();
        }

        private static void SetHexField(string hex)
        {
            if (s_hex == null) return;
            s_suppressHexEvent = true;
            // Always uppercase.
            s_hex.text = string.IsNullOrEmpty(hex) ? string.Empty : hex.ToUpperInvariant();
            s_suppressHexEvent = false;
        }

        private static void Highlight(string hex)
        {
            var current = Color.clear;
            // Empty or unparseable hex highlights only Auto; otherwise every swatch whose RGB
            // matches is outlined, so two equal swatches both light up.
            bool auto = string.IsNullOrEmpty(hex) || !ColorUtility.TryParseHtmlString(hex, out current);
            if (s_autoOutline != null) s_autoOutline.enabled = auto;
            for (int i = 0; i < s_swatches.Count; i++)
                s_outlines[i].enabled = !auto && Same(s_swatches[i].color, current);
        }

        /// <summary>
        /// RGB only, alpha ignored; 0.01 is about 2.5 steps of 1/255, so #FF0000 and #FD0000
        /// (differing by 2/255 ≈ 0.008) count as the same.
        /// </summary>
        private static bool Same(Color a, Color b)
        { return Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f && Mathf.Abs(a.b - b.b) < 0.01f; }

        /// <summary>
        /// Gives #RRGGBB in upper case without alpha, the same form the hex field and the preview
        /// use.
        /// </summary>
        private static string ToHex(Color c) { return "#" + ColorUtility.ToHtmlStringRGB(c); }

        // ========================================================= building

        private static void EnsureBuilt(TextInput ti)
        {
            // Built once and kept under the dialog panel; later opens reuse it.
            if (s_root != null) return;

            var panel = f_panel.GetValue(ti) as GameObject;
            // Borrow the dialog's own label font so the picker matches.
            var topic = f_topic.GetValue(ti) as TMP_Text;
            TMP_FontAsset font = topic != null ? topic.font : null;

            s_root = new GameObject("SmartPortalColors_Picker", typeof(RectTransform));
            // Kept inactive until Open has coloured and positioned it.
            s_root.SetActive(false);
            s_root.transform.SetParent(panel.transform, false);

            var rt = (RectTransform)s_root.transform;
            float width = Pad + 8 * Swatch + 7 * Gap + Pad;
            // Header band 30, two swatch rows of 34+6, the Auto row 34, plus padding: 12 + 30 + 80
            // + 34 + 12 = 168.
            float height = Pad + 30f + 2 * (Swatch + Gap) + Swatch + Pad;
            rt.sizeDelta = new Vector2(width, height);
            rt.pivot = new Vector2(0.5f, 1f);
            // The top-centre pivot lets Position hang the panel below a point.
            rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);

            var bg = s_root.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.85f);

            // y is a negative offset from the top edge: header at -12, biome row at -42, extra row
            // at -82, Auto row at -122.
            float y = -12f;
            var header = MakeText("Header", s_root.transform, font, "PORTAL COLOR", 18f, TextAlignmentOptions.Center);
            Place(header.rectTransform, Pad, y, width - 2 * Pad, 24f);

            y -= 24f + Gap;
            // Biome swatches.
            for (int i = 0; i < 8; i++)
                MakeSwatch(s_root.transform, Pad + i * (Swatch + Gap), y);

            y -= Swatch + Gap;
            // Extra swatches: config-driven, hidden when Plugin.ExtraSwatches is empty.
            for (int j = 0; j < 8; j++)
                MakeSwatch(s_root.transform, Pad + j * (Swatch + Gap), y);

            y -= Swatch + Gap;
            // Auto swatch (own dark background).
            float autoW = 114f;
            var autoGo = new GameObject("Auto", typeof(RectTransform));
            autoGo.transform.SetParent(s_root.transform, false);
            Place((RectTransform)autoGo.transform, Pad, y, autoW, Swatch);
            s_autoBg = autoGo.AddComponent<Image>();
            s_autoBg.color = new Color(0.25f, 0.25f, 0.25f, 1f);
            // Auto has its own outline, toggled by Highlight separately from the swatch lists.
            s_autoOutline = autoGo.AddComponent<Outline>();
            s_autoOutline.effectColor = Color.white;
            s_autoOutline.effectDistance = new Vector2(3f, -3f);
            var autoBtn = autoGo.AddComponent<Button>();
            autoBtn.targetGraphic = s_autoBg;
            autoBtn.onClick.AddListener(() => Pick(null));
            var autoLabel = MakeText("Label", autoGo.transform, font, "AUTO (BIOME)", 14f, TextAlignmentOptions.Center);
            StretchFill(autoLabel.rectTransform);

            // Hex field.
            float hexX = Pad + autoW + Gap;
            // The hex field starts at x = 12 + 114 + 6 = 132 and is 338 - 12 - 132 = 194 wide.
            s_hex = MakeHexField(s_root.transform, font, hexX, y, width - Pad - hexX, Swatch);
        }

        // Color picker swatch: a colored button, with an outline that shows when
        // active; clicking it picks the swatch's current color.
        private static void MakeSwatch(Transform parent, float x, float y)
        {
            var go = new GameObject("Swatch", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, x, y, Swatch, Swatch);

            var img = go.AddComponent<Image>();

            var outline = go.AddComponent<Outline>();
            outline.effectColor = Color.white;
            outline.effectDistance = new Vector2(3f, -3f);
            outline.enabled = false;

            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            var cb = btn.colors;
            cb.highlightedColor = new Color(1.2f, 1.2f, 1.2f, 1f);   // subtle brighten on hover
            btn.colors = cb;
            // The lambda captures img and reads its colour at click time, so a click picks
            // whatever RefreshSwatchColors last assigned.
            btn.onClick.AddListener(() => Pick(ToHex(img.color)));

            // Call order sets the index: EnsureBuilt's first eight swatches are biomes and the
            // next eight are extras, matching RefreshSwatchColors.
            s_swatches.Add(img);
            s_outlines.Add(outline);
        }

        // Resolve each swatch's color from the live BiomeColors config. A biome without
        // an entry shows gray; an empty or malformed extra-swatch slot is hidden.
        private static void RefreshSwatchColors()
        {
            // Alpha is forced to 1 so a translucent config colour still shows as an opaque swatch;
            // ToHex drops alpha anyway.
            for (int i = 0; i < 8 && i < s_swatches.Count; i++)
            {
                var entry = Plugin.GetEntry(BiomeOrder[i]);
                Color c = entry != null ? entry.Color.Value : Color.gray;
                s_swatches[i].color = new Color(c.r, c.g, c.b, 1f);
            }

            // Entries may be separated by commas, semicolons or spaces, and a missing # is added.
            // For example, "ff0000; #00ff00" fills the first two extra slots and hides the other
            // six. Slot s always uses entry s, so an invalid entry hides its own slot without
            // shifting later ones.
            var extras = (Plugin.ExtraSwatches.Value ?? string.Empty)
                  .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int s = 0; s < 8; s++)
            {
                int idx = 8 + s;
                if (idx >= s_swatches.Count) break;
                bool valid = s < extras.Length
                          && ColorUtility.TryParseHtmlString(extras[s].StartsWith("#") ? extras[s] : "#" + extras[s], out _);
                Color c = Color.black;
                if (valid)
                    ColorUtility.TryParseHtmlString(extras[s].StartsWith("#") ? extras[s] : "#" + extras[s], out c);
                s_swatches[idx].gameObject.SetActive(valid);
                s_swatches[idx].color = new Color(c.r, c.g, c.b, 1f);
            }
        }

        private static TMP_InputField MakeHexField(Transform parent, TMP_FontAsset font, float x, float y, float w, float h)
        {
            var go = new GameObject("Hex", typeof(RectTransform));
            // Kept inactive until the TMP_InputField has its viewport, text component and
            // placeholder assigned; it is enabled at the end.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, x, y, w, h);
            var bg = go.AddComponent<Image>();
            bg.color = new Color(0.12f, 0.12f, 0.12f, 1f);

            var areaGo = new GameObject("TextArea", typeof(RectTransform));
            areaGo.transform.SetParent(go.transform, false);
            var area = (RectTransform)areaGo.transform;
            StretchFill(area);
            area.offsetMin = new Vector2(8f, 2f);
            area.offsetMax = new Vector2(-8f, -2f);
            // Clips the text to the area inset by 8 horizontally and 2 vertically.
            areaGo.AddComponent<RectMask2D>();

            var placeholder = MakeText("Placeholder", areaGo.transform, font, "#RRGGBB  (type any color)", 15f, TextAlignmentOptions.Left);
            placeholder.color = new Color(1f, 1f, 1f, 0.35f);
            StretchFill(placeholder.rectTransform);

            var textComp = MakeText("Text", areaGo.transform, font, string.Empty, 16f, TextAlignmentOptions.Left);
            StretchFill(textComp.rectTransform);

            var field = go.AddComponent<TMP_InputField>();
            field.textViewport = area;
            field.textComponent = textComp;
            field.placeholder = placeholder;
            field.characterLimit = 7;    // "#RRGGBB"
            field.targetGraphic = bg;
            if (font != null) field.fontAsset = font;

            field.onValueChanged.AddListener(OnHexChanged);
            // Enter commits.
            field.onSubmit.AddListener(_ =>
            {
                // Enter in the hex field commits the whole dialog: the flag is set and TextInput's
                // OnEnter is invoked by reflection on the current instance.
                Committing = true;
                if (m_onEnter != null) m_onEnter.Invoke(TextInput.instance, null);
            });

            go.SetActive(true);
            return field;
        }

        private static void OnHexChanged(string v)
        {
            if (s_suppressHexEvent) return;
            string t = (v ?? string.Empty).Trim();
            if (t.Length == 0) { Pick(null, true); return; }   // empty = Auto
            if (!t.StartsWith("#")) t = "#" + t;
            // Only a full 7-character colour previews, and partial input leaves the last preview
            // in place. For example, "ff0000" becomes "#ff0000" and previews as #FF0000, while
            // "#abc" is ignored even though the short form would parse.
            if (t.Length == 7 && ColorUtility.TryParseHtmlString(t, out _))
            {
                if (s_target == null) return;
                s_target.PreviewHex = t.ToUpperInvariant();   // live preview
                s_target.ForceRefresh();
                Highlight(t);
            }
        }

        // ========================================================= placement

        // Center under the input field.
        private static void Position(TextInput ti)
        {
            var field = f_input.GetValue(ti) as TMP_InputField;
            var parent = field != null ? field.transform.parent as RectTransform : null;
            if (parent == null) return;
            var corners = new Vector3[4];
            parent.GetWorldCorners(corners);
            // GetWorldCorners gives bottom-left at 0 and bottom-right at 3, so this is the middle
            // of the parent's bottom edge; with the top-centre pivot the panel hangs from there,
            // then drops 10 more units.
            Vector3 worldCenter = (corners[0] + corners[3]) * 0.5f;

            var rt = (RectTransform)s_root.transform;
            rt.position = worldCenter;
            rt.anchoredPosition += new Vector2(0f, -10f);
        }

        // ========================================================= helpers

        private static TMP_Text MakeText(string name, Transform parent, TMP_FontAsset font, string s, float size, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.text = s;
            t.fontSize = size;
            t.alignment = align;
            t.color = Color.white;
            // Labels ignore raycasts so the Auto label does not take clicks meant for its button.
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            return t;
        }

        // Elements are top-left anchored so x/y can be given as anchoredPosition.
        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            // The pivot is top-left too, so a negative y moves the element down from the parent's
            // top edge.
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }

        private static void StretchFill(RectTransform rt)
        {
            // Fills the parent exactly; callers may then inset the offsets, as the hex text area
            // does.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }

    [HarmonyPatch(typeof(TextInput), "RequestText")]
    internal static class TextInput_RequestText_Patch
    {
        private static void Postfix(TextInput __instance, TextReceiver sign)
        {
            // Only portals open the picker; other text receivers never call Open, so it stays
            // hidden after the previous Hide.
            if (sign is TeleportWorld portal) PortalColorUI.Open(__instance, portal);
        }
    }

    [HarmonyPatch(typeof(TextInput), "OnEnter")]
    internal static class TextInput_OnEnter_Patch
    {
        /// <summary>
        /// A prefix, so the flag is raised before vanilla OnEnter runs; the hex field's submit
        /// handler also raises it before invoking the same method.
        /// </summary>
        private static void Prefix() { PortalColorUI.Committing = true; }
    }

    [HarmonyPatch(typeof(TextInput), "Hide")]
    internal static class TextInput_Hide_Patch
    {
        /// <summary>
        /// Runs after every dialog Hide, whether from Enter or Escape; OnHide uses the flag to tell
        /// them apart.
        /// </summary>
        private static void Postfix() { PortalColorUI.OnHide(); }
    }
}
