/*
 * The game's part of a portal: builds one the way the game's portal prefab is laid out, and prints
 * what is on it. Every portal shares the prefab's materials, as prefab instances do.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace SmartPortalColors.Host
{
    public static class PortalPrefab
    {
        /// <summary>
        /// Built on the first Create and reused by every later portal, so each portal's renderers
        /// hold the same Material objects; s_swirl also serves as the "already built" flag.
        /// </summary>
        private static Material s_swirl, s_flames, s_haze, s_frame;

        // A TeleportWorld with its network view, a model, a target-found effect (particles, light,
        // a renderer with a colour material and a Gradient Mapped flame slot) and frame effects.
        public static TeleportWorld Create(string tag, string prefab, Vector3 position)
        {
            // Has to run before the renderers below are given the s_ fields, which are null until
            // the first call.
            MakeSharedMaterials();
            var root = new GameObject(prefab + "(Clone)");
            root.transform.position = position;
            // The position is set first and the ZNetView added before the TeleportWorld, because
            // the view's Awake creates the world object at transform.position and TeleportWorld's
            // Awake looks the view up with GetComponent.
            root.AddComponent<ZNetView>();

            var model = Child(root, "model").AddComponent<Renderer>();
            model.sharedMaterials = new[] { s_frame };

            var fx = Child(root, "TargetFound");
            var swirl = fx.AddComponent<ParticleSystem>();
            var main = swirl.main;
            // Two constant colours, so Show reports this start colour in the TwoColors mode.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.4f, 0f, 0.8f), new Color(1f, 0.7f, 0.2f, 1f));
            var lifetime = swirl.colorOverLifetime;
            lifetime.enabled = true;
            // The lifetime colour is a gradient that fades in and back out, built by Fade.
            lifetime.color = new ParticleSystem.MinMaxGradient(Fade(new Color(1f, 0.8f, 0.3f, 1f), new Color(1f, 0.2f, 0f, 1f)));
            // Slot 0 is the swirl and slot 1 the Gradient Mapped flames; Show prints them in this
            // slot order.
            fx.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { s_swirl, s_flames };
            Child(fx, "Point light").AddComponent<Light>().color = new Color(1f, 0.55f, 0.1f, 1f);
            // Starts hidden; TeleportWorld.UpdatePortal shows it only while the portal's world
            // object has a portal connection.
            fx.SetActive(false);

            var haze = Child(root, "Haze");
            var hazeMain = haze.AddComponent<ParticleSystem>().main;
            hazeMain.startColor = new ParticleSystem.MinMaxGradient(Fade(new Color(1f, 0.5f, 0.1f, 1f), new Color(0.8f, 0.3f, 0f, 1f)));
            haze.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { s_haze };
            Child(root, "FrameLight").AddComponent<Light>().color = new Color(1f, 0.6f, 0.2f, 1f);

            var portal = root.AddComponent<TeleportWorld>();
            // Hands the prefab's serialized values to the portal: the target-found transform, the
            // model renderer and the rune colour that Show prints last.
            portal.SetPrefabFields(fx.transform, model, new Color(1f, 0.5f, 0f, 1f));
            // Writes the tag into the world object, so it needs the network view that
            // TeleportWorld's Awake fetched.
            portal.SetText(tag);
            return portal;
        }

        private static void MakeSharedMaterials()
        {
            // Every later call returns here, so the shaders and textures are made once a process.
            if (s_swirl != null) return;
            // Each shader lists its properties in order, and Show walks them in that order: Color
            // ones print with GetColor, all others as texture names.
            var standardUnlit = new Shader("Particles/Standard Unlit", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture));
            var gradientMapped = new Shader("Custom/Gradient Mapped", ("_MainTex", ShaderPropertyType.Texture), ("_GradientTex", ShaderPropertyType.Texture));
            var additive = new Shader("Legacy Shaders/Particles/Additive", ("_TintColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
            var standard = new Shader("Standard", ("_Color", ShaderPropertyType.Color), ("_EmissionColor", ShaderPropertyType.Color));

            s_swirl = new Material(standardUnlit) { name = "portal_swirl" };
            s_swirl.SetColor("_Color", new Color(2f, 1f, 0.3f, 0.9f));
            s_swirl.SetTexture("_MainTex", Orange("swirl", 0));
            s_swirl.SetTexture("_BumpMap", Orange("swirl_normal", 40));
            // A render queue of 3100 draws the flames after the standard transparent queue of
            // 3000.
            s_flames = new Material(gradientMapped) { name = "portal_flames", renderQueue = 3100 };
            s_flames.SetTexture("_MainTex", Orange("flames", 80));
            s_flames.SetTexture("_GradientTex", Orange("fire_ramp", 120));
            s_haze = new Material(additive) { name = "portal_haze" };
            s_haze.SetColor("_TintColor", new Color(1f, 0.5f, 0.1f, 0.5f));
            s_haze.SetTexture("_MainTex", Orange("haze", 20));
            s_frame = new Material(standard) { name = "portal_frame" };
            s_frame.SetColor("_Color", Color.white);
        }

        // A 4x4 texture of orange shades.
        private static Texture2D Orange(string name, int shift)
        {
            var tex = new Texture2D(4, 4) { name = name };
            // Pixel i gets red 200+3i, green 60+shift+6i, blue 4i and alpha 255-8i; with shift 0,
            // pixel 0 is (200, 60, 0, 255) and pixel 15 is (245, 150, 60, 135).
            tex.SetPixels32(Enumerable.Range(0, 16).Select(i => new Color32((byte)(200 + i * 3), (byte)(60 + shift + i * 6), (byte)(i * 4), (byte)(255 - i * 8))).ToArray());
            return tex;
        }

        private static Gradient Fade(Color from, Color to)
        {
            var g = new Gradient();
            // The colour runs from `from` at 0 to `to` at 1, while the alpha rises from 0 to full
            // at 0.3 and falls back to 0 at the end.
            g.SetKeys(new[] { new GradientColorKey(from, 0f), new GradientColorKey(to, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            // Passing false keeps the child's local transform, so it sits exactly at the parent's
            // position.
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        public static string Show(TeleportWorld portal)
        {
            var sb = new StringBuilder();
            // True includes inactive objects, such as TargetFound while the portal is unlinked;
            // the list starts with the root itself.
            foreach (var t in portal.GetComponentsInChildren<Transform>(true))
            {
                // Every line for this transform is prefixed with its name, plus a mark when the
                // object itself is switched off.
                string where = t.name + (t.gameObject.activeSelf ? "" : " (inactive)");
                foreach (var ps in t.GetComponents<ParticleSystem>())
                    sb.AppendLine($"{where} particles: start {Describe(ps.main.startColor)}; lifetime{(ps.colorOverLifetime.enabled ? "" : " (off)")} {Describe(ps.colorOverLifetime.color)}");
                foreach (var light in t.GetComponents<Light>())
                    sb.AppendLine($"{where} light: {light.color}");
                foreach (var r in t.GetComponents<Renderer>())
                {
                    var mats = r.sharedMaterials;
                    for (int slot = 0; slot < mats.Length; slot++)
                    {
                        var mat = mats[slot];
                        // One line per material slot, so a renderer with two materials gives two
                        // lines.
                        sb.Append($"{where} slot {slot}: {mat.name} [{mat.shader.name}]");
                        for (int p = 0; p < mat.shader.GetPropertyCount(); p++)
                        {
                            string prop = mat.shader.GetPropertyName(p);
                            // The shader's property types decide how each property is read, so a
                            // new property kind other than Color is printed as a texture.
                            if (mat.shader.GetPropertyType(p) == ShaderPropertyType.Color) sb.Append($" {prop}={mat.GetColor(prop)}");
                            else sb.Append($" {prop}={(mat.GetTexture(prop) ? mat.GetTexture(prop).name : "none")}");
                        }
                        sb.AppendLine();
                    }
                }
            }
            // The rune colour is a field on TeleportWorld, not on any renderer, so it is printed
            // separately at the end.
            sb.AppendLine($"runes: {portal.RuneColor}");
            return sb.ToString();
        }

        /// <summary>
        /// Prints only the fields that the gradient's mode uses, and recurses into
        /// Describe(Gradient) for gradient modes.
        /// </summary>
        private static string Describe(ParticleSystem.MinMaxGradient g) => g.mode switch
        {
            ParticleSystemGradientMode.Color => $"{g.color}",
            ParticleSystemGradientMode.TwoColors => $"{g.colorMin} .. {g.colorMax}",
            ParticleSystemGradientMode.TwoGradients => $"{Describe(g.gradientMin)} .. {Describe(g.gradientMax)}",
            _ => $"{g.mode} {Describe(g.gradient)}",
        };

        private static string Describe(Gradient g) => g == null ? "none"
            : string.Join(" ", g.colorKeys.Select(k => $"{k.color}@{k.time:F2}")) + " alpha " + string.Join(" ", g.alphaKeys.Select(k => $"{k.alpha:F2}@{k.time:F2}"));
    }
}
