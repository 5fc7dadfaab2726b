// Stand-in for TextMesh Pro (TMPro: TMP_Text, TextMeshProUGUI, TMP_FontAsset, TMP_TextInfo, TMP_TextUtilities, TMP_Dropdown, TMP_InputField): not TMP; no glyphs are rendered, text is laid out with a fixed advance of half the font size per character.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : Object
    {
        private static TMP_FontAsset defaultFont;
        /// <summary>The default font asset new text components get, as TMP Settings give LiberationSans SDF.</summary>
        internal static TMP_FontAsset Default => defaultFont ??= new TMP_FontAsset { name = "LiberationSans SDF", material = new Material { name = "LiberationSans SDF Material" } };

        public Material material { get; set; }

        /// <summary>A dynamic font asset of the font; null for a null font or one without data, as TMP fails to load it.</summary>
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font is null || font.destroyed || !font.HasData) return null;
            return new TMP_FontAsset { name = font.name + " SDF", material = new Material { name = font.name + " SDF Material" } };
        }
    }

    public struct TMP_CharacterInfo
    {
        public int index;
        public bool isVisible;
        public Vector3 bottomLeft, topRight;
    }

    public struct TMP_LinkInfo
    {
        public int linkTextfirstCharacterIndex, linkTextLength;
        internal string linkId;

        public string GetLinkID() => linkId ?? "";
    }

    public class TMP_TextInfo
    {
        public int characterCount, linkCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    public abstract class TMP_Text : Graphic
    {
        private string textValue = "";
        private TMP_FontAsset fontAsset = TMP_FontAsset.Default;
        private Material sharedMaterial, instanceMaterial;
        private float fontSizeValue = 36f;
        private TextAlignmentOptions alignmentValue = TextAlignmentOptions.TopLeft;
        private bool wrapValue = true, richTextValue = true;
        private readonly TMP_TextInfo info = new TMP_TextInfo();
        private Bounds boundsValue;
        private Rect laidOutRect;

        public bool havePropertiesChanged { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool extraPadding { get; set; }
        public bool enableKerning { get; set; } = true;
        // Kept, not laid out: no style, spacing or overflow here.
        public FontStyles fontStyle { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public TextOverflowModes overflowMode { get; set; }

        private void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            havePropertiesChanged = true;
        }

        public virtual string text { get => textValue; set => Set(ref textValue, value); }
        public float fontSize { get => fontSizeValue; set => Set(ref fontSizeValue, value); }
        public TextAlignmentOptions alignment { get => alignmentValue; set => Set(ref alignmentValue, value); }
        public bool enableWordWrapping { get => wrapValue; set => Set(ref wrapValue, value); }
        public bool richText { get => richTextValue; set => Set(ref richTextValue, value); }

        /// <summary>Changing the font drops an assigned material: the shared material is then the font's.</summary>
        public TMP_FontAsset font
        {
            get => fontAsset;
            set { if (fontAsset == value) return; fontAsset = value; sharedMaterial = null; havePropertiesChanged = true; }
        }

        public Material fontSharedMaterial
        {
            get => sharedMaterial != null ? sharedMaterial : fontAsset?.material;
            set => sharedMaterial = value;
        }

        /// <summary>An instance copy of the shared material, made on first get; from then on it is also the shared material, as in TMP.</summary>
        public Material fontMaterial
        {
            get
            {
                var shared = fontSharedMaterial;
                if (instanceMaterial == null || instanceMaterial != shared)
                {
                    instanceMaterial = shared != null ? new Material(shared) { name = shared.name + " (Instance)" } : new Material { name = "(Instance)" };
                    sharedMaterial = instanceMaterial;
                }
                return instanceMaterial;
            }
        }

        /// <summary>The layout of the last mesh update; like TMP's end-of-frame rebuild, it is redone on access when properties or the rect changed (active text only).</summary>
        public TMP_TextInfo textInfo { get { EnsureLayout(); return info; } }
        public Bounds textBounds { get { EnsureLayout(); return boundsValue; } }

        private void EnsureLayout()
        {
            if (!IsActive()) return;
            var r = rectTransform.rect;
            if (havePropertiesChanged || r.x != laidOutRect.x || r.y != laidOutRect.y || r.width != laidOutRect.width || r.height != laidOutRect.height) Layout();
        }

        /// <summary>Lays the text out now; a disabled or inactive text is left as it was unless ignoreActiveState.</summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!IsActive() && !ignoreActiveState) return;
            Layout();
        }

        /// <summary>Width of the longest line (trailing spaces left out), height of the lines at one font size each.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var glyphs = Parse(text, null);
            var lines = BreakLines(glyphs, WrapWidth(width));
            float w = 0;
            foreach (var (start, end) in lines) w = Mathf.Max(w, LineWidth(glyphs, start, end));
            return new Vector2(w, lines.Count * fontSizeValue);
        }

        private float WrapWidth(float width) => wrapValue && width > 0 && !float.IsInfinity(width) && !float.IsNaN(width) ? width : float.PositiveInfinity;
        private float Advance => fontSizeValue * 0.5f;

        private struct Glyph { public char c; public int src; }

        /// <summary>The characters left once link tags (the one rich-text tag the scripts write) are stripped, each with its index in the source; links are recorded as (id, first character, count).</summary>
        private List<Glyph> Parse(string source, List<TMP_LinkInfo> links)
        {
            var glyphs = new List<Glyph>();
            if (string.IsNullOrEmpty(source)) return glyphs;
            int openLink = -1;
            for (int i = 0; i < source.Length; i++)
            {
                int close = source[i] == '<' && richTextValue ? source.IndexOf('>', i + 1) : -1;
                string tag = close > i && close - i <= 128 ? source.Substring(i + 1, close - i - 1) : "";
                bool closing = tag.StartsWith("/");
                string body = closing ? tag.Substring(1) : tag;
                if (body.StartsWith("link", StringComparison.OrdinalIgnoreCase) && (body.Length == 4 || body[4] == '=' || body[4] == ' '))
                {
                    if (links != null)
                    {
                        if (openLink >= 0) { var prev = links[openLink]; prev.linkTextLength = glyphs.Count - prev.linkTextfirstCharacterIndex; links[openLink] = prev; openLink = -1; }
                        if (!closing)
                        {
                            int idStart = i + 6, idEnd = close;
                            if (idStart < idEnd && (source[idStart] == '"' || source[idStart] == '\'')) { idStart++; if (idEnd - 1 >= idStart && (source[idEnd - 1] == '"' || source[idEnd - 1] == '\'')) idEnd--; }
                            idStart = Math.Min(idStart, idEnd);
                            links.Add(new TMP_LinkInfo { linkId = source.Substring(idStart, idEnd - idStart), linkTextfirstCharacterIndex = glyphs.Count });
                            openLink = links.Count - 1;
                        }
                    }
                    i = close;
                    continue;
                }
                if (source[i] != '\r') glyphs.Add(new Glyph { c = source[i], src = i });
            }
            if (openLink >= 0) { var last = links[openLink]; last.linkTextLength = glyphs.Count - last.linkTextfirstCharacterIndex; links[openLink] = last; }
            return glyphs;
        }

        /// <summary>Lines as glyph ranges [start, end): a line feed ends its line; with a finite width a word that overflows moves to the next line (spaces stay at the end of the line), a word longer than the line is cut.</summary>
        private List<(int start, int end)> BreakLines(List<Glyph> glyphs, float width)
        {
            var lines = new List<(int, int)>();
            int lineStart = 0, lastSpace = -1;
            for (int g = 0; g < glyphs.Count; g++)
            {
                char c = glyphs[g].c;
                if (c == '\n') { lines.Add((lineStart, g + 1)); lineStart = g + 1; lastSpace = -1; continue; }
                bool space = char.IsWhiteSpace(c);
                while (!space && g > lineStart && (g - lineStart + 1) * Advance > width + 0.001f)
                {
                    int breakAt = lastSpace >= lineStart ? lastSpace + 1 : g;
                    lines.Add((lineStart, breakAt));
                    lineStart = breakAt;
                    lastSpace = -1;
                }
                if (space) lastSpace = g;
            }
            if (lineStart < glyphs.Count) lines.Add((lineStart, glyphs.Count));
            return lines;
        }

        private float LineWidth(List<Glyph> glyphs, int start, int end)
        {
            int last = end - 1;
            while (last >= start && char.IsWhiteSpace(glyphs[last].c)) last--;
            return (last - start + 1) * Advance;
        }

        private void Layout()
        {
            havePropertiesChanged = false;
            var rect = rectTransform.rect;
            laidOutRect = rect;
            var links = new List<TMP_LinkInfo>();
            var glyphs = Parse(textValue, links);
            var lines = BreakLines(glyphs, WrapWidth(rect.width));
            float adv = Advance, lh = fontSizeValue, blockHeight = lines.Count * lh;
            int h = (int)alignmentValue & 0xFF, v = (int)alignmentValue & 0xFF00;
            float top = v == 256 ? rect.yMax : v == 1024 ? rect.yMin + blockHeight : rect.center.y + blockHeight / 2f;

            info.characterCount = glyphs.Count;
            if (info.characterInfo.Length < glyphs.Count) info.characterInfo = new TMP_CharacterInfo[Math.Max(glyphs.Count, info.characterInfo.Length * 2)];
            info.linkCount = links.Count;
            info.linkInfo = links.ToArray();
            float minX = float.PositiveInfinity, minY = float.PositiveInfinity, maxX = float.NegativeInfinity, maxY = float.NegativeInfinity;
            for (int l = 0; l < lines.Count; l++)
            {
                var (start, end) = lines[l];
                float width = LineWidth(glyphs, start, end);
                float x0 = h == 2 || h == 32 ? rect.xMin + (rect.width - width) / 2f : h == 4 ? rect.xMax - width : rect.xMin;
                float lineTop = top - l * lh, lineBottom = lineTop - lh;
                for (int g = start; g < end; g++)
                {
                    var gl = glyphs[g];
                    float x = x0 + (g - start) * adv;
                    bool visible = !char.IsWhiteSpace(gl.c) && !char.IsControl(gl.c);
                    info.characterInfo[g] = new TMP_CharacterInfo { index = gl.src, isVisible = visible, bottomLeft = new Vector3(x, lineBottom), topRight = new Vector3(x + adv, lineTop) };
                    if (!visible) continue;
                    minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x + adv);
                    minY = Mathf.Min(minY, lineBottom); maxY = Mathf.Max(maxY, lineTop);
                }
            }
            boundsValue = float.IsInfinity(minX) ? new Bounds(Vector3.zero, Vector3.zero)
                : new Bounds(new Vector3((minX + maxX) / 2f, (minY + maxY) / 2f), new Vector3(maxX - minX, maxY - minY));
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public static class TMP_TextUtilities
    {
        /// <summary>The index of the link with a character whose box holds the screen point (overlay canvases), else -1.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            var info = text.textInfo;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out Vector2 p);
            for (int i = 0; i < info.linkCount; i++)
            {
                var link = info.linkInfo[i];
                for (int j = link.linkTextfirstCharacterIndex; j < link.linkTextfirstCharacterIndex + link.linkTextLength; j++)
                {
                    var c = info.characterInfo[j];
                    if (p.x >= c.bottomLeft.x && p.x <= c.topRight.x && p.y >= c.bottomLeft.y && p.y <= c.topRight.y) return i;
                }
            }
            return -1;
        }
    }

    public class TMP_Dropdown : Selectable, IPointerClickHandler
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        private int valueField;
        public TMP_Text captionText { get; set; }
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        /// <summary>Setting clamps to the options and fires onValueChanged when the value changes; nothing happens without options, as in TMP.</summary>
        public int value { get => valueField; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool notify)
        {
            if (input == valueField || options.Count == 0) return;
            valueField = Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(valueField);
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = options.Count > 0 && valueField >= 0 && valueField < options.Count ? options[valueField].text ?? "" : "";
        }

        public void AddOptions(List<string> optionList) { options.AddRange(optionList.Select(s => new OptionData(s))); RefreshShownValue(); }
        public void ClearOptions() { options.Clear(); valueField = 0; RefreshShownValue(); }
        public virtual void OnPointerClick(PointerEventData eventData) { }
    }

    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public class SubmitEvent : UnityEvent<string> { }

        private string textValue = "";
        private int anchor, focus;
        public TMP_Text textComponent { get; set; }
        public bool readOnly { get; set; }
        public bool isFocused { get; private set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        /// <summary>A different text is shown in textComponent.</summary>
        public string text { get => textValue; set => SetTextWithoutNotify(value); }

        public void SetTextWithoutNotify(string input)
        {
            input ??= "";
            if (textValue == input) return;
            textValue = input;
            anchor = Mathf.Clamp(anchor, 0, textValue.Length);
            focus = Mathf.Clamp(focus, 0, textValue.Length);
            if (textComponent != null) textComponent.text = textValue;
        }

        public int selectionAnchorPosition { get => anchor; set => anchor = Mathf.Clamp(value, 0, textValue.Length); }
        public int selectionFocusPosition { get => focus; set => focus = Mathf.Clamp(value, 0, textValue.Length); }
        public int stringPosition { get => focus; set { selectionAnchorPosition = value; selectionFocusPosition = value; } }

        /// <summary>Focuses the field at once (TMP waits for its next update), the whole text selected (onFocusSelectAll).</summary>
        public void ActivateInputField()
        {
            if (isFocused || !IsActive() || !IsInteractable()) return;
            isFocused = true;
            anchor = 0;
            focus = textValue.Length;
        }

        /// <summary>Ends the edit: onEndEdit with the text, when the field was focused.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            if (clearSelection) anchor = focus;
            onEndEdit.Invoke(textValue);
        }

        /// <summary>A press focuses the field, as the event system's selection does.</summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) FocusAsUser();
        }

        public virtual void OnPointerClick(PointerEventData eventData) { }

        protected override void OnDisable() => DeactivateInputField();

        internal bool FocusAsUser()
        {
            if (!IsActive() || !IsInteractable()) return false;
            if (isFocused) return true;
            ActivateInputField();
            return true;
        }
    }
}

namespace StandIn
{
    using TMPro;

    public static partial class Host
    {
        /// <summary>As a user clicking into the field, typing the text over it and pressing Enter: onEndEdit. A field that is inactive or not interactable takes nothing; a read-only one keeps its text.</summary>
        public static void TypeText(TMP_InputField field, string text)
        {
            if (!field.FocusAsUser()) return;
            if (!field.readOnly) { field.text = text; field.stringPosition = field.text.Length; }
            field.DeactivateInputField();
        }

        /// <summary>Focuses the field with the caret at that string position.</summary>
        public static void SetCaret(TMP_InputField field, int position)
        {
            field.FocusAsUser();
            field.stringPosition = position;
        }
    }
}
