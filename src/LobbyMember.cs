using Steamworks;

/// <summary>
/// One lobby member as read from its lobby member data.
/// </summary>
public class LobbyMember {
	public CSteamID steamID;
	public string name;
	public int lumberId;
	public bool isReady;
	public int bestScore;
	public int winsScore;
	public int skill;
	public int rank;

	public LobbyMember() {
	}

	public LobbyMember(LobbyMember other) {
		steamID = other.steamID;
		name = other.name;
		lumberId = other.lumberId;
		isReady = other.isReady;
		bestScore = other.bestScore;
		winsScore = other.winsScore;
		skill = other.skill;
		rank = other.rank;
	}
}
