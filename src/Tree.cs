using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A tree's trunk from the lowest piece up; a piece bears a branch on the left, on the right or none.
/// The pieces come from the seed, so two trees grown from one seed are the same.
/// </summary>
public class Tree : MonoBehaviour {
	public enum Branch {
		None,
		Left,
		Right
	}

	/// <summary>
	/// The pieces on view; the first is at the lumberjack's height.
	/// </summary>
	public List<Branch> pieces = new List<Branch>();

	System.Random random;

	public void Grow(int seed) {
		random = new System.Random(seed);
		pieces.Clear();
		// The two lowest pieces are bare, so a round never starts under a branch.
		pieces.Add(Branch.None);
		pieces.Add(Branch.None);
		while (pieces.Count < 8) {
			pieces.Add((Branch)random.Next(3));
		}
	}

	/// <summary>
	/// Cuts the lowest piece: the trunk comes down, a new piece grows on top, and the piece now at the
	/// lumberjack's height is returned.
	/// </summary>
	public Branch Cut() {
		pieces.RemoveAt(0);
		pieces.Add((Branch)random.Next(3));
		return pieces[0];
	}
}
