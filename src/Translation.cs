using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DressmakerThai
{
    // Replaces game text with its Thai text from th.json: one JSON object whose keys are the game's
    // texts exactly as the game sets them.
    internal static class Translation
    {
        internal static ConfigEntry<bool> _enabled;
        private static Dictionary<string, string> _texts = new Dictionary<string, string>();

        internal static void Load(ConfigFile config, string path)
        {
            _enabled = config.Bind("Translation", "Enabled", true,
                "Replace the game's text with the Thai text in th.json");
            try
            {
                _texts = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
                Plugin.Log.LogInfo("[DressmakerThai] " + _texts.Count + " translations loaded");
            }
            // A missing or malformed file leaves every game text as it is.
            catch (Exception e) { _texts = new Dictionary<string, string>(); Plugin.Log.LogError("translations: " + e.Message); }
            // Texts a scene brings with it are set without going through the text setter.
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                {
                    string th = Translate(t.text);
                    if (th != t.text) t.text = th;
                }
            };
        }

        internal static string Translate(string s) =>
            _enabled.Value && s != null && _texts.TryGetValue(s, out string th) ? th : s;
    }

    [HarmonyPatch(typeof(TMP_Text), "text", MethodType.Setter)]
    static class Patch_TranslateText
    {
        static void Prefix(ref string value) { value = Translation.Translate(value); }
    }
}
