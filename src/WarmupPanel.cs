using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Counts a round in: shows its number, then reports step 1 (start the game) and step 2 (remove the
/// panel).
/// </summary>
public class WarmupPanel : MonoBehaviour {
	public SpriteText text;

	public IEnumerator PlayNextRound(int round, Action<int> onStep) {
		text.Text = "Round " + round;
		yield return new WaitForSeconds(2f);
		onStep(1);
		text.Text = "Chop!";
		yield return new WaitForSeconds(1f);
		onStep(2);
	}
}
