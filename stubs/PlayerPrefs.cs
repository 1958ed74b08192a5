// Stand-in for the engine's PlayerPrefs: integer preferences kept in a "key=value" text file under Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Read from the file on first use and again whenever persistentDataPath changes; written by Save.
    /// </summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, int> s_values = new Dictionary<string, int>();
        private static string s_loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        private static Dictionary<string, int> Values
        {
            get
            {
                string path = FilePath;
                if (path != s_loadedFrom)
                {
                    s_loadedFrom = path;
                    s_values.Clear();
                    if (File.Exists(path))
                    {
                        foreach (string line in File.ReadAllLines(path))
                        {
                            int eq = line.LastIndexOf('=');
                            if (eq > 0 && int.TryParse(line.Substring(eq + 1), out int v))
                                s_values[line.Substring(0, eq)] = v;
                        }
                    }
                }
                return s_values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out int v) ? v : defaultValue;

        /// <summary>
        /// Values set here reach the file only through Save, while Unity also writes them when the
        /// application quits; float and string preferences are not kept either.
        /// </summary>
        public static void SetInt(string key, int value) => Values[key] = value;

        public static void Save()
        {
            var lines = new List<string>();
            foreach (var kv in Values) lines.Add(kv.Key + "=" + kv.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines);
        }
    }
}
