// Stand-in for TextMeshPro, written for this project: text graphics hold their text and settings
// (nothing is drawn or measured beyond a plain estimate), and an input field takes typed text and
// submits it.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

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
        readonly TMP_TextInfo m_Info = new TMP_TextInfo();
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float characterSpacing { get; set; }
        public Vector4 margin { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;
        public TMP_TextInfo textInfo => m_Info;
        public void SetText(string value) => text = value;
        /// <summary>Numbers placed in the format's {0} and {1} slots.</summary>
        public void SetText(string format, float arg0, float arg1) => text = string.Format(System.Globalization.CultureInfo.InvariantCulture, format, arg0, arg1);
        /// <summary>Raised before the text mesh would be drawn; there is no mesh, so it carries an empty one.</summary>
        public event Action<TMP_TextInfo> OnPreRenderText;
        public float preferredWidth => (text ?? "").Length * fontSize * 0.5f;
        public void ForceMeshUpdate() => OnPreRenderText?.Invoke(m_Info);
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum CharacterValidation { None = 0, Digit = 1, Integer = 2, Decimal = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6 }
        public class SubmitEvent : UnityEvent<string> { }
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
        public bool isFocused { get; private set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        /// <summary>The field's text, kept to the character limit and validation, as typing would leave it.</summary>
        public string text
        {
            get => m_Text;
            set
            {
                var t = value ?? "";
                if (characterValidation == CharacterValidation.Alphanumeric) t = string.Concat(Array.FindAll(t.ToCharArray(), char.IsLetterOrDigit));
                if (characterValidation == CharacterValidation.Integer || characterValidation == CharacterValidation.Digit) t = string.Concat(Array.FindAll(t.ToCharArray(), char.IsDigit));
                if (characterLimit > 0 && t.Length > characterLimit) t = t.Substring(0, characterLimit);
                if (t == m_Text) return;
                m_Text = t;
                if (textComponent != null) textComponent.text = t;
                onValueChanged.Invoke(t);
            }
        }
        public void SetTextWithoutNotify(string value) { m_Text = value ?? ""; if (textComponent != null) textComponent.text = m_Text; }
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(m_Text); }
        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) { base.OnDeselect(eventData); DeactivateInputField(); }
        public virtual void OnSubmit(BaseEventData eventData) { onSubmit.Invoke(m_Text); DeactivateInputField(); }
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
