/// <summary>
/// The store platform the game runs on; the game's start-up sets Current.
/// </summary>
public abstract class Platform {
	public static Platform Current;

	public abstract bool AllowDebug { get; }

	public abstract void SetStatsInt(StatisticID id, int value, bool store);
}
