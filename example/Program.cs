// The host's part and no more: a small game scene of fonts and texts, the plugin started as BepInEx
// starts it, game time advanced past a minute, a scene load, then each text as it is laid out now.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DressmakerThai;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.TextCore;

static TMP_FontAsset Font(string name, AtlasPopulationMode mode, params (uint from, uint to)[] ranges)
{
    var fa = new TMP_FontAsset { name = name, atlasPopulationMode = mode, faceInfo = new FaceInfo { pointSize = 90, ascentLine = 70, descentLine = -20 } };
    foreach (var (from, to) in ranges)
        for (uint u = from; u <= to; u++) fa.characterTable.Add(new TMP_Character { unicode = u, textAsset = fa });
    return fa;
}

static TMP_Text Text(string name, Transform parent, TMP_FontAsset font, string text)
{
    var t = new GameObject(name).AddComponent<TextMeshProUGUI>();
    t.transform.parent = parent;
    t.font = font;
    if (text != null) t.text = text;
    return t;
}

// The game's fonts: a static one whose fallback is an old Thai font with PUA stand-ins, and a dynamic one.
var oldThai = Font("Old Thai SDF", AtlasPopulationMode.Static, (0x0E01, 0x0E5B), (0xF700, 0xF71A));
var game = Font("Game SDF", AtlasPopulationMode.Static, (0x20, 0x7E));
game.sourceFontFile = new Font { name = "GameFont" };
game.fallbackFontAssetTable = new List<TMP_FontAsset> { oldThai };
var dynamic = Font("Game Dynamic SDF", AtlasPopulationMode.Dynamic);

// The scene as it stands before the plugin starts.
var canvas = new GameObject("Canvas").transform;
var menu = new GameObject("Menu").transform;
menu.parent = canvas;
Text("Title", menu, game, "New Game");
Text("Name", menu, game, "\u0e0a\u0e37\uf705\u0e2d");
Text("Greeting", menu, dynamic, "\u0e2a\u0e27\u0e31\u0e2a\u0e14\u0e35").verticalAlignment = VerticalAlignmentOptions.Geometry;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Time.Advance(4f);

// The Mali font file's GPOS records for ชื่อ: ื on ช, ่ on ื.
var mali = TMP_Settings.fallbackFontAssets[0];
mali.fontFeatureTable.MarkToBaseAdjustmentRecords.Add(new MarkAdjustmentRecord { baseGlyphID = 0x0E0A, markGlyphID = 0x0E37, yPlacement = 12 });
mali.fontFeatureTable.MarkToMarkAdjustmentRecords.Add(new MarkAdjustmentRecord { baseGlyphID = 0x0E37, markGlyphID = 0x0E48, yPlacement = 30 });

// Texts the game sets at run time.
var dialog = new GameObject("Dialog").transform;
dialog.parent = canvas;
Text("Continue", dialog, game, "Continue");
Text("Quit", dialog, game, "Quit");
Text("Builder", dialog, game, null).SetText(new StringBuilder("\u0e44\u0e21\uf70b"));
Text("Chars", dialog, dynamic, null).SetCharArray("\u0e17\u0e35\uf706\u0e19\u0e35\uf709".ToCharArray(), 0, 6);

Time.Advance(62f);
SceneManager.LoadScene("Main");

foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
{
    var shown = new string(t.textInfo.characterInfo.Select(ci => ci.character).ToArray());
    var lines = t.textInfo.lineInfo.Select(l => l.ascender.ToString("F1"));
    var thaiFrom = t.textInfo.characterInfo.Where(ci => ci.character >= 0x0E00 && ci.character <= 0x0E7F).Select(ci => ci.fontAsset?.name).Distinct();
    Console.WriteLine($"{t.name}: '{shown}' align={t.alignment} ascender=[{string.Join(", ", lines)}] Thai from [{string.Join(", ", thaiFrom)}]");
}
