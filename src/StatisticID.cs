/// <summary>
/// Steam stats, stored under these names.
/// </summary>
public enum StatisticID {
	opponents_defeated,
	online_matches_played,
	chop_count,
	death_toll
}
