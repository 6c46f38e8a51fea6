using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;

namespace FMActionLink.Kits
{
    /// <summary>What the studio draws: the shirt card, the game's mannequin shirt, or a whole
    /// outfield player or goalkeeper in the full view.</summary>
    internal enum StudioView { Shirt, MannequinShirt, Player, Goalkeeper }

    /// <summary>The light presets, in the order of KitStudio.Presets.</summary>
    internal enum LightPreset { Studio, Day, Night, Soft, Dramatic }

    /// <summary>The model the card's kits are drawn on.</summary>
    internal enum CardModel { Ekit, Mannequin, Original }

    /// <summary>
    /// The user's look settings: one key=value line each in actionlink_kits.cfg in BepInEx's
    /// config folder, # for comments. A missing file, key or bad value keeps the default.
    /// </summary>
    internal sealed class StudioLook
    {
        public bool CardKits3D = true;
        public string Skin = "default";
        public bool CardSpin;
        public float CardSpinSeconds = 8f;
        public CardModel CardModel = CardModel.Ekit;
        public float KitBrightness = 0.95f;
        public float UserKitBrightness = 0.8f;
        public LightPreset LightPreset = LightPreset.Studio;
        public float MannequinBrightness = 1f;

        private static string FilePath => Path.Combine(Paths.ConfigPath, "actionlink_kits.cfg");

        /// <summary>
        /// The write time the file had at the last read; null for a file that was not there.
        /// </summary>
        private static DateTime? readStamp;
        private static bool everRead;

        /// <summary>A new look on the first call, and afterwards only when the file was written,
        /// made or deleted since; otherwise null.</summary>
        public static StudioLook ReadIfChanged()
        {
            var path = FilePath;
            DateTime? stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
            if (everRead && stamp == readStamp)
                return null;
            everRead = true;
            readStamp = stamp;
            var values = PlayerHeads.ReadConfig(path);
            var look = new StudioLook();
            Read(values, "cardKits3D", ref look.CardKits3D, bool.TryParse);
            if (values.TryGetValue("skin", out var skin) && skin.Length > 0)
                look.Skin = skin;
            Read(values, "cardSpin", ref look.CardSpin, bool.TryParse);
            Read(values, "cardSpinSeconds", ref look.CardSpinSeconds, Number);
            Read(values, "cardModel", ref look.CardModel, Named);
            Read(values, "kitBrightness", ref look.KitBrightness, Number);
            Read(values, "userKitBrightness", ref look.UserKitBrightness, Number);
            Read(values, "lightPreset", ref look.LightPreset, Named);
            Read(values, "mannequinBrightness", ref look.MannequinBrightness, Number);
            KitsPlugin.Logger.LogInfo($"[Kits] look settings read ({(stamp == null ? "defaults" : path)})");
            return look;
        }

        private delegate bool Parse<T>(string text, out T value);

        // The setting keeps its default unless the key is there and its value parses.
        private static void Read<T>(Dictionary<string, string> values, string key, ref T setting, Parse<T> parse)
        {
            if (values.TryGetValue(key, out var text) && parse(text, out var value))
                setting = value;
            else if (text != null)
                KitsPlugin.Logger.LogWarning($"[Kits] look setting {key}={text} not understood: default kept");
        }

        private static bool Number(string text, out float value) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && float.IsFinite(value);

        private static bool Named<T>(string text, out T value) where T : struct, Enum
        {
            value = Enum.GetValues<T>().FirstOrDefault(v => Name(v) == text.ToLowerInvariant());
            return Name(value) == text.ToLowerInvariant();
        }

        /// <summary>The value's lower-case name, as the file writes it.</summary>
        public static string Name<T>(T value) where T : struct, Enum => value.ToString().ToLowerInvariant();

        /// <summary>Sets the one line of this key, keeping the others; makes the file when there is none.</summary>
        public static void Save(string key, string value)
        {
            try
            {
                var path = FilePath;
                var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                var at = lines.FindIndex(l => !l.StartsWith("#") && l.IndexOf('=') > 0 && l[..l.IndexOf('=')].Trim() == key);
                if (at >= 0) lines[at] = $"{key}={value}";
                else lines.Add($"{key}={value}");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, lines);
            }
            catch (Exception e)
            {
                KitsPlugin.Logger.LogWarning($"[Kits] look setting {key} not saved: {e.GetType().Name}: {e.Message}");
            }
        }
    }
}
