// Stand-in for TextMesh Pro (TMPro) and TextCore: text components holding their text and settings, font assets with
// glyph and character tables, and text measured from the font's glyph advances (scaled by fontSize / faceInfo.pointSize).
// A label without a font is measured with a plain default: every character half an em wide, lines 1.2 em apart.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace UnityEngine.TextCore
{
    public partial struct FaceInfo
    {
        public string familyName { get; set; }
        public string styleName { get; set; }
        public int pointSize { get; set; }
        public float scale { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float capLine { get; set; }
        public float meanLine { get; set; }
        public float baseline { get; set; }
        public float descentLine { get; set; }
        public float superscriptOffset { get; set; }
        public float superscriptSize { get; set; }
        public float subscriptOffset { get; set; }
        public float subscriptSize { get; set; }
        public float underlineOffset { get; set; }
        public float underlineThickness { get; set; }
        public float strikethroughOffset { get; set; }
        public float strikethroughThickness { get; set; }
        public float tabWidth { get; set; }
    }

    // Text is measured by advances alone: a glyph's size, bearings and atlas place are not kept.
    public partial struct GlyphMetrics
    {
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance) { horizontalAdvance = advance; }
        public float horizontalAdvance { get; set; }
    }

    public partial struct GlyphRect
    {
        public GlyphRect(int x, int y, int width, int height) { }
    }

    public partial class Glyph
    {
        public Glyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex)
        { this.metrics = metrics; this.scale = scale; }
        public GlyphMetrics metrics { get; set; }
        public float scale { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA = 4165 }
}

