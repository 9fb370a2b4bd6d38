using UnityEngine;

/// <summary>
/// The environment's two trees, player One's on the left, and the lumberjacks that stand on them.
/// </summary>
public class EnvironmentManager : MonoBehaviour {
	public TreeManager[] trees;
	public LumberJack[] timbers;

	public TreeManager getTreeManager(int playerId) {
		return trees[playerId];
	}

	/// <summary>
	/// Grows both trees from the seed, with no points and no lumberjack on them.
	/// </summary>
	public void Build(int seed) {
		for (int i = 0; i < trees.Length; i++) {
			trees[i].tree.Grow(seed);
			trees[i].points = 0;
			hideTimber(i);
		}
	}

	public void hideTimber(int playerId) {
		trees[playerId].lumberJack = null;
		timbers[playerId].gameObject.SetActive(false);
	}

	public void setInptAllowed(PlayerId playerId, bool state) {
		trees[(int)playerId].InputAllowed = state;
	}
}
