using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace MyVpnWindows
{
    /// <summary>
    /// Keeps the program's files in the current user's application data folder: the settings,
    /// the core's config, logs and downloaded updates.
    /// </summary>
    public static class SettingsManager
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// Created on every read, so callers can write into it straight away.
        /// </summary>
        public static string AppDataFolder
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MyVpnWindows");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string ConfigFilePath => Path.Combine(AppDataFolder, "config.json");

        private static string SettingsFilePath => Path.Combine(AppDataFolder, "settings.json");

        /// <summary>
        /// Never returns null: a missing or unreadable file gives the defaults, and lists that the
        /// file leaves out or sets to null come back empty.
        /// </summary>
        public static AppSettings Load()
        {
            AppSettings settings = null;
            lock (Sync)
            {
                try
                {
                    if (File.Exists(SettingsFilePath))
                        settings = new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(SettingsFilePath, Encoding.UTF8));
                }
                catch
                {
                }
            }
            settings = settings ?? new AppSettings();
            settings.ApiMirrors = settings.ApiMirrors ?? new List<string>();
            settings.SelectedApps = settings.SelectedApps ?? new List<string>();
            settings.CustomAppPaths = settings.CustomAppPaths ?? new List<string>();
            settings.Domains = settings.Domains ?? new List<string>();
            return settings;
        }

        public static void Save(AppSettings settings)
        {
            if (settings == null) return;
            lock (Sync)
            {
                File.WriteAllText(SettingsFilePath, FormatJson(new JavaScriptSerializer().Serialize(settings)), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// The domains box holds one domain a line; blank lines are dropped and entries trimmed.
        /// </summary>
        public static List<string> ParseDomainsText(string text)
        {
            return (text ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Indents compact JSON by two spaces a level. Text inside strings is copied as it is.
        /// </summary>
        public static string FormatJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return json ?? string.Empty;
            var sb = new StringBuilder(json.Length * 2);
            int depth = 0;
            bool inString = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    sb.Append(c);
                    if (c == '\\' && i + 1 < json.Length) sb.Append(json[++i]);
                    else if (c == '"') inString = false;
                    continue;
                }
                switch (c)
                {
                    case '"':
                        inString = true;
                        sb.Append(c);
                        break;
                    case '{':
                    case '[':
                        char close = c == '{' ? '}' : ']';
                        int next = i + 1;
                        while (next < json.Length && char.IsWhiteSpace(json[next])) next++;
                        if (next < json.Length && json[next] == close)
                        {
                            // An empty object or array stays on one line.
                            sb.Append(c).Append(close);
                            i = next;
                            break;
                        }
                        sb.Append(c);
                        NewLine(sb, ++depth);
                        break;
                    case '}':
                    case ']':
                        NewLine(sb, --depth);
                        sb.Append(c);
                        break;
                    case ',':
                        sb.Append(c);
                        NewLine(sb, depth);
                        break;
                    case ':':
                        sb.Append(": ");
                        break;
                    default:
                        if (!char.IsWhiteSpace(c)) sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        private static void NewLine(StringBuilder sb, int depth)
        {
            sb.Append('\n').Append(' ', Math.Max(depth, 0) * 2);
        }
    }
}
