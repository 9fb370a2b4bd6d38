/// <summary>
/// One is the local player (left tree), Two the opponent (right tree).
/// </summary>
public enum PlayerId {
	One = 0,
	Two = 1
}
