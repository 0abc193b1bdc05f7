// Stand-in for TextMeshPro (TMPro): text with a plain measure (a character is 0.5 x font size wide, a line
// 1.2 x font size tall), the dropdown and the input field; no rendering; not the real package.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] string m_text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public bool richText = true, enableAutoSizing;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public Vector4 margin; // left, top, right, bottom

        public string text { get => m_text; set => m_text = value ?? ""; }
        /// <summary>
        /// This does nothing in the stub. TextMeshPro's ForceMeshUpdate regenerates the mesh and
        /// text layout at once.
        /// </summary>
        public void ForceMeshUpdate() { }

        static readonly Regex Tags = new Regex("<[^<>]*>");
        // The width and height inside the margins.
        Rect Box => rectTransform ? rectTransform.rect : default;
        Vector2 Inner { get { var r = Box; return new Vector2(r.width - margin.x - margin.z, r.height - margin.y - margin.w); } }
        // The lines the text takes: one per line break, and with wrapping its words broken over lines no wider than maxWidth.
        List<string> Lines(string s, float maxWidth)
        {
            var lines = new List<string>();
            int fit = Math.Max(1, (int)(maxWidth / (0.5f * fontSize) + 1e-3f));
            foreach (var para in (richText ? Tags.Replace(s ?? "", "") : s ?? "").Replace("\r", "").Split('\n'))
            {
                if (textWrappingMode == TextWrappingModes.NoWrap || para.Length <= fit) { lines.Add(para); continue; }
                string line = null;
                foreach (var w in para.Split(' '))
                {
                    var word = w;
                    if (line != null && line.Length + 1 + word.Length <= fit) { line += " " + word; continue; }
                    if (line != null) lines.Add(line);
                    for (; word.Length > fit; word = word.Substring(fit)) lines.Add(word.Substring(0, fit));
                    line = word;
                }
                lines.Add(line);
            }
            return lines;
        }
        public Vector2 GetPreferredValues(string text)
        {
            var lines = Lines(text, Inner.x);
            return new Vector2(lines.Max(l => l.Length) * 0.5f * fontSize + margin.x + margin.z, lines.Count * 1.2f * fontSize + margin.y + margin.w);
        }
        // Cut off by Ellipsis or Truncate: too tall for the rect when wrapping, too wide when not.
        public bool isTextTruncated
        {
            get
            {
                if (overflowMode != TextOverflowModes.Ellipsis && overflowMode != TextOverflowModes.Truncate) return false;
                var need = GetPreferredValues(text);
                var has = Box;
                return textWrappingMode == TextWrappingModes.Normal ? need.y > has.height + 1e-3f : need.x > has.width + 1e-3f;
            }
        }
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_SubMeshUI : MaskableGraphic { }

    /// <summary>
    /// A click or submit opens no option list in this stub. TextMeshPro's dropdown builds and shows
    /// the list from template on a click or submit. Here the value changes only through value,
    /// SetValueWithoutNotify or ClearOptions.
    /// </summary>
    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        public RectTransform template;
        public TMP_Text captionText, itemText;
        public List<OptionData> options = new List<OptionData>();
        [SerializeField] int m_Value;
        public DropdownEvent onValueChanged = new DropdownEvent();

        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        void Set(int input, bool send)
        {
            int v = Mathf.Clamp(input, 0, Math.Max(0, options.Count - 1));
            if (v == m_Value) return;
            m_Value = v;
            RefreshShownValue();
            if (send) onValueChanged.Invoke(m_Value);
        }
        public void RefreshShownValue() { if (captionText) captionText.text = m_Value < options.Count ? options[m_Value].text : ""; }
        public void AddOptions(List<string> options) { this.options.AddRange(options.Select(s => new OptionData(s))); RefreshShownValue(); }
        public void ClearOptions() { options.Clear(); m_Value = 0; RefreshShownValue(); }
        protected override void Start() => RefreshShownValue();
    }

    // Focus comes with selection (a pointer down selects it); typing is setting text while focused. While focused,
    // its Update takes Return/KeypadEnter (submit, end edit) and Escape (restore if asked, end edit).
    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = "";
        [SerializeField] int m_CharacterLimit;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public RectTransform textViewport;
        public ContentType contentType;
        public LineType lineType;
        public bool richText = true, readOnly, restoreOriginalTextOnEscape = true;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onSubmit = new SubmitEvent(), onEndEdit = new SubmitEvent();
        public SelectionEvent onSelect = new SelectionEvent(), onDeselect = new SelectionEvent();
        [NonSerialized] string original;
        [NonSerialized] int position;

        public bool isFocused { get; private set; }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); SetText(m_Text, true); } }
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        public int stringPosition { get => Math.Min(position, m_Text.Length); set => position = Mathf.Clamp(value, 0, m_Text.Length); }
        public int caretPosition { get => stringPosition; set => stringPosition = value; }

        void SetText(string value, bool send)
        {
            value ??= "";
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            bool changed = value != m_Text;
            m_Text = value;
            ShowText();
            if (changed && send) onValueChanged.Invoke(m_Text);
        }
        void ShowText()
        {
            if (textComponent) textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
            if (placeholder) placeholder.enabled = m_Text.Length == 0;
        }

        public void ActivateInputField()
        {
            if (isFocused || !isActiveAndEnabled || !IsInteractable()) return;
            // Focus takes effect immediately here. The real input field only marks itself to be
            // activated and takes focus on its next frame update, so code that reads isFocused
            // straight after this call sees a different result there.
            isFocused = true;
            original = m_Text;
            position = m_Text.Length;
            var es = EventSystem.current;
            if (es && es.currentSelectedGameObject != gameObject && !es.alreadySelecting) es.SetSelectedGameObject(gameObject);
        }
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }
        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(m_Text);
        }
        // A press on the field that is already selected (after a submit, say) focuses it again.
        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            if (eventData.button == PointerEventData.InputButton.Left && EventSystem.current?.currentSelectedGameObject == gameObject) ActivateInputField();
        }

        protected virtual void Update()
        {
            if (!isFocused) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (restoreOriginalTextOnEscape) text = original;
                DeactivateInputField();
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // The newline always goes at the end of the text here. The real field inserts it
                // at the caret and replaces any selected text.
                if (lineType == LineType.MultiLineNewline) { text = m_Text + "\n"; return; }
                onSubmit.Invoke(m_Text);
                DeactivateInputField();
            }
        }
        protected override void OnEnable() => ShowText();
        protected override void OnDisable() { DeactivateInputField(); base.OnDisable(); }
    }
}
