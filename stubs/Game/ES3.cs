// Stand-in for Easy Save 3 (ES3 KeyExists, Load, Save): written for this mod's stand-in host, not Easy Save's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

// A plain key-value store per save file: one `key<TAB>value` line per key, written on every Save.
public static class ES3
{
    /// <summary>
    /// Saves go to a folder under the system temp path in this stub, whereas Easy Save's default
    /// location is Unity's Application.persistentDataPath.
    /// </summary>
    public static string Folder = Path.Combine(Path.GetTempPath(), "PortalGauntletSaves");

    static readonly Dictionary<string, Dictionary<string, string>> Files = new Dictionary<string, Dictionary<string, string>>();

    static string PathOf(string file) => Path.Combine(Folder, file);

    static Dictionary<string, string> Open(string file)
    {
        string path = PathOf(file);
        if (!Files.TryGetValue(path, out Dictionary<string, string> keys))
        {
            keys = new Dictionary<string, string>();
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0) keys[line.Substring(0, tab)] = line.Substring(tab + 1).Replace("\\n", "\n");
                }
            }
            Files[path] = keys;
        }
        return keys;
    }

    public static bool KeyExists(string key, string filePath) => Open(filePath).ContainsKey(key);

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        return Open(filePath).TryGetValue(key, out string text) ? (T)Decode(typeof(T), text) : defaultValue;
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        Dictionary<string, string> keys = Open(filePath);
        keys[key] = Encode(value);
        Directory.CreateDirectory(Folder);
        File.WriteAllLines(PathOf(filePath), keys.Select(k => k.Key + "\t" + k.Value.Replace("\n", "\\n")));
    }

    public static void DeleteFile(string filePath)
    {
        Files.Remove(PathOf(filePath));
        if (File.Exists(PathOf(filePath))) File.Delete(PathOf(filePath));
    }

    static string Encode(object value)
    {
        switch (value)
        {
            case Vector3 v: return Encode(v.x) + "," + Encode(v.y) + "," + Encode(v.z);
            case string s: return s;
            case IEnumerable list: return string.Join(";", list.Cast<object>().Select(Encode));
            case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
            default: return value.ToString();
        }
    }

    static object Decode(Type type, string text)
    {
        if (type.IsArray)
        {
            string[] parts = text.Length == 0 ? new string[0] : text.Split(';');
            Array array = Array.CreateInstance(type.GetElementType(), parts.Length);
            for (int i = 0; i < parts.Length; i++) array.SetValue(Decode(type.GetElementType(), parts[i]), i);
            return array;
        }
        if (type == typeof(Vector3))
        {
            float[] n = text.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(n[0], n[1], n[2]);
        }
        // Only arrays, Vector3 and types that Convert.ChangeType accepts load here, so a List<T>
        // or a custom class throws; Easy Save itself also loads lists, dictionaries and
        // serializable classes.
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
