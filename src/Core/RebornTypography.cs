/*
 * Loads an embedded, gzip-compressed signed-distance-field glyph atlas into a runtime TextMeshPro
 * font asset and points labels at it. The font is built lazily by the first Apply or TryApplyHud
 * from whatever template material it receives. Each other template gets its own copy retargeted to
 * the atlas and cached in Materials. Apply also chains a preprocessor that composes text and
 * replaces characters the font lacks with '?'. FitControl separately sizes a label's text to its
 * rect, and Release destroys the cached objects so the next Apply rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using Object = UnityEngine.Object;

namespace BoplReborn.Core;

/// Embeds one complete game font for every Reborn text surface.
internal static class RebornTypography
{
    /// <summary>
    /// Manifest resource name of the compressed atlas stream that CreateFont reads.
    /// </summary>
    const string AtlasResource = "Reborn.ShantellSans-Bold.sdf.gz";
    static TMP_FontAsset? font;
    static Texture2D? atlas;
    /// <summary>
    /// Keyed by source material: each template maps to one retargeted copy that samples the
    /// embedded atlas.
    /// </summary>
    static readonly Dictionary<Material, Material> Materials = new();

    /// Immutable glyph safety net. It must preserve TMP's component preprocessor.
    sealed class Repertoire : ITextPreprocessor
    {
        readonly ITextPreprocessor? previous;
        internal Repertoire(ITextPreprocessor? previous) => this.previous = previous;

        public string? PreprocessText(string? text)
        {
            // The previous preprocessor runs first so its output is filtered too. Composition is
            // skipped on an ArgumentException and the text is kept as it is.
            text = previous?.PreprocessText(text) ?? text;
            try { text = text!.Normalize(NormalizationForm.FormC); } catch (ArgumentException) { }
            // Before the font exists, text passes through unfiltered.
            if (font == null) return text;
            var table = font.characterLookupTable;
            StringBuilder? kept = null;
            for (var i = 0; i < text!.Length; i++)
            {
                var character = text[i];
                if (character is '\n' or '\r' or '\t' || table.ContainsKey(character))
                { kept?.Append(character); continue; }
                // The builder is created only at the first unsupported character, and the clean
                // prefix is copied into it, so text without missing glyphs allocates nothing.
                kept ??= new StringBuilder(text.Length).Append(text, 0, i);
                // Individual surrogate halves are not in the lookup table, so a whole surrogate
                // pair becomes a single '?'. For example, "a😀b" becomes "a?b".
                if (char.IsHighSurrogate(character) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) i++;
                kept.Append('?');
            }
            return kept?.ToString() ?? text;
        }
    }

    internal static bool Uses(TMP_Text label) => font != null && label.font == font;

    /// <summary>
    /// The unwrapped size is measured at the preferred size against 96% of the rect's width and 93%
    /// of its height. For example, preferred 40 with a 200x50 box gives targets of 192 and 46.5;
    /// natural 384x40 gives a ratio of 0.5, so scale 20. With readable 24 the floor is 24.
    /// </summary>
    internal static void FitControl(TMP_Text label, float preferred, float readable, bool allowWrap = true, bool variableName = false)
    {
        var box = label.rectTransform.rect.size;
        // An empty or collapsed rect leaves the label untouched.
        if (box.x <= 0f || box.y <= 0f) return;
        label.enableAutoSizing = false;
        label.enableWordWrapping = false;
        label.fontSize = preferred;
        var natural = label.GetPreferredValues(label.text, float.PositiveInfinity, float.PositiveInfinity);
        var width = box.x * .96f;
        var height = box.y * .93f;
        var scale = preferred * Mathf.Min(1f, width / Mathf.Max(1f, natural.x), height / Mathf.Max(1f, natural.y));
        var floor = Mathf.Min(preferred, readable);
        label.overflowMode = TextOverflowModes.Truncate;
        // Wrapping is tried only when shrinking is needed and the text has a space: first at the
        // preferred size, then at the floor if scale is below it. If neither fits, wrapping is
        // turned back off.
        if (scale < preferred && allowWrap && label.text.IndexOf(' ') >= 0)
        {
            label.enableWordWrapping = true;
            var wrapped = label.GetPreferredValues(label.text, width, float.PositiveInfinity);
            if (wrapped.x <= width && wrapped.y <= height) return;
            if (scale < floor)
            {
                label.fontSize = floor;
                wrapped = label.GetPreferredValues(label.text, width, float.PositiveInfinity);
                if (wrapped.x <= width && wrapped.y <= height) return;
            }
            label.enableWordWrapping = false;
        }
        if (scale >= floor) { label.fontSize = scale; return; }
        // Below the floor, names keep the floor size and get an ellipsis; other text shrinks to
        // scale, but not below 1.
        label.fontSize = variableName ? floor : Mathf.Max(1f, scale);
        if (variableName) label.overflowMode = TextOverflowModes.Ellipsis;
    }

    /// Routes glyph lookup to the embedded font and disables faux-bold synthesis.
    internal static void Apply(TMP_Text label, Material? appearance = null)
    {
        if (label == null) return;
        // Material work runs only when the label is not already on the font or an explicit
        // appearance is given. The first template reaching here builds the font.
        if (!Uses(label) || appearance != null)
        {
            var template = appearance ?? label.fontSharedMaterial;
            if (template == null) return;
            if (font == null) CreateFont(template);
            if (font == null) return;
            if (!Materials.TryGetValue(template, out var mapped))
            { mapped = RetargetMaterial(template, atlas!, font.atlasPadding); Materials.Add(template, mapped); }
            label.font = font;
            label.fontSharedMaterial = mapped;
        }
        // Wraps the existing preprocessor only once, so repeated Apply calls do not nest filters.
        if (label.textPreprocessor is not Repertoire)
            label.textPreprocessor = new Repertoire(label.textPreprocessor);
        if (label.GetComponent<LocalizedText>() is { } localized)
            localized.ignoreFontChange = true;
        label.fontStyle &= ~FontStyles.Bold;
        label.fontWeight = FontWeight.Regular;
    }

    /// Applies the embedded font to a HUD label, creating it from the fallback material if needed.
    internal static bool TryApplyHud(TMP_Text label, Material? fallback)
    {
        // Builds the font from the fallback if none exists yet, and returns false if it cannot.
        // The label first gets the font's own material; Apply then swaps in the fallback's cached
        // copy when a fallback is given.
        if (font == null)
        {
            if (fallback == null) return false;
            CreateFont(fallback);
        }
        if (font == null || font.material == null) return false;
        label.font = font;
        label.fontSharedMaterial = font.material;
        Apply(label, fallback);
        return label.fontSharedMaterial != null;
    }

    /// <summary>
    /// The copy keeps the template's shader settings but samples the given atlas. Gradient scale is
    /// padding plus one, so padding 5 gives 6.
    /// </summary>
    static Material RetargetMaterial(Material template, Texture2D texture, int padding)
    {
        var material = new Material(template) { name = "Reborn · " + template.name, hideFlags = HideFlags.DontSave };
        material.SetTexture("_MainTex", texture);
        material.SetFloat("_TextureWidth", texture.width);
        material.SetFloat("_TextureHeight", texture.height);
        material.SetFloat("_GradientScale", padding + 1f);
        return material;
    }

    /// <summary>
    /// Any format mismatch throws InvalidDataException before the font field is set. The stream
    /// holds a header, a 2048x2048 size, a positive point size and padding, 1 to 4096 glyph
    /// records, and then exactly width*height alpha bytes with nothing trailing.
    /// </summary>
    static void CreateFont(Material template)
    {
        using var compressed = typeof(RebornTypography).Assembly.GetManifestResourceStream(AtlasResource)
            ?? throw new InvalidDataException("Reborn SDF atlas is missing.");
        using var gzip = new GZipStream(compressed, CompressionMode.Decompress);
        using var data = new BinaryReader(gzip);
        if (data.ReadUInt32() != 0x31445352) throw new InvalidDataException("Unknown Reborn SDF format.");
        int width = data.ReadInt32(), height = data.ReadInt32(), point = data.ReadInt32();
        int padding = data.ReadInt32(), count = data.ReadInt32();
        if (width != 2048 || height != 2048 || point < 1 || padding < 1 || count < 1 || count > 4096)
            throw new InvalidDataException("Invalid Reborn atlas dimensions.");
        float ascent = data.ReadSingle(), descent = data.ReadSingle(), line = data.ReadSingle();
        float cap = data.ReadSingle(), mean = data.ReadSingle(), tab = data.ReadSingle();

        var asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
        // Writes non-public TMP_FontAsset fields by reflection, and throws MissingFieldException
        // if a field name is absent.
        void SetField(string name, object value)
        {
            var field = typeof(TMP_FontAsset).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new MissingFieldException(nameof(TMP_FontAsset), name);
            field.SetValue(asset, value);
        }
        asset.name = "Reborn UI SDF (Shantell Sans Bold)";
        asset.hideFlags = HideFlags.DontSave;
        // Secondary metrics are derived from the stored ones; for example, point 90 gives an
        // underline offset of -6.75 and a thickness of 4.95.
        asset.faceInfo = new FaceInfo
        {
            familyName = "Shantell Sans", styleName = "Bold", pointSize = point, scale = 1,
            ascentLine = ascent, descentLine = descent, lineHeight = line, capLine = cap,
            meanLine = mean, baseline = 0, tabWidth = tab, superscriptSize = .55f,
            subscriptSize = .55f, superscriptOffset = ascent * .45f, subscriptOffset = descent * .45f,
            underlineOffset = -point * .075f, underlineThickness = point * .055f,
            strikethroughOffset = mean * .5f, strikethroughThickness = point * .055f
        };
        for (var i = 0; i < count; i++)
        {
            var codepoint = data.ReadUInt32();
            int rectX = data.ReadInt32(), rectY = data.ReadInt32(), rectW = data.ReadInt32(), rectH = data.ReadInt32();
            float ox = data.ReadSingle(), oy = data.ReadSingle(), advance = data.ReadSingle();
            // Glyph indices start at 1, and each record maps one codepoint to one glyph.
            var glyph = new Glyph((uint)(i + 1), new GlyphMetrics(rectW, rectH, ox, oy, advance), new GlyphRect(rectX, rectY, rectW, rectH), 1f, 0);
            asset.glyphTable.Add(glyph);
            asset.characterTable.Add(new TMP_Character(codepoint, asset, glyph));
        }
        var bytes = data.ReadBytes(width * height);
        if (bytes.Length != width * height || data.BaseStream.ReadByte() != -1)
            throw new InvalidDataException("Invalid Reborn SDF pixel data.");
        atlas = new Texture2D(width, height, TextureFormat.Alpha8, mipChain: false, linear: true)
        { name = asset.name, hideFlags = HideFlags.DontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        atlas.LoadRawTextureData(bytes);
        // Uploads without mipmaps and drops the CPU-side copy, so the pixels cannot be read back.
        atlas.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        SetField("m_Version", "1.1.0");
        SetField("m_AtlasWidth", width);
        SetField("m_AtlasHeight", height);
        SetField("m_AtlasPadding", padding);
        SetField("m_AtlasRenderMode", GlyphRenderMode.SDFAA);
        asset.atlasTextures = new[] { atlas };
        // Static population stops TMP from adding glyphs at runtime, and the empty list gives this
        // asset no fallback fonts of its own.
        asset.atlasPopulationMode = AtlasPopulationMode.Static;
        asset.fallbackFontAssetTable = new List<TMP_FontAsset>();

        var material = RetargetMaterial(template, atlas, padding);
        asset.material = material;
        // Builds the lookup tables from the character and glyph tables; the preprocessor depends
        // on characterLookupTable.
        asset.ReadFontAssetDefinition();
        font = asset;
        // Caches the creating template, so a later Apply with the same material reuses this copy.
        Materials.Add(template, material);
    }

    internal static void Release()
    {
        // Destroys every cached material, the font and the atlas, then clears the statics, so the
        // next Apply or TryApplyHud rebuilds everything.
        foreach (var material in Materials.Values) Object.Destroy(material);
        Materials.Clear();
        if (font != null) Object.Destroy(font);
        if (atlas != null) Object.Destroy(atlas);
        font = null;
        atlas = null;
    }
}
