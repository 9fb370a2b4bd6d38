/*
 * Drives the two-player scene. It sets up the environment and lumberjacks for network, local or
 * single-player mode, shows each side's avatar, name, rank, skill and ready state, and records
 * round and match results in profile prefs and platform stats. Setup runs as two coroutines: one
 * brings in a black panel and the other builds the environment, after which
 * OnEnvironmentInitialized dismisses that panel and picks the next one by mode. Most game state
 * lives in GameEngine.Instance and the MultiplayerManager, which this class reads from and
 * forwards to.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class MultiplayerScene : MonoBehaviour
{
	/// <summary>
	/// Profile keys for persistent counters. A current streak goes back to zero on a loss, while
	/// its best counterpart only ever rises to the highest current value seen.
	/// </summary>
	public const string PrefsKey_TotalMatches = "timber_totalmatcherMP";
	public const string PrefsKey_CurrentRundWinsInRow = "timber_crwirMP";
	public const string PrefsKey_BestRundWinsInRow = "timber_brwirMP";
	public const string PrefsKey_CurrentMatchWinsInRow = "timber_cmwirMP";
	public const string PrefsKey_BestMatchWinsInRow = "timber_bmwirMP";
	
	public MultiplayerManager multiManager;

	public StripeManagerMulti stripeManager;

	public SpriteText statusMsg;
	
	public Renderer[] avatarRenderer;
	public TextMesh[] avatarNames;
	public SpriteText[] avatarSkill;
	public SpriteText[] avatarRank;
	public Renderer player2SKill;
	public Renderer player2Rank;
	
	public Texture2D avatarDefaultTex;
	
	public SpriteText[] avatarReadyText;
	
	Tree[] trees;
	
	public OpponentPanel opponentPanel;
	
	/// <summary>
	/// Steam IDs whose opponent name RefreshPlayerName draws in yellow. Awake creates it empty, so
	/// it has to be filled after that.
	/// </summary>
	public List<ulong> yellowNicks;

    public UIButton readyToggleBtn;
	
	public float GetServerEnergy {
		get {
			return stripeManager.GetServerEnergy;
		}
	}
	
	void Awake() {
        yellowNicks = new List<ulong>();
		// Until PrepareScene runs, the stripes start in single-player mode with no multiplayer
		// manager.
		stripeManager.Initialize(GameMode.SinglePlayer, null);
		ChangeStatusMsg(string.Empty, true);
	}
	
	/// <summary>
	/// With delay the environment is built after 1s and the black panel arrives at 0.6s. Without it
	/// they come after 0.4s and one frame. Either way the black panel covers the scene before the
	/// environment builds.
	/// </summary>
	public void PrepareScene(int envId, int seed, bool delay = false, GameMode mode = GameMode.NetworkMultiplayer) {
		stripeManager.Initialize(mode, multiManager);
		if (mode == GameMode.NetworkMultiplayer) {
			SetReadyText(0, false);
			SetReadyText(1, false);
		}
		GameEngine.Instance.InitEnvironmentAndTimberVariables(envId, seed, mode);
		// These two coroutines run side by side rather than one after the other. Their different
		// wait times set which of them acts first.
		StartCoroutine(OnPrepareScene(delay));
        StartCoroutine(DelayBlackPanel(delay));
	}

    /// <summary>
    /// Dismisses any active panels before showing the black panel. Only the no-delay path also
    /// clears the status message.
    /// </summary>
    private IEnumerator DelayBlackPanel(bool delay) {
        if (delay) {
            yield return new WaitForSeconds(0.6f);
            GameEngine.Instance.DismissActivePanels();
        }
        else {
            yield return null;
            GameEngine.Instance.DismissActivePanels();
            ChangeStatusMsg(string.Empty, true);
        }
        
        GameEngine.Instance.BringInPanel(PanelId.BlackPanel);
    }
	
	/// <summary>
	/// Same work as PrepareScene without the delay choice. The black panel appears at once and the
	/// environment is built after 0.4s.
	/// </summary>
	public void PrepareSceneAgain(int envId, int seed, GameMode mode = GameMode.NetworkMultiplayer) {
		ChangeStatusMsg(string.Empty, true);
		stripeManager.Initialize(mode, multiManager);
		GameEngine.Instance.InitEnvironmentAndTimberVariables(envId, seed, mode);
		GameEngine.Instance.BringInPanel(PanelId.BlackPanel);
		StartCoroutine(OnPrepareScene(false));
	}
	
	/// <summary>
	/// Picks the environment panel by the engine's current mode, which
	/// InitEnvironmentAndTimberVariables has just set, and then builds the environment objects.
	/// </summary>
	IEnumerator OnPrepareScene(bool delay) {
		if (delay) {
			yield return new WaitForSeconds(1f);
		}
		else {
			yield return new WaitForSeconds(0.4f);
		}
		
		if(GameEngine.Instance.mode==GameMode.SinglePlayer)
		{
			GameEngine.Instance.SetEnvironmentPanel();
		}
		else
		{
			GameEngine.Instance.ResetEnvironmentPanel();
		}
		GameEngine.Instance.InitializeEnvironmentTimberObjects();
		// In network play, player one's input stays off until the match flow turns it on
		// elsewhere.
		if (GameEngine.Instance.mode == GameMode.NetworkMultiplayer) {
			setInputAllowed(PlayerId.One, false);
		}
	}
	
	/// <summary>
	/// Ends the black panel shown by PrepareScene and moves on by mode: network play shows the
	/// second avatar panel with the ready button disabled, local play starts the next round, and
	/// single player returns to the multiplayer and title panels.
	/// </summary>
	public void OnEnvironmentInitialized() {
		GameEngine.Instance.DismissPanel(PanelId.BlackPanel, null);
		
		if(GameEngine.Instance.mode==GameMode.NetworkMultiplayer)
		{
			GameEngine.Instance.BringInPanel(PanelId.AvatarPanel_2, null);
		    SetReadyToggleButtonEnabled(false);
		}
		else if(GameEngine.Instance.mode==GameMode.LocalMultiplayer)
		{
			GameEngine.Instance.OnNextLocalMultiplayerRound();
		}
		else if(GameEngine.Instance.mode==GameMode.SinglePlayer)
		{
			// The flag is cleared here so that leaving local multiplayer skips the avatar panel
			// only once.
			if(GameEngine.Instance.wasLocalMultiplayer)
			{				
				GameEngine.Instance.wasLocalMultiplayer = false;
				GameEngine.Instance.BringInPanel(PanelId.MultiplayerPanel);
				GameEngine.Instance.BringInPanel(PanelId.TitlePanel);
			}
			else
			{
				GameEngine.Instance.ShowAvatarPanel();
				GameEngine.Instance.BringInPanel(PanelId.MultiplayerPanel);
				GameEngine.Instance.BringInPanel(PanelId.TitlePanel);
			}
		}
	}
	
	public void OnEnvironmentInitializedAgain() {
		GameEngine.Instance.DismissPanel(PanelId.BlackPanel);
	}
	
	public void SetUpLumberJack(LobbyMember member,PlayerId playerId,bool isEnabled=true)
	{
		// A negative lumberId means no lumberjack has been chosen, so nothing is set up.
		if(member.lumberId>=0)
		{
			GameEngine.Instance.initCurrentTimber(member.lumberId,isEnabled,playerId);
		}
	}
	
	
	
	/// <summary>
	/// Loads lumberjack 0 disabled and recolours it gray, standing in for a player with no
	/// selection yet.
	/// </summary>
	public void SetUpGrayLumberJack(PlayerId playerId)
	{
		GameEngine.Instance.initCurrentTimber(0,false,playerId);
		GameEngine.Instance.SetGrayTimberTexture((int)playerId);
	}
	
	public void UpdateLumberJack(PlayerId playerId,PlayerUpdateMessage msg)
	{
		GameEngine.Instance.updateLumberJack((int)playerId,msg);
	}
	
	public void SetUpLumberJack(int lumberId,PlayerId playerId)
	{
		GameEngine.Instance.initCurrentTimber(lumberId,true,playerId);
	}
	
	public void HideLumberjack(PlayerId playerId){
		GameEngine.Instance.environment.hideTimber((int)playerId);
	}
	
	/// <summary>
	/// Each lumberjack helper below does nothing when the tree manager has no lumberjack.
	/// IsLumberjackAlive returns false in that case.
	/// </summary>
	public void SetLumberjackCollider(int playerId, bool state)
	{
		if(GetTreeManager(playerId).lumberJack != null)
		{
			GetTreeManager(playerId).lumberJack.setColliderActive(state);
		}
	}
	
	public void LumberjackDied(int playerId)
	{
		if(GetTreeManager(playerId).lumberJack != null)
		{
			GetTreeManager(playerId).lumberJack.handleDie();
		}
	}
	
	public bool IsLumberjackAlive(int playerId)
	{
		if(GetTreeManager(playerId).lumberJack != null)
		{
			return GetTreeManager(playerId).lumberJack.isAlive();
		}
		return false;
	}
	
	public TreeManager GetTreeManager(int playerId)
	{
		return GameEngine.Instance.environment.getTreeManager(playerId);
	}
	
	public void setInputAllowed(PlayerId playerId,bool state)
	{
		GameEngine.Instance.environment.setInptAllowed(playerId,state);
	}
	
	public void UpdateEnergyStripes(float energy)
	{
		stripeManager.UpdateStripEnergy(energy);
	}
	
	/// <summary>
	/// Stripe energy only changes while that player's lumberjack is alive, so a cut after death is
	/// ignored.
	/// </summary>
	public void HandleTreeCuted(PlayerId playerId, bool imServer) {
		if(IsLumberjackAlive((int)playerId)) {
			stripeManager.HandleTreeCut(playerId, imServer);
		}
	}
	
	/// <summary>
	/// onCenter places the text at (0,4,-1) with width 20; otherwise it goes at (6.5,3,-1) with
	/// width 10. An empty or null message hides the gray panel, and any other message shows it. The
	/// panel changes even when statusMsg is null.
	/// </summary>
	public void ChangeStatusMsg(string msg, bool onCenter) {
		if(statusMsg != null) {
			if(onCenter) {
				statusMsg.maxWidth = 20f;
				statusMsg.transform.localPosition = new Vector3(0, 4, -1);
			}
			else {
				statusMsg.maxWidth = 10f;
				statusMsg.transform.localPosition = new Vector3(6.5f, 3f, -1);
			}
		}
		
		if(string.IsNullOrEmpty(msg)) {
			GameEngine.Instance.DismissPanel(PanelId.GrayPanel, null);
			if(statusMsg != null) {
				statusMsg.Text = string.Empty;
			}
		}
		else {
			GameEngine.Instance.BringInPanel(PanelId.GrayPanel, null);
			if(statusMsg != null) {
				statusMsg.Text = msg;
			}
		}
	}
	
	public static int TotalMatches {
		get {
			return MyProfilePrefs.GetInt(PrefsKey_TotalMatches, 0);
		}
	}
	
	public static int BestRoundsWinsInRow {
		get {
			return MyProfilePrefs.GetInt(PrefsKey_BestRundWinsInRow, 0);
		}
	}
	
	public static int BestMatchesWinsInRow {
		get {
			return MyProfilePrefs.GetInt(PrefsKey_BestMatchWinsInRow, 0);	
		}
	}
	
	/// <summary>
	/// Raises the current match streak and lifts the best streak if the new value is higher. For
	/// example, current 4 and best 4 become current 5 and best 5.
	/// </summary>
	public void IncreaseMatchWinCountInRow() {
		int val = MyProfilePrefs.GetInt(PrefsKey_CurrentMatchWinsInRow, 0);
		val++;
		MyProfilePrefs.SetInt(PrefsKey_CurrentMatchWinsInRow, val);
		
		int best = MyProfilePrefs.GetInt(PrefsKey_BestMatchWinsInRow, 0);
		if(val > best) {
			MyProfilePrefs.SetInt(PrefsKey_BestMatchWinsInRow, val);
		}
	}
	
	public static void ClearMatchWinCountInRow() {
		MyProfilePrefs.SetInt(PrefsKey_CurrentMatchWinsInRow, 0);	
	}
	
	public void IncreaseRoundWinCountInRow() {
		int val = MyProfilePrefs.GetInt(PrefsKey_CurrentRundWinsInRow, 0);
		val++;
		MyProfilePrefs.SetInt(PrefsKey_CurrentRundWinsInRow, val);
		
		int best = MyProfilePrefs.GetInt(PrefsKey_BestRundWinsInRow, 0);
		if(val > best) {
			MyProfilePrefs.SetInt(PrefsKey_BestRundWinsInRow, val);
		}
	}
	
	public static void ClearRoundWinCountInRow() {
		MyProfilePrefs.SetInt(PrefsKey_CurrentRundWinsInRow, 0);	
	}
	
	/// <summary>
	/// Handles the end of one round for the local (left) player. It updates streaks, totals, stats,
	/// the best score and the leaderboard, fills the end panel, and reports to the manager. Match
	/// totals are handled before round totals.
	/// </summary>
	public void OnMultiplayerRoundEnd(bool leftWins) {
		SetReadyToggleButtonEnabled(true);
		GameEngine.Instance.BringInPanel(PanelId.GrayPanel);
		
		int leftPlayerBestScore = multiManager.GetThisLobbyMember().bestScore;
		int leftPlayerPoints=GameEngine.Instance.GetPlayerPoints(PlayerId.One);
        int rightPlayerBestScore = multiManager.GetOpponentLobbyMember().bestScore;
		int rightPlayerPoints=GameEngine.Instance.GetPlayerPoints(PlayerId.Two);
	
		
		int leftPlayerWins = multiManager.GetPlayerWins(PlayerId.One);
		int rightPlayerWins = multiManager.GetPlayerWins(PlayerId.Two);
		
		// The best scores shown are the larger of the stored best and this round's points. They
		// are for display only and are not saved here.
		if(leftPlayerPoints > leftPlayerBestScore) {
			leftPlayerBestScore = leftPlayerPoints;
		}
		if(rightPlayerPoints > rightPlayerBestScore) {
			rightPlayerBestScore = rightPlayerPoints;
		}
		
		bool endOfMatch = false;
		// The match ends when left has at least 3 wins, or right has at least 3 and the counts
		// differ. For example, 2–3 ends it and 3–3 ends it through the left clause. The manager's
		// win count only goes up when left has reached 3.
		if(leftPlayerWins>=3 || ((rightPlayerWins>=3) && (leftPlayerWins != rightPlayerWins))) {
			if(leftPlayerWins>=3) {
				multiManager.IncreaseWins();
			}
			endOfMatch = true;
			if(leftWins) {
				IncreaseMatchWinCountInRow();
				GameEngine.Instance.TotalMultiWins = GameEngine.Instance.TotalMultiWins + 1;
				Platform.Current.SetStatsInt(StatisticID.opponents_defeated, GameEngine.Instance.TotalMultiWins, false);
			}
			else {
				ClearMatchWinCountInRow();
			}

			//total matches
			int totalMatches = MyProfilePrefs.GetInt(PrefsKey_TotalMatches, 0);
			totalMatches++;
			MyProfilePrefs.SetInt(PrefsKey_TotalMatches, totalMatches);
			Platform.Current.SetStatsInt(StatisticID.online_matches_played, totalMatches, true);
		}
		
		// A round win adds the points to the online total. A round loss adds a round to the online
		// round total and resets the round streak.
		if(leftWins) {
			IncreaseRoundWinCountInRow();
			GameEngine.Instance.TotalOnlinePoints = GameEngine.Instance.TotalOnlinePoints + leftPlayerPoints;
			Platform.Current.SetStatsInt(StatisticID.chop_count, GameEngine.Instance.TotalPointsAll, true);
		}
		else {
			GameEngine.Instance.TotalOnlineRounds=GameEngine.Instance.TotalOnlineRounds+1;
			Platform.Current.SetStatsInt(StatisticID.death_toll,GameEngine.Instance.TotalRoundsAll, true);
			ClearRoundWinCountInRow();
		}
		
		// Sends the new best to the manager only when this round's points beat the stored
		// multiplayer best.
		if(leftPlayerPoints > GameEngine.Instance.BestPointsMulti) {
			GameEngine.Instance.SetBestMultiScore(leftPlayerPoints);
			multiManager.UpdateBestScore();
		}		
		
		multiManager.UpdateRankAndSkill();
		GameEngine.Instance.setScore(LeaderboardID.leaderboards_multitopscore, leftPlayerPoints);
		GameEngine.Instance.endMuliplayerPanel.UpdateStats(leftPlayerBestScore,
		                                                    leftPlayerPoints,
		                                                    leftPlayerWins,rightPlayerBestScore,
		                                                    rightPlayerPoints, rightPlayerWins,
		                                                    leftWins, endOfMatch);

		// EndOfMatch runs before GameEnded, and only on the last round of a match.
		if(endOfMatch) {
			multiManager.EndOfMatch();
		}
		multiManager.GameEnded();
		GameEngine.Instance.DismissPanel(PanelId.InGamePanel);
		GameEngine.Instance.BringInPanel(PanelId.EndMultiplayerGamePanel);
	}
	
	/// <summary>
	/// Uses point filtering on the fetched avatar. A null avatar falls back to the default texture.
	/// </summary>
	public void RefreshPlayerAvatar(int playerId) {
		Texture2D avatarTex = multiManager.GetPlayerAvatar(playerId);
		if(avatarTex != null) {
			avatarTex.filterMode = FilterMode.Point;
			avatarRenderer[playerId].material.mainTexture = avatarTex;
		}
		else {
			avatarRenderer[playerId].material.mainTexture = avatarDefaultTex;
		}
	}

	public Texture GetPlayerTwoAvatarTexture(){
		return avatarRenderer[1].material.mainTexture;
    }

    public void HidePlayerAvatar(int playerId) {
		avatarRenderer[playerId].material.mainTexture = avatarDefaultTex;
	}
	
	/// <summary>
	/// A rank or skill of zero or less is shown as "---". Each change re-runs the layout, because
	/// the text width moves the labels next to it.
	/// </summary>
	public void RefreshPlayerRank(int playerId) {
		int rank = multiManager.GetPlayerRank(playerId);
		avatarRank[playerId].Text = rank > 0 ? rank.ToString() : "---";
		UpdateSkillTextPosition(playerId);
	}
	
	public void RefreshPlayerSkill(int playerId) {
		int skill = multiManager.GetPlayerSkill(playerId);
		avatarSkill[playerId].Text = skill > 0 ? skill.ToString() : "---";
	    UpdateSkillTextPosition(playerId);
	}

    /// <summary>
    /// Player 0 lays out from left to right: the skill group's x is the rank text width plus 0.66,
    /// so a width of 1.0 gives 1.66.
    /// </summary>
    private void UpdateSkillTextPosition(int playerId) {
        if (playerId == 0) {
            Bounds bnds = avatarRank[0].renderer.bounds;
	
	        Transform avatarSkillParentTr = avatarSkill[0].transform.parent;
	        Vector3 avatarSkillParentTrLocalPos = avatarSkillParentTr.localPosition;
	        avatarSkillParentTrLocalPos.x = -0.14f + bnds.size.x + 0.8f;
	        avatarSkillParentTr.localPosition = avatarSkillParentTrLocalPos;
        }
        else {
            // Player 1 lays out from right to left, starting at the rank text's x. The rank label
            // goes at x minus rank width minus 0.4. The skill value sits a further label width
            // plus 0.6 to the left, and the skill label a further skill width plus 0.4 beyond
            // that.
            float rightOffset = avatarRank[1].transform.localPosition.x;
	        Bounds bnds = avatarRank[1].renderer.bounds;
	        rightOffset -= bnds.size.x;
	        rightOffset -= 0.4f;

	        Vector3 player2RankLocalPos = player2Rank.transform.localPosition;
	        player2RankLocalPos.x = rightOffset;
	        player2Rank.transform.localPosition = player2RankLocalPos;
	
	        bnds = player2Rank.renderer.bounds;
	        rightOffset -= bnds.size.x;
	        rightOffset -= 0.4f;
	        rightOffset -= 0.2f;

	        Vector3 avatarSkillPos = avatarSkill[1].transform.localPosition;
	        avatarSkillPos.x = rightOffset;
	        avatarSkill[1].transform.localPosition = avatarSkillPos;
	
	        bnds = avatarSkill[1].renderer.bounds;
	        rightOffset -= bnds.size.x;
	        rightOffset -= 0.4f;
	
	        Vector3 player2SkillPos = player2SKill.transform.localPosition;
	        player2SkillPos.x = rightOffset;
	        player2SKill.transform.localPosition = player2SkillPos;
		}	
    }

	public void RefreshPlayerName(int playerId) {
		string playerName = multiManager.GetPlayerName(playerId);

		// Names of 16 characters or more keep their first 16 and gain "...". A 20-character name
		// becomes 19 characters, and a 16-character name becomes 19.
		if(playerName.Length >= 16) {
			playerName = playerName.Substring(0, 16);
			playerName = string.Format("{0}...", playerName);
		}

        // Stays 0 when there is no opponent, so the yellow check then looks up ID 0.
        ulong cSteamId = 0;
        if (multiManager.GetOpponentLobbyMember() != null)
        {
            cSteamId = multiManager.GetOpponentLobbyMember().steamID.m_SteamID;
        }
			
        if (playerId == 1 && yellowNicks.Contains(cSteamId))
		{
			avatarNames[playerId].color = Color.yellow;
		}
		else
		{
			avatarNames[playerId].color = Color.white;
		}
		
	    avatarNames[playerId].text = playerName;
	}
	
	public void HidePlayerName(int playerId) {
		avatarNames[playerId].color = Color.white;
		avatarNames[playerId].text = "Empty";
	}
	
	public void HideSkill(int playerId) {
		avatarSkill[playerId].Text = "---";
		UpdateSkillTextPosition(playerId);
	}
	
	public void HideRank(int playerId) {
		avatarRank[playerId].Text = "---";
		UpdateSkillTextPosition(playerId);
	}
	
	public void HidePlayersReadyText() {
		avatarReadyText[0].gameObject.SetActive(false);
		avatarReadyText[1].gameObject.SetActive(false);
	}
	
	public void ShowPlayersReadyText() {
		avatarReadyText[0].gameObject.SetActive(true);
		avatarReadyText[1].gameObject.SetActive(true);
	}
	
	public void SetReadyText(int playerId, bool isReady) {
        if(Platform.Current.AllowDebug) Debug.Log("IS READY? " + isReady + " id: " + playerId);
		if(isReady) {
			avatarReadyText[playerId].color = GameEngine.Instance.doneConditionColor;
			avatarReadyText[playerId].Text = "Ready";
		}	
		else {
			avatarReadyText[playerId].color = GameEngine.Instance.undoneConditionColor;
			avatarReadyText[playerId].Text = "Not ready";
		}
		
		// For player 0 the ready button always looks disabled. Only a ready state also clears
		// controlIsEnabled, so after "not ready" the button keeps its previous enabled flag.
		if(playerId == 0) {
            readyToggleBtn.SetControlState(UIButton.CONTROL_STATE.DISABLED);
		
		
			if(isReady) {
				SetReadyToggleButtonEnabled(false);
			}	
		}
	}
	
	/// <summary>
	/// Sets both the button's look and its controlIsEnabled flag, so the two stay in step.
	/// </summary>
	public void SetReadyToggleButtonEnabled(bool state) {
		if(state) {
            readyToggleBtn.SetControlState(UIButton.CONTROL_STATE.NORMAL);
		}
		else {
			readyToggleBtn.SetControlState(UIButton.CONTROL_STATE.DISABLED);
		}
		
		readyToggleBtn.controlIsEnabled = state;
	}
	
	/// <summary>
	/// The warmup coroutine reports its progress through OnWarmupFinished using the manager's
	/// current round.
	/// </summary>
	public void PlayNextRound() {
		StartCoroutine(GameEngine.Instance.warmupPanel.PlayNextRound(multiManager.CurrentRound, OnWarmupFinished));
		GameEngine.Instance.BringInPanel(PanelId.WarmupPanel, null);
	}
	
	/// <summary>
	/// Step 1 starts the networked game and step 2 removes the warmup panel. Step 0 and any other
	/// value do nothing.
	/// </summary>
	void OnWarmupFinished(int step) {
		switch(step) {
		case 0:
			//do nothing
			break;
		
		case 1:
			multiManager.StartGame();
			break;
		
		case 2:
			GameEngine.Instance.DismissPanel(PanelId.WarmupPanel, null);
			break;
		}
	}
	
	public void ShowMessagePanel(string msg, bool onCenter) {
		ChangeStatusMsg(msg, onCenter);
		GameEngine.Instance.BringInPanel(PanelId.MessagePanel, null);
	}
	
	/// <summary>
	/// Closing the message resets the manager and restores the shop timber during lobby-related
	/// states. During restart or connect it also resets player 0 to not ready, re-enables the
	/// button and reports a failed connection. Any other state only clears the error and plays the
	/// click.
	/// </summary>
	public void MessagePanelOK() {
		multiManager.ClearErrorVisble();
		GameEngine.Instance.playClick();
		switch(multiManager.ClientState) {
		case ClientState.CreatingLobby:
		case ClientState.EnteringLobby:
		case ClientState.SearchingLobby:
		case ClientState.CreatingPrivateLobby:
			GameEngine.Instance.DismissPanel(PanelId.MessagePanel);
			multiManager.Reset();
			ChangeStatusMsg(string.Empty, true);
			GameEngine.Instance.shops[0].RestoreTimber();
			break;
		
		case ClientState.RestartingScene:
		case ClientState.Connecting:
			GameEngine.Instance.DismissPanel(PanelId.MessagePanel);
			ChangeStatusMsg(string.Empty, true);
			SetReadyText(0, false);
			SetReadyToggleButtonEnabled(true);
			multiManager.ConnectionFailed();
			GameEngine.Instance.shops[0].RestoreTimber();
			break;
		}
	}
	
	/// <summary>
	/// Each lobby action blocks UI input hard before starting the manager request, so no second
	/// request can start meanwhile.
	/// </summary>
	public void QuickPlay() {
		UIManager.instance.blockInputHard = true;
		multiManager.SearchGameNow();
		GameEngine.Instance.playClick();
	}
	
	public void InviteFriend() {
		UIManager.instance.blockInputHard = true;
		multiManager.CreatePrivateLobby();
		GameEngine.Instance.playClick();
	}
	
	public void CreateLobby() {
		UIManager.instance.blockInputHard = true;
		multiManager.CreateLobby();
		GameEngine.Instance.playClick();
	}
	
	/// <summary>
	/// Turns off player one's input before resetting the manager and going back to the menu.
	/// </summary>
	public void BackFromMultiplayer() {
		GameEngine.Instance.environment.getTreeManager(0).InputAllowed=false;
		multiManager.Reset();
        GameEngine.Instance.rightAlignedButtonPanel.gameObject.SetActive(true);
		GameEngine.Instance.DismissPanel(PanelId.MultiplayerPanel);
		GameEngine.Instance.BringInPanel(PanelId.MenuPanel);
      
		GameEngine.Instance.playClick();
	}
	
	/// <summary>
	/// Expects player one's lumberjack to exist. It sets local z to 0 and moves the whole hierarchy
	/// to the "lumberHead" layer.
	/// </summary>
	public void SetTimberToBack() {
		Transform tr = GetTreeManager(0).lumberJack.transform;
		Vector3 trLocalPos = tr.localPosition;
		trLocalPos.z = 0f;
		tr.localPosition = trLocalPos;
		GameEngine.Instance.SetLayerRecursively(tr.gameObject, LayerMask.NameToLayer("lumberHead"));
	}
	
	public void OnTimberSelected() {
		GameEngine.Instance.DismissPanel(PanelId.ShopPanel,null);
		GameEngine.Instance.BringInPanel(PanelId.AvatarPanel_1,null);
		SetTimberToBack();
		multiManager.OnTimberSelected();
	}
	
	/// <summary>
	/// SetReady runs first, so the label shows the manager's resulting IsReady value rather than an
	/// assumed one.
	/// </summary>
	public void ToggleReady() {
		multiManager.SetReady();
		SetReadyText(0, multiManager.IsReady);
        UIGamepadManager.instance.HoverFocusTo(GameEngine.Instance.lobbyPanel.buttonToHover,true);
	}
	public void ToggleReadyEndPanel()
	{	
		// A current round of 0 leads to the rematch prompt. Any other round marks the player ready
		// and continues.
		if( multiManager.CurrentRound == 0 ){
			GameEngine.Instance.playClick();
			GameEngine.Instance.DismissPanel(PanelId.EndMultiplayerGamePanel,null);
			GameEngine.Instance.BringInPanel(PanelId.RematchPanel,null);
		} else{
			multiManager.ReadyState(true);
			SetReadyText(0, multiManager.IsReady);
			GameEngine.Instance.playClick();
			GameEngine.Instance.DismissPanel(PanelId.EndMultiplayerGamePanel,null);
			multiManager.ToggleReady(true);
		}
    }
	public void LeaveLobby()
	{
		multiManager.LeaveLobby();
		GameEngine.Instance.shops[0].RestoreTimber();
		GameEngine.Instance.playClick();
	}
	
	/// <summary>
	/// In network play this unreadies the player, returns to the lobby, clears the chosen
	/// lumberjack and reopens the shop. Any other mode restarts the local game.
	/// </summary>
	public void RematchYes()
        {
            if(GameEngine.Instance.mode==GameMode.NetworkMultiplayer)
            {
                GameEngine.Instance.DismissPanel(PanelId.RematchPanel);
                multiManager.ReadyState(false);
        		SetReadyText(0, multiManager.IsReady);
                GameEngine.Instance.playClick();
                GameEngine.Instance.DismissPanel(PanelId.EndMultiplayerGamePanel);
                GameEngine.Instance.DismissPanel(PanelId.AvatarPanel_1);

                GameEngine.Instance.BringInPanel(PanelId.LobbyPanel,null);
		        multiManager.ToggleReady(false);
		        multiManager.ResetLobbyMemberLumberId();
                GameEngine.Instance.ShowShopInMultiplayer();
            }
            else
            {
                GameEngine.Instance.localMultiplayer.RestartGame();
                GameEngine.Instance.restartGame();
            }
		
	}
	/// <summary>
	/// Both modes go back to the end panel. Only network play plays the click sound.
	/// </summary>
	public void RematchNo()
	{
		if(GameEngine.Instance.mode==GameMode.NetworkMultiplayer)
		{
			GameEngine.Instance.playClick();		
			GameEngine.Instance.BringInPanel(PanelId.EndMultiplayerGamePanel,null);
			GameEngine.Instance.DismissPanel(PanelId.RematchPanel);
		}
		else
		{
			GameEngine.Instance.BringInPanel(PanelId.EndMultiplayerGamePanel,null);
			GameEngine.Instance.DismissPanel(PanelId.RematchPanel);
		}
		
	}
}
