using System.Collections;
using UnityEngine;

/// <summary>
/// Play on one tree. While input is allowed, the local player's left and right keys chop. A chop moves
/// the lumberjack to its side and cuts the lowest piece; the branch that comes down on the
/// lumberjack's side kills it while its collider is on. All of it goes to the network client.
/// </summary>
public class TreeManager : MonoBehaviour {
	public int index;
	public Tree tree;
	public INetworkClient networkClient;
	public LumberJack lumberJack;
	public bool InputAllowed;
	public int points;
	/// <summary>
	/// The time the branch takes to come down onto the lumberjack; longer than the 1/60 s between player
	/// updates, so the chop that brought it down has gone out before the death is reported.
	/// </summary>
	public float branchFallTime = 0.05f;

	void Update() {
		if (!InputAllowed || lumberJack == null || !lumberJack.isAlive() || !networkClient.IsLocalPlayer(index)) {
			return;
		}
		if (Input.GetKeyDown(KeyCode.LeftArrow)) {
			Hit(true, 1);
		}
		else if (Input.GetKeyDown(KeyCode.RightArrow)) {
			Hit(false, 1);
		}
	}

	/// <summary>
	/// One chop, cutting strength pieces; the opponent's chops are replayed through it too. A branch at
	/// the lumberjack's side after the cut kills it before the stripe takes the cut, so the dead player's
	/// cut no longer moves it; the death is reported once the branch has come down.
	/// </summary>
	public void Hit(bool left, int strength) {
		if (lumberJack != null) {
			lumberJack.left = left;
		}
		networkClient.TreeHitted(index, left, strength);
		for (int i = 0; i < strength; i++) {
			Tree.Branch lowest = tree.Cut();
			points++;
			if (lumberJack != null && lumberJack.isColliderActive && lumberJack.isAlive()
			    && lowest == (left ? Tree.Branch.Left : Tree.Branch.Right)) {
				lumberJack.handleDie();
				StartCoroutine(ReportDeath());
			}
			networkClient.TreeCutted(index);
		}
	}

	IEnumerator ReportDeath() {
		yield return new WaitForSeconds(branchFallTime);
		networkClient.LuberjackDied(index, false);
	}
}
