// Stand-in for the broker program's settings store, which the plug-in's Context reads its saved
// settings from and ConfigPage loads and saves the settings pages through. Backed by a plain
// key=value text file: the path in the BROKER_SETTINGS environment variable, else broker.settings
// in the current folder. The masked password is kept as written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SOLVONIX_Broker
{
    public static class Settings
    {
        public static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("BROKER_SETTINGS") ?? "broker.settings"; }
        }

        private static Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(FilePath))
                return values;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.StartsWith("#"))
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
            }
            return values;
        }

        public static bool Exists(string key)
        {
            return Read().ContainsKey(key);
        }

        public static string GetString(string key)
        {
            string value;
            return Read().TryGetValue(key, out value) ? value : "";
        }

        public static string GetStringMasked(string key)
        {
            return GetString(key);
        }

        public static bool GetBool(string key)
        {
            bool value;
            return bool.TryParse(GetString(key), out value) && value;
        }

        public static int GetInt(string key)
        {
            int value;
            return int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public static decimal GetDecimal(string key)
        {
            decimal value;
            return decimal.TryParse(GetString(key), NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? value : 0m;
        }

        public static T GetEnum<T>(string key, T defaultValue) where T : struct
        {
            T value;
            return Enum.TryParse(GetString(key), true, out value) && Enum.IsDefined(typeof(T), value) ? value : defaultValue;
        }

        public static void Set(string key, string value)
        {
            var values = Read();
            values[key] = value ?? "";
            File.WriteAllLines(FilePath, values.Select(kv => kv.Key + "=" + kv.Value));
        }
    }
}
