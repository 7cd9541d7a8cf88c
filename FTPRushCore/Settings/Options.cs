using Newtonsoft.Json;

namespace FTPRushCore.Settings
{
    /// <summary>The settings and the texts of the chosen language.</summary>
    public static class Options
    {
        public const string SettingFile = "setting.json";

        /// <summary>Display names of the shipped languages, in the order of LangFiles.</summary>
        public static List<string> LangList { get; } = new() { "English", "简体中文" };
        private static readonly string[] LangFiles = { "en", "zh-CN" };

        public static Setting Setting { get; set; } = new();
        public static LangText Lang { get; } = new();

        /// <summary>Switches to a language of LangList (English when unknown) and keeps the choice.</summary>
        public static void LoadLang(string name)
        {
            int i = Math.Max(0, LangList.IndexOf(name));
            Lang.Texts = ReadLang(LangFiles[i]);
            Setting.Lang = LangList[i];
        }

        /// <summary>Writes the settings; file defaults to setting.json in the setting folder.</summary>
        public static void Save(string file = null)
        {
            try
            {
                string folder = Rush.FileHelper.GetSettingFolder();
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, file ?? SettingFile), JsonConvert.SerializeObject(Setting, Formatting.Indented));
            }
            catch (Exception e)
            {
                Rush.ReportError(e.Message);
            }
        }

        /// <summary>Reads the saved settings (defaults when missing or unreadable) and their language.</summary>
        internal static void Load()
        {
            string file = Path.Combine(Rush.FileHelper.GetSettingFolder(), SettingFile);
            Setting setting = null;
            try
            {
                if (File.Exists(file))
                    setting = JsonConvert.DeserializeObject<Setting>(File.ReadAllText(file));
            }
            catch (JsonException)
            {
            }
            Setting = setting ?? new Setting();
            LoadLang(Setting.Lang);
        }

        internal static Dictionary<string, string> ReadLang(string file)
        {
            var asm = typeof(Options).Assembly;
            string res = asm.GetManifestResourceNames().First(n => n.EndsWith(".Lang." + file + ".json"));
            using var reader = new StreamReader(asm.GetManifestResourceStream(res));
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
        }
    }

    /// <summary>Options.Lang[L.x]: the current language's text, else the English one, else the key.</summary>
    public class LangText
    {
        private static readonly Dictionary<string, string> English = Options.ReadLang("en");

        internal Dictionary<string, string> Texts { get; set; } = English;

        public string this[L key]
        {
            get
            {
                string name = key.ToString();
                return Texts.TryGetValue(name, out var s) || English.TryGetValue(name, out s) ? s : name;
            }
        }
    }
}
