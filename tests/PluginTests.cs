using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using DressmakerThai;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Host;

[Collection("plugin")]
public class PluginTests
{
    public PluginTests(Host host) { }

    /// <summary>
    /// Rebuilds the laid-out string from textInfo, so a test sees the characters after any patch
    /// has changed them.
    /// </summary>
    static string Chars(TMP_Text t) => new string(t.textInfo.characterInfo.Select(c => c.character).ToArray());

    /// <summary>
    /// Reads, by reflection, the private list that a text copies from TMP_Settings.fontFeatures in
    /// LoadDefaultSettings.
    /// </summary>
    static List<OTL_FeatureTag> Features(TMP_Text t) => (List<OTL_FeatureTag>)typeof(TMP_Text)
        .GetField("m_ActiveFontFeatures", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(t);

    [Fact]
    public void Start_WritesSettingsLoadsTranslationsAndAppliesEveryPatch()
    {
        string cfg = File.ReadAllText(ConfigPath);
        // The expected text uses '\n' line ends, which matches the AppendLine output only where
        // Environment.NewLine is '\n'.
        Assert.Contains("## Thai font ascent in em (Mali's own value is 1.05)\n# Default value: 0.9\nAscentEm = 0.9\n", cfg);
        Assert.Contains("# Default value: 0.4\nDescentEm = -0.4\n", cfg);
        Assert.Contains("MarkLiftsLine = false", cfg);
        Assert.Contains("DumpTextContaining = Save game", cfg);
        Assert.Contains("[Translation]", cfg);
        Assert.Contains("Enabled = true", cfg);
        Assert.Contains("[DressmakerThai] 2 translations loaded", StartLog);
        Assert.Contains("[Info   :Dressmaker Thai] [DressmakerThai] patches applied", StartLog);
        // Backing arrays 3, TryAddCharacterInternal, 2 settings getters, LoadDefaultSettings,
        // GenerateTextMesh 3, text setter.
        Assert.Equal(11, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void ThaiFont_RetriedEvery2sWhileMissing_ThenMadeWithConfiguredMetricsFirstInFallbacks()
    {
        // Two "font missing" errors come before the font is made at 7 seconds.
        Assert.Equal(2, Count(StartLog, "[Error  :Dressmaker Thai] font missing: "));
        Assert.Equal(7f, FontCreatedAt);
        Assert.Contains("[DressmakerThai] Mali font asset created", StartLog);
        // These are AscentEm 0.9 × 90 and DescentEm -0.4 × 90, so the font is sampled at 90
        // points, the pointSize that the scale at 515 divides by.
        Assert.Equal(81f, Plugin.ThaiFont.faceInfo.ascentLine, 3);
        Assert.Equal(-36f, Plugin.ThaiFont.faceInfo.descentLine, 3);
        Assert.Same(Plugin.ThaiFont, TMP_Settings.fallbackFontAssets[0]);
    }

    [Fact]
    public void Rewiring_FontLoadedLater_GetsMaliFirstLosesOldThaiAndItsOwnThai()
    {
        var oldThai = Font("Old Thai", AtlasPopulationMode.Static, 0xF700, 0xF71A);
        var later = Font("Later", AtlasPopulationMode.Static, 0x0E01, 0x0E5B);
        later.fallbackFontAssetTable = new List<TMP_FontAsset> { oldThai };
        var dynamic = Font("Later Dynamic", AtlasPopulationMode.Dynamic);
        // The rewiring is checked only after time moves on by 2 seconds, so it happens on a later
        // pass and not when the font is made.
        Time.Advance(2f);

        Assert.Equal(new[] { Plugin.ThaiFont }, later.fallbackFontAssetTable);
        // Later's static characters are removed, so even its own Thai range is looked up in Mali
        // through the fallback.
        Assert.Empty(later.characterTable);
        Assert.Empty(later.characterLookupTable);
        var fromLater = Text("\u0e01", font: later);
        Assert.Same(Plugin.ThaiFont, fromLater.textInfo.characterInfo[0].fontAsset);
        var fromDynamic = Text("\u0e01A", font: dynamic);
        Assert.Same(Plugin.ThaiFont, fromDynamic.textInfo.characterInfo[0].fontAsset);
        Assert.Same(dynamic, fromDynamic.textInfo.characterInfo[1].fontAsset);
    }

    [Fact]
    public void PuaRepair_StringBuilderAndCharArray_WithinTheGivenRange()
    {
        var t = Text("\u0e0a\u0e37\uf705\u0e2d");
        // U+F705 is replaced by U+0E48 after the consonant and upper vowel.
        Assert.Equal("\u0e0a\u0e37\u0e48\u0e2d", Chars(t));
        t.SetText(new StringBuilder("\u0e44\u0e21\uf70b"));
        Assert.Equal("\u0e44\u0e21\u0e49", Chars(t));
        char[] source = "\uf705\u0e17\uf706\uf709\uf705".ToCharArray();
        // Only source[1..3] is laid out, where U+F706 becomes U+0E49 and U+F709 becomes U+0E4C;
        // both outer U+F705 lie outside the range.
        t.SetCharArray(source, 1, 3);
        Assert.Equal("\u0e17\u0e49\u0e4c", Chars(t));
        // The caller's array is unchanged, so the repair works on the copy in the backing array,
        // not on the source.
        Assert.Equal("\uf705\u0e17\u0e49\u0e4c\uf705", new string(source));
    }

    [Fact]
    public void MarkFeatures_InSettingsNewAndEarlierTexts_AndThaiRelaidWhenMaliGrows()
    {
        Assert.Equal(new[] { OTL_FeatureTag.kern, OTL_FeatureTag.mark, OTL_FeatureTag.mkmk }, TMP_Settings.fontFeatures);
        Assert.True(TMP_Settings.getFontFeaturesAtRuntime);
        // A new text and SceneTitle, which existed before this test, both carry the extended list.
        Assert.Equal(TMP_Settings.fontFeatures, Features(Text("new")));
        Assert.Equal(TMP_Settings.fontFeatures, Features(SceneTitle));

        var thai = Text("\u0e01");
        TMP_TextInfo before = thai.textInfo;
        // Laying out U+0E2E adds a character to Mali; after the next pass the earlier Thai text
        // has a new textInfo, so it was laid out again.
        Text("\u0e2e");
        Time.Advance(2f);
        Assert.NotSame(before, thai.textInfo);
    }

    [Fact]
    public void GeometryAlignment_ThaiSwitchesToMiddle_OthersKeepTheirs()
    {
        // Geometry becomes Middle only for Thai text, and a text set to Top keeps Top.
        Assert.Equal(VerticalAlignmentOptions.Middle, Text("\u0e01", alignment: VerticalAlignmentOptions.Geometry).verticalAlignment);
        Assert.Equal(VerticalAlignmentOptions.Geometry, Text("A", alignment: VerticalAlignmentOptions.Geometry).verticalAlignment);
        Assert.Equal(VerticalAlignmentOptions.Top, Text("\u0e01").verticalAlignment);
    }

    [Fact]
    public void Diagnostics_InRounds3_10And30_ListFontsTextsAndForeignCount()
    {
        // Each diagnostic line appears three times, once for each round named in the test.
        Assert.Equal(3, Count(StartLog, "[DressmakerThai] diag: getFontFeaturesAtRuntime=True"));
        Assert.Equal(3, Count(StartLog, "diag font 'Game SDF' mode=Static chars=95 thai=0 pua=0 fallbacks=[Mali SDF (DressmakerThai)]"));
        Assert.Contains("diag text font=Game SDF src= obj=Name '\u0e0a\u0e37\u0e48\u0e2d' raw=E0A glyphsFrom=[Mali SDF (DressmakerThai)/E0A,", StartLog);
        Assert.Equal(3, Count(StartLog, "[DressmakerThai] diag: 0 Thai text component(s) not using the mod's Thai font"));
    }

    [Fact]
    public void DebugDump_MatchingTextOncePerContent_WithTheTextsBesideIt()
    {
        // Each matching text is dumped once per content; new content is dumped again and is found
        // in Log, since it comes after the start.
        Assert.Equal(1, Count(StartLog, "dump 'Save game' path=Root/Panel/Save type=TextMeshProUGUI align=Top size=36.0"));
        Assert.Equal(1, Count(StartLog, "dump 'New Game' path=Root/Panel/Title"));
        DumpMatch.text = "Save game again";
        Time.Advance(2f);
        Assert.Equal(1, Count(Log.ToString(), "dump 'Save game again' path=Root/Panel/Save"));
    }

    [Fact]
    public void MarkLiftsLine_OffKeepsMaliAscender_OnRaisesItByTheMarks()
    {
        var features = Plugin.ThaiFont.fontFeatureTable;
        features.MarkToBaseAdjustmentRecords.Add(new MarkAdjustmentRecord { baseGlyphID = 0x0E0A, markGlyphID = 0x0E37, yPlacement = 12 });
        features.MarkToMarkAdjustmentRecords.Add(new MarkAdjustmentRecord { baseGlyphID = 0x0E37, markGlyphID = 0x0E48, yPlacement = 30 });
        var t = Text("\u0e0a\u0e37\u0e48\u0e2d");
        // 81 × 36 / 90 = 32.4 is Mali's ascent scaled from 90 points to the 36-point text, with no
        // lift from marks.
        Assert.Equal(81 * 36 / 90f, t.textInfo.lineInfo[0].ascender, 3);
        Plugin._markLiftsLine.Value = true;
        try
        {
            t.ForceMeshUpdate();
            // With the option on, U+0E48's mkmk placement of 30 sets the maximum: (81 + 30) × 36 /
            // 90 = 44.4, above the (81 + 12) × 36 / 90 = 37.2 of the mark-to-base record.
            // ForceMeshUpdate is needed because changing the option does not lay the text out
            // again.
            Assert.Equal((81 + 30) * 36 / 90f, t.textInfo.lineInfo[0].ascender, 3);
        }
        finally { Plugin._markLiftsLine.Value = false; }
    }
}

[Collection("plugin")]
public class TranslationTests
{
    public TranslationTests(Host host) { }

    [Fact]
    public void Translation_RunTimeAndSceneTexts_UnlessDisabled()
    {
        // "Quit" has no translation and passes through unchanged, and scene texts are translated
        // when a scene loads.
        Assert.Equal("\u0e40\u0e25\u0e48\u0e19\u0e15\u0e48\u0e2d", Text("Continue").text);
        Assert.Equal("Quit", Text("Quit").text);
        SceneManager.LoadScene("Main");
        Assert.Equal("\u0e40\u0e01\u0e21\u0e43\u0e2b\u0e21\u0e48", SceneTitle.text);
        Translation._enabled.Value = false;
        try { Assert.Equal("Continue", Text("Continue").text); }
        finally { Translation._enabled.Value = true; }
    }

    [Fact]
    public void Translation_MissingOrMalformedFile_LogsAnErrorAndLeavesTextAlone()
    {
        // Load gets a config of its own, so anything it binds goes to translation-test.cfg and not
        // to the plugin's file.
        var config = new ConfigFile(Path.GetFullPath("translation-test.cfg"));
        File.WriteAllText("malformed.json", "{ \"Continue\": ");
        try
        {
            foreach (string path in new[] { "missing.json", "malformed.json" })
            {
                // Errors are counted before and after each load, so the check holds however many
                // errors earlier tests have logged.
                int errors = Count(Log.ToString(), "[Error  :Dressmaker Thai] translations: ");
                Translation.Load(config, path);
                Assert.Equal(errors + 1, Count(Log.ToString(), "[Error  :Dressmaker Thai] translations: "));
                // A failed load leaves "Continue" untranslated, so a bad file drops the
                // translations that were loaded before it.
                Assert.Equal("Continue", Text("Continue").text);
            }
        }
        finally { Translation.Load(config, Path.Combine(AppContext.BaseDirectory, "th.json")); }
    }
}
