using Steamworks;

/// <summary>
/// The Steam platform: its lobby and P2P network, and stats. Debug logs are allowed with the
/// developer launch option.
/// </summary>
public class SteamPlatform : Platform {
	SteamNetwork network = new SteamNetwork();

	public SteamNetwork Network {
		get {
			return network;
		}
	}

	public override bool AllowDebug {
		get {
			return LaunchOptions.Instance.developr;
		}
	}

	public override void SetStatsInt(StatisticID id, int value, bool store) {
		SteamUserStats.SetStat(id.ToString(), value);
		if (store) {
			SteamUserStats.StoreStats();
		}
	}
}
