using System;
using System.Collections.Generic;
using System.IO;
using DressmakerThai;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using Xunit;

// The plugin keeps static state and its patches are process-wide: it starts once for the whole run, as
// the host starts it. The settings file holds a negative DescentEm and a DumpTextContaining, and the
// Mali font file is away for the first 6 s of game time, so its first two tries fail.
public sealed class Host
{
    public static readonly StringWriter Log = new StringWriter();
    public static readonly string ConfigPath = Path.Combine("BepInEx", "config", "selbevik.dressmaker.thai.cfg");
    public static TMP_FontAsset Game;
    public static TMP_Text SceneTitle, DumpMatch;
    public static string StartLog;
    public static float FontCreatedAt;

    public Host()
    {
        Console.SetOut(Log);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[Font]\nDescentEm = -0.4\n\n[Debug]\nDumpTextContaining = Save game\n");
        Game = Font("Game SDF", AtlasPopulationMode.Static, 0x20, 0x7E);
        var panel = new GameObject("Panel").transform;
        panel.parent = new GameObject("Root").transform;
        SceneTitle = Text("New Game", panel, "Title");
        DumpMatch = Text("Sa\u200bve game", panel, "Save");
        Text("\u0e0a\u0e37\uf705\u0e2d", panel, "Name");

        string font = Path.Combine(AppContext.BaseDirectory, "Mali-Regular.ttf");
        File.Move(font, font + ".away", true);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Time.Advance(6f);
        File.Move(font + ".away", font);
        while (Plugin.ThaiFont == null) Time.Advance(1f / 64);
        FontCreatedAt = Time.time;
        Time.Advance(61f);
        StartLog = Log.ToString();
    }

    public static TMP_FontAsset Font(string name, AtlasPopulationMode mode, uint from = 1, uint to = 0)
    {
        var fa = new TMP_FontAsset { name = name, atlasPopulationMode = mode, faceInfo = new FaceInfo { pointSize = 90, ascentLine = 70, descentLine = -20 } };
        for (uint u = from; u <= to; u++) fa.characterTable.Add(new TMP_Character { unicode = u, textAsset = fa });
        return fa;
    }

    public static TMP_Text Text(string text, Transform parent = null, string name = "Text", TMP_FontAsset font = null,
        VerticalAlignmentOptions alignment = VerticalAlignmentOptions.Top)
    {
        var t = new GameObject(name).AddComponent<TextMeshProUGUI>();
        t.transform.parent = parent;
        t.font = font ?? Game;
        t.verticalAlignment = alignment;
        t.text = text;
        return t;
    }

    public static int Count(string log, string line) => log.Split(line).Length - 1;
}

[CollectionDefinition("plugin")]
public class PluginCollection : ICollectionFixture<Host> { }
