using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace DressmakerThai
{
    /// <summary>
    /// Its static state (the Thai font, the sets of handled fonts, the feature field and the
    /// normalisation helpers) is shared with the Harmony patch classes below.
    /// </summary>
    [BepInPlugin("selbevik.dressmaker.thai", "Dressmaker Thai", "2.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first in Awake, before PatchAll, so patches that log never see it null.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Folder of the plugin assembly; both the TTF and th.json are looked up here, so it must
        /// be set before either is read.
        /// </summary>
        internal static string PluginDir;
        private const string FontFile = "Mali-Regular.ttf";

        /// <summary>
        /// Null until CreateThaiFont succeeds. Patches compare font instances against it, so while
        /// it is null Patch_TryAddCharacter refuses Thai and private-use characters on every font.
        /// </summary>
        internal static TMP_FontAsset ThaiFont;
        /// <summary>
        /// Instance IDs of fonts already rewired, so each font asset is handled once per session;
        /// later changes to its fallback list are not revisited.
        /// </summary>
        private static readonly HashSet<int> _done = new HashSet<int>();
        // Old Thai fonts as found before StripThai emptied them, so that they still leave the
        // fallbacks of fonts wired after them.
        private static readonly HashSet<TMP_FontAsset> _oldThai = new HashSet<TMP_FontAsset>();

        /// <summary>
        /// Read only in CreateThaiFont, so edits apply only to a font asset created after the
        /// change.
        /// </summary>
        private static ConfigEntry<float> _ascentEm, _descentEm;
        /// <summary>
        /// Checked on every loop round; an empty value skips DumpMatchingText.
        /// </summary>
        private static ConfigEntry<string> _debugMatch;
        // Let GPOS-positioned marks raise the line ascender, like stock TMP does.
        // Default off: a word with stacked tone marks no longer pushes that
        // line's baseline and spreads the line spacing.
        internal static ConfigEntry<bool> _markLiftsLine;

        /// <summary>
        /// Config must be bound before Translation.Load, which receives it. Patches are applied
        /// before the coroutine starts, so every later layout goes through them.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            _markLiftsLine = Config.Bind("Font", "MarkLiftsLine", false,
                "Let GPOS-positioned marks (stacked Thai tone marks) raise the line's ascender, as stock TMP does. " +
                "Off: a word like ชื่อ no longer pushes its line down or spreads line spacing.");
            _debugMatch = Config.Bind("Debug", "DumpTextContaining", "",
                "Log layout details of every text containing this (empty = off)");
            _ascentEm = Config.Bind("Font", "AscentEm", 0.9f,
                "Thai font ascent in em (Mali's own value is 1.05)");
            _descentEm = Config.Bind("Font", "DescentEm", 0.4f,
                "Thai font descent in em, positive (Mali's own value is 0.25)");
            PluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Translation.Load(Config, Path.Combine(PluginDir, "th.json"));
            // PatchAll picks up every [HarmonyPatch] class in this assembly, including all patch
            // classes further down.
            new Harmony("selbevik.dressmaker.thai").PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("[DressmakerThai] patches applied");
            StartCoroutine(MainLoop());
        }

        /// <summary>
        /// Waits three seconds, then retries font creation every two seconds until it works, then
        /// runs the wiring pass every two seconds for as long as the component lives.
        /// </summary>
        private IEnumerator MainLoop()
        {
            yield return new WaitForSeconds(3f);
            // A missing TTF keeps this loop retrying and logging an error every two seconds; the
            // wiring loop never starts without the font.
            while (ThaiFont == null)
            {
                CreateThaiFont();
                if (ThaiFont == null) yield return new WaitForSeconds(2f);
            }
            int rounds = 0;
            while (true)
            {
                rounds++;
                // Fallbacks are rewired before texts are swept and features reimported, so a text
                // relaid out in this round can already reach the Thai font.
                int rewired = RewireFallbacks();
                int swept = SweepExistingText();
                bool metricsFixed = ReimportFontFeaturesIfGlyphsGrew();
                if (rewired > 0 || metricsFixed)
                {
                    // Texts laid out before the Thai glyphs existed still show
                    // tofu until they are rebuilt.
                    RefreshThaiText();
                }
                if (rewired > 0)
                    Log.LogInfo("[DressmakerThai] fallback chains updated on " + rewired + " font asset(s)");
                // Sweep counts are only logged in the first five rounds to keep later logs quiet.
                if (swept > 0 && rounds <= 5)
                    Log.LogInfo("[DressmakerThai] mark/mkmk enabled on " + swept + " text component(s)");
                // Diagnostics run three times, at rounds 3, 10 and 30, roughly 4, 18 and 58
                // seconds after the first wiring round.
                if (rounds == 3 || rounds == 10 || rounds == 30) LogDiagnostics();
                if (!string.IsNullOrEmpty(_debugMatch.Value))
                    DumpMatchingText(_debugMatch.Value);
                yield return new WaitForSeconds(2f);
            }
        }

        /// <summary>
        /// Any exception is logged and swallowed, leaving ThaiFont null so MainLoop tries again.
        /// ThaiFont is assigned only after the metrics are rewritten, so no layout uses the
        /// unadjusted values.
        /// </summary>
        private static void CreateThaiFont()
        {
            try
            {
                string ttf = Path.Combine(PluginDir, FontFile);
                if (!File.Exists(ttf)) { Log.LogError("font missing: " + ttf); return; }
                // Arguments are face index 0, sampling point size 90, padding 9, anti-aliased SDF
                // rendering and a 1024 by 1024 atlas.
                TMP_FontAsset fa = TMP_FontAsset.CreateFontAsset(ttf, 0, 90, 9,
                    GlyphRenderMode.SDFAA, 1024, 1024);
                if (fa == null) { Log.LogWarning("CreateFontAsset returned null"); return; }
                fa.name = "Mali SDF (DressmakerThai)";
                // Makes the asset import OpenType font features, which
                // ReimportFontFeaturesIfGlyphsGrew relies on for mark records.
                fa.getFontFeatures = true;
                // Replace the face's vertical metrics with the configured em values.
                FaceInfo fi = fa.faceInfo;
                {
                    // Metrics are stored in the units of the sampling size. With point size 90,
                    // AscentEm 0.9 gives ascentLine 81, and DescentEm 0.4 gives descentLine -36.
                    // Abs makes a negative DescentEm behave like a positive one.
                    float size = fi.pointSize > 0 ? fi.pointSize : 90f;
                    float oldAscent = fi.ascentLine / size, oldDescent = fi.descentLine / size;
                    fi.ascentLine = _ascentEm.Value * size;
                    fi.descentLine = -Math.Abs(_descentEm.Value) * size;
                    // FaceInfo is a struct, so the edited copy only takes effect once it is
                    // assigned back.
                    fa.faceInfo = fi;
                    Log.LogInfo($"[DressmakerThai] Mali metrics: ascent {oldAscent:F3}->{fi.ascentLine / size:F3}em, descent {oldDescent:F3}->{fi.descentLine / size:F3}em");
                }
                ThaiFont = fa;
                // Put the Thai font first in the global fallback list; the
                // per-font wiring pass also adds it to every font.
                var fbs = TMP_Settings.fallbackFontAssets;
                // The field is found by name. The Insert below goes into this list whether or not
                // the reflection set succeeds.
                if (fbs == null)
                {
                    fbs = new List<TMP_FontAsset>();
                    AccessTools.Field(typeof(TMP_Settings), "m_fallbackFontAssets")?.SetValue(TMP_Settings.instance, fbs);
                }
                // Index 0 puts the Thai font ahead of every other global fallback. The Contains
                // check avoids a duplicate entry.
                if (!fbs.Contains(fa)) fbs.Insert(0, fa);
                Log.LogInfo("[DressmakerThai] Mali font asset created");
            }
            catch (Exception e) { Log.LogError("CreateThaiFont: " + e); }
        }

        /// <summary>
        /// Any one of the three private-use keys is enough. StripThai removes those keys, so the
        /// result changes once a font has been stripped.
        /// </summary>
        private static bool IsOldThaiFont(TMP_FontAsset fa) =>
            fa.characterLookupTable is Dictionary<uint, TMP_Character> d &&
            (d.ContainsKey(0xF705) || d.ContainsKey(0xF706) || d.ContainsKey(0xF712));

        // Thai, the PUA stand-ins and the zero-width space belong to the mod's
        // Thai font alone.
        internal static bool IsThaiOrPua(uint u) =>
            (u >= 0x0E00 && u <= 0x0E7F) || (u >= 0xF700 && u <= 0xF71A) || u == '\u200b';

        /// <summary>
        /// Returns the number of fonts newly handled in this pass. Each new font gets older Thai
        /// fonts dropped from its fallback list, the Thai font inserted at index 0, and its own
        /// Thai and private-use entries removed.
        /// </summary>
        private static int RewireFallbacks()
        {
            int c = 0;
            foreach (TMP_FontAsset fa in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (fa == null || fa == ThaiFont) continue;
                // Add returns false for an ID already seen. It runs before the try, so a font
                // whose wiring throws is not attempted again.
                if (!_done.Add(fa.GetInstanceID())) continue;
                try
                {
                    var list = fa.fallbackFontAssetTable;
                    if (list == null) { list = new List<TMP_FontAsset>(); fa.fallbackFontAssetTable = list; }
                    // Old Thai fonts are removed before the insert, so the Thai font ends up first
                    // and older Thai fonts cannot catch lookups anywhere in the list.
                    list.RemoveAll(IsOldThaiFontSafe);
                    list.Insert(0, ThaiFont);
                    // Must precede StripThai, which erases the keys IsOldThaiFont tests for.
                    if (IsOldThaiFontSafe(fa)) _oldThai.Add(fa);
                    StripThai(fa);
                    var fi = fa.faceInfo;
                    // Skips the log for a zero point size, which would divide by zero.
                    if (fi.pointSize > 0)
                        Log.LogInfo($"[DressmakerThai] font '{fa.name}' ascent={fi.ascentLine / fi.pointSize:F3}em descent={fi.descentLine / fi.pointSize:F3}em");
                    c++;
                }
                catch (Exception e) { Log.LogError("RewireFallbacks " + fa.name + ": " + e); }
            }
            return c;
        }

        /// <summary>
        /// Used as a RemoveAll predicate. An exception on one entry counts as not old instead of
        /// aborting the whole removal.
        /// </summary>
        private static bool IsOldThaiFontSafe(TMP_FontAsset f)
        {
            try { return f != null && (_oldThai.Contains(f) || IsOldThaiFont(f)); } catch { return false; }
        }

        // Remove Thai/PUA glyphs from other fonts so lookups fall through to
        // the Thai font.
        private static void StripThai(TMP_FontAsset fa)
        {
            // Counts only lookup-table removals; character-table removals are not counted.
            int hidden = 0;
            fa.characterTable?.RemoveAll(c =>
                c != null && IsThaiOrPua(c.unicode));
            var lt = fa.characterLookupTable;
            if (lt != null)
            {
                // Iterates over a copy of the keys because the dictionary is modified inside the
                // loop.
                foreach (uint u in new List<uint>(lt.Keys))
                {
                    if (IsThaiOrPua(u)) { lt.Remove(u); hidden++; }
                }
            }
            if (hidden > 0)
                Log.LogInfo($"[DressmakerThai] '{fa.name}': hid {hidden} Thai/PUA glyphs from the old font");
        }

        // The OpenType "mark" and "mkmk" feature tags.
        internal static readonly OTL_FeatureTag[] MarkFeatures = {
            OTL_FeatureTag.mark, OTL_FeatureTag.mkmk
        };

        /// <summary>
        /// Private field found by name. If it is absent, SweepExistingText does nothing,
        /// LoadDefaultSettings is left as is, and diagnostics report zero texts with features.
        /// </summary>
        internal static readonly FieldInfo ActiveFeatures =
            AccessTools.Field(typeof(TMP_Text), "m_ActiveFontFeatures");

        /// <summary>
        /// Appends only the missing tags, in place, so the caller's list itself changes. Tags
        /// already present and any other features are kept.
        /// </summary>
        internal static void EnableMarkFeatures(List<OTL_FeatureTag> features)
        {
            if (features == null) return;
            foreach (OTL_FeatureTag tag in MarkFeatures)
                if (!features.Contains(tag)) features.Add(tag);
        }

        /// <summary>
        /// Returns how many texts gained the tags in this pass. A text once swept contains both
        /// tags, so it is not relaid out again on later passes.
        /// </summary>
        private static int SweepExistingText()
        {
            int swept = 0;
            if (ActiveFeatures == null) return 0;
            foreach (TMP_Text tmp in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                // Only texts that still lack the mark features are relaid out.
                if (ActiveFeatures.GetValue(tmp) is List<OTL_FeatureTag> fl)
                {
                    if (!fl.Contains(OTL_FeatureTag.mark) || !fl.Contains(OTL_FeatureTag.mkmk))
                    {
                        EnableMarkFeatures(fl);
                        // The second argument forces the text to be parsed again. If the update
                        // throws, the text is only marked dirty for its next rebuild.
                        try { tmp.ForceMeshUpdate(true, true); } catch { tmp.SetAllDirty(); }
                        swept++;
                    }
                }
            }
            return swept;
        }

        // The dynamic Thai font adds glyphs as they are used; re-import its
        // font features whenever the glyph table grows so the mark adjustment
        // records cover the new glyphs.
        private static int _lastGlyphCount = -1;
        /// <summary>
        /// _lastGlyphCount starts at -1, so the first call always reimports, even when the table is
        /// empty. Any change in count, up or down, triggers a reimport.
        /// </summary>
        private static bool ReimportFontFeaturesIfGlyphsGrew()
        {
            if (ThaiFont == null) return false;
            // A null glyph table counts as zero glyphs.
            int n = ThaiFont.glyphTable?.Count ?? 0;
            if (n == _lastGlyphCount) return false;
            // Stored before the attempt, so a failed import is only retried once the count changes
            // again.
            _lastGlyphCount = n;
            try
            {
                // The private methods are looked up by name. A missing method is skipped and the
                // call still reports success.
                AccessTools.Method(typeof(TMP_FontAsset), "ImportFontFeatures")?.Invoke(ThaiFont, null);
                AccessTools.Method(typeof(TMP_FontAsset), "InitializeMarkToBaseAdjustmentRecordsLookupDictionary")?.Invoke(ThaiFont, null);
                AccessTools.Method(typeof(TMP_FontAsset), "InitializeMarkToMarkAdjustmentRecordsLookupDictionary")?.Invoke(ThaiFont, null);
                return true;
            }
            catch (Exception e) { Log.LogError("ReimportFontFeatures: " + e); return false; }
        }

        /// <summary>
        /// Read-only logging. Any exception ends this report and is logged without affecting the
        /// wiring loop.
        /// </summary>
        static void LogDiagnostics()
        {
            try
            {
                Log.LogInfo($"[DressmakerThai] diag: getFontFeaturesAtRuntime={TMP_Settings.getFontFeaturesAtRuntime}");
                if (ThaiFont != null)
                {
                    var ff = ThaiFont.fontFeatureTable;
                    Log.LogInfo($"[DressmakerThai] diag: ThaiFont glyphs={ThaiFont.glyphTable?.Count} " +
                        $"markToBase={ff?.MarkToBaseAdjustmentRecords?.Count ?? -1} markToMark={ff?.MarkToMarkAdjustmentRecords?.Count ?? -1}");
                }
                foreach (TMP_FontAsset fa in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (fa == null) continue;
                    int thai = 0, pua = 0;
                    var owners = new HashSet<string>();
                    if (fa.characterLookupTable != null)
                        foreach (var kv in fa.characterLookupTable)
                        {
                            uint u = kv.Key;
                            if (u >= 0x0e00 && u <= 0x0e7f) thai++;
                            else if (u >= 0xF700 && u <= 0xF71A) { pua++; }
                            else continue;
                            // Records the text asset that owns each Thai or private-use entry,
                            // showing which font actually supplies them.
                            owners.Add(kv.Value?.textAsset != null ? kv.Value.textAsset.name : "null");
                        }
                    if (owners.Count > 0)
                        Log.LogInfo("[DressmakerThai] diag   '" + fa.name + "' Thai entries owned by [" +
                            string.Join(", ", owners) + "] src=" + (fa.sourceFontFile?.name));
                    var fbs = new List<string>();
                    if (fa.fallbackFontAssetTable != null)
                        foreach (var f in fa.fallbackFontAssetTable) fbs.Add(f == null ? "null" : f.name);
                    Log.LogInfo($"[DressmakerThai] diag font '{fa.name}' mode={fa.atlasPopulationMode} chars={fa.characterLookupTable?.Count} " +
                        $"thai={thai} pua={pua} fallbacks=[{string.Join(", ", fbs)}]");
                }
                // which font assets supply the glyphs of texts containing Thai?
                int tc = 0, withFeat = 0, withThai = 0;
                // Counts texts with the mark feature and texts with Thai. Only the first six Thai
                // texts are logged, each with up to three glyph sources.
                foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                {
                    tc++;
                    var fl = ActiveFeatures?.GetValue(t) as List<OTL_FeatureTag>;
                    if (fl != null && fl.Contains(OTL_FeatureTag.mark)) withFeat++;
                    string s = t.text;
                    if (HasThai(s))
                    {
                        withThai++;
                        if (withThai <= 6)
                        {
                            var owners = new HashSet<string>();
                            var ti = t.textInfo;
                            if (ti != null)
                                for (int k = 0; k < ti.characterCount && k < ti.characterInfo.Length; k++)
                                {
                                    var ci = ti.characterInfo[k];
                                    if ((ci.character >= 0x0e00 && ci.character <= 0x0e7f) || IsPua(ci.character))
                                        owners.Add((ci.fontAsset != null ? ci.fontAsset.name : "null") + "/" + ((int)ci.character).ToString("X"));
                                    if (owners.Count >= 3) break;
                                }
                            Log.LogInfo("[DressmakerThai] diag text font=" + t.font?.name + " src=" + t.font?.sourceFontFile?.name +
                                " obj=" + t.gameObject.name + " '" + Short(Normalize(s)) + "' raw=" + ((int)s[0]).ToString("X") +
                                " glyphsFrom=[" + string.Join(",", owners) + "]");
                        }
                    }
                }
                Log.LogInfo($"[DressmakerThai] diag: TMP_Text {withFeat}/{tc} have mark+mkmk, {withThai} contain Thai");
                // Which text controls render Thai glyphs belonging to a different font asset?
                int foreign = 0;
                // Counts components, not characters: the loop breaks at the first Thai-block
                // character drawn from a font other than the Thai font. Private-use characters are
                // not checked.
                foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                {
                    var ti = t.textInfo;
                    if (ti == null || !HasThai(t.text)) continue;
                    for (int k = 0; k < ti.characterCount && k < ti.characterInfo.Length; k++)
                    {
                        var ci = ti.characterInfo[k];
                        if (ci.character >= 0x0e00 && ci.character <= 0x0e7f && ci.fontAsset != ThaiFont)
                        {
                            foreign++;
                            if (foreign <= 10)
                                Log.LogWarning("[DressmakerThai] diag FOREIGN '" + Short(Normalize(t.text)) +
                                    "' obj=" + t.gameObject.name + " type=" + t.GetType().Name + " font=" + t.font?.name +
                                    " glyphFrom=" + (ci.fontAsset != null ? ci.fontAsset.name : "null") +
                                    $" mode={ci.fontAsset?.atlasPopulationMode} active={t.isActiveAndEnabled}");
                            break;
                        }
                    }
                }
                Log.LogInfo($"[DressmakerThai] diag: {foreign} Thai text component(s) not using the mod's Thai font");
            }
            catch (Exception e) { Log.LogError("diag: " + e); }
        }

        /// <summary>
        /// Newlines become spaces and zero-width spaces are dropped. Anything over 30 characters is
        /// cut to 30 plus "...", so a 45-character string becomes 33.
        /// </summary>
        private static string Short(string s)
        {
            s = s.Replace("\n", " ").Replace("\u200b", "");
            return s.Length > 30 ? s.Substring(0, 30) + "..." : s;
        }

        /// <summary>
        /// Keys join instance ID and text, so a component is dumped again whenever its text
        /// changes.
        /// </summary>
        static readonly HashSet<string> _dumped = new HashSet<string>();

        /// <summary>
        /// Matching uses the text with zero-width spaces removed and only considers active, enabled
        /// components.
        /// </summary>
        static void DumpMatchingText(string match)
        {
            foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                try
                {
                    string txt = (t.text ?? "").Replace("\u200b", "");
                    if (!t.isActiveAndEnabled || !txt.Contains(match)) continue;
                    if (!_dumped.Add(t.GetInstanceID() + "|" + txt)) continue;
                    // dump the subtree under the grandparent so sibling texts
                    // are included
                    Transform root = t.transform.parent != null && t.transform.parent.parent != null
                        ? t.transform.parent.parent : t.transform.parent;
                    // Root is the grandparent, or the parent if there is no grandparent. A text
                    // with no parent is dumped alone.
                    foreach (TMP_Text c in root != null ? root.GetComponentsInChildren<TMP_Text>() : new[] { t })
                        DumpOne(c);
                }
                catch (Exception e) { Log.LogError("dump: " + e); }
            }
        }

        /// <summary>
        /// Logs at most the first four lines. The path keeps prefixing parent names while it is
        /// under 120 characters, so the final path can run past that length.
        /// </summary>
        static void DumpOne(TMP_Text t)
        {
            var rc = t.rectTransform;
            var ti = t.textInfo;
            var lines = new List<string>();
            for (int i = 0; ti != null && i < ti.lineCount && i < 4; i++)
            {
                var line = ti.lineInfo[i];
                lines.Add($"L{i}[{line.firstCharacterIndex}-{line.lastCharacterIndex} base={line.baseline:F1} asc={line.ascender:F1} desc={line.descender:F1}]");
            }
            string path = t.name;
            for (var p = t.transform.parent; p != null && path.Length < 120; p = p.parent) path = p.name + "/" + path;
            Log.LogInfo("[DressmakerThai] dump '" + Short(Normalize(t.text)) + "' path=" + path +
                " type=" + t.GetType().Name + " " +
                $"align={t.alignment} size={t.fontSize:F1} auto={t.enableAutoSizing}({t.fontSizeMin:F0}-{t.fontSizeMax:F0}) wrap={t.textWrappingMode} " +
                $"overflow={t.overflowMode} rect={rc.rect.width:F0}x{rc.rect.height:F0} pos={rc.anchoredPosition} pivot={rc.pivot} " +
                $"margin={t.margin} lineSp={t.lineSpacing} font={t.font?.name} bounds={t.textBounds.size} lines={ti?.lineCount} " + string.Join(" ", lines));
        }

        /// <summary>
        /// Reparses every text with Thai or private-use characters. Texts that throw are skipped
        /// and picked up by a later call.
        /// </summary>
        static void RefreshThaiText()
        {
            foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                if (!HasThai(t.text)) continue;
                try { t.ForceMeshUpdate(true, true); t.SetLayoutDirty(); }
                catch { /* text without a generator yet; next sweep */ }
            }
        }

        // --- PUA -> Thai normalization ---

        internal static bool IsPua(char c) =>
            (c >= '\uf700' && c <= '\uf71a');

        /// <summary>
        /// Indexes by offset from U+F700, so U+F703 reads PuaMap[3]. Characters outside the range
        /// are returned unchanged.
        /// </summary>
        internal static char MapPua(char c) => IsPua(c) ? PuaMap[c - '\uf700'] : c;

        // Thai character for each PUA stand-in U+F700..U+F71A.
        static readonly char[] PuaMap = new[] {
            '\u0e10', '\u0e34', '\u0e35', '\u0e36', '\u0e37', '\u0e48', '\u0e49', '\u0e4a', '\u0e4b', '\u0e4c',
            '\u0e48', '\u0e49', '\u0e4a', '\u0e4b', '\u0e4c', '\u0e0d', '\u0e31', '\u0e4d', '\u0e47', '\u0e48',
            '\u0e49', '\u0e4a', '\u0e4b', '\u0e4c', '\u0e38', '\u0e39', '\u0e3a',
        };

        // Rewrite PUA stand-ins to their Thai characters. Returns the input
        // unchanged when it holds no PUA character.
        internal static string Normalize(string s)
        {
            // Null and empty strings are returned as they are.
            if (string.IsNullOrEmpty(s)) return s;
            // Fast path: bail without allocating on strings with no PUA.
            int start = 0;
            while (start < s.Length && !IsPua(s[start])) start++;
            // Returns the same string instance, so callers can compare references to detect a
            // change.
            if (start == s.Length) return s;
            var arr = s.ToCharArray();
            // Starts at the first private-use character; earlier characters need no mapping.
            for (int i = start; i < arr.Length; i++) arr[i] = MapPua(arr[i]);
            return new string(arr);
        }

        internal static bool HasThai(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if ((c >= '\u0e00' && c <= '\u0e7f') || IsPua(c)) return true;
            return false;
        }
    }

    // Normalize PUA marks inside PopulateTextBackingArray so every layout path
    // sees Thai code points.
    [HarmonyPatch(typeof(TMP_Text), "PopulateTextBackingArray", new[] { typeof(string), typeof(int), typeof(int) })]
    static class Patch_BackingString
    {
        static void Prefix(ref string sourceText)
        {
            sourceText = Plugin.Normalize(sourceText);
        }
    }
    // Same rewrite on a StringBuilder source.
    [HarmonyPatch(typeof(TMP_Text), "PopulateTextBackingArray", new[] { typeof(StringBuilder), typeof(int), typeof(int) })]
    static class Patch_BackingBuilder
    {
        // Rewrites the caller's StringBuilder in place. The range is clamped: with Length 10,
        // start 8 and length 5, only indexes 8 and 9 are mapped, and a negative start begins at 0.
        static void Prefix(StringBuilder sourceText, int start, int length)
        {
            if (sourceText == null) return;
            int end = Math.Min(sourceText.Length, start + length);
            int from = Math.Max(0, start);
            for (int i = from; i < end; i++)
            {
                if (Plugin.IsPua(sourceText[i])) sourceText[i] = Plugin.MapPua(sourceText[i]);
            }
        }
    }
    [HarmonyPatch(typeof(TMP_Text), "PopulateTextBackingArray", new[] { typeof(char[]), typeof(int), typeof(int) })]
    static class Patch_BackingChars
    {
        // Same clamped in-place rewrite, on the caller's char array.
        static void Prefix(char[] sourceText, int start, int length)
        {
            if (sourceText == null) return;
            int end = Math.Min(sourceText.Length, start + length);
            int from = Math.Max(0, start);
            for (int i = from; i < end; i++)
            {
                if (Plugin.IsPua(sourceText[i])) sourceText[i] = Plugin.MapPua(sourceText[i]);
            }
        }
    }

    // Keep other dynamic fonts from adding Thai/PUA glyphs.
    [HarmonyPatch(typeof(TMP_FontAsset), "TryAddCharacterInternal")]
    static class Patch_TryAddCharacter
    {
        /// <summary>
        /// Returning false skips the original method and reports failure with a null character.
        /// Only the Thai font can add Thai or private-use glyphs; every other character proceeds
        /// normally.
        /// </summary>
        static bool Prefix(TMP_FontAsset __instance, uint unicode, ref TMP_Character character, ref bool __result)
        {
            if (__instance == Plugin.ThaiFont) return true;
            if (!Plugin.IsThaiOrPua(unicode)) return true;
            character = null;
            __result = false;
            return false;
        }
    }

    // Enable mark + mkmk in the defaults every TMP text copies.
    [HarmonyPatch(typeof(TMP_Settings), "fontFeatures", MethodType.Getter)]
    static class Patch_SettingsFontFeatures
    {
        /// <summary>
        /// Mutates the list the getter returns, so any caller that copies these defaults gets both
        /// tags. A null result is ignored.
        /// </summary>
        static void Postfix(List<OTL_FeatureTag> __result) { Plugin.EnableMarkFeatures(__result); }
    }
    [HarmonyPatch(typeof(TMP_Settings), "getFontFeaturesAtRuntime", MethodType.Getter)]
    static class Patch_GetFontFeaturesAtRuntime
    {
        /// <summary>
        /// Always reports true, whatever the setting holds.
        /// </summary>
        static void Postfix(ref bool __result) { __result = true; }
    }
    [HarmonyPatch(typeof(TMP_Text), "LoadDefaultSettings")]
    static class Patch_LoadDefaultSettings
    {
        static void Postfix(TMP_Text __instance)
        {
            // After a text loads its defaults, its own active feature list gains the tags too.
            if (Plugin.ActiveFeatures?.GetValue(__instance) is List<OTL_FeatureTag> fl) Plugin.EnableMarkFeatures(fl);
        }
    }

    // Texts containing Thai that use Geometry vertical alignment are switched
    // to Middle before their mesh is generated.
    [HarmonyPatch]
    static class Patch_GeometryAlignment
    {
        /// <summary>
        /// Field reference used for both reading and writing the private vertical alignment.
        /// </summary>
        static readonly AccessTools.FieldRef<TMP_Text, VerticalAlignmentOptions> VAlign =
            AccessTools.FieldRefAccess<TMP_Text, VerticalAlignmentOptions>("m_VerticalAlignment");
        static int _logged;
        /// <summary>
        /// Yields the GenerateTextMesh declared on each of the two concrete text types and skips
        /// any type that lacks one. Patch_MarkLiftsLine reuses this list.
        /// </summary>
        internal static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (Type ty in new[] { typeof(TextMeshProUGUI), typeof(TextMeshPro) })
            {
                MethodInfo m = AccessTools.DeclaredMethod(ty, "GenerateTextMesh");
                if (m != null) yield return m;
            }
        }
        static void Prefix(TMP_Text __instance)
        {
            // Only texts that have Geometry alignment and contain Thai are changed. The switch
            // stays on the component after this layout.
            if (VAlign(__instance) != VerticalAlignmentOptions.Geometry || !Plugin.HasThai(__instance.text)) return;
            VAlign(__instance) = VerticalAlignmentOptions.Middle;
            // The counter keeps growing past 40, so only the first 40 switches are logged.
            if (_logged++ < 40)
                Plugin.Log.LogInfo("[DressmakerThai] midline->middle: " + __instance.gameObject.name +
                    " '" + __instance.text.Replace("\u200b", "").Replace("\n", " ") + "'");
        }
    }

    // Stock TMP adds a GPOS-positioned mark's yPlacement to its ascent line, so a stacked tone mark
    // raises the line's ascender. Unless MarkLiftsLine is on, that added value becomes 0; the mark
    // itself keeps its place.
    [HarmonyPatch]
    static class Patch_MarkLiftsLine
    {
        /// <summary>
        /// Targets the base class's own GenerateTextMesh plus those declared on the two subclasses.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo own = AccessTools.DeclaredMethod(typeof(TMP_Text), "GenerateTextMesh");
            if (own != null) yield return own;
            foreach (MethodBase m in Patch_GeometryAlignment.TargetMethods()) yield return m;
        }
        // The first "call get_yPlacement; add; stloc" passes the value through Lift; a method without
        // it is left as it is.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            MethodInfo getter = AccessTools.PropertyGetter(typeof(GlyphValueRecord), "yPlacement");
            // The bound keeps i + 2 inside the list while the three-instruction pattern is
            // checked.
            for (int i = 0; i + 2 < code.Count; i++)
            {
                if (code[i].Calls(getter) && code[i + 1].opcode == System.Reflection.Emit.OpCodes.Add &&
                    code[i + 2].opcode.Name.StartsWith("stloc"))
                {
                    // The call lands between the getter and the add, so the float the getter
                    // pushed is replaced by Lift's result before it is added. Only the first match
                    // in each method is changed.
                    code.Insert(i + 1, CodeInstruction.Call(typeof(Patch_MarkLiftsLine), nameof(Lift)));
                    break;
                }
            }
            return code;
        }
        /// <summary>
        /// Reads the config on every call, so toggling MarkLiftsLine affects the next layout
        /// without a restart.
        /// </summary>
        static float Lift(float yPlacement) => Plugin._markLiftsLine.Value ? yPlacement : 0f;
    }
}
