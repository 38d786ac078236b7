/*
 * Gives each teleport portal a tint driven by a biome or by a player-picked hex color, and can put
 * the original look back. A Harmony postfix on the game's portal update attaches a PortalGlowState
 * to each portal and calls Tick on every pass. Tick chooses the color and skips the work unless a
 * combined key of biome, config version and custom hex has changed. Apply first calls Capture,
 * which records every original particle, light, material, texture, flame slot and rune color once.
 * Restore writes those recorded values back, and it only does so after Apply has run. The other
 * two patches register an owner-side RPC that stores the picked color in the portal's ZDO, and add
 * a "Leads to" hover line.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SmartPortalColors
{
    // Lives on the portal; reads the destination's biome and tints the TargetFound effects.
    // Keeps the original colors so they can be restored.
    public class PortalGlowState : MonoBehaviour
    {
        /// <summary>
        /// Set by Tick on every call; it stays null until the first Tick, and GetSavedHex falls
        /// back to this object's own ZNetView in that case.
        /// </summary>
        private TeleportWorld m_portal;
        /// <summary>
        /// Recomputed at the start of every Tick and read by the hover-text patch; it is None when
        /// the portal has no link or the linked ZDO is not known locally.
        /// </summary>
        public Heightmap.Biome DestinationBiome { get; private set; }

        private Heightmap.Biome m_cachedTargetBiome;
        /// <summary>
        /// int.MinValue is the "nothing painted yet" sentinel; resetting to it forces the next Tick
        /// to repaint.
        /// </summary>
        private int m_lastKey = int.MinValue;

        /// <summary>
        /// When non-null, GetCustomHex returns this instead of the color saved in the ZDO.
        /// </summary>
        public string PreviewHex;

        /// <summary>
        /// True from the first Capture until Tick clears it to recapture; it guards Capture so
        /// originals are recorded only once.
        /// </summary>
        private bool m_captured;
        /// <summary>
        /// These two remember the toggle values in force at capture time, so Tick can tell when a
        /// live change needs a recapture.
        /// </summary>
        private bool m_capturedExtras;
        private bool m_capturedNeutral;
        /// <summary>
        /// Restore does nothing while this is false, so original values are never rewritten over
        /// untouched effects.
        /// </summary>
        private bool m_applied;                             // did we change anything this session?
        /// <summary>
        /// These three arrays are indexed in parallel with m_particles and m_lights.
        /// </summary>
        private ParticleSystem.MinMaxGradient[] m_origStart;
        private ParticleSystem.MinMaxGradient[] m_origLifetime;
        private Color[] m_origLight;
        /// <summary>
        /// Static, so one additive shader found on any portal serves the flame replacements of
        /// every portal.
        /// </summary>
        private static Shader s_additive;                   // grabbed from a captured material
        private const string AdditiveName = "Legacy Shaders/Particles/Additive";
        private bool m_hasRune;
        private Color m_origRune;
        /// <summary>
        /// Keyed by source texture and shared by all portals; failed conversions are cached as null
        /// so they are not retried.
        /// </summary>
        private static readonly Dictionary<Texture, Texture2D> s_grayCache = new Dictionary<Texture, Texture2D>();
        /// <summary>
        /// Prefab names already dumped, so the debug dump runs at most once per prefab while the
        /// process lives.
        /// </summary>
        private static readonly HashSet<string> s_dumped = new HashSet<string>();
        /// <summary>
        /// Matched as substrings of the lower-cased property name.
        /// </summary>
        private static readonly string[] s_dataTexWords = new[] { "bump", "normal", "distort", "noise", "flow", "mask", "dissolve", "height", "parallax", "detail" };
        private ParticleSystem[] m_particles = new ParticleSystem[0];
        private Light[] m_lights = new Light[0];
        /// <summary>
        /// Entry i of these three lists is one material, one Color property name and its original
        /// value; a material appears once per Color property.
        /// </summary>
        private readonly List<Material> m_mats = new List<Material>();
        private readonly List<string> m_matProps = new List<string>();
        private readonly List<Color> m_origMat = new List<Color>();
        /// <summary>
        /// The same parallel layout as above, for 2D color textures.
        /// </summary>
        private readonly List<Material> m_texMats = new List<Material>();
        private readonly List<string> m_texProps = new List<string>();
        private readonly List<Texture> m_origTex = new List<Texture>();
        /// <summary>
        /// One entry per Gradient Mapped material slot; m_flameRepl[i] stays null until Apply
        /// builds that slot's additive replacement.
        /// </summary>
        private readonly List<Renderer> m_flameRenderers = new List<Renderer>();
        private readonly List<int> m_flameSlots = new List<int>();
        private readonly List<Material> m_flameOrig = new List<Material>();
        private readonly List<Material> m_flameRepl = new List<Material>();

        private ZDOID m_cachedTarget = ZDOID.None;
        /// <summary>
        /// Runs on every portal update. It picks the target biome, rebuilds the capture if the
        /// relevant toggles have changed, and repaints only when the key differs from the last one.
        /// </summary>
        public void Tick(TeleportWorld portal)
        {
            m_portal = portal;
            DestinationBiome = GetDestinationBiome();

            // Disabling restores the originals and resets the key, so turning the feature back on
            // repaints straight away.
            if (!Plugin.Enabled.Value || !TypeEnabled())
            {
                Restore();
                m_lastKey = int.MinValue;
                return;
            }

            // In ThisPortal mode the biome under this portal is used; otherwise the destination's
            // biome is used.
            var target = Plugin.Mode.Value == GlowMode.ThisPortal
                ? (WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.None)
                : DestinationBiome;

            // "Extra effects" toggled live? Put everything back and let the next pass
            // recapture with the new setting.
            if (m_captured && (m_capturedExtras != Plugin.RecolorExtraEffects.Value
                               || m_capturedNeutral != Plugin.NeutralizeTextures.Value))
            {
                // Restore runs before the lists are cleared, while the references to the original
                // values still exist.
                Restore();
                m_captured = false;
                m_particles = new ParticleSystem[0];
                m_lights = new Light[0];
                m_mats.Clear(); m_matProps.Clear(); m_origMat.Clear();
                m_texMats.Clear(); m_texProps.Clear(); m_origTex.Clear();
                // Only the replacement flame materials created by Apply are destroyed; Restore has
                // already put the original materials back into their slots.
                foreach (var r in m_flameRepl) if (r != null) Destroy(r);
                m_flameRenderers.Clear(); m_flameSlots.Clear(); m_flameOrig.Clear(); m_flameRepl.Clear();
            }

            string hex = GetCustomHex();
            // ConfigVersion folds hand-edits to the config file into the same repaint path as
            // in-menu changes
            int key = ((int)target * 397 ^ Plugin.ConfigVersion) * 31 + (hex ?? string.Empty).GetHashCode();
            // Any change in the biome, the config version or the custom hex yields a new key. For
            // example, editing the config bumps ConfigVersion, the key differs, and the portal
            // repaints even if the biome is the same.
            if (key == m_lastKey) return;
            m_lastKey = key;

            // Custom color wins: a player's own pick beats both Color mode and per-biome.
            if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out var custom))
            {
                // A custom color scales only by the global GlowBrightness, so a value of 80 gives
                // 0.8. A hex that fails to parse falls through to the biome path.
                Apply(custom, Plugin.GlowBrightness.Value / 100f);
                return;
            }

            // A None target or an unconfigured biome has no entry, so the original look is
            // restored.
            var entry = target == Heightmap.Biome.None ? null : Plugin.GetEntry(target);
            if (entry == null || entry.UseVanilla.Value)
            {
                Restore();
            }
            else
            {
                // The brightness is the product of the per-biome and global sliders; 150 and 80
                // give 1.5 × 0.8 = 1.2.
                Apply(entry.Color.Value, entry.Brightness.Value / 100f * Plugin.GlowBrightness.Value / 100f);
            }
        }

        // Shared by Tick and the hover text, so both see the same choice.
        // The color saved on the portal (or a live preview while the menu is open).
        public string GetCustomHex()
        {
            // It returns null when custom colors are off, otherwise the preview, otherwise the
            // saved value (which may be empty).
            if (!Plugin.AllowCustomColors.Value) return null;
            if (PreviewHex != null) return PreviewHex;
            return GetSavedHex();
        }

        /// <summary>
        /// Reads the portal's ZNetView through the reflected field, and returns an empty string
        /// when there is no valid ZDO or no color stored.
        /// </summary>
        public string GetSavedHex()
        {
            var nview = m_portal != null
                ? PortalAccess.NView?.GetValue(m_portal) as ZNetView
                : GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return string.Empty;
            return nview.GetZDO().GetString(PortalAccess.CustomColorKey, string.Empty);
        }

        /// <summary>
        /// If Tick has never run, only the key is reset, and the first Tick repaints anyway.
        /// </summary>
        public void ForceRefresh()
        {
            m_lastKey = int.MinValue;
            if (m_portal != null) Tick(m_portal);
        }

        private bool TypeEnabled()
        {
            // "portal" and "portal_stone" share the stone toggle; any other prefab name uses
            // OtherPortals.
            switch (PortalAccess.PrefabName(gameObject))
            {
                case "portal_wood": return Plugin.WoodPortals.Value;
                case "portal_stone":
                case "portal":      return Plugin.StonePortals.Value;
                default:            return Plugin.OtherPortals.Value;
            }
        }

        /// <summary>
        /// The biome is looked up once per linked target and cached. A target ZDO that is not known
        /// locally returns None without touching the cache.
        /// </summary>
        private Heightmap.Biome GetDestinationBiome()
        {
            var nview = PortalAccess.NView?.GetValue(m_portal) as ZNetView;
            if (nview == null || !nview.IsValid()) return Heightmap.Biome.None;

            var target = nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            // An unlinked portal clears the cached target, so relinking to the same ZDO later
            // recomputes its biome.
            if (target == ZDOID.None)
            {
                m_cachedTarget = ZDOID.None;
                return Heightmap.Biome.None;
            }
            // A cache hit also requires a non-None biome, so a None result is looked up again on
            // the next call.
            if (target == m_cachedTarget && m_cachedTargetBiome != Heightmap.Biome.None)
                return m_cachedTargetBiome;

            var z = ZDOMan.instance?.GetZDO(target);
            if (z == null || WorldGenerator.instance == null) return Heightmap.Biome.None;

            m_cachedTarget = target;
            m_cachedTargetBiome = WorldGenerator.instance.GetBiome(z.GetPosition());
            return m_cachedTargetBiome;
        }

        private void Capture()
        {
            // The flag is set first, so this runs once per capture cycle even if the lookups below
            // find nothing.
            if (m_captured) return;
            m_captured = true;

            // The TargetFound effect is read via reflection; when it is missing, only the
            // extra-effects search can contribute components.
            var fx = PortalAccess.TargetFoundFx?.GetValue(m_portal) as Component;
            var fxRoot = fx != null ? fx.gameObject : null;

            // particles / lights / renderers under the TargetFound root (the swirl on the
            // standing disc); the "extra effects" toggle widens this to the whole portal
            bool extras = Plugin.RecolorExtraEffects.Value;
            m_capturedExtras = extras;

            var parts = new List<ParticleSystem>();
            var lights = new List<Light>();
            if (fxRoot != null)
            {
                parts.AddRange(fxRoot.GetComponentsInChildren<ParticleSystem>(true));
                lights.AddRange(fxRoot.GetComponentsInChildren<Light>(true));
            }
            if (extras)
            {
                // The Contains checks keep objects found under both roots from being recorded
                // twice, which would store a second, already-tinted "original".
                foreach (var p in m_portal.GetComponentsInChildren<ParticleSystem>(true))
                    if (!parts.Contains(p)) parts.Add(p);
                foreach (var l in m_portal.GetComponentsInChildren<Light>(true))
                    if (!lights.Contains(l)) lights.Add(l);
            }

            m_particles = parts.ToArray();
            m_origStart = new ParticleSystem.MinMaxGradient[m_particles.Length];
            m_origLifetime = new ParticleSystem.MinMaxGradient[m_particles.Length];
            for (int i = 0; i < m_particles.Length; i++)
            {
                // Originals are stored by the same index as m_particles, which Apply and Restore
                // rely on.
                m_origStart[i] = m_particles[i].main.startColor;
                m_origLifetime[i] = m_particles[i].colorOverLifetime.color;
            }

            m_lights = lights.ToArray();
            m_origLight = new Color[m_lights.Length];
            for (int i = 0; i < m_lights.Length; i++) m_origLight[i] = m_lights[i].color;

            // renderers under the TargetFound root; with extras, every particle renderer on the portal
            var allRenderers = new List<Renderer>();
            // Renderers are gathered in the same way: the TargetFound root always, plus every
            // particle renderer on the portal when extras are on.
            if (fxRoot != null) allRenderers.AddRange(fxRoot.GetComponentsInChildren<Renderer>(true));
            if (extras)
                foreach (var r in m_portal.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    if (!allRenderers.Contains(r)) allRenderers.Add(r);

            // the portal model itself is left alone
            var modelRenderer = PortalAccess.Model?.GetValue(m_portal) as Renderer;

            // The portal model renderer and destroyed renderers are skipped.
            foreach (var r in allRenderers)
            {
                if (r == null || r == modelRenderer) continue;
                // After this call the renderer holds these instances, so later writes and SetSlot
                // reads touch only this portal.
                var mats = r.materials;                    // instances, so shared ones stay untouched
                for (int slot = 0; slot < mats.Length; slot++)
                {
                    var mat = mats[slot];
                    if (mat == null || mat.shader == null) continue;
                    var sh = mat.shader;
                    // Remember the additive shader for building flame replacements later.
                    if (sh.name == AdditiveName) s_additive = sh;

                    // Gradient Mapped flames can't be tinted through their properties; remember
                    // the slot so Apply can swap in an additive material tinted via _TintColor.
                    if (sh.name.IndexOf("Gradient Mapped", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The flame slot is recorded and the property scan is skipped, so its
                        // colors and textures are never captured or altered directly.
                        m_flameRenderers.Add(r);
                        m_flameSlots.Add(slot);
                        m_flameOrig.Add(mat);
                        m_flameRepl.Add(null);
                        continue;
                    }

                    // Every Color property is recorded, and every Tex2D property except data
                    // textures and empty slots.
                    for (int p = 0, count = sh.GetPropertyCount(); p < count; p++)
                    {
                        var name = sh.GetPropertyName(p);
                        var type = sh.GetPropertyType(p);
                        if (type == ShaderPropertyType.Color)
                        {
                            m_mats.Add(mat); m_matProps.Add(name); m_origMat.Add(mat.GetColor(name));
                        }
                        else if (type == ShaderPropertyType.Texture && sh.GetPropertyTextureDimension(p) == UnityEngine.Rendering.TextureDimension.Tex2D)
                        {
                            // data textures (bump, noise, flow...) encode vectors - recoloring
                            // them produces garbage. Only real color textures get the gray copy.
                            if (IsDataTexture(name)) continue;
                            var tex = mat.GetTexture(name);
                            if (tex == null) continue;
                            m_texMats.Add(mat); m_texProps.Add(name); m_origTex.Add(tex);
                        }
                    }
                }
            }
            // Recorded at capture time so Tick can compare it later.
            m_capturedNeutral = Plugin.NeutralizeTextures.Value;

            if (Plugin.DebugLog.Value) Dump(fxRoot);

            // m_hasRune is set only when the reflected target-found color field exists.
            if (PortalAccess.ColorTargetFound != null)
            {
                m_hasRune = true;
                m_origRune = (Color)PortalAccess.ColorTargetFound.GetValue(m_portal);
            }
        }

        /// <summary>
        /// Makes a gray copy by blitting the texture into a temporary linear render target, reading
        /// it back and setting each pixel's RGB to its largest channel, with alpha unchanged. For
        /// example, (200,100,50) becomes (200,200,200). Results, including failures as null, are
        /// cached per source.
        /// </summary>
        private static Texture2D GetGray(Texture src)
        {
            if (src == null) return null;
            Texture2D cached;
            if (s_grayCache.TryGetValue(src, out cached)) return cached;

            Texture2D gray = null;
            var prevTarget = RenderTexture.active;
            RenderTexture rt = null;
            try
            {
                int w = src.width, h = src.height;
                rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Graphics.Blit(src, rt);
                // Reading pixels requires the render target to be active; the finally block puts
                // the previous one back.
                RenderTexture.active = rt;
                gray = new Texture2D(w, h, TextureFormat.RGBA32, true, true);
                gray.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                var px = gray.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    byte v = (byte)Mathf.Max(px[i].r, Mathf.Max(px[i].g, px[i].b));
                    px[i].r = v; px[i].g = v; px[i].b = v;
                }
                gray.SetPixels32(px);
                gray.wrapMode = src.wrapMode;
                gray.filterMode = src.filterMode;
                gray.name = src.name + "_gray";
                // Mipmaps are rebuilt from the gray pixels, and the CPU-side copy is dropped after
                // upload.
                gray.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"Could not make gray copy of '{src.name}': {e.Message}");
                gray = null;
            }
            finally
            {
                RenderTexture.active = prevTarget;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
            s_grayCache[src] = gray;
            return gray;
        }

        /// <summary>
        /// "_BumpMap" lowers to "_bumpmap", which contains "bump", so it counts as data; "_MainTex"
        /// matches no word and counts as color.
        /// </summary>
        private static bool IsDataTexture(string prop)
        {
            string p = prop.ToLowerInvariant();
            foreach (var w in s_dataTexWords) if (p.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// Logs the portal's hierarchy, particle start colors, lights and shared-material
        /// properties once per prefab name.
        /// </summary>
        private void Dump(GameObject fxRoot)
        {
            string prefab = PortalAccess.PrefabName(gameObject);
            if (!s_dumped.Add(prefab)) return;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[SmartPortalColors] ==== {prefab} ==== (TargetFound root: {(fxRoot ? fxRoot.name : "none")})");
            foreach (var t in gameObject.GetComponentsInChildren<Transform>(true))
            {
                var path = t.name;
                // The path is built up to and including the portal's own name.
                for (var p = t.parent; p != null && p != transform.parent; p = p.parent) path = p.name + "/" + path;
                var comps = new List<string>();
                foreach (var c in t.GetComponents<Component>())
                    if (c != null && !(c is Transform)) comps.Add(c.GetType().Name);
                sb.AppendLine($"  {path}  [{string.Join(", ", comps.ToArray())}]  active={t.gameObject.activeSelf}");

                var ps = t.GetComponent<ParticleSystem>();
                if (ps) { var m = ps.main; sb.AppendLine($"     start={m.startColor.mode} {RefColor(m.startColor)}  lifetimeColor={ps.colorOverLifetime.enabled}"); }
                var l = t.GetComponent<Light>();
                if (l) sb.AppendLine($"     light color={l.color} intensity={l.intensity}");
                var r = t.GetComponent<Renderer>();
                if (r) foreach (var mat in r.sharedMaterials)
                {
                    if (mat == null || mat.shader == null) continue;
                    sb.AppendLine($"     mat={mat.name} shader={mat.shader.name}");
                    for (int p = 0; p < mat.shader.GetPropertyCount(); p++)
                    {
                        var pn = mat.shader.GetPropertyName(p);
                        var pt = mat.shader.GetPropertyType(p);
                        if (pt == ShaderPropertyType.Color) sb.AppendLine($"        {pn} = {mat.GetColor(pn)}");
                        else if (pt == ShaderPropertyType.Texture) sb.AppendLine($"        {pn} = {(mat.GetTexture(pn) ? mat.GetTexture(pn).name : "null")}");
                    }
                }
            }
            Plugin.Log?.LogInfo(sb.ToString());
        }

        // swap one slot's material and push it back; leaves it alone if the slot already
        // holds that material
        private static void SetSlot(Renderer r, int slot, Material m)
        {
            // sharedMaterials returns a copy of the array, so the edited array has to be assigned
            // back for the swap to take effect.
            var arr = r.sharedMaterials;
            if (slot < 0 || slot >= arr.Length || arr[slot] == m) return;
            arr[slot] = m;
            r.sharedMaterials = arr;
        }

        /// <summary>
        /// Destroying the portal frees the replacement materials created in Apply.
        /// </summary>
        private void OnDestroy()
        {
            // our replacement flame materials belong to us - drop them with us
            foreach (var m in m_flameRepl) if (m != null) Destroy(m);
        }

        /// <summary>
        /// Weighted luminance of the RGB channels; the weights sum to 1, so mid-gray has a luma of
        /// 0.5.
        /// </summary>
        private static float Luma(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

        // Keeps the original glow's brightness and just swaps the hue: rescale the target hue so
        // its luminance matches the original. LDR colors are clamped to 1.0 (same hue,
        // less brightness), HDR material colors keep their extra punch.
        private static Color MatchBrightness(Color target, Color orig, float mult, bool allowHdr)
        {
            // Example: original (0.2, 0.6, 1.0) has a luma of 0.544, and red (1, 0, 0) has 0.2126,
            // so the ratio is 2.56. The LDR result (2.56, 0, 0) is scaled back to (1, 0, 0), while
            // HDR keeps 2.56. The 0.02 floor avoids dividing by zero when the target is black.
            float ratio = Luma(orig) / Mathf.Max(Luma(target), 0.02f) * mult;
            // Alpha is always 1 here; callers put back the alpha they need.
            var c = new Color(target.r * ratio, target.g * ratio, target.b * ratio, 1f);
            if (!allowHdr)
            {
                float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                if (m > 1f) c = new Color(c.r / m, c.g / m, c.b / m, 1f);
            }
            return c;
        }

        // representative color of a gradient (start colors vary per particle over their range)
        private static Color RefColor(ParticleSystem.MinMaxGradient g)
        {
            // TwoColors uses the max color, gradient modes are sampled at their midpoint, and a
            // missing gradient or unknown mode yields white.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return g.color;
                case ParticleSystemGradientMode.TwoColors: return g.colorMax;
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor: return g.gradient != null ? g.gradient.Evaluate(0.5f) : Color.white;
                case ParticleSystemGradientMode.TwoGradients: return g.gradientMax != null ? g.gradientMax.Evaluate(0.5f) : Color.white;
                default: return Color.white;
            }
        }

        private void Restore()
        {
            // Destroyed objects are skipped in each loop; flame slots get their original instance
            // back, and the replacement is kept for the next Apply.
            if (!m_captured || !m_applied) return;
            for (int i = 0; i < m_particles.Length; i++)
            {
                if (m_particles[i] == null) continue;
                var main = m_particles[i].main;
                main.startColor = m_origStart[i];
                var col = m_particles[i].colorOverLifetime;
                col.color = m_origLifetime[i];
            }
            for (int i = 0; i < m_lights.Length; i++) if (m_lights[i] != null) m_lights[i].color = m_origLight[i];
            for (int i = 0; i < m_mats.Count; i++) if (m_mats[i] != null) m_mats[i].SetColor(m_matProps[i], m_origMat[i]);
            for (int i = 0; i < m_texMats.Count; i++) if (m_texMats[i] != null) m_texMats[i].SetTexture(m_texProps[i], m_origTex[i]);
            for (int i = 0; i < m_flameRenderers.Count; i++) if (m_flameRenderers[i] != null) SetSlot(m_flameRenderers[i], m_flameSlots[i], m_flameOrig[i]);
            if (m_hasRune) PortalAccess.ColorTargetFound.SetValue(m_portal, m_origRune);
            m_applied = false;
        }

        private void Apply(Color c, float brightness)
        {
            // Capture returns at once if it has already run in this capture cycle.
            Capture();

            for (int i = 0; i < m_particles.Length; i++)
            {
                var ps = m_particles[i];
                if (ps == null) continue;
                var main = ps.main;

                // keep each effect's original glow level, swap only the hue: the reference
                // color's luminance becomes the matched particle's brightness
                var refC = RefColor(m_origStart[i]);
                // The start color becomes a single constant color, replacing any gradient mode,
                // with the reference color's alpha.
                main.startColor = new ParticleSystem.MinMaxGradient(
                    WithAlpha(MatchBrightness(c, refC, brightness, false), refC.a));

                var col = ps.colorOverLifetime;
                // The lifetime gradient is turned white so it adds no hue but keeps its fade;
                // disabled modules are left as they are.
                if (col.enabled) col.color = new ParticleSystem.MinMaxGradient(WhiteKeepAlpha(m_origLifetime[i]));
            }

            // lights take the hue at their own brightness
            for (int i = 0; i < m_lights.Length; i++)
                if (m_lights[i] != null)
                    m_lights[i].color = WithAlpha(MatchBrightness(c, m_origLight[i], brightness, false), 1f);

            // Material colors may exceed 1 (HDR), and each keeps its original alpha.
            for (int i = 0; i < m_mats.Count; i++)
            {
                if (m_mats[i] == null) continue;
                var o = m_origMat[i];
                m_mats[i].SetColor(m_matProps[i],
                    WithAlpha(MatchBrightness(c, o, brightness, true), o.a));
            }

            // Gradient Mapped flames: each gets an additive copy keeping the original texture,
            // tinted via _TintColor; FlameBrightness lets these be dimmer or brighter without
            // touching the rest.
            if (Plugin.NeutralizeTextures.Value)
            for (int i = 0; i < m_flameRenderers.Count; i++)
            {
                var r = m_flameRenderers[i];
                if (r == null) continue;
                // The replacement is built once per slot and reused on later repaints until a
                // recapture or OnDestroy.
                if (m_flameRepl[i] == null)
                {
                    var additive = s_additive != null ? s_additive : Shader.Find(AdditiveName);
                    if (additive == null) { Plugin.Log?.LogWarning("Additive particle shader not found; flames stay vanilla."); continue; }
                    var src = m_flameOrig[i];
                    // Copying the render queue keeps the replacement drawing in the same order as
                    // the original.
                    var repl = new Material(additive) { name = src.name + "_biome", renderQueue = src.renderQueue };
                    if (src.HasProperty("_MainTex"))
                    {
                        repl.mainTexture = src.mainTexture;
                        repl.mainTextureScale = src.mainTextureScale;
                        repl.mainTextureOffset = src.mainTextureOffset;
                    }
                    m_flameRepl[i] = repl;
                }
                // target hue at a mid-gray reference brightness; slider then moves from there
                var tint = MatchBrightness(c, new Color(0.5f, 0.5f, 0.5f, 1f), brightness * Plugin.FlameBrightness.Value / 100f, false);
                // Mid-gray has a luma of 0.5, so pure red at a multiplier of 1 gives a ratio of
                // 0.5 / 0.2126 ≈ 2.35 and is clamped to (1, 0, 0); the alpha is fixed at 0.5.
                m_flameRepl[i].SetColor("_TintColor", WithAlpha(tint, 0.5f));
                SetSlot(r, m_flameSlots[i], m_flameRepl[i]);
            }

            // real color textures (particle spritesheets...) get gray copies: the game tints by
            // multiplying into the art, so colored art would fight the tint.
            if (Plugin.NeutralizeTextures.Value)
            for (int i = 0; i < m_texMats.Count; i++)
            {
                if (m_texMats[i] == null) continue;
                var gray = GetGray(m_origTex[i]);
                // When the gray copy fails, the original texture stays in place.
                if (gray != null) m_texMats[i].SetTexture(m_texProps[i], gray);
            }

            // The portal's target-found color takes the hue too when RecolorRunes is on.
            if (m_hasRune)
            {
                // With RecolorRunes off, the original rune color is written back unchanged.
                var orig = m_origRune;
                if (Plugin.RecolorRunes.Value)
                {
                    // This path scales by the largest channel rather than luma, and is not
                    // clamped. Original (1, 0.5, 0) with target (0, 0, 0.5) at brightness 1 and
                    // strength 100 gives a ratio of 2 and the color (0, 0, 1).
                    float origL = Mathf.Max(m_origRune.r, Mathf.Max(m_origRune.g, m_origRune.b));
                    float tgtL = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                    float ratio = origL / Mathf.Max(tgtL, 0.02f) * brightness
                                  * Plugin.RuneGlowStrength.Value / 100f;
                    orig = new Color(c.r * ratio, c.g * ratio, c.b * ratio, m_origRune.a);
                }
                PortalAccess.ColorTargetFound.SetValue(m_portal, orig);
            }
            // From here on, Restore has values to put back.
            m_applied = true;
        }

        private static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        // White over the original gradient's alpha shape instead of killing it, so particles
        // that fade in and out keep doing so.
        private static Gradient WhiteKeepAlpha(ParticleSystem.MinMaxGradient g)
        {
            // The alpha keys come from the gradient only in the Gradient and TwoGradients modes;
            // otherwise a fully opaque two-key alpha is used.
            Gradient src = g.mode == ParticleSystemGradientMode.Gradient ? g.gradient
                         : g.mode == ParticleSystemGradientMode.TwoGradients ? g.gradientMax : null;
            var white = new Gradient();
            var keys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            var alphas = src != null ? src.alphaKeys
                : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
            white.SetKeys(keys, alphas);
            return white;
        }
    }

    // Recolor after the game's own portal update, on every pass.
    [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
    internal static class TeleportWorld_UpdatePortal_Patch
    {
        /// <summary>
        /// Adds the state component on a portal's first update and ticks it on every update after
        /// that.
        /// </summary>
        private static void Postfix(TeleportWorld __instance)
        {
            if (__instance == null) return;
            var state = __instance.GetComponent<PortalGlowState>() ?? __instance.gameObject.AddComponent<PortalGlowState>();
            state.Tick(__instance);
        }
    }

    // Picked color lives in the ZDO so every client sees it. Only the owner may write (ZDO sets
    // are owner-only); anyone else sends it by RPC and the owner stores it.
    [HarmonyPatch(typeof(TeleportWorld), "Awake")]
    internal static class TeleportWorld_Awake_Patch
    {
        /// <summary>
        /// Each portal registers the RPC. The handler writes only on the owner with a valid view,
        /// and stores null as an empty string.
        /// </summary>
        private static void Postfix(TeleportWorld __instance)
        {
            var nview = PortalAccess.NView?.GetValue(__instance) as ZNetView;
            if (nview == null || nview.GetZDO() == null) return;
            nview.Register<string>(PortalAccess.SetColorRpc, (sender, hex) =>
            {
                if (!nview.IsValid() || !nview.IsOwner()) return;
                nview.GetZDO().Set(PortalAccess.CustomColorKey, hex ?? string.Empty);
            });
        }
    }

    // Appends one line to the portal hover text naming the destination biome, in the color
    // the portal glows.
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
    internal static class TeleportWorld_GetHoverText_Patch
    {
        /// <summary>
        /// The line is added only when the feature and the hover option are on, the game produced
        /// hover text, and a destination biome is known.
        /// </summary>
        private static void Postfix(TeleportWorld __instance, ref string __result)
        {
            if (!Plugin.Enabled.Value || !Plugin.ShowBiomeInHoverText.Value
                || string.IsNullOrEmpty(__result)) return;
            var state = __instance.GetComponent<PortalGlowState>();
            if (state == null || state.DestinationBiome == Heightmap.Biome.None) return;
            // custom if a valid one is saved/previewed, otherwise the configured per-biome color
            var entry = Plugin.GetEntry(state.DestinationBiome);
            // The color comes from the destination biome's entry, or white when there is none; a
            // parsable custom hex overrides it.
            string hex = entry != null ? ColorUtility.ToHtmlStringRGB(entry.Color.Value) : "FFFFFF";
            var custom = state.GetCustomHex();
            if (!string.IsNullOrEmpty(custom) && ColorUtility.TryParseHtmlString(custom, out var cc))
                hex = ColorUtility.ToHtmlStringRGB(cc);
            // The line uses a rich-text color tag around the biome's display name.
            __result = __result + "\n<color=#" + hex + ">Leads to: "
                      + PortalAccess.BiomeName(state.DestinationBiome) + "</color>";
        }
    }
}
