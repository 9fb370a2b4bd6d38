using UnityEngine;

/// <summary>
/// The opponent's card: name, rank and skill beside the avatar.
/// </summary>
public class OpponentPanel : MonoBehaviour {
	public SpriteText info;

	public void UpdateInfo(int rank, int skill, string name, Texture avatar) {
		info.Text = string.Format("{0}\nRank: {1}\nSkill: {2}", name, rank, skill);
		renderer.material.mainTexture = avatar;
	}
}
