// Stand-in for the Unity engine (UnityEngine): the static engine classes the game's code calls. Time
// follows StandInHost's clock.
using System;
using System.IO;

namespace UnityEngine {
	public static class Time {
		public static float unscaledTime {
			get { return StandInHost.time; }
		}

		public static float realtimeSinceStartup {
			get { return StandInHost.time; }
		}
	}

	/// <summary>
	/// The log goes to the console's error stream, apart from what the program prints.
	/// </summary>
	public static class Debug {
		public static void Log(object message) {
			Console.Error.WriteLine(message);
		}

		public static void LogWarning(object message) {
			Console.Error.WriteLine("Warning: " + message);
		}

		public static void LogError(object message) {
			Console.Error.WriteLine("Error: " + message);
		}
	}

	public static class Random {
		static System.Random random = new System.Random();

		/// <summary>An int from min, inclusive, to max, exclusive.</summary>
		public static int Range(int min, int max) {
			return random.Next(min, max);
		}
	}

	public static class Mathf {
		public static float Clamp(float value, float min, float max) {
			return Math.Min(Math.Max(value, min), max);
		}

		public static float Abs(float value) {
			return Math.Abs(value);
		}
	}

	public static class Physics {
		public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
	}

	public struct LayerMask {
		/// <summary>
		/// The project's layers ship as ProjectSettings/Layers.txt beside the program, one name a line;
		/// a name's line index is its layer. -1 for a name not there.
		/// </summary>
		public static int NameToLayer(string layerName) {
			string path = Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "Layers.txt");
			return Array.IndexOf(File.ReadAllLines(path), layerName);
		}
	}

	public static class Input {
		public static bool GetKeyDown(KeyCode key) {
			return StandInHost.keysDown.Contains(key);
		}
	}

	public static class Application {
		public static string persistentDataPath {
			get {
				string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
				return Directory.CreateDirectory(Path.Combine(path, "unity3d")).FullName;
			}
		}
	}
}
