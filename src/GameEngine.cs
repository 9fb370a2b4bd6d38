using System;
using System.Collections;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

/// <summary>
/// The game around the head-to-head mode: starts Steam and the platform, builds the environment and
/// its trees, brings panels in and out, keeps the points, records, skill and rank, and plays sounds.
/// </summary>
public class GameEngine : MonoBehaviour {
	/// <summary>
	/// These keys are persisted through MyProfilePrefs, so renaming any of them resets that record.
	/// </summary>
	public const string PrefsKey_BestPointsMulti = "timber_bestMP";
	public const string PrefsKey_WinPointsMulti = "timber_winsMP";
	public const string PrefsKey_TotalMultiWins = "timber_totalwinsMP";
	public const string PrefsKey_TotalOnlinePoints = "timber_pointsMP";
	public const string PrefsKey_TotalOnlineRounds = "timber_roundsMP";
	public const string PrefsKey_Skill = "timber_skillMP";
	public const string PrefsKey_Rank = "timber_rankMP";
	public const string PrefsKey_UnlockedTimbers = "timber_unlocked";
	// Kept by the single-player game.
	public const string PrefsKey_TotalPoints = "timber_points";
	public const string PrefsKey_TotalRounds = "timber_rounds";

	public static GameEngine Instance;

	/// <summary>
	/// Raised once InitializeEnvironmentTimberObjects has built the environment.
	/// </summary>
	public event Action envInitialized;

	public GameMode mode;
	public bool wasLocalMultiplayer;
	public bool dontShowShop;
	public int CurrentLumber;
	public Vector3 multiplayerGravity;
	public Color doneConditionColor;
	public Color undoneConditionColor;

	public GameObject[] environmentPrefabs;
	public Texture2D[] timberTextures;
	public Texture2D grayTimberTexture;
	public Texture2D deadTimberTexture;
	public EnvironmentManager environment;
	public MultiplayerScene multiplayerScene;

	public EndMultiplayerPanel endMuliplayerPanel;
	public WarmupPanel warmupPanel;
	public LobbyPanel lobbyPanel;
	public Shop[] shops;
	public Transform rightAlignedButtonPanel;
	public LocalMultiplayer localMultiplayer;

	public AudioSource audioSource;
	public AudioClip clickSound;
	public AudioClip memberLeftSound;
	public AudioClip connectedSound;
	public AudioClip dieSound;

	/// <summary>
	/// The panels brought in and not yet dismissed, in the order they came.
	/// </summary>
	public List<PanelId> shownPanels = new List<PanelId>();

	int envId;
	int seed;
	bool showMainMenu = true;
	int scoreToUpload;
	CallResult<LeaderboardFindResult_t> m_LeaderboardFound;
	CallResult<LeaderboardScoreUploaded_t> m_ScoreUploaded;

	void Awake() {
		Instance = this;
		if (!SteamAPI.Init()) {
			Debug.LogError("Steam failed to start!");
		}
		Platform.Current = new SteamPlatform();
		m_LeaderboardFound = CallResult<LeaderboardFindResult_t>.Create(OnLeaderboardFound);
		m_ScoreUploaded = CallResult<LeaderboardScoreUploaded_t>.Create(OnScoreUploaded);
	}

	/// <summary>
	/// The single-player environment is built at once; the menu follows a frame later, unless an invite
	/// stops it.
	/// </summary>
	void Start() {
		InitEnvironmentAndTimberVariables(-1, -1, GameMode.SinglePlayer);
		SetEnvironmentPanel();
		InitializeEnvironmentTimberObjects();
		StartCoroutine(ShowMainMenu());
	}

	IEnumerator ShowMainMenu() {
		yield return null;
		if (showMainMenu) {
			multiplayerScene.OnEnvironmentInitialized();
		}
	}

	void Update() {
		SteamAPI.RunCallbacks();
	}

	void OnDestroy() {
		MyProfilePrefs.Save();
		SteamAPI.Shutdown();
	}

	public void StopShowMainMenu() {
		showMainMenu = false;
	}

	/// <summary>
	/// envId -1 and seed -1 mean the single-player defaults: the first environment and a new seed.
	/// </summary>
	public void InitEnvironmentAndTimberVariables(int envId, int seed, GameMode mode) {
		this.mode = mode;
		this.envId = envId < 0 ? 0 : envId;
		this.seed = seed < 0 ? Environment.TickCount : seed;
	}

