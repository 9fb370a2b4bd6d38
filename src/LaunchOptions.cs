using System;

/// <summary>
/// Options given on the command line: -developer joins only developer lobbies and names one's own
/// lobby as one.
/// </summary>
public class LaunchOptions {
	static LaunchOptions instance;

	public bool developr;

	public static LaunchOptions Instance {
		get {
			if (instance == null) {
				instance = new LaunchOptions();
				instance.developr = Array.IndexOf(Environment.GetCommandLineArgs(), "-developer") >= 0;
			}
			return instance;
		}
	}
}
