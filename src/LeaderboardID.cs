/// <summary>
/// Steam leaderboards, found under these names.
/// </summary>
public enum LeaderboardID {
	leaderboards_multitopscore
}