	/// <summary>
	/// Shows the chosen environment and grows both trees from the seed, so both peers build the same.
	/// In single player the chosen lumberjack stands on player One's tree.
	/// </summary>
	public void InitializeEnvironmentTimberObjects() {
		for (int i = 0; i < environmentPrefabs.Length; i++) {
			environmentPrefabs[i].SetActive(i == envId);
		}
		environment.Build(seed);
		if (mode == GameMode.SinglePlayer) {
			initCurrentTimber(CurrentLumber, true, PlayerId.One);
		}
		if (envInitialized != null) {
			envInitialized();
		}
	}

	/// <summary>
	/// One tree on view, for one player.
	/// </summary>
	public void SetEnvironmentPanel() {
		environment.getTreeManager(1).gameObject.SetActive(false);
	}

	/// <summary>
	/// Both trees on view.
	/// </summary>
	public void ResetEnvironmentPanel() {
		environment.getTreeManager(1).gameObject.SetActive(true);
	}

	public void initCurrentTimber(int lumberId, bool enabled, PlayerId playerId) {
		LumberJack timber = environment.timbers[(int)playerId];
		timber.Init(lumberId, enabled);
		environment.getTreeManager((int)playerId).lumberJack = timber;
	}

	public void SetGrayTimberTexture(int playerId) {
		environment.timbers[playerId].renderer.material.mainTexture = grayTimberTexture;
	}

	public void SetLayerRecursively(GameObject obj, int layer) {
		obj.layer = layer;
		foreach (Transform child in obj.transform) {
			SetLayerRecursively(child.gameObject, layer);
		}
	}

	/// <summary>
	/// Replays the opponent's chops on its tree; the member also takes the server's stripe.
	/// </summary>
	public void updateLumberJack(int playerId, PlayerUpdateMessage msg) {
		TreeManager tree = environment.getTreeManager(playerId);
		for (int i = 0; i < msg.directions.Length; i++) {
			tree.Hit(msg.directions[i] == 1, msg.strengths[i]);
		}
		if (!multiplayerScene.multiManager.ImServer) {
			multiplayerScene.UpdateEnergyStripes(msg.energy);
		}
	}

	public void StartNewMultiplayerGame() {
		ResetPoints();
		BringInPanel(PanelId.InGamePanel);
	}

	public void handlePlayerDiedInMultiplayer() {
		audioSource.PlayOneShot(dieSound);
	}

	/// <summary>
	/// A player's points are the pieces cut on its tree this round.
	/// </summary>
	public int GetPlayerPoints(PlayerId playerId) {
		return environment.getTreeManager((int)playerId).points;
	}

	public void ResetPoints() {
		environment.getTreeManager(0).points = 0;
		environment.getTreeManager(1).points = 0;
	}

	public void ResetSinglePlayerVariables() {
		environment.setInptAllowed(PlayerId.One, false);
		ResetPoints();
	}

	public void OnNextLocalMultiplayerRound() {
		environment.setInptAllowed(PlayerId.One, true);
		environment.setInptAllowed(PlayerId.Two, true);
	}

	public void restartGame() {
		seed = Environment.TickCount;
		InitializeEnvironmentTimberObjects();
	}

	public int BestPointsMulti {
		get {
			return MyProfilePrefs.GetInt(PrefsKey_BestPointsMulti, 0);
		}
	}

	public void SetBestMultiScore(int points) {
		MyProfilePrefs.SetInt(PrefsKey_BestPointsMulti, points);
	}

	public int WinPointsMulti {
		get {
			return MyProfilePrefs.GetInt(PrefsKey_WinPointsMulti, 0);
		}
	}

	public int TotalMultiWins {
		get {
			return MyProfilePrefs.GetInt(PrefsKey_TotalMultiWins, 0);
		}
		set {
			MyProfilePrefs.SetInt(PrefsKey_TotalMultiWins, value);
		}
	}

	public int TotalOnlinePoints {
		get {
			return MyProfilePrefs.GetInt(PrefsKey_TotalOnlinePoints, 0);
		}
		set {
			MyProfilePrefs.SetInt(PrefsKey_TotalOnlinePoints, value);
		}
	}

	public int TotalOnlineRounds {
		get {
			return MyProfilePrefs.GetInt(PrefsKey_TotalOnlineRounds, 0);
		}
		set {
			MyProfilePrefs.SetInt(PrefsKey_TotalOnlineRounds, value);
		}
	}

