/*
 * Stand-in for the engine's UI and text widgets (namespaces UnityEngine.Events, UnityEngine.UI and
 * TMPro): graphics with a colour, outlines, buttons whose click listeners can be invoked, masks,
 * text labels and a text input field that raises its change and submit events. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> m_listeners = new List<Action>();
        public void AddListener(Action call) => m_listeners.Add(call);
        public void Invoke() { foreach (var l in m_listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<Action<T0>> m_listeners = new List<Action<T0>>();
        public void AddListener(Action<T0> call) => m_listeners.Add(call);
        public void Invoke(T0 arg) { foreach (var l in m_listeners.ToArray()) l(arg); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public class RectMask2D : MonoBehaviour { }

    public class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    public struct ColorBlock
    {
        public Color highlightedColor;
    }

    public class Button : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = new ColorBlock { highlightedColor = Color.white };
        public UnityEvent onClick { get; } = new UnityEvent();
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : Graphic
    {
        public TMP_FontAsset font { get; set; }
        public string text { get; set; } = string.Empty;
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        private string m_text = string.Empty;

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public Graphic targetGraphic { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public int characterLimit { get; set; }
        // One field has the keyboard at a time, as in the engine.
        private static TMP_InputField s_focused;
        public bool isFocused => s_focused == this;
        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        public UnityEvent<string> onSubmit { get; } = new UnityEvent<string>();

        // Cut to characterLimit; a changed value is shown and raises onValueChanged.
        public string text
        {
            get => m_text;
            set
            {
                string v = value ?? string.Empty;
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == m_text) return;
                m_text = v;
                if (textComponent != null) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }

        /// <summary>
        /// Focus is taken at once here; TextMeshPro's ActivateInputField only takes it on the
        /// field's next update, so isFocused reads false until then.
        /// </summary>
        public void ActivateInputField() => s_focused = this;
    }
}