namespace TMPro
{
    public enum AtlasPopulationMode { Static = 0 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Truncate = 3 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, LowerCase = 8, UpperCase = 16 }
    public enum FontWeight { Regular = 400 }
    // Bits: 1 left, 2 centre, 4 right; 256 top, 512 middle, 4096 midline.
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, MidlineLeft = 4097 }

    public partial interface ITextPreprocessor { string PreprocessText(string text); }

    public partial class TMP_Character
    {
        public TMP_Character(uint unicode, TMP_FontAsset fontAsset, Glyph glyph)
        { this.unicode = unicode; textAsset = fontAsset; this.glyph = glyph; }
        public uint unicode { get; set; }
        public Glyph glyph { get; set; }
        public TMP_FontAsset textAsset { get; set; }
    }

    public partial class TMP_FontAsset : ScriptableObject
    {
        string m_Version = "";
        int m_AtlasWidth, m_AtlasHeight, m_AtlasPadding;
        GlyphRenderMode m_AtlasRenderMode = GlyphRenderMode.SDFAA;
        Dictionary<uint, TMP_Character> m_CharacterLookup;

        public int atlasPadding => m_AtlasPadding;
        public FaceInfo faceInfo { get; set; }
        public List<Glyph> glyphTable { get; set; } = new List<Glyph>();
        public List<TMP_Character> characterTable { get; set; } = new List<TMP_Character>();
        public Texture2D[] atlasTextures { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }
        public Material material { get; set; }

        public Dictionary<uint, TMP_Character> characterLookupTable { get { if (m_CharacterLookup == null) ReadFontAssetDefinition(); return m_CharacterLookup; } }

        // Builds the lookup table from the character table.
        public void ReadFontAssetDefinition()
        {
            m_CharacterLookup = new Dictionary<uint, TMP_Character>();
            foreach (TMP_Character c in characterTable) m_CharacterLookup[c.unicode] = c;
        }

        // The fallback tables the plug-in sets are empty, so there is nothing more to search.
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => characterLookupTable.ContainsKey(character);
    }

    public abstract partial class TMP_Text : MaskableGraphic, ILayoutSource
    {
        string m_Text = "";
        float m_FontSize = 36;
        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        Material m_SharedMaterial;
        // Until one is set, a label draws with its font's own material.
        public Material fontSharedMaterial { get => m_SharedMaterial ?? font?.material; set => m_SharedMaterial = value; }
        public float fontSize { get => m_FontSize; set => m_FontSize = value; }
        public float fontSizeMin { get; set; } = 18;
        public float fontSizeMax { get; set; } = 72;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public bool richText { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public ITextPreprocessor textPreprocessor { get; set; }
        public bool isTextOverflowing { get; private set; }
        public Bounds textBounds { get; private set; }

        static readonly Regex Tags = new Regex("<[^<>]*>");

        // The text as laid out: through the preprocessor, without rich-text tags, with the case styles applied.
        internal string Shown(string source)
        {
            string s = textPreprocessor?.PreprocessText(source) ?? source ?? "";
            // Every span in angle brackets is dropped, whether or not TMP knows it as a tag, and
            // tags such as size never change the measure. TMP shows unknown tags as plain text.
            if (richText) s = Tags.Replace(s, "");
            if ((fontStyle & FontStyles.UpperCase) != 0) s = s.ToUpperInvariant();
            else if ((fontStyle & FontStyles.LowerCase) != 0) s = s.ToLowerInvariant();
            return s;
        }

        float Advance(char c, float size)
        {
            if (font == null) return size * 0.5f;
            if (c == '\t') return font.faceInfo.tabWidth * Scale(font.faceInfo, size);
            // A character the font lacks is measured as half an em. TMP instead searches the
            // fallback fonts and then draws a missing-glyph character.
            if (!font.characterLookupTable.TryGetValue(c, out TMP_Character ch)) return size * 0.5f;
            return ch.glyph.metrics.horizontalAdvance * ch.glyph.scale * Scale(ch.textAsset.faceInfo, size);
        }

        // Font units to points at this size.
        static float Scale(FaceInfo f, float size) => size / Math.Max(1, f.pointSize) * (f.scale == 0 ? 1 : f.scale);

        float LineHeight(float size)
        {
            if (font == null) return size * 1.2f;
            FaceInfo f = font.faceInfo;
            return (f.lineHeight != 0 ? f.lineHeight : f.ascentLine - f.descentLine) * Scale(f, size);
        }

        // Breaks the text into lines (greedy at spaces when wrapping within maxWidth) and returns each line's width.
        List<float> Lines(string s, float size, float maxWidth, bool wrap)
        {
            List<float> widths = new List<float>();
            float space = Advance(' ', size);
            foreach (string paragraph in s.Replace("\r", "").Split('\n'))
            {
                float cur = 0;
                bool empty = true;
                // Lines break only at plain spaces, or inside a word too long for the line. TMP
                // also breaks after hyphens and other break characters.
                foreach (string word in paragraph.Split(' '))
                {
                    float w = word.Sum(c => Advance(c, size));
                    if (!empty && wrap && cur + space + w > maxWidth) { widths.Add(cur); cur = 0; empty = true; }
                    if (!empty) cur += space;
                    if (wrap && cur + w > maxWidth)
                        foreach (char c in word)
                        {
                            float a = Advance(c, size);
                            if (cur + a > maxWidth && cur > 0) { widths.Add(cur); cur = 0; }
                            cur += a;
                        }
                    else cur += w;
                    empty = false;
                }
                widths.Add(cur);
            }
            return widths;
        }

        Vector2 Measure(string s, float size, float width, bool wrap)
        {
            float inner = width - margin.x - margin.z;
            List<float> lines = Lines(s, size, inner, wrap && !float.IsInfinity(inner));
            return new Vector2(lines.Max() + margin.x + margin.z, lines.Count * LineHeight(size) + margin.y + margin.w);
        }

        float MeasureSize => enableAutoSizing ? fontSizeMax : fontSize;
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(Shown(text), MeasureSize, width, enableWordWrapping);
        public float preferredWidth => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x;
        public float preferredHeight => GetPreferredValues(text, rectTransform != null ? rectTransform.rect.width : float.PositiveInfinity, float.PositiveInfinity).y;
        float ILayoutSource.Preferred(int axis) => axis == 0 ? preferredWidth : preferredHeight;

        // Lays the text out in its rectangle: picks the auto size, then sets textBounds and isTextOverflowing.
        public void ForceMeshUpdate()
        {
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);
            string s = Shown(text);
            if (enableAutoSizing)
            {
                float lo = fontSizeMin, hi = fontSizeMax;
                if (!Fits(s, hi, r))
                {
                    for (int i = 0; i < 20 && hi - lo > 0.05f; i++) { float mid = (lo + hi) / 2; if (Fits(s, mid, r)) lo = mid; else hi = mid; }
                    hi = lo;
                }
                m_FontSize = hi;
            }
            float inner = r.width - margin.x - margin.z;
            List<float> lines = Lines(s, m_FontSize, inner, enableWordWrapping);
            float lh = LineHeight(m_FontSize);
            float height = lines.Count * lh, width = lines.Max();
            isTextOverflowing = height > r.height - margin.y - margin.w + 0.01f || (!enableWordWrapping && width > inner + 0.01f);
            // Ellipsis and Truncate here only limit the bounds to the lines that fit. Unlike TMP,
            // no characters are hidden and no ellipsis is added.
            if (overflowMode != TextOverflowModes.Overflow && isTextOverflowing)
            {
                int fit = Math.Max(1, (int)((r.height - margin.y - margin.w) / Math.Max(lh, 0.001f)));
                height = Math.Min(lines.Count, fit) * lh;
                width = Math.Min(width, inner);
            }
            int a = (int)alignment;
            float left = r.xMin + margin.x, top = r.yMax - margin.y, innerHeight = r.height - margin.y - margin.w;
            float x = (a & 2) != 0 ? left + (inner - width) / 2 : (a & 4) != 0 ? left + inner - width : left;
            // Middle and Midline are both centred on the line boxes here. TMP centres Midline on
            // the drawn glyphs, so the two can differ there.
            float y = (a & (512 | 4096)) != 0 ? top - (innerHeight - height) / 2 : top;
            // The bounds span whole line heights and summed advances. TMP's textBounds follow the
            // geometry of the visible glyphs instead.
            textBounds = new Bounds(new Vector3(x + width / 2, y - height / 2), new Vector3(width, height));
        }

        bool Fits(string s, float size, Rect r)
        {
            Vector2 m = Measure(s, size, r.width, enableWordWrapping);
            return m.x <= r.width + 0.01f && m.y <= r.height + 0.01f;
        }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
