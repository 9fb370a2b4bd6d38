using UnityEngine;

/// <summary>
/// The head-to-head stripe: one bar from -1 (player One's side) to 1 (player Two's side) that each cut
/// pushes toward the other player's side. The server's bar counts: it goes out in every update and the
/// member takes it; when it reaches a side, the server reports that player's death by stripe.
/// </summary>
public class StripeManagerMulti : MonoBehaviour {
	/// <summary>
	/// 1/8 is exact in binary, so eight cuts more than the opponent reach a side exactly.
	/// </summary>
	public float energyPerCut = 0.125f;

	GameMode mode;
	MultiplayerManager manager;
	float energy;

	public void Initialize(GameMode mode, MultiplayerManager manager) {
		this.mode = mode;
		this.manager = manager;
		energy = 0f;
	}

	public float GetServerEnergy {
		get {
			return energy;
		}
	}

	/// <summary>
	/// Takes the server's bar, whose sides are the other way round.
	/// </summary>
	public void UpdateStripEnergy(float serverEnergy) {
		energy = -serverEnergy;
	}

	public void HandleTreeCut(PlayerId playerId, bool imServer) {
		if (mode != GameMode.NetworkMultiplayer || !imServer || Mathf.Abs(energy) >= 1f) {
			return;
		}
		energy += playerId == PlayerId.One ? energyPerCut : -energyPerCut;
		if (Mathf.Abs(energy) >= 1f) {
			int loser = energy > 0f ? 1 : 0;
			manager.multiplayerScene.LumberjackDied(loser);
			manager.LuberjackDied(loser, true);
		}
	}
}
