/*
 * Stores user preferences as key=value lines in a text file under the roaming application data
 * folder. Load reads the whole file and Save rewrites all five keys. Both swallow every exception,
 * so a missing or unreadable file gives defaults (false and empty strings) and a failed write is
 * lost without notice.
 */
using System;
using System.IO;

namespace JalvoVan.NwExport.Navisworks
{
    /// <summary>
    /// Preferences saved across sessions, in key=value text so there is no JSON
    /// or XML dependency.
    /// </summary>
    internal sealed class RsSettings
    {
        public bool DefaultSolids;
        public bool DefaultLoose;
        public string PropertyCategories = "";
        public string LevelProperty = "";
        public string Units = "";

        private static string SettingsPath
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "JalvoVan", "RSXP", "settings.txt");
            }
        }

        public static RsSettings Load()
        {
            var s = new RsSettings();
            try
            {
                if (File.Exists(SettingsPath))
                {
                    foreach (string line in File.ReadAllLines(SettingsPath))
                    {
                        int eq = line.IndexOf('=');
                        // The line is split at the first '=', so values may themselves contain
                        // '='; lines with no '=' or with nothing before it are skipped.
                        if (eq <= 0)
                            continue;
                        string key = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();
                        // A boolean is true only for exactly "1". Unknown keys are ignored, and a
                        // repeated key keeps its last value.
                        if (key == "DefaultSolids") s.DefaultSolids = value == "1";
                        else if (key == "DefaultLoose") s.DefaultLoose = value == "1";
                        else if (key == "PropertyCategories") s.PropertyCategories = value;
                        else if (key == "LevelProperty") s.LevelProperty = value;
                        else if (key == "Units") s.Units = value;
                    }
                }
            }
            catch
            {
                // settings are nice-to-have, never fail on them
            }
            return s;
        }

        public void Save()
        {
            try
            {
                // The folder chain is created on the first save; folders that already exist are
                // left as they are.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SettingsPath));
                File.WriteAllText(
                    SettingsPath,
                    "DefaultSolids=" + (DefaultSolids ? "1" : "0") + Environment.NewLine +
                    "DefaultLoose=" + (DefaultLoose ? "1" : "0") + Environment.NewLine +
                    "PropertyCategories=" + PropertyCategories + Environment.NewLine +
                    "LevelProperty=" + LevelProperty + Environment.NewLine +
                    "Units=" + Units + Environment.NewLine);
            }
            catch
            {
                // settings are nice-to-have, never fail on them
            }
        }
    }
}