	public int TotalPointsAll {
		get {
			return TotalOnlinePoints + MyProfilePrefs.GetInt(PrefsKey_TotalPoints, 0);
		}
	}

	public int TotalRoundsAll {
		get {
			return TotalOnlineRounds + MyProfilePrefs.GetInt(PrefsKey_TotalRounds, 0);
		}
	}

	/// <summary>
	/// A match won. Beating a stronger player gains more skill: 20 at equal skill, one more for every
	/// 10 skill the opponent has over this player, within 5 to 40; a forfeit (skillDiff -1000) gains 5.
	/// </summary>
	public void IncreaseMultiWins(ulong opponentId, int skillDiff) {
		MyProfilePrefs.SetInt(PrefsKey_WinPointsMulti, WinPointsMulti + 1);
		int gain = skillDiff == -1000 ? 5 : (int)Mathf.Clamp(20 - skillDiff / 10, 5, 40);
		MyProfilePrefs.SetInt(PrefsKey_Skill, LastSkill + gain);
	}

	public int LastSkill {
		get {
			return MyProfilePrefs.GetInt(PrefsKey_Skill, 1000);
		}
	}

	/// <summary>
	/// The player's skill, saved first when store is set.
	/// </summary>
	public int UpdatePlayerSkill(bool store) {
		if (store) {
			MyProfilePrefs.Save();
		}
		return LastSkill;
	}

	/// <summary>
	/// The rank on the multiplayer leaderboard, as its last upload answered.
	/// </summary>
	public int LastRank {
		get {
			return MyProfilePrefs.GetInt(PrefsKey_Rank, 0);
		}
	}

	/// <summary>
	/// Uploads a score to the leaderboard, which keeps the best; the answer brings the rank.
	/// </summary>
	public void setScore(LeaderboardID leaderboard, int score) {
		scoreToUpload = score;
		m_LeaderboardFound.Set(SteamUserStats.FindLeaderboard(leaderboard.ToString()));
	}

	void OnLeaderboardFound(LeaderboardFindResult_t pCallback, bool bIOFailure) {
		if (!bIOFailure && pCallback.m_bLeaderboardFound != 0) {
			m_ScoreUploaded.Set(SteamUserStats.UploadLeaderboardScore(pCallback.m_hSteamLeaderboard,
				ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest, scoreToUpload, null, 0));
		}
	}

	void OnScoreUploaded(LeaderboardScoreUploaded_t pCallback, bool bIOFailure) {
		if (!bIOFailure && pCallback.m_bSuccess != 0) {
			MyProfilePrefs.SetInt(PrefsKey_Rank, pCallback.m_nGlobalRankNew);
			endMuliplayerPanel.UpdateRank();
		}
	}

	/// <summary>
	/// Lumberjacks unlock with the points of all modes, one more for every 500; a new one is announced.
	/// </summary>
	public void CheckUnlockedTimbermansNumber() {
		int unlocked = Math.Min(timberTextures.Length, 1 + TotalPointsAll / 500);
		if (unlocked > MyProfilePrefs.GetInt(PrefsKey_UnlockedTimbers, 1)) {
			MyProfilePrefs.SetInt(PrefsKey_UnlockedTimbers, unlocked);
			Debug.Log("New lumberjack unlocked!");
		}
	}

	/// <summary>
	/// Once a panel is in, input that a lobby or connect call blocked is let through again; the status
	/// text's gray panel comes in on the way and does not end the block.
	/// </summary>
	public void BringInPanel(PanelId id, Action callback = null) {
		if (!shownPanels.Contains(id)) {
			shownPanels.Add(id);
		}
		if (id != PanelId.GrayPanel) {
			UIManager.instance.blockInputHard = false;
		}
		if (callback != null) {
			callback();
		}
	}

	public void DismissPanel(PanelId id, Action callback = null) {
		shownPanels.Remove(id);
		if (callback != null) {
			callback();
		}
	}

	public void DismissActivePanels() {
		shownPanels.Clear();
	}

	public void ShowAvatarPanel() {
		BringInPanel(PanelId.AvatarPanel_1);
	}

	public void ShowShopInMultiplayer() {
		if (!dontShowShop) {
			BringInPanel(PanelId.ShopPanel);
		}
	}

	public void playClick() {
		audioSource.PlayOneShot(clickSound);
	}

	public void playMemberLeft() {
		audioSource.PlayOneShot(memberLeftSound);
	}

	public void playOnMultiplayerConnected() {
		audioSource.PlayOneShot(connectedSound);
	}
}
