// Stand-in for TextMeshPro (TMPro; the library is not available here): text components that keep their text,
// colour and style settings, and an input field whose Submit (stand-in) sets the text and raises its events.
// Nothing is rendered; UnityEngine.UI.UIQuery lists visible texts.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BaselineLeft = 2049, Baseline = 2050, MidlineLeft = 4097, Midline = 4098, CaplineLeft = 8193, Capline = 8194
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public partial class TMP_FontAsset : ScriptableObject { }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        string value = "";
        public virtual string text { get => value; set => this.value = value ?? ""; }
        public TMP_FontAsset font;
        public float fontSize = 36, fontSizeMin = 18, fontSizeMax = 72, characterSpacing, lineSpacing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public bool enableWordWrapping = true, enableAutoSizing, richText = true, autoSizeTextContainer;
        /// <summary>
        /// Reading this back gives only Normal or NoWrap, so a PreserveWhitespace mode set here
        /// reads as Normal; TextMeshPro keeps the mode as it was set.
        /// </summary>
        public TextWrappingModes textWrappingMode { get => enableWordWrapping ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; set => enableWordWrapping = value != TextWrappingModes.NoWrap; }
        public Vector4 margin;
        /// <summary>
        /// faceColor here is the same value as color; in TextMeshPro it is the material's face
        /// colour, kept apart from the vertex colour.
        /// </summary>
        public Color faceColor { get => color; set => color = value; }
        public void SetText(string sourceText) => text = sourceText;
        /// <summary>
        /// Empty here; TextMeshPro regenerates the text mesh.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        public string GetParsedText() => UIQuery.Plain(text);
    }
    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TextMeshPro : TMP_Text { }

    public partial class TMP_InputField : Selectable
    {
        public partial class SubmitEvent : UnityEvent<string> { }
        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SelectionEvent : UnityEvent<string> { }
        string value = "";
        public TMP_Text textComponent;
        public Graphic placeholder;
        public RectTransform textViewport;
        public int characterLimit;
        public bool isFocused, readOnly;
        public SubmitEvent onEndEdit = new(), onSubmit = new();
        public OnChangeEvent onValueChanged = new();
        public SelectionEvent onSelect = new(), onDeselect = new();
        public string text
        {
            get => value;
            set { var v = value ?? ""; if (characterLimit > 0 && v.Length > characterLimit) v = v[..characterLimit]; if (v == this.value) return; this.value = v; if (textComponent) textComponent.text = v; onValueChanged.Invoke(v); }
        }
        public void SetTextWithoutNotify(string v) { value = v ?? ""; if (textComponent) textComponent.text = value; }
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField(bool clearSelection = false) { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(value); }
        // Stand-in only: a player types the text and ends the edit.
        public void Submit(string typed) { if (!IsActive() || !IsInteractable() || readOnly) return; isFocused = true; text = typed; onSubmit.Invoke(value); DeactivateInputField(); }
    }
}
