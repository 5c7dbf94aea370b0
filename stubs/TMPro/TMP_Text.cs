// Stand-in for TextMeshPro, written for this project: text graphics hold their text and settings
// (nothing is drawn or measured), and an input field holds typed text as typing would leave it.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }

    /// <summary>A font asset: its face metrics only (no glyphs here).</summary>
    public sealed class TMP_FontAsset : ScriptableObject
    {
        public UnityEngine.TextCore.FaceInfo faceInfo { get; set; }
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
        public int vertexCount;
    }

    public class TMP_TextInfo
    {
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];
    }

    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float characterSpacing { get; set; }
        public Vector4 margin { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;
        public void SetText(string value) => text = value;
        /// <summary>Numbers placed in the format's {0} and {1} slots.</summary>
        public void SetText(string format, float arg0, float arg1) => text = string.Format(System.Globalization.CultureInfo.InvariantCulture, format, arg0, arg1);
        /// <summary>Raised before the text mesh would be drawn; nothing is drawn here, so it is never raised.</summary>
        public event Action<TMP_TextInfo> OnPreRenderText;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum CharacterValidation { None = 0, Digit = 1, Integer = 2, Decimal = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6 }
        public class OnChangeEvent : UnityEvent<string> { }

        string m_Text = "";
        public ContentType contentType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public int characterLimit { get; set; }
        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public Graphic placeholder { get; set; }
        public Color caretColor { get; set; }
        public Color selectionColor { get; set; }
        public bool customCaretColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        /// <summary>The field's text, kept to the character limit and validation, as typing would leave it.</summary>
        public string text
        {
            get => m_Text;
            set
            {
                var t = value ?? "";
                if (characterValidation == CharacterValidation.Alphanumeric) t = string.Concat(Array.FindAll(t.ToCharArray(), char.IsLetterOrDigit));
                if (characterLimit > 0 && t.Length > characterLimit) t = t.Substring(0, characterLimit);
                if (t == m_Text) return;
                m_Text = t;
                if (textComponent != null) textComponent.text = t;
                onValueChanged.Invoke(t);
            }
        }
        public void SetTextWithoutNotify(string value) { m_Text = value ?? ""; if (textComponent != null) textComponent.text = m_Text; }
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
    }
}
