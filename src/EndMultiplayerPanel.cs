using UnityEngine;

/// <summary>
/// The end of a round: who won it, or the match, both sides' best, points and wins, and the rank
/// change since the match began.
/// </summary>
public class EndMultiplayerPanel : MonoBehaviour {
	public SpriteText text;
	public SpriteText rankText;
	/// <summary>
	/// The rank when the match began.
	/// </summary>
	public int lastRankValue;

	public void UpdateStats(int leftBest, int leftPoints, int leftPlayerWins, int rightBest, int rightPoints,
	                        int rightPlayerWins, bool leftWins, bool endOfMatch) {
		text.Text = string.Format("You {0} the {1}!\nYou: best {2}, points {3}, wins {4}\nOpponent: best {5}, points {6}, wins {7}",
		                          leftWins ? "win" : "lose", endOfMatch ? "match" : "round",
		                          leftBest, leftPoints, leftPlayerWins, rightBest, rightPoints, rightPlayerWins);
		UpdateRank();
	}

	/// <summary>
	/// Called again when the leaderboard answers with the new rank.
	/// </summary>
	public void UpdateRank() {
		rankText.Text = string.Format("Rank: {0} -> {1}", lastRankValue, GameEngine.Instance.LastRank);
	}
}
