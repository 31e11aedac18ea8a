// Plain stand-in of the TextMeshPro members this plugin calls (font assets, settings, text layout),
// written from its calls; it is not TextMeshPro. Its layout only finds each character's font, the
// GPOS mark placement and the line metrics; nothing is rasterised or drawn. In the game, build
// against the game's own TextMeshPro assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public enum AtlasPopulationMode { Static, Dynamic }
    public enum OTL_FeatureTag : uint { kern = 0x6b65726e, mark = 0x6d61726b, mkmk = 0x6d6b6d6b }
    public enum VerticalAlignmentOptions { Top = 0x100, Middle = 0x200, Geometry = 0x1000 }
    public enum TextWrappingModes { Normal }
    public enum TextOverflowModes { Overflow }

    public class TMP_Character
    {
        public uint unicode;
        public TMP_FontAsset textAsset;
    }

    // A GPOS mark record: the mark glyph placed on the base glyph (a base character, or a mark for
    // mark-to-mark) is raised by yPlacement.
    public struct MarkAdjustmentRecord
    {
        public uint baseGlyphID, markGlyphID;
        public float yPlacement;
    }

    public class TMP_FontFeatureTable
    {
        public List<MarkAdjustmentRecord> MarkToBaseAdjustmentRecords = new List<MarkAdjustmentRecord>();
        public List<MarkAdjustmentRecord> MarkToMarkAdjustmentRecords = new List<MarkAdjustmentRecord>();
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public bool getFontFeatures;
        public FaceInfo faceInfo;
        public AtlasPopulationMode atlasPopulationMode;
        public Font sourceFontFile;
        public List<TMP_FontAsset> fallbackFontAssetTable;
        public List<TMP_Character> characterTable = new List<TMP_Character>();
        public List<Glyph> glyphTable = new List<Glyph>();
        public TMP_FontFeatureTable fontFeatureTable = new TMP_FontFeatureTable();
        Dictionary<uint, TMP_Character> m_CharacterLookupDictionary;

        // Built from characterTable on first use, then kept.
        public Dictionary<uint, TMP_Character> characterLookupTable
        {
            get
            {
                if (m_CharacterLookupDictionary == null)
                {
                    m_CharacterLookupDictionary = new Dictionary<uint, TMP_Character>();
                    foreach (TMP_Character c in characterTable) m_CharacterLookupDictionary[c.unicode] = c;
                }
                return m_CharacterLookupDictionary;
            }
        }

        // A dynamic font asset with nominal metrics: one em of ascent, a quarter em of descent.
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight) =>
            new TMP_FontAsset
            {
                atlasPopulationMode = AtlasPopulationMode.Dynamic,
                faceInfo = new FaceInfo { pointSize = samplingPointSize, ascentLine = samplingPointSize, descentLine = -samplingPointSize / 4f },
            };

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool TryAddCharacterInternal(uint unicode, out TMP_Character character)
        {
            character = null;
            // Here any code point is accepted and gets an empty glyph, while TextMeshPro adds a
            // character only when the source font file has a glyph for it.
            if (atlasPopulationMode != AtlasPopulationMode.Dynamic) return false;
            character = new TMP_Character { unicode = unicode, textAsset = this };
            characterTable.Add(character);
            characterLookupTable[unicode] = character;
            glyphTable.Add(new Glyph());
            return true;
        }
    }

    public class TMP_Settings
    {
        /// <summary>
        /// These settings are fixed in code here, while TextMeshPro loads them from its TMP
        /// Settings asset in Resources.
        /// </summary>
        public static TMP_Settings instance { get; } = new TMP_Settings();
        List<TMP_FontAsset> m_fallbackFontAssets = null;
        readonly List<OTL_FeatureTag> m_fontFeatures = new List<OTL_FeatureTag> { OTL_FeatureTag.kern };
        readonly bool m_GetFontFeaturesAtRuntime = false;

        public static List<TMP_FontAsset> fallbackFontAssets => instance.m_fallbackFontAssets;
        public static List<OTL_FeatureTag> fontFeatures { [MethodImpl(MethodImplOptions.NoInlining)] get => instance.m_fontFeatures; }
        public static bool getFontFeaturesAtRuntime { [MethodImpl(MethodImplOptions.NoInlining)] get => instance.m_GetFontFeaturesAtRuntime; }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public TMP_FontAsset fontAsset;
    }

    public struct TMP_LineInfo
    {
        public int firstCharacterIndex, lastCharacterIndex;
        public float baseline, ascender, descender;
    }

    public class TMP_TextInfo
    {
        public int characterCount, lineCount;
        public TMP_CharacterInfo[] characterInfo;
        public TMP_LineInfo[] lineInfo;
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        public TMP_FontAsset font;
        public float fontSize = 36, fontSizeMin = 18, fontSizeMax = 72, lineSpacing;
        public bool enableAutoSizing;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public Vector4 margin;
        public Bounds textBounds;
        public TMP_TextInfo textInfo;
        VerticalAlignmentOptions m_VerticalAlignment = VerticalAlignmentOptions.Top;
        List<OTL_FeatureTag> m_ActiveFontFeatures;
        string m_text;
        bool m_TextFromString;
        char[] m_TextBackingArray = new char[0];

        public RectTransform rectTransform => (RectTransform)transform;
        public VerticalAlignmentOptions verticalAlignment { get => m_VerticalAlignment; set => m_VerticalAlignment = value; }
        // The stand-in has no horizontal alignment, so alignment shows the vertical one.
        public VerticalAlignmentOptions alignment => m_VerticalAlignment;

        protected virtual void Awake() => LoadDefaultSettings();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void LoadDefaultSettings() => m_ActiveFontFeatures = new List<OTL_FeatureTag>(TMP_Settings.fontFeatures);

        public virtual string text
        {
            get => m_text;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_text = value; m_TextFromString = true; SetAllDirty(); }
        }

        public void SetText(StringBuilder sourceText)
        {
            PopulateTextBackingArray(sourceText, 0, sourceText.Length);
            TakeBackingArray();
        }

        public void SetCharArray(char[] sourceText, int start, int length)
        {
            PopulateTextBackingArray(sourceText, start, length);
            TakeBackingArray();
        }

        void TakeBackingArray()
        {
            m_text = new string(m_TextBackingArray);
            m_TextFromString = false;
            SetAllDirty();
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => GenerateTextMesh();
        /// <summary>
        /// The text is laid out again at once here, while TextMeshPro only marks it dirty and
        /// rebuilds it during the next canvas or render update.
        /// </summary>
        public void SetAllDirty() => GenerateTextMesh();
        /// <summary>
        /// This does nothing here, while TextMeshPro queues a layout rebuild.
        /// </summary>
        public void SetLayoutDirty() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void PopulateTextBackingArray(string sourceText, int start, int length) =>
            FillBackingArray(sourceText?.Length ?? 0, start, length, i => sourceText[i]);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void PopulateTextBackingArray(StringBuilder sourceText, int start, int length) =>
            FillBackingArray(sourceText?.Length ?? 0, start, length, i => sourceText[i]);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void PopulateTextBackingArray(char[] sourceText, int start, int length) =>
            FillBackingArray(sourceText?.Length ?? 0, start, length, i => sourceText[i]);

        void FillBackingArray(int sourceLength, int start, int length, Func<int, char> at)
        {
            int from = Math.Max(0, start), end = Math.Min(sourceLength, start + length);
            m_TextBackingArray = new char[Math.Max(0, end - from)];
            for (int i = from; i < end; i++) m_TextBackingArray[i - from] = at(i);
        }

        // Finds each character's font and lays the characters out in lines broken at '\n'.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void GenerateTextMesh()
        {
            if (m_TextFromString) PopulateTextBackingArray(m_text, 0, m_text?.Length ?? 0);
            char[] chars = m_TextBackingArray;
            var info = new TMP_TextInfo { characterCount = chars.Length, characterInfo = new TMP_CharacterInfo[chars.Length] };
            var lines = new List<TMP_LineInfo>();
            var line = new TMP_LineInfo();
            float bottom = 0;
            // Lines break only at '\n' here, and wrapping, overflow, margins and auto-sizing are
            // never applied, unlike TextMeshPro.
            for (int i = 0; i <= chars.Length; i++)
            {
                if (i == chars.Length || chars[i] == '\n')
                {
                    // Each baseline sits below the line before.
                    line.lastCharacterIndex = Math.Min(i, chars.Length - 1);
                    line.baseline = bottom - line.ascender;
                    bottom = line.baseline + line.descender;
                    lines.Add(line);
                    line = new TMP_LineInfo { firstCharacterIndex = i + 1 };
                    if (i < chars.Length) info.characterInfo[i].character = '\n';
                    continue;
                }
                char c = chars[i];
                var seen = new HashSet<TMP_FontAsset>();
                TMP_FontAsset fa = FindFont(font, c, seen);
                foreach (TMP_FontAsset f in TMP_Settings.fallbackFontAssets ?? new List<TMP_FontAsset>())
                    fa = fa ?? FindFont(f, c, seen);
                info.characterInfo[i] = new TMP_CharacterInfo { character = c, fontAsset = fa };
                if (fa == null) continue;
                GlyphValueRecord adjustments = default;
                if (i > 0 && IsMark(c)) adjustments.yPlacement = MarkPlacement(fa, chars[i - 1], c);
                float ascentLine = fa.faceInfo.ascentLine;
                ascentLine += adjustments.yPlacement;
                float scale = fontSize / fa.faceInfo.pointSize;
                line.ascender = Math.Max(line.ascender, ascentLine * scale);
                line.descender = Math.Min(line.descender, fa.faceInfo.descentLine * scale);
            }
            info.lineCount = lines.Count;
            info.lineInfo = lines.ToArray();
            textInfo = info;
        }

        // The font's lookup table, then a dynamic font's own add, then its fallbacks in order.
        static TMP_FontAsset FindFont(TMP_FontAsset fa, uint unicode, HashSet<TMP_FontAsset> seen)
        {
            if (fa == null || !seen.Add(fa)) return null;
            if (fa.characterLookupTable.ContainsKey(unicode) || fa.TryAddCharacterInternal(unicode, out _)) return fa;
            foreach (TMP_FontAsset f in fa.fallbackFontAssetTable ?? new List<TMP_FontAsset>())
            {
                TMP_FontAsset found = FindFont(f, unicode, seen);
                if (found != null) return found;
            }
            return null;
        }

        static bool IsMark(char c) => char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark;

        // GPOS: with "mark" active a mark on a base character, with "mkmk" a mark on a mark, takes its
        // placement from the font's records.
        float MarkPlacement(TMP_FontAsset fa, char before, char mark)
        {
            bool onMark = IsMark(before);
            if (!m_ActiveFontFeatures.Contains(onMark ? OTL_FeatureTag.mkmk : OTL_FeatureTag.mark)) return 0;
            // Records are matched against the characters' code points here, while TextMeshPro
            // matches glyph indices.
            foreach (MarkAdjustmentRecord r in onMark ? fa.fontFeatureTable.MarkToMarkAdjustmentRecords : fa.fontFeatureTable.MarkToBaseAdjustmentRecords)
                if (r.baseGlyphID == before && r.markGlyphID == mark) return r.yPlacement;
            return 0;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void GenerateTextMesh() => base.GenerateTextMesh();
    }

    public class TextMeshPro : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void GenerateTextMesh() => base.GenerateTextMesh();
    }
}
