using System.Collections.Generic;
using System.IO;
using Steamworks;
using UnityEngine;

/// <summary>
/// The player's saved values, kept per Steam user in a file of their own, so players sharing a
/// machine keep their own. Save writes them.
/// </summary>
public static class MyProfilePrefs {
	static Dictionary<string, int> values;

	static string FilePath {
		get {
			return Path.Combine(Application.persistentDataPath, "profile_" + SteamUser.GetSteamID().m_SteamID + ".txt");
		}
	}

	static Dictionary<string, int> Values {
		get {
			if (values == null) {
				values = new Dictionary<string, int>();
				if (File.Exists(FilePath)) {
					foreach (string line in File.ReadAllLines(FilePath)) {
						string[] pair = line.Split('=');
						values[pair[0]] = int.Parse(pair[1]);
					}
				}
			}
			return values;
		}
	}

	public static int GetInt(string key, int defaultValue) {
		int value;
		if (Values.TryGetValue(key, out value)) {
			return value;
		}
		return defaultValue;
	}

	public static void SetInt(string key, int value) {
		Values[key] = value;
	}

	public static void Save() {
		List<string> lines = new List<string>();
		foreach (KeyValuePair<string, int> pair in Values) {
			lines.Add(pair.Key + "=" + pair.Value);
		}
		File.WriteAllLines(FilePath, lines.ToArray());
	}
}
