// Stand-in for the Unity engine, not Unity itself: PlayerPrefs kept in a JSON file (the
// PLAYERPREFS_PATH environment variable, else PlayerPrefs.json beside the program).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static readonly string path = Environment.GetEnvironmentVariable("PLAYERPREFS_PATH")
            ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PlayerPrefs.json");

        public static string GetString(string key)
        {
            return Load().TryGetValue(key, out var value) ? value : "";
        }

        public static void SetString(string key, string value)
        {
            var prefs = Load();
            prefs[key] = value;
            File.WriteAllText(path, JsonConvert.SerializeObject(prefs));
        }

        public static void DeleteKey(string key)
        {
            var prefs = Load();
            if (prefs.Remove(key))
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(prefs));
            }
        }

        private static Dictionary<string, string> Load()
        {
            return File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path))
                : new Dictionary<string, string>();
        }
    }

    // Handed on to Newtonsoft.Json: public fields, missing keys keep their defaults, malformed
    // text throws and empty text gives null.
    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string ToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
