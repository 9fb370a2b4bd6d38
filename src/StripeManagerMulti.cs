using System.Collections;
using UnityEngine;

/// <summary>
/// The head-to-head stripe: one bar from -1 (player One's side) to 1 (player Two's side) that each cut
/// pushes toward the other player's side. The server's bar counts: it goes out in every update and the
/// member takes it; when it reaches a side, that player dies, and the server reports the death by
/// stripe once the cut that brought it there has gone out in a player update.
/// </summary>
public class StripeManagerMulti : MonoBehaviour {
	/// <summary>
	/// 1/8 is exact in binary, so eight cuts more than the opponent reach a side exactly.
	/// </summary>
	public float energyPerCut = 0.125f;
	/// <summary>
	/// Longer than the 1/60 s between player updates, so the last cut has gone out before the death.
	/// </summary>
	public float deathReportDelay = 0.05f;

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
			manager.multiplayerScene.setInputAllowed(PlayerId.One, false);
			StartCoroutine(ReportDeath(loser));
		}
	}

	IEnumerator ReportDeath(int loser) {
		yield return new WaitForSeconds(deathReportDelay);
		manager.LuberjackDied(loser, true);
	}
}
