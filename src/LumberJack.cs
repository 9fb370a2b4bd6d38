using UnityEngine;

/// <summary>
/// A lumberjack on a tree: which one it is, its side, and whether it lives. Only while its collider is
/// on can a branch kill it.
/// </summary>
public class LumberJack : MonoBehaviour {
	public int lumberId;
	public bool left = true;
	public bool isColliderActive;
	bool alive = true;

	/// <summary>
	/// Puts the lumberjack, alive, on the left of its tree.
	/// </summary>
	public void Init(int lumberId, bool enabled) {
		this.lumberId = lumberId;
		this.enabled = enabled;
		left = true;
		alive = true;
		isColliderActive = false;
		renderer.material.mainTexture = GameEngine.Instance.timberTextures[lumberId];
		gameObject.SetActive(true);
	}

	public void Die() {
		alive = false;
	}

	/// <summary>
	/// Shows the death: a gravestone where the lumberjack stood.
	/// </summary>
	public void playDie() {
		renderer.material.mainTexture = GameEngine.Instance.deadTimberTexture;
	}

	/// <summary>
	/// Dies and shows it, unless already dead.
	/// </summary>
	public void handleDie() {
		if (alive) {
			Die();
			playDie();
		}
	}

	public bool isAlive() {
		return alive;
	}

	public void setColliderActive(bool state) {
		isColliderActive = state;
	}
}
