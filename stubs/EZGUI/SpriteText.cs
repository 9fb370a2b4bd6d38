// Stand-in for the EZ GUI asset: a text label, as far as the game's code uses it.
using UnityEngine;

public class SpriteText : MonoBehaviour {
	public string Text = "";
	public Color color = Color.white;
	public float maxWidth;
}
