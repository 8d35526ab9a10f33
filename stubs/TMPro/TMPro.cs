// Stand-in for TextMesh Pro (TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset, TMP_InputField, enums): text as plain data, preferred size estimated from the text and font size.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Imitates TextMesh Pro's text types without real font data. Text is stripped of known
    /// rich-text tags, laid out with estimated per-character widths and greedy wrapping, and
    /// exposed through TMP_TextInfo, preferred sizes and one flat quad per visible character. Most
    /// property setters mark the layout dirty, and reading textInfo rebuilds it, so counts and
    /// positions follow the estimate rather than real font metrics. The font asset, settings and
    /// input field keep only simple state and invoke their events directly.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535,
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum AtlasPopulationMode { Static, Dynamic, DynamicOS }
    public enum TMP_TextElementType { Character, Sprite }

    public class TMP_Character
    {
        public uint unicode;
        public uint glyphIndex;
        public float scale = 1f;
        public TMP_Character() { }
        public TMP_Character(uint unicode, uint glyphIndex) { this.unicode = unicode; this.glyphIndex = glyphIndex; }
    }

    public class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        private Dictionary<uint, TMP_Character> m_Lookup;
        public AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Static;
        public Font sourceFontFile;
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        public Texture2D atlasTexture;

        // Characters a new asset has: printable ASCII and Latin-1; add more with AddCharacters, or make it dynamic.
        public Dictionary<uint, TMP_Character> characterLookupTable
        {
            get
            {
                if (m_Lookup == null)
                {
                    m_Lookup = new Dictionary<uint, TMP_Character>();
                    for (uint c = 0x20; c < 0x7F; c++) m_Lookup[c] = new TMP_Character(c, c);
                    for (uint c = 0xA0; c <= 0xFF; c++) m_Lookup[c] = new TMP_Character(c, c);
                }
                return m_Lookup;
            }
        }

        private bool Has(uint unicode, bool searchFallbacks, bool tryAddCharacter, HashSet<TMP_FontAsset> visited)
        {
            if (characterLookupTable.ContainsKey(unicode)) return true;
            // A dynamic asset with a source font accepts any code point here and uses the code
            // point as its glyph index without opening the font. TMP instead loads the glyph from
            // the font file and reports failure when the font lacks it.
            if (tryAddCharacter && atlasPopulationMode != AtlasPopulationMode.Static && sourceFontFile != null)
            {
                characterLookupTable[unicode] = new TMP_Character(unicode, unicode);
                return true;
            }
            if (searchFallbacks && fallbackFontAssetTable != null)
            {
                visited.Add(this);
                foreach (var fallback in fallbackFontAssetTable)
                    if (fallback && !visited.Contains(fallback) && fallback.Has(unicode, true, tryAddCharacter, visited)) return true;
            }
            return false;
        }

        public bool HasCharacter(int character) => Has((uint)character, false, false, new HashSet<TMP_FontAsset>());
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => Has(character, searchFallbacks, tryAddCharacter, new HashSet<TMP_FontAsset>());
        public bool HasCharacters(string text) => HasCharacters(text, out List<char> _, false, false);
        public bool HasCharacters(string text, out List<char> missingCharacters) => HasCharacters(text, out missingCharacters, false, false);
        public bool HasCharacters(string text, out List<char> missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            missingCharacters = new List<char>();
            foreach (char c in text ?? "")
                if (!char.IsControl(c) && !Has(c, searchFallbacks, tryAddCharacter, new HashSet<TMP_FontAsset>())) missingCharacters.Add(c);
            return missingCharacters.Count == 0;
        }
    }

    public static class TMP_Settings
    {
        /// <summary>
        /// This is a plain settable value here, whereas TMP reads it from its settings asset. Until
        /// code assigns it, it is null, and the Awake of TextMeshProUGUI and TextMeshPro then
        /// leaves the font empty.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
        public static bool enableWordWrapping { get; set; } = true;
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public TMP_TextElementType elementType;
        public bool isVisible;
        public int lineNumber;
        public int pageNumber;
        public float pointSize;
        public float origin, xAdvance, ascender, descender, baseLine, scale;
        public Vector3 bottomLeft, topLeft, topRight, bottomRight;
        public Color32 color;
        public FontStyles style;
        public TMP_FontAsset fontAsset;
    }

    public struct TMP_LineInfo
    {
        public int characterCount, visibleCharacterCount, spaceCount, wordCount;
        public int firstCharacterIndex, firstVisibleCharacterIndex, lastCharacterIndex, lastVisibleCharacterIndex;
        public float length, lineHeight, ascender, baseline, descender, width;
        public TextAlignmentOptions alignment;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount, spriteCount, spaceCount, wordCount, linkCount, lineCount, pageCount = 1, materialCount = 1;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[2];
        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
        public void Clear() { characterCount = spriteCount = spaceCount = wordCount = linkCount = lineCount = 0; pageCount = 1; }
    }

    // Text layout estimate: advance widths in em per character class, a line height of 1.2 em, greedy word wrapping.
    internal static class TextMetrics
    {
        internal static float Advance(char c, FontStyles style)
        {
            float em;
            if (c == ' ' || c == '\u00A0') em = 0.28f;
            else if (c == '\t') em = 1.1f;
            else if (c >= 0x2E80 || (c >= 0x1100 && c <= 0x11FF)) em = 1.0f;
            else if ("il.,:;'!|`".IndexOf(c) >= 0) em = 0.27f;
            else if ("mwMW@".IndexOf(c) >= 0) em = 0.85f;
            else if (char.IsUpper(c) || char.IsDigit(c)) em = 0.62f;
            else em = 0.52f;
            if ((style & FontStyles.Bold) != 0) em *= 1.07f;
            return em;
        }

        internal static string Parse(string text, bool rich, FontStyles style)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (rich && c == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    if (close > i && IsTag(text.Substring(i + 1, close - i - 1))) { if (text.Substring(i + 1, close - i - 1).Trim().ToLowerInvariant() == "br") sb.Append('\n'); i = close; continue; }
                }
                if (c == '\\' && i + 1 < text.Length && text[i + 1] == 'n' && rich) { sb.Append('\n'); i++; continue; }
                sb.Append(c);
            }
            string result = sb.ToString();
            if ((style & FontStyles.UpperCase) != 0 || (style & FontStyles.SmallCaps) != 0) result = result.ToUpperInvariant();
            else if ((style & FontStyles.LowerCase) != 0) result = result.ToLowerInvariant();
            return result;
        }

        private static readonly string[] Tags = { "b", "i", "u", "s", "color", "size", "font", "alpha", "align", "sup", "sub", "mark", "link", "noparse", "nobr", "uppercase", "lowercase", "allcaps", "smallcaps", "cspace", "mspace", "space", "indent", "line-height", "line-indent", "margin", "pos", "voffset", "width", "rotate", "style", "sprite", "material", "gradient", "br", "page", "strikethrough", "underline", "font-weight" };
        private static bool IsTag(string body)
        {
            string t = body.Trim().TrimStart('/').ToLowerInvariant();
            if (t.StartsWith("#")) return true;
            int cut = t.IndexOfAny(new[] { '=', ' ' });
            if (cut >= 0) t = t.Substring(0, cut);
            return Array.IndexOf(Tags, t) >= 0;
        }

        // Lines as (start, length) into the parsed text; a wrapped line keeps its trailing spaces, a hard break's '\n' belongs to no line.
        internal static List<(int start, int length)> Segments(string parsed, float fontSize, float spacingEm, FontStyles style, float maxWidth, bool wrap)
        {
            var result = new List<(int, int)>();
            int lineStart = 0;
            while (lineStart <= parsed.Length)
            {
                int hardEnd = parsed.IndexOf('\n', lineStart);
                if (hardEnd < 0) hardEnd = parsed.Length;
                int pos = lineStart;
                while (true)
                {
                    string rest = parsed.Substring(pos, hardEnd - pos);
                    if (!wrap || maxWidth <= 0f || Width(rest.TrimEnd(), fontSize, spacingEm, style) <= maxWidth) { result.Add((pos, hardEnd - pos)); break; }
                    int cut = pos, lastBreak = -1;
                    while (cut < hardEnd && Width(parsed.Substring(pos, cut + 1 - pos).TrimEnd(), fontSize, spacingEm, style) <= maxWidth)
                    {
                        char c = parsed[cut];
                        if (c == ' ' || c >= 0x2E80) lastBreak = cut + 1;
                        cut++;
                    }
                    if (cut < hardEnd && parsed[cut] == ' ') { while (cut < hardEnd && parsed[cut] == ' ') cut++; lastBreak = cut; }
                    int end = lastBreak > pos ? lastBreak : Math.Max(pos + 1, cut);
                    result.Add((pos, end - pos));
                    pos = end;
                    if (pos >= hardEnd) break;
                }
                if (hardEnd >= parsed.Length) break;
                lineStart = hardEnd + 1;
            }
            return result;
        }

        internal static List<string> Lines(string parsed, float fontSize, float spacingEm, FontStyles style, float maxWidth, bool wrap)
            => Segments(parsed, fontSize, spacingEm, style, maxWidth, wrap).Select(g => parsed.Substring(g.start, g.length).TrimEnd()).ToList();

        internal static float Width(string line, float fontSize, float spacingEm, FontStyles style)
        {
            float w = 0f;
            foreach (char c in line) w += (Advance(c, style) + spacingEm) * fontSize;
            if (line.Length > 0) w -= spacingEm * fontSize;
            return Mathf.Max(0f, w);
        }
    }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected bool m_enableWordWrapping = true;
        [SerializeField] protected Vector4 m_margin;
        [NonSerialized] private TMP_TextInfo m_textInfo;
        [NonSerialized] private bool m_layoutDirty = true;
        [NonSerialized] private float m_autoSize = -1f;

        public float characterSpacing, lineSpacing;
        public bool richText = true;
        public bool havePropertiesChanged;
        public int maxVisibleCharacters = 99999;
        public float outlineWidth;
        public Color32 faceColor = new Color32(255, 255, 255, 255);
        public Material fontSharedMaterial;

        private void Dirty() { m_layoutDirty = true; havePropertiesChanged = true; SetVerticesDirty(); SetLayoutDirty(); }

        public virtual string text { get => m_text; set { string v = value ?? ""; if (m_text == v) return; m_text = v; Dirty(); } }
        public TMP_FontAsset font { get => m_fontAsset; set { if (m_fontAsset == value) return; m_fontAsset = value; if (value && value.material) fontSharedMaterial = value.material; Dirty(); } }
        public virtual Material fontMaterial { get => fontSharedMaterial ? fontSharedMaterial : (m_fontAsset ? m_fontAsset.material : null); set { fontSharedMaterial = value; Dirty(); } }
        public float fontSize { get => m_enableAutoSizing && m_autoSize > 0f ? m_autoSize : m_fontSize; set { if (m_fontSize == value) return; m_fontSize = value; m_autoSize = -1f; Dirty(); } }
        public float fontSizeMin { get => m_fontSizeMin; set { m_fontSizeMin = value; Dirty(); } }
        public float fontSizeMax { get => m_fontSizeMax; set { m_fontSizeMax = value; Dirty(); } }
        public bool enableAutoSizing { get => m_enableAutoSizing; set { m_enableAutoSizing = value; Dirty(); } }
        public FontStyles fontStyle { get => m_fontStyle; set { m_fontStyle = value; Dirty(); } }
        public TextAlignmentOptions alignment { get => m_textAlignment; set { m_textAlignment = value; SetVerticesDirty(); } }
        public TextOverflowModes overflowMode { get => m_overflowMode; set { m_overflowMode = value; Dirty(); } }
        public bool enableWordWrapping { get => m_enableWordWrapping; set { m_enableWordWrapping = value; Dirty(); } }
        public Vector4 margin { get => m_margin; set { m_margin = value; Dirty(); } }
        public override Color color { get => base.color; set { base.color = value; faceColor = value; } }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public override Texture mainTexture => m_fontAsset && m_fontAsset.atlasTexture ? m_fontAsset.atlasTexture : base.mainTexture;
        public override Material materialForRendering => fontMaterial ? fontMaterial : base.materialForRendering;

        private float SpacingEm => characterSpacing / 100f;
        private float LineHeight(float size) => size * (1.2f + lineSpacing / 100f);
        private float WrapWidth => rectTransform.rect.width - m_margin.x - m_margin.z;

        public string GetParsedText() => TextMetrics.Parse(m_text, richText, m_fontStyle);

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string parsed = TextMetrics.Parse(text, richText, m_fontStyle);
            float size = m_enableAutoSizing ? m_fontSizeMax : m_fontSize;
            float wrapWidth = width <= 0f || float.IsInfinity(width) ? float.PositiveInfinity : width - m_margin.x - m_margin.z;
            var lines = TextMetrics.Lines(parsed, size, SpacingEm, m_fontStyle, float.IsInfinity(wrapWidth) ? 0f : wrapWidth, m_enableWordWrapping);
            float w = lines.Count == 0 ? 0f : lines.Max(l => TextMetrics.Width(l, size, SpacingEm, m_fontStyle));
            float h = parsed.Length == 0 ? 0f : lines.Count * LineHeight(size);
            return new Vector2(w + m_margin.x + m_margin.z, h + m_margin.y + m_margin.w);
        }

        public float preferredWidth => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity).x;
        public float preferredHeight => GetPreferredValues(m_text, rectTransform.rect.width, float.PositiveInfinity).y;
        public virtual float minWidth => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public float renderedWidth => Mathf.Min(preferredWidth, m_enableWordWrapping ? rectTransform.rect.width : float.PositiveInfinity);
        public float renderedHeight => textInfo.lineCount * LineHeight(fontSize);
        public Bounds textBounds => new Bounds(rectTransform.rect.center, new Vector3(renderedWidth, renderedHeight, 0f));
        public Bounds bounds => textBounds;

        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_textInfo == null) { m_textInfo = new TMP_TextInfo(this); m_layoutDirty = true; }
                if (m_layoutDirty) BuildTextInfo();
                return m_textInfo;
            }
        }

        private void BuildTextInfo()
        {
            m_layoutDirty = false;
            havePropertiesChanged = false;
            var info = m_textInfo ?? (m_textInfo = new TMP_TextInfo(this));
            info.Clear();
            string parsed = GetParsedText();
            float size = m_fontSize;
            var rect = rectTransform.rect;
            if (m_enableAutoSizing)
            {
                size = m_fontSizeMax;
                while (size > m_fontSizeMin)
                {
                    var lines0 = TextMetrics.Lines(parsed, size, SpacingEm, m_fontStyle, WrapWidth, m_enableWordWrapping);
                    float width0 = lines0.Count == 0 ? 0f : lines0.Max(l => TextMetrics.Width(l, size, SpacingEm, m_fontStyle));
                    if (lines0.Count * LineHeight(size) <= rect.height - m_margin.y - m_margin.w && width0 <= WrapWidth + 0.01f) break;
                    size = Mathf.Max(m_fontSizeMin, size - 1f);
                }
                m_autoSize = size;
            }
            var segments = TextMetrics.Segments(parsed, size, SpacingEm, m_fontStyle, WrapWidth, m_enableWordWrapping);
            if (parsed.Length == 0) segments.Clear();
            info.characterInfo = new TMP_CharacterInfo[Math.Max(8, parsed.Length)];
            info.lineInfo = new TMP_LineInfo[Math.Max(2, segments.Count)];
            float lineHeight = LineHeight(size);
            int words = 0;
            int index = 0;
            for (int li = 0; li < segments.Count; li++)
            {
                var (first, count) = segments[li];
                float y = rect.yMax - m_margin.y - lineHeight * (li + 1);
                float x = rect.xMin + m_margin.x;
                // A hard line break before this line is a character of the previous line.
                for (; index < first; index++)
                    info.characterInfo[index] = new TMP_CharacterInfo { character = parsed[index], index = index, isVisible = false, lineNumber = Math.Max(0, li - 1), pointSize = size, origin = x, xAdvance = x, baseLine = y, scale = 1f, style = m_fontStyle, fontAsset = m_fontAsset };
                int visible = 0;
                bool inWord = false;
                for (; index < first + count; index++)
                {
                    char c = parsed[index];
                    float adv = TextMetrics.Advance(c, m_fontStyle) * size;
                    bool isVisible = !char.IsWhiteSpace(c);
                    if (isVisible && !inWord) words++;
                    inWord = isVisible;
                    info.characterInfo[index] = new TMP_CharacterInfo
                    {
                        character = c, index = index, isVisible = isVisible, lineNumber = li, pageNumber = 0, pointSize = size, origin = x, xAdvance = x + adv,
                        ascender = y + size, descender = y - size * 0.25f, baseLine = y, scale = 1f,
                        bottomLeft = new Vector3(x, y - size * 0.25f), topLeft = new Vector3(x, y + size), topRight = new Vector3(x + adv, y + size), bottomRight = new Vector3(x + adv, y - size * 0.25f),
                        color = color, style = m_fontStyle, fontAsset = m_fontAsset,
                    };
                    if (isVisible) visible++;
                    if (c == ' ') info.spaceCount++;
                    x += adv + SpacingEm * size;
                }
                string line = parsed.Substring(first, count).TrimEnd();
                info.lineInfo[li] = new TMP_LineInfo
                {
                    characterCount = count, visibleCharacterCount = visible, firstCharacterIndex = first, firstVisibleCharacterIndex = first,
                    lastCharacterIndex = Math.Max(first, first + count - 1), lastVisibleCharacterIndex = Math.Max(first, first + line.Length - 1),
                    length = TextMetrics.Width(line, size, SpacingEm, m_fontStyle), width = WrapWidth, lineHeight = lineHeight,
                    ascender = y + size, baseline = y, descender = y - size * 0.25f, alignment = m_textAlignment,
                };
            }
            for (; index < parsed.Length; index++)
                info.characterInfo[index] = new TMP_CharacterInfo { character = parsed[index], index = index, isVisible = false, lineNumber = Math.Max(0, segments.Count - 1), pointSize = size, scale = 1f };
            info.lineCount = segments.Count;
            info.characterCount = parsed.Length;
            info.wordCount = words;
            info.pageCount = 1;
        }

        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);
        /// <summary>
        /// Both arguments are ignored in this stub, and it always rebuilds the layout and the
        /// geometry. TMP uses ignoreActiveState to allow the update on an inactive object.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing = false)
        {
            m_layoutDirty = true;
            BuildTextInfo();
            UpdateGeometry();
        }

        // TMP's SetText format: {0} / {0:2} (decimals) placeholders.
        private static string Format(string source, params float[] args)
        {
            if (source == null) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < source.Length; i++)
            {
                if (source[i] == '{')
                {
                    int close = source.IndexOf('}', i);
                    if (close > i)
                    {
                        string body = source.Substring(i + 1, close - i - 1);
                        var parts = body.Split(':');
                        if (int.TryParse(parts[0], out int n) && n >= 0 && n < args.Length)
                        {
                            int decimals = parts.Length > 1 && int.TryParse(parts[1], out int d) ? d : 0;
                            sb.Append(args[n].ToString("F" + decimals, System.Globalization.CultureInfo.InvariantCulture));
                            i = close;
                            continue;
                        }
                    }
                }
                sb.Append(source[i]);
            }
            return sb.ToString();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var info = textInfo;
            Color32 c = color;
            for (int i = 0; i < info.characterCount && i < info.characterInfo.Length; i++)
            {
                var ch = info.characterInfo[i];
                if (!ch.isVisible || i >= maxVisibleCharacters) continue;
                int b = vh.currentVertCount;
                // Each visible character is drawn as a solid quad that spans the whole 0 to 1 UV
                // range and uses the component colour. TMP instead maps each glyph's own region of
                // the font atlas.
                vh.AddVert(ch.bottomLeft, c, new Vector2(0f, 0f));
                vh.AddVert(ch.topLeft, c, new Vector2(0f, 1f));
                vh.AddVert(ch.topRight, c, new Vector2(1f, 1f));
                vh.AddVert(ch.bottomRight, c, new Vector2(1f, 0f));
                vh.AddTriangle(b, b + 1, b + 2);
                vh.AddTriangle(b + 2, b + 3, b);
            }
        }

        public override void SetVerticesDirty() { m_layoutDirty = true; base.SetVerticesDirty(); }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        protected override void Awake()
        {
            base.Awake();
            if (!m_fontAsset) m_fontAsset = TMP_Settings.defaultFontAsset;
        }
    }

    public class TextMeshPro : TMP_Text
    {
        private Renderer m_Renderer;
        public new Renderer renderer
        {
            get
            {
                if (!m_Renderer) m_Renderer = GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
                return m_Renderer;
            }
        }
        public MeshFilter meshFilter => GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
        public int sortingOrder { get => renderer.sortingOrder; set => renderer.sortingOrder = value; }
        public Mesh mesh => meshFilter.sharedMesh;

        protected override void Awake()
        {
            base.Awake();
            if (!m_fontAsset) m_fontAsset = TMP_Settings.defaultFontAsset;
            var rt = rectTransform;
            if (rt.sizeDelta == new Vector2(100f, 100f)) rt.sizeDelta = new Vector2(20f, 5f);
            _ = renderer;
            _ = meshFilter;
        }
    }

    public class TMP_InputField : Selectable, ISubmitHandler
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        [SerializeField] private string m_Text = "";
        public TMP_Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        public bool richText = true;
        public float pointSize = 14f;
        public TMP_FontAsset fontAsset;
        public int caretPosition;
        public int stringPosition;
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public bool isFocused { get; private set; }
        public string text
        {
            get => m_Text;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == m_Text) return;
                m_Text = v;
                if (textComponent) textComponent.text = v;
                caretPosition = stringPosition = v.Length;
                onValueChanged.Invoke(m_Text);
            }
        }
        public void ActivateInputField() { isFocused = true; onSelect.Invoke(m_Text); }
        public void DeactivateInputField(bool clearSelection = false) { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(m_Text); onDeselect.Invoke(m_Text); }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable()) onSubmit.Invoke(m_Text); }
    }
}
