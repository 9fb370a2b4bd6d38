/*
 * Runs two-player online matches over Steam: it creates, searches and joins lobbies, shares player
 * data through lobby member keys, runs a peer-to-peer handshake, and sends play updates every
 * frame until a round ends and the scene restarts. Steam callbacks (OnLobbyEnter,
 * OnLobbyMatchList, OnLobbyChatUpdate, OnLobbyDataUpdate) and the scene-loaded event
 * (EnvironmentInitialized) move one shared ClientState forward. The setter for that state also
 * arms or disarms the watchdog and sets the status text. Update polls P2P packets only in the
 * networked states, batches local hits into PlayerUpdate messages and sends the death message
 * after a round ends. The lobby owner acts as server: it opens the Connect handshake, sends pings,
 * and writes the seed and environment id that the other peer reads back from lobby data.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using Steamworks;

public class MultiplayerManager : MonoBehaviour, INetworkClient, INetworkReceiver
{
    public MultiplayerScene multiplayerScene;

    /// <summary>
    /// Host SteamID read from the "SteamID" lobby key when the first round starts; OnLobbyMatchList
    /// prefers lobbies hosted by anyone else, so a new search avoids rejoining the same host.
    /// </summary>
    private ulong prevOpponent;
    private SteamNetwork steamNetwork;
    private ClientState _clientState;
    /// <summary>
    /// Rebuilt from scratch by RefreshLobbyMembers and keyed by raw SteamID; GetThisLobbyMember and
    /// GetOpponentLobbyMember search it by comparing keys with the local user's id.
    /// </summary>
    private Dictionary<ulong, LobbyMember> lobbyMembers = new Dictionary<ulong, LobbyMember>();

    private uint m_LobbyCount;

    private CSteamID steamIDRemote = new CSteamID(0);

    /// <summary>
    /// Local ready flag; it is mirrored into the "isReady" lobby member key so the other peer can
    /// read it in CheckIfAllReady.
    /// </summary>
    private bool isReady;
    /// <summary>
    /// Set for friends-only lobbies in OnLobbyEnter; once the scene has loaded,
    /// EnvironmentInitialized uses it to open the friend invite.
    /// </summary>
    private bool isPrivateLobby;

    /// <summary>
    /// Both players are built in PlayersReadyInLobby or on a scene restart; the one-argument send
    /// overloads take otherPlayer.steamID, so no packet can be sent before then.
    /// </summary>
    protected LobbyMember otherPlayer;
    protected LobbyMember thisPlayer;

    /// <summary>
    /// True on the lobby owner once two members are present; the server starts the handshake, sends
    /// pings and answers Connect with StartGame.
    /// </summary>
    protected bool imServer;

    /// <summary>
    /// Hits made since the last PlayerUpdate, one byte per hit: 1 for a left hit, 0 otherwise;
    /// strengths has one entry for each entry here, in the same order.
    /// </summary>
    private List<byte> directions = new List<byte>();
    private List<byte> strengths = new List<byte>();

    /// <summary>
    /// Rounds started in this match; it is 0 before the first round, and any value above 0 makes
    /// PlayersReadyInLobby reload the scene instead of connecting directly.
    /// </summary>
    private int currentRound = 0;
    private int pl1Wins = 0;
    private int pl2Wins = 0;

    private int currSeed;
    private int currEnvId;

    /// <summary>
    /// Absolute Time.unscaledTime deadline checked by CheckWatchDog; any negative value means the
    /// watchdog is off.
    /// </summary>
    private float nextTimeOut = -1;

    /// <summary>
    /// Set by EndOfMatch so the next ready-up reloads the scene even though ResetWins has set
    /// currentRound back to 0.
    /// </summary>
    private bool needRestart = false;

    private float lastPlayerUpdate;
    private float lastMessageReceiveTime;
    /// <summary>
    /// Guards OnNetworkTimeOut so the error panel is shown only once until ClearErrorVisble is
    /// called.
    /// </summary>
    private bool isErrorVisible;
    private float nextPingTime;
    private float startGameTime;

    private bool joinLobbyNow;

    protected float lastNetworkMessageTime;

    /// <summary>
    /// True once this round's death PlayerUpdate has been sent or a death message from the peer has
    /// been handled, so the Died branch in Update sends at most once.
    /// </summary>
    private bool diedSend = false;
    /// <summary>
    /// Death code for the next PlayerUpdate: 2 means no death, 0 or 1 names the player index as the
    /// receiver sees it, and adding 10 marks a death by stripe.
    /// </summary>
    private byte diedPlayerId = 2;

    public void DisableWatchDog()
    {
        nextTimeOut = -1;
    }

    /// <summary>
    /// Arms the watchdog relative to unscaled time, so pausing or slowing Time.timeScale does not
    /// delay it; for example, a timeout of 60 given at time 100 fires after 160, and a negative
    /// timeout disarms it.
    /// </summary>
    public void EnableWatchDog(float timeout)
    {
        if (timeout >= 0)
        {
            nextTimeOut = Time.unscaledTime + timeout;
        }
        else
        {
            nextTimeOut = -1;
        }
    }

    private bool CheckWatchDog()
    {

        if (nextTimeOut < 0)
        {
            return false;
        }

        if (Time.unscaledTime > nextTimeOut)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Every assignment runs the switch below, even when the state has not changed, so setting the
    /// same state again also restarts the 60-second watchdog for states that arm it.
    /// </summary>
    private ClientState clientState
    {
        get
        {
            return _clientState;
        }
        set
        {
            _clientState = value;
            switch (_clientState)
            {
                case ClientState.SearchingLobby:
                    EnableWatchDog(60);
                    multiplayerScene.ChangeStatusMsg("Searching for opponent...", true);
                    break;
                case ClientState.WaitingForOponent:
                    DisableWatchDog();
                    multiplayerScene.ChangeStatusMsg("Waiting for opponent...", false);
                    break;
                case ClientState.WaitingForReady:
                    EnableWatchDog(60);
                    multiplayerScene.ChangeStatusMsg("Waiting for ready...", false);
                    break;
                case ClientState.Connecting:
                    EnableWatchDog(60);
                    multiplayerScene.ChangeStatusMsg("Connecting...", true);
                    break;
                case ClientState.Connected:
                    EnableWatchDog(60);
                    multiplayerScene.ChangeStatusMsg(" ", true);
                    break;
                case ClientState.CreatingLobby:
                case ClientState.CreatingPrivateLobby:
                    EnableWatchDog(60);
                    multiplayerScene.ChangeStatusMsg("Creating lobby...", true);
                    break;
                case ClientState.RestartingConnection:
                case ClientState.RestartingScene:
                    EnableWatchDog(60);
                    multiplayerScene.ChangeStatusMsg(" ", false);
                    break;
                case ClientState.WarmUp:
                // During warm-up and play the watchdog is off; timeouts then come only from the
                // 30-second silence check in Update.
                case ClientState.Playing:
                    multiplayerScene.ChangeStatusMsg(string.Empty, false);
                    DisableWatchDog();
                    break;
                // None, Died, Presentation, LeavingLobby, WaitingForLoadScene and the other
                // unlisted states turn the watchdog off and leave the status text as it was.
                default:
                    DisableWatchDog();
                    break;
            }
        }
    }

    public ClientState ClientState
    {
        get
        {
            return _clientState;
        }
    }

    public bool IsReady
    {
        get
        {
            return isReady;
        }
    }

    public bool ImServer
    {
        get
        {
            return imServer;
        }
    }

    public int CurrentRound
    {
        get
        {
            return currentRound;
        }
    }

    /// <summary>
    /// Any value other than PlayerId.One returns the second player's win count.
    /// </summary>
    public int GetPlayerWins(PlayerId playerId)
    {
        if (playerId == PlayerId.One)
        {
            return pl1Wins;
        }
        return pl2Wins;
    }

    // Use this for initialization
    void Start()
    {
        // Assumes the current platform is the Steam one; the cast throws on any other platform.
        steamNetwork = ((SteamPlatform)Platform.Current).Network;
        steamNetwork.SetReceiver(this);

        // A lobby id passed on the command line means the game was launched from an invite, so the
        // main menu is skipped and the join starts one frame later in WasInvited.
        ulong lobbyToJoin = WasInvitedToLobby();
        if (lobbyToJoin > 0)
        {
            GameEngine.Instance.StopShowMainMenu();
            StartCoroutine(WasInvited(lobbyToJoin));
        }
        multiplayerScene.setInputAllowed(PlayerId.One, false);

        // Subscribing here makes every scene load come back through EnvironmentInitialized, which
        // branches on the state that was current when the load was requested.
        GameEngine.Instance.envInitialized += EnvironmentInitialized;
    }

    /// <summary>
    /// Handles three kinds of scene load. After entering a lobby, the player's own lumberjack is
    /// placed; an owner waits for an opponent, and a member fetches the opponent's data if one is
    /// present. After leaving, the manager resets. After a round restart, this side rebuilds the
    /// peer connection and the server sends Connect again.
    /// </summary>
    private void EnvironmentInitialized()
    {
        if (clientState == ClientState.WaitingForLoadScene)
        {
            if (!steamNetwork.IamLobbyOwner) // Lobby member
            {
                multiplayerScene.SetUpLumberJack(GameEngine.Instance.CurrentLumber, PlayerId.One);

                if (steamNetwork.GetNumLobbyMembers() > 1)
                {
                    // Other players is already in lobby.
                    StartCoroutine("WaitForOpponentData");
                }
            }
            else // Lobby owner
            {
                multiplayerScene.SetUpLumberJack(GameEngine.Instance.CurrentLumber, PlayerId.One);
                // Waiting for other players
                clientState = ClientState.WaitingForOponent;

                GameEngine.Instance.BringInPanel(PanelId.LobbyPanel);
            }

            GameEngine.Instance.dontShowShop = false;
            GameEngine.Instance.ShowShopInMultiplayer();

            multiplayerScene.OnEnvironmentInitialized();

            if (isPrivateLobby)
            {
                InviteFriend();
            }
        }
        else if (clientState == ClientState.LeavingLobby)
        {
            Reset();

            multiplayerScene.OnEnvironmentInitialized();
        }
        else if (clientState == ClientState.RestartingScene)
        {
            // The member data must be refreshed before the opponent lookups below, because
            // SetUpLumberJack and the LobbyMember built from it read lumberId and steamID from
            // that data.
            RefreshLobbyMembers();

            multiplayerScene.SetUpLumberJack(GameEngine.Instance.CurrentLumber, PlayerId.One);
            multiplayerScene.SetUpLumberJack(GetOpponentLobbyMember().lumberId, PlayerId.Two);
            multiplayerScene.SetTimberToBack();

            imServer = steamNetwork.IamLobbyOwner;
            otherPlayer = new LobbyMember(GetOpponentLobbyMember());
            thisPlayer = new LobbyMember(GetThisLobbyMember());

            diedSend = false;

            // Both tree managers report hits, cuts and deaths back through the INetworkClient
            // methods at the end of this class.
            multiplayerScene.GetTreeManager(0).networkClient = this;
            multiplayerScene.GetTreeManager(1).networkClient = this;

            lastNetworkMessageTime = Time.unscaledTime;

            // The state must be a networked one before the server's Connect goes out, because
            // Update only polls packets in these states and would miss the peer's reply.
            clientState = ClientState.RestartingConnection;
            if (imServer)
            {
                SendP2PPacket(new BaseServerMessage(TimbermanNetworkMessage.Connect));
            }

            multiplayerScene.OnEnvironmentInitializedAgain();
        }
    }

    /// <summary>
    /// Runs after the lumberjack is chosen: it stops any presentation coroutine, publishes the
    /// choice as "lumberId" and toggles ready. An owner alone in the lobby waits for an opponent;
    /// otherwise both sides start the match at once if both are ready, or wait for readiness.
    /// </summary>
    public void OnTimberSelected()
    {
        StopAllCoroutines();

        GameEngine.Instance.DismissPanel(PanelId.OpponentPanel);
        steamNetwork.SetLobbyMemberData("lumberId", GameEngine.Instance.CurrentLumber.ToString());
        multiplayerScene.ToggleReady();
        if (steamNetwork.IamLobbyOwner)
        {
            if (steamNetwork.GetNumLobbyMembers() < 2)
            {
                clientState = ClientState.WaitingForOponent;
            }
            else
            {
                bool allReady = CheckIfAllReady();
                if (allReady)
                {
                    PlayersReadyInLobby();
                }
                else
                {
                    clientState = ClientState.WaitingForReady;
                }
            }
        }
        else
        {
            bool allReady = CheckIfAllReady();
            if (allReady)
            {
                PlayersReadyInLobby();
            }
            else
            {
                clientState = ClientState.WaitingForReady;
            }
        }
    }

    private IEnumerator WasInvited(ulong lobbyId)
    {
        // Yields one frame before joining so that Start can finish first.
        yield return null;
        CSteamID lobby = new CSteamID(lobbyId);
        if (Platform.Current.AllowDebug) Debug.Log("WasInvited to lobby: " + lobby.m_SteamID);
        JoinLobby(lobby);
    }

    /// <summary>
    /// Looks for "+connect_lobby" followed by a lobby id. If the flag is the last argument, or the
    /// id is not a valid unsigned number, the exception is caught and 0 is returned, which Start
    /// treats as not invited.
    /// </summary>
    private ulong WasInvitedToLobby()
    {
        try
        {
            string[] arguments = Environment.GetCommandLineArgs();
            for (int i = 0; i < arguments.Length; i++)
            {
                if (arguments[i] == "+connect_lobby")
                {
                    return Convert.ToUInt64(arguments[i + 1]);
                }
            }

            return 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Rebuilds lobbyMembers from Steam member data and returns true only if every member has a
    /// name and parseable lumberId, isReady, Best, Wins, Skill and Rank values. At the first member
    /// with a bad or missing value, that member is stored partly filled and the method returns
    /// false, so members after it are left out. WaitForOpponentData calls it again until it
    /// succeeds.
    /// </summary>
    private bool RefreshLobbyMembers()
    {
        lobbyMembers = new Dictionary<ulong, LobbyMember>();

        //just do nothing if there no lobby
        if (!steamNetwork.IsLobbyExist)
        {
            return false;
        }

        for (int i = 0; i < steamNetwork.GetNumLobbyMembers(); i++)
        {
            LobbyMember member = new LobbyMember();
            CSteamID steamIDLobby = SteamMatchmaking.GetLobbyMemberByIndex(steamNetwork.Lobby, i);
            member.steamID = steamIDLobby;
            member.name = steamNetwork.GetLobbyMemberData(steamIDLobby, "Name");
            if (String.IsNullOrEmpty(member.name))
            {
                if (Platform.Current.AllowDebug) Debug.LogWarning("Member name is empty!");
                lobbyMembers.Add(steamIDLobby.m_SteamID, member);
                return false;
            }
            if(!int.TryParse(steamNetwork.GetLobbyMemberData(steamIDLobby, "lumberId"), out member.lumberId))
            {
                if (Platform.Current.AllowDebug) Debug.LogWarning("Member lumber id is invalid!");
                lobbyMembers.Add(steamIDLobby.m_SteamID, member);
                return false;
            }
            if(!bool.TryParse(steamNetwork.GetLobbyMemberData(steamIDLobby, "isReady"), out member.isReady))
            {
                if (Platform.Current.AllowDebug) Debug.LogWarning("Member isReady flag is invalid!");
                lobbyMembers.Add(steamIDLobby.m_SteamID, member);
                return false;
            }

            if (!int.TryParse(steamNetwork.GetLobbyMemberData(steamIDLobby, "Best"), out member.bestScore))
            {
                if (Platform.Current.AllowDebug) Debug.LogWarning("Member Best flag is invalid!");
                lobbyMembers.Add(steamIDLobby.m_SteamID, member);
                return false;
            }

            if (!int.TryParse(steamNetwork.GetLobbyMemberData(steamIDLobby, "Wins"), out member.winsScore))
            {
                if (Platform.Current.AllowDebug) Debug.LogWarning("Member Wins flag is invalid!");
                lobbyMembers.Add(steamIDLobby.m_SteamID, member);
                return false;
            }

            if (!int.TryParse(steamNetwork.GetLobbyMemberData(steamIDLobby, "Skill"), out member.skill))
            {
                if (Platform.Current.AllowDebug) Debug.LogWarning("Skill flag is invalid");
                lobbyMembers.Add(steamIDLobby.m_SteamID, member);
                return false;
            }

            if (!int.TryParse(steamNetwork.GetLobbyMemberData(steamIDLobby, "Rank"), out member.rank))
            {
                if (Platform.Current.AllowDebug) Debug.LogWarning("Rank flag is invalid");
                lobbyMembers.Add(steamIDLobby.m_SteamID, member);
                return false;
            }

            if (Platform.Current.AllowDebug) Debug.Log("Refresh members... id: " + i + ", name: " + member.name + ", lumberId: " + member.lumberId + ", isReady: " + member.isReady);
            lobbyMembers.Add(steamIDLobby.m_SteamID, member);
        }

        // The server role is reassigned only when an opponent is present; a lone owner keeps the
        // previous imServer value.
        if (steamNetwork.GetNumLobbyMembers() > 1)
        {
            imServer = steamNetwork.IamLobbyOwner;
        }

        return true;
    }

    public LobbyMember GetLobbyMember(ulong steamId)
    {
        if (lobbyMembers.ContainsKey(steamId))
        {
            return lobbyMembers[steamId];
        }
        else
        {
            return null;
        }
    }

    public LobbyMember GetThisLobbyMember()
    {
        ulong steamID = SteamUser.GetSteamID().m_SteamID;

        foreach (ulong id in lobbyMembers.Keys)
        {
            if (id == steamID) return lobbyMembers[id];
        }
        return null;
    }

    /// <summary>
    /// Returns the first member whose id differs from the local user's; with two-member lobbies
    /// this is the single opponent, and it is null while the local player is alone.
    /// </summary>
    public LobbyMember GetOpponentLobbyMember()
    {
        ulong steamID = SteamUser.GetSteamID().m_SteamID;

        foreach (ulong id in lobbyMembers.Keys)
        {
            if (id != steamID) return lobbyMembers[id];
        }
        return null;
    }

    // Update is called once per frame
    void Update()
    {
        // A watchdog expiry ends the frame early, so no packets are read and no updates are sent
        // after a timeout.
        if (CheckWatchDog())
        {
            OnNetworkTimeOut();
            return;
        }

        if (clientState == ClientState.Playing
                    || clientState == ClientState.Connecting
                    || clientState == ClientState.Connected
                    || clientState == ClientState.Died
                    || clientState == ClientState.RestartingConnection)
        {
            WaitForP2PPacket();
            SendPing();

            // Thirty seconds without any packet (pings included) counts as a dropped connection.
            // The time is set to 0 so the check keeps failing, and isErrorVisible stops the error
            // panel from showing again.
            if (lastMessageReceiveTime + 30 < Time.unscaledTime)
            {
                OnNetworkTimeOut();
                lastMessageReceiveTime = 0;
            }
        }
        else
        {
            // Outside the networked states the silence timer keeps moving forward, so entering
            // Connecting does not time out at once because of an old timestamp.
            lastMessageReceiveTime = Time.unscaledTime;
        }


        // Send msg
        if (clientState == ClientState.Playing && Time.unscaledTime - lastPlayerUpdate > 1f / 60)
        {
            lastPlayerUpdate = Time.unscaledTime;
            PlayerUpdateMessage message = new PlayerUpdateMessage(directions.ToArray(), strengths.ToArray(), multiplayerScene.GetServerEnergy);
            directions.Clear();
            strengths.Clear();
            SendP2PPacket(message);
        }

        // After a round ends, one final PlayerUpdate carries the death code. This side then picks
        // the next seed and environment and publishes them through lobby data. The round restarts
        // once both players are ready.
        if (clientState == ClientState.Died)
        {
            if (!diedSend && Time.unscaledTime - lastPlayerUpdate > 1f / 60)
            {
                lastPlayerUpdate = Time.unscaledTime;
                PlayerUpdateMessage message = new PlayerUpdateMessage(directions.ToArray(),
                    strengths.ToArray(),
                    multiplayerScene.GetServerEnergy,
                    diedPlayerId);
                directions.Clear();
                strengths.Clear();
                SendP2PPacket(message);

                diedPlayerId = 2;

                // Ticks modulo int.MaxValue always gives a value from 0 to int.MaxValue - 1, so
                // the cast to int cannot turn negative.
                currSeed = (int)(DateTime.Now.Ticks % int.MaxValue);
                currEnvId = UnityEngine.Random.Range(0, GameEngine.Instance.environmentPrefabs.Length);

                steamNetwork.SetLobbyData("EnvId", currEnvId.ToString());
                steamNetwork.SetLobbyData("Seed", currSeed.ToString());

                diedSend = true;
            }

            // This check repeats every frame while in Died. PlayersReadyInLobby moves the state to
            // RestartingScene, which stops it from running again.
            if (isReady && GetOpponentLobbyMember().isReady)
            {
                PlayersReadyInLobby();
            }
        }
    }

    public void ClearErrorVisble()
    {
        isErrorVisible = false;
    }

    /// <summary>
    /// Closes the P2P session with steamIDRemote if one is recorded, hides the end-of-match and
    /// lobby panels, and shows the error panel.
    /// </summary>
    private void OnNetworkTimeOut()
    {
        if (isErrorVisible)
            return;
        isErrorVisible = true;

        Debug.LogWarning("The connection closed unexpectedly.");

        GameEngine.Instance.DismissPanel(PanelId.EndMultiplayerGamePanel);
        GameEngine.Instance.DismissPanel(PanelId.LobbyPanel);

        if (steamIDRemote.m_SteamID > 0)
        {
            steamNetwork.CloseP2PSessionWithUser(steamIDRemote);
            steamIDRemote = CSteamID.Nil;
        }

        ShowErrorMessage("The connection closed unexpectedly.", false);
    }

    /// <summary>
    /// Only the server sends pings, at most one per second, as unreliable packets; the client
    /// echoes each one in WaitForP2PPacket, so both sides reset their 30-second silence timer.
    /// </summary>
    protected void SendPing()
    {
        // Pings share lastPlayerUpdate with PlayerUpdate sends, so a ping waits until at least
        // 1/60 s after the last update.
        if (imServer && Time.unscaledTime > nextPingTime && Time.unscaledTime - lastPlayerUpdate > 1f / 60)
        {
            SendP2PPacketUnreliable(new BaseServerMessage(TimbermanNetworkMessage.Ping));
            lastPlayerUpdate = Time.unscaledTime;
            nextPingTime = Time.unscaledTime + 1;
        }
    }

    /// <summary>
    /// Drains every waiting packet on channel 0. The first byte of each packet gives the
    /// TimbermanNetworkMessage type, and the full buffer is decoded only for PlayerUpdate.
    /// </summary>
    private void WaitForP2PPacket()
    {
        uint msgSize;
        byte[] buffer;
        uint senderBytesRec;
        CSteamID senderId;

        while (SteamNetworking.IsP2PPacketAvailable(out msgSize, 0))
        {
            buffer = new byte[msgSize];

            SteamNetworking.ReadP2PPacket(buffer, msgSize,
                out senderBytesRec, out senderId
                , 0);

            // Zero-length packets carry no type byte and are skipped.
            if (msgSize < 1)
            {
                Debug.LogWarning("Wrong packet size");
                continue;
            }

            TimbermanNetworkMessage msgType = (TimbermanNetworkMessage)buffer[0];

            if (msgType != TimbermanNetworkMessage.Ping)
            {
                Debug.Log(clientState + " = " + msgType);
            }

            // Packets that arrive in any other state are read off the queue and dropped.
            if (clientState == ClientState.Playing
                    || clientState == ClientState.Connecting
                    || clientState == ClientState.Connected
                    || clientState == ClientState.Died
                    || clientState == ClientState.RestartingConnection)
            {
                lastMessageReceiveTime = Time.unscaledTime;

                if (msgType != TimbermanNetworkMessage.Ping && msgType != TimbermanNetworkMessage.PlayerUpdate) Debug.Log(String.Format("Network message {0}", msgType));

                switch (msgType)
                {
                    // Handshake: the server sends Connect first. The client answers with Connect,
                    // and when the server receives that reply it sends StartGame and starts its
                    // own round. The client starts its round when StartGame arrives.
                    case TimbermanNetworkMessage.Connect:
                        multiplayerScene.HidePlayersReadyText();
                        clientState = ClientState.Connected;
                        if (imServer)
                        {
                            SendP2PPacket(new BaseServerMessage(TimbermanNetworkMessage.StartGame));
                            StartNewRound();
                        }
                        else
                        {
                            SendP2PPacket(new BaseServerMessage(TimbermanNetworkMessage.Connect));
                        }
                        break;
                    case TimbermanNetworkMessage.Ping:
                        if (!imServer)
                        {
                            SendP2PPacketUnreliable(new BaseServerMessage(TimbermanNetworkMessage.Ping));
                        }
                        break;
                    case TimbermanNetworkMessage.StartGame:
                        if (!imServer)
                        {
                            StartNewRound();
                        }
                        break;
                    // Peer updates are applied only while playing; after this side has already
                    // entered Died, late updates are dropped.
                    case TimbermanNetworkMessage.PlayerUpdate:
                        if (clientState == ClientState.Playing)
                        {
                            PlayerUpdateMessage msg = BaseServerMessage.ReadMessage<PlayerUpdateMessage>(buffer);
                            // The sender flipped the player index before sending, so 0 or 1 here
                            // name the receiver-side player, while 10 and 11 mean the same player
                            // died by stripe. For example, a remote player killed by stripe sends
                            // 11, which gives pId 1 and no Die animation. Codes 0 and 1 also kill
                            // tree manager 1's lumberjack before the update is applied.
                            int id = msg.diedPlayerId;
                            if (id == 0 || id == 1)
                            {
                                multiplayerScene.GetTreeManager(1).lumberJack.Die();
                            }
                            multiplayerScene.UpdateLumberJack(PlayerId.Two, msg);
                            if (id == 0 || id == 1 || id == 10 || id == 11)
                            {
                                if (id == 0 || id == 1)
                                    multiplayerScene.GetTreeManager(1).lumberJack.playDie();
                                int pId = 0;
                                if (id == 0 || id == 10)
                                {
                                    pId = 0;
                                }
                                else
                                {
                                    pId = 1;
                                }
                                // Marks the death as handled so that this side does not send its
                                // own death message or pick a new seed in Update.
                                diedSend = true;
                                multiplayerScene.LumberjackDied(pId);
                                OnLumberjackDied((PlayerId)pId);
                            }
                        }
                        break;
                    // Ready packets are sent only from Died (see ReadyState), so this handles
                    // readiness between rounds faster than waiting for a lobby data update.
                    case TimbermanNetworkMessage.Ready:
                        GetOpponentLobbyMember().isReady = true;
                        multiplayerScene.SetReadyText(1, true);
                        if (isReady)
                        {
                            PlayersReadyInLobby();
                        }
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Moves to warm-up, resets both the local and the published ready flags, and has the scene
    /// play the next round. On the first round it also records the host SteamID in prevOpponent for
    /// later searches.
    /// </summary>
    private void StartNewRound()
    {
        clientState = ClientState.WarmUp;
        if (currentRound == 0)
        {
            GameEngine.Instance.endMuliplayerPanel.lastRankValue = GameEngine.Instance.LastRank;
            if (!ulong.TryParse(steamNetwork.GetLobbyData("SteamID"), out prevOpponent))
            {
                if (Platform.Current.AllowDebug) Debug.Log("Failed on parse Lobby SteamID! Leaving lobby...");
            }
        }
        currentRound++;
        ResetReady();
        multiplayerScene.PlayNextRound();
    }

    /// <summary>
    /// Called when play actually begins. It allows local input, enables only the local lumberjack's
    /// collider and sets the Playing state, which starts PlayerUpdate sends from Update.
    /// </summary>
    public void StartGame()
    {
        multiplayerScene.setInputAllowed(PlayerId.One, true);
        multiplayerScene.SetLumberjackCollider(0, true);
        multiplayerScene.SetLumberjackCollider(1, false);
        clientState = ClientState.Playing;

        lastPlayerUpdate = Time.unscaledTime;

        GameEngine.Instance.StartNewMultiplayerGame();

        // Refreshes the member data at play start so later opponent lookups see the values
        // published before the round.
        RefreshLobbyMembers();
    }

    /// <summary>
    /// Clears both ready flags locally without touching lobby data, and replaces the hit buffers so
    /// that nothing left from the ended round is sent.
    /// </summary>
    public void GameEnded()
    {
        multiplayerScene.SetReadyText(0, false);
        multiplayerScene.SetReadyText(1, false);
        GetThisLobbyMember().isReady = false;
        GetOpponentLobbyMember().isReady = false;
        multiplayerScene.ShowPlayersReadyText();
        directions = new List<byte>();
        strengths = new List<byte>();
    }

    public void UpdateRankAndSkill()
    {
        if (steamNetwork.IsLobbyExist)
        {
            steamNetwork.SetLobbyMemberData("Skill", GameEngine.Instance.UpdatePlayerSkill(false).ToString());
            steamNetwork.SetLobbyMemberData("Rank", GameEngine.Instance.LastRank.ToString());
        }
    }

    public void UpdateBestScore()
    {
        if (steamNetwork.IsLobbyExist)
        {
            steamNetwork.SetLobbyMemberData("Best", GameEngine.Instance.BestPointsMulti.ToString());
        }
    }

    public void UpdateWinsScore()
    {
        if (steamNetwork.IsLobbyExist)
        {
            steamNetwork.SetLobbyMemberData("Wins", GameEngine.Instance.WinPointsMulti.ToString());
        }
    }

    /// <summary>
    /// Resets the round counter and both win tallies; a match ends, or an opponent leaves, through
    /// this method.
    /// </summary>
    private void ResetWins()
    {
        currentRound = 0;
        pl1Wins = 0;
        pl2Wins = 0;

        GameEngine.Instance.ResetPoints();
    }

    /// <summary>
    /// Returns the manager to a neutral state after leaving a lobby. Setting the state to None also
    /// turns off the watchdog.
    /// </summary>
    public void Reset()
    {
        clientState = ClientState.None;
        lobbyMembers = new Dictionary<ulong, LobbyMember>();
        thisPlayer = null;
        otherPlayer = null;
        isReady = false;
        isPrivateLobby = false;
        imServer = false;
        if (steamIDRemote.m_SteamID > 0)
        {
            steamNetwork.CloseP2PSessionWithUser(steamIDRemote);
        }
        steamIDRemote = CSteamID.Nil;
        diedSend = false;

        needRestart = false;

        ResetWins();
    }

    public void CreateLobby()
    {
        clientState = ClientState.CreatingLobby;
        steamNetwork.CreateLobby(ELobbyType.k_ELobbyTypePublic);
    }

    public void CreatePrivateLobby()
    {
        clientState = ClientState.CreatingPrivateLobby;
        steamNetwork.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly);
    }

    /// <summary>
    /// Lobby search ranks results by closeness of the "Skill" lobby key to the local skill; with
    /// joinLobbyNow false the result only updates the lobby count and moves to SelectingLobby.
    /// </summary>
    public void SearchGame()
    {
        joinLobbyNow = false;

        clientState = ClientState.SearchingLobby;
        steamNetwork.AddRequestLobbyListNearValueFilter("Skill", GameEngine.Instance.LastSkill);
        steamNetwork.RequestLobbyList();
    }

    /// <summary>
    /// Same search as SearchGame, but OnLobbyMatchList joins the chosen lobby at once or creates
    /// one if none fits.
    /// </summary>
    public void SearchGameNow()
    {
        joinLobbyNow = true;

        clientState = ClientState.SearchingLobby;
        steamNetwork.AddRequestLobbyListNearValueFilter("Skill", GameEngine.Instance.LastSkill);
        steamNetwork.RequestLobbyList();
    }

    /// <summary>
    /// Switches the game into networked multiplayer mode, including multiplayer gravity, before
    /// asking Steam to join; OnLobbyEnter continues once Steam answers.
    /// </summary>
    private void JoinLobby(CSteamID lobby)
    {
        GameEngine.Instance.ResetSinglePlayerVariables();

        GameEngine.Instance.mode = GameMode.NetworkMultiplayer;
        Physics.gravity = GameEngine.Instance.multiplayerGravity;
        
        clientState = ClientState.EnteringLobby;
        steamNetwork.JoinLobby(lobby);
    }

    /// <summary>
    /// Stops coroutines so that no pending presentation or opponent fetch runs after leaving. The
    /// single-player scene is then loaded, and EnvironmentInitialized handles the LeavingLobby
    /// state with a Reset.
    /// </summary>
    private void OnLeaveLobby()
    {
        StopAllCoroutines();

        if (steamIDRemote.m_SteamID > 0)
        {
            steamNetwork.CloseP2PSessionWithUser(steamIDRemote);
            steamIDRemote = CSteamID.Nil;
        }

        clientState = ClientState.LeavingLobby;
        multiplayerScene.PrepareScene(-1, -1, false, GameMode.SinglePlayer);
    }

    public void LeaveLobby()
    {
        OnLeaveLobby();
        steamNetwork.LeaveLobby();
    }

    public void InviteFriend()
    {
        steamNetwork.InviteFriendToLobby();
    }

    public Texture2D GetPlayerAvatar(int playerId)
    {
        if (playerId == 0)
        {
            return steamNetwork.GetLobbyMemberAvatar(GetThisLobbyMember());
        }
        else
        {
            return steamNetwork.GetLobbyMemberAvatar(GetOpponentLobbyMember());
        }
    }

    /// <summary>
    /// Player 0 is the local user and any other id is the opponent; -1 means no member data is
    /// loaded.
    /// </summary>
    public int GetPlayerSkill(int playerId)
    {
        if (playerId == 0)
        {
            if (GetThisLobbyMember() == null)
            {
                return -1;
            }
            return GetThisLobbyMember().skill;
        }
        else
        {
            if (GetOpponentLobbyMember() == null)
            {
                return -1;
            }
            return GetOpponentLobbyMember().skill;
        }
    }

    public int GetPlayerRank(int playerId)
    {
        if (playerId == 0)
        {
            if (GetThisLobbyMember() == null)
            {
                return -1;
            }
            return GetThisLobbyMember().rank;
        }
        else
        {
            if (GetOpponentLobbyMember() == null)
            {
                return -1;
            }
            return GetOpponentLobbyMember().rank;
        }
    }

    public string GetPlayerName(int playerId)
    {
        if (playerId == 0)
        {
            if (GetThisLobbyMember() == null)
            {
                return "?";
            }
            return GetThisLobbyMember().name;
        }
        else
        {
            if (GetOpponentLobbyMember() == null)
            {
                return "?";
            }
            return GetOpponentLobbyMember().name;
        }
    }

    private void ShowErrorMessage(string msg, bool onCenter)
    {
        multiplayerScene.ShowMessagePanel(msg, onCenter);
    }

    /// <summary>
    /// Blocks input and shows the not-found message for 1.667 s, then creates a public lobby so the
    /// player waits there instead.
    /// </summary>
    private IEnumerator GameNotFoundDelay()
    {
        UIManager.instance.blockInputHard = true;

        multiplayerScene.ChangeStatusMsg("Game not found!\n Lobby will be created!", true);
        yield return new WaitForSeconds(1.667f);

        CreateLobby();
    }

    public void ConnectionFailed()
    {
        LeaveLobby();
    }

    /// <summary>
    /// Clears the tally at match end; needRestart makes the next ready-up reload the scene, because
    /// the round counter is now 0.
    /// </summary>
    public void EndOfMatch()
    {
        ResetWins();

        needRestart = true;
    }

    public void ResetLobbyMemberLumberId()
    {
        steamNetwork.SetLobbyMemberData("lumberId", "-1");
    }

    /// <summary>
    /// In Died, only becoming ready is published and also sent as a Ready packet; becoming unready
    /// in Died changes only the local flag. Outside Died, the flag is always written to lobby data.
    /// </summary>
    public void ReadyState(bool state)
    {
        isReady = state;
        if (clientState == ClientState.Died && isReady)
        {
            steamNetwork.SetLobbyMemberData("isReady", isReady.ToString());
            SendP2PPacket(new BaseServerMessage(TimbermanNetworkMessage.Ready));
        }
        else if (clientState != ClientState.Died)
        {
            steamNetwork.SetLobbyMemberData("isReady", isReady.ToString());
        }
    }

    public void SetReady()
    {
        isReady = true;
        steamNetwork.SetLobbyMemberData("isReady", isReady.ToString());
    }

    public void ResetReady()
    {
        isReady = false;
        steamNetwork.SetLobbyMemberData("isReady", isReady.ToString());
    }

    public void IncreaseWins()
    {
        // The skill gap is local minus opponent, so beating a stronger opponent passes a negative
        // difference.
        GameEngine.Instance.IncreaseMultiWins(GetOpponentLobbyMember().steamID.m_SteamID, GetThisLobbyMember().skill - GetOpponentLobbyMember().skill);
        UpdateWinsScore();
    }

    /// <summary>
    /// If the game quits mid-round, both win streaks are cleared; any exception from the clearing
    /// is swallowed so shutdown goes on.
    /// </summary>
    void OnApplicationQuit()
    {
        if (clientState == ClientState.Playing)
        {
            try
            {
                MultiplayerScene.ClearMatchWinCountInRow();
                MultiplayerScene.ClearRoundWinCountInRow();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// When the peer leaves, the P2P session is closed. If the lobby still exists, the opponent's
    /// display and ready state are cleared. An owner then re-creates the lobby setup for a new
    /// opponent, and a member left without a lobby leaves too. Profile prefs are saved in both
    /// cases.
    /// </summary>
    public void MemberLeft(ulong steamId)
    {
        StopAllCoroutines();

        GameEngine.Instance.playMemberLeft();

        if (steamIDRemote.m_SteamID != 0)
        {
            steamNetwork.CloseP2PSessionWithUser(steamIDRemote);
            steamIDRemote = CSteamID.Nil;
        }

        if (steamNetwork.IsLobbyExist)
        {
            RefreshLobbyMembers();
            multiplayerScene.HideLumberjack(PlayerId.Two);
            multiplayerScene.HidePlayerAvatar(1);
            multiplayerScene.HidePlayerName(1);
            multiplayerScene.HideSkill(1);
            multiplayerScene.HideRank(1);
            isReady = false;
            needRestart = false;
            multiplayerScene.SetReadyText(0, false);
            multiplayerScene.SetReadyText(1, false);
            multiplayerScene.ShowPlayersReadyText();

            if (steamNetwork.IamLobbyOwner)
            {
                currSeed = (int)(DateTime.Now.Ticks % int.MaxValue);
                currEnvId = UnityEngine.Random.Range(0, GameEngine.Instance.environmentPrefabs.Length);

                // When the opponent leaves during a match, the owner is credited with a win and
                // both win streaks, using -1000 as the skill difference.
                if (currentRound > 0)
                {
                    multiplayerScene.IncreaseRoundWinCountInRow();
                    multiplayerScene.IncreaseMatchWinCountInRow();
                    GameEngine.Instance.IncreaseMultiWins(steamId, -1000);
                    UpdateWinsScore();
                }

                ResetWins();

                steamNetwork.SetLobbyData("EnvId", currEnvId.ToString());
                steamNetwork.SetLobbyData("Seed", currSeed.ToString());

                steamNetwork.SetLobbyData("Skill", GameEngine.Instance.UpdatePlayerSkill(true).ToString());
                steamNetwork.SetLobbyData("Version", "1.1");
                steamNetwork.SetLobbyData("SteamID", SteamUser.GetSteamID().m_SteamID.ToString());

                if (LaunchOptions.Instance.developr)
                {
                    steamNetwork.SetLobbyData("Name", "FE_Developer");
                }
                else
                {
                    steamNetwork.SetLobbyData("Name", string.Format("{0}'s lobby", SteamFriends.GetPersonaName()));
                }
                // The owner is marked not ready with no lumberjack chosen (-1), so the next
                // opponent sees a fresh lobby.
                steamNetwork.SetLobbyMemberData("isReady", isReady.ToString());
                steamNetwork.SetLobbyMemberData("lumberId", "-1");

                // The state must be WaitingForLoadScene before PrepareScene, so that
                // EnvironmentInitialized takes the new-lobby branch when loading finishes.
                clientState = ClientState.WaitingForLoadScene;
                multiplayerScene.SetLumberjackCollider(0, false);
                multiplayerScene.setInputAllowed(PlayerId.One, false);
                multiplayerScene.PrepareScene(currEnvId, currSeed, false, GameMode.NetworkMultiplayer);
                
            }
        }
        else if (clientState != ClientState.LeavingLobby && clientState != ClientState.None)
        {
            OnLeaveLobby();
        }

        // prevent data lost in case of crash
        MyProfilePrefs.Save();
    }

    /// <summary>
    /// A new arrival can change member data, so any running presentation is stopped and the
    /// opponent's data is fetched again.
    /// </summary>
    public void MemberEntered(ulong steamId)
    {
        StopAllCoroutines();

        if (steamNetwork.GetNumLobbyMembers() > 1)
        {
            StartCoroutine("WaitForOpponentData");
        }
    }

    /// <summary>
    /// Steam member data can arrive after the member does, so the refresh is retried each frame for
    /// up to 10 s. If it succeeds within 0.167 s, the coroutine waits out the rest of that time.
    /// After a timeout it goes on with whatever data it has.
    /// </summary>
    private IEnumerator WaitForOpponentData()
    {
        float startTime = Time.realtimeSinceStartup;

        RefreshLobbyMembers();
        multiplayerScene.SetUpGrayLumberJack(PlayerId.Two);

        multiplayerScene.RefreshPlayerAvatar(1);

        bool exit = false;

        do
        {
            exit = RefreshLobbyMembers();
            float currTime = Time.realtimeSinceStartup - startTime;
            if (currTime > 10f)
            {
                Debug.LogError("TimeOut! Failed to refresh lobby member!");
                break;
            }
            else if (!exit)
            {
                yield return null;
            }
            else if (currTime < 0.167f)
            {
                yield return new WaitForSeconds(0.167f - currTime);
            }
        }
        while (!exit);


        multiplayerScene.SetUpLumberJack(GetOpponentLobbyMember(), PlayerId.Two, true);

        multiplayerScene.RefreshPlayerName(1);
        multiplayerScene.RefreshPlayerRank(1);
        multiplayerScene.RefreshPlayerSkill(1);

        multiplayerScene.SetReadyText(1, GetOpponentLobbyMember().isReady);

        // The presentation starts only if the opponent has not left during the wait.
        if (steamNetwork.IsLobbyExist && steamNetwork.GetNumLobbyMembers() > 1)
        {
            StartCoroutine("OpponentPresentation");
        }
    }

    /// <summary>
    /// Shows the opponent card for 3.1 s, then the lobby panel, and after another 0.3 s enables the
    /// ready toggle. It then starts the match at once if both players are already ready.
    /// </summary>
    private IEnumerator OpponentPresentation()
    {
        clientState = ClientState.Presentation;

        LobbyMember opponent = GetOpponentLobbyMember();

        multiplayerScene.ChangeStatusMsg(" ", false);

        int rank = opponent.rank;
        int skill = opponent.skill;

        multiplayerScene.opponentPanel.UpdateInfo(rank, skill,
            opponent.name, multiplayerScene.GetPlayerTwoAvatarTexture());

        GameEngine.Instance.DismissPanel(PanelId.LobbyPanel);
        GameEngine.Instance.BringInPanel(PanelId.OpponentPanel);
        GameEngine.Instance.playOnMultiplayerConnected();

        yield return new WaitForSeconds(3.1f);

        clientState = ClientState.WaitingForReady;
        GameEngine.Instance.DismissPanel(PanelId.OpponentPanel);
        if (clientState == ClientState.WaitingForOponent || clientState == ClientState.WaitingForReady)
        {
            GameEngine.Instance.BringInPanel(PanelId.LobbyPanel);
        }
        yield return new WaitForSeconds(0.3f);

        multiplayerScene.SetReadyToggleButtonEnabled(true);

        bool allReady = CheckIfAllReady();

        multiplayerScene.SetReadyText(1, GetOpponentLobbyMember().isReady);

        if (allReady)
        {
            PlayersReadyInLobby();
        }
    }

    public void OnFavoritesListChanged(FavoritesListChanged_t pCallback)
    {
    }
    public void OnLobbyInvite(LobbyInvite_t pCallback)
    {
    }
    /// <summary>
    /// On a successful enter, all seven member keys that RefreshLobbyMembers requires are published
    /// first. The owner then writes the lobby's matchmaking data and a new seed and environment. A
    /// member reads Seed and EnvId instead and leaves if either cannot be parsed. Both sides then
    /// load the scene and wait in WaitingForLoadScene.
    /// </summary>
    public void OnLobbyEnter(LobbyEnter_t pCallback, EChatRoomEnterResponse enterStatus)
    {
        if (enterStatus == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
        {
            GameEngine.Instance.mode = GameMode.NetworkMultiplayer;
            isReady = false;

            currentRound = 0;

            steamNetwork.SetLobbyMemberData("Name", SteamFriends.GetPersonaName());
            steamNetwork.SetLobbyMemberData("isReady", isReady.ToString());
            steamNetwork.SetLobbyMemberData("lumberId", "-1");
            steamNetwork.SetLobbyMemberData("Best", GameEngine.Instance.BestPointsMulti.ToString());
            steamNetwork.SetLobbyMemberData("Wins", GameEngine.Instance.WinPointsMulti.ToString());
            steamNetwork.SetLobbyMemberData("Skill", GameEngine.Instance.UpdatePlayerSkill(false).ToString());
            steamNetwork.SetLobbyMemberData("Rank", GameEngine.Instance.LastRank.ToString());

            RefreshLobbyMembers();

            multiplayerScene.ShowPlayersReadyText();

            if (steamNetwork.IamLobbyOwner)
            {
                // The state set by CreatePrivateLobby is still current here, which is how a
                // friends-only lobby is told apart once entered.
                if (clientState == ClientState.CreatingPrivateLobby)
                {
                    isPrivateLobby = true;
                }
                else
                {
                    isPrivateLobby = false;
                }
                //Create new game
                int seed = (int)(DateTime.Now.Ticks % int.MaxValue);
                int envId = UnityEngine.Random.Range(0, GameEngine.Instance.environmentPrefabs.Length);
                steamNetwork.SetLobbyData("Skill", GameEngine.Instance.UpdatePlayerSkill(true).ToString());
                steamNetwork.SetLobbyData("Rank", GameEngine.Instance.LastRank.ToString());
                steamNetwork.SetLobbyData("SteamID", SteamUser.GetSteamID().m_SteamID.ToString());
                steamNetwork.SetLobbyData("Version", "1.1");
                if (LaunchOptions.Instance.developr)
                {
                    steamNetwork.SetLobbyData("Name", "FE_Developer");
                }
                else
                {
                    steamNetwork.SetLobbyData("Name", string.Format("{0}'s lobby", SteamFriends.GetPersonaName()));
                }
                steamNetwork.SetLobbyData("EnvId", envId.ToString());
                steamNetwork.SetLobbyData("Seed", seed.ToString());
                currSeed = seed;
                currEnvId = envId;
                multiplayerScene.PrepareScene(envId, seed, true, GameMode.NetworkMultiplayer);
                multiplayerScene.RefreshPlayerAvatar(0);
                multiplayerScene.RefreshPlayerName(0);
                multiplayerScene.RefreshPlayerSkill(0);
                multiplayerScene.RefreshPlayerRank(0);
                multiplayerScene.HidePlayerAvatar(1);
                multiplayerScene.HidePlayerName(1);
                multiplayerScene.HideSkill(1);
                multiplayerScene.HideRank(1);
            }
            else
            {
                int seed = -1;
                int envId = -1;
                if (!int.TryParse(steamNetwork.GetLobbyData("Seed"), out seed))
                {
                    if (Platform.Current.AllowDebug) Debug.Log("Failed on parse Lobby Seed! Leaving lobby...");
                    LeaveLobby();
                    return;
                }
                if (!int.TryParse(steamNetwork.GetLobbyData("EnvId"), out envId))
                {
                    if (Platform.Current.AllowDebug) Debug.Log("Failed on parse Lobby EnvId! Leaving lobby...");
                    LeaveLobby();
                    return;
                }
                currSeed = seed;
                currEnvId = envId;
                multiplayerScene.PrepareScene(envId, seed, false, GameMode.NetworkMultiplayer);
                multiplayerScene.RefreshPlayerAvatar(0);
                multiplayerScene.RefreshPlayerName(0);
                multiplayerScene.RefreshPlayerSkill(0);
                multiplayerScene.RefreshPlayerRank(0);
                multiplayerScene.HidePlayerAvatar(1);
                multiplayerScene.HidePlayerName(1);
                multiplayerScene.HideSkill(1);
                multiplayerScene.HideRank(1);
            }
            clientState = ClientState.WaitingForLoadScene;
        }
        else if (clientState == ClientState.CreatingLobby)
        {
            ShowErrorMessage("Failed to created lobby!", true);
        }
        else if (clientState == ClientState.EnteringLobby)
        {
            ShowErrorMessage("Failed to enter lobby!", true);
        }
    }

    /// <summary>
    /// Reads the opponent's "isReady" key directly from Steam rather than from the cached member,
    /// and treats an unparseable value as not ready; it is false whenever there is no opponent.
    /// </summary>
    private bool CheckIfAllReady()
    {
        LobbyMember opponent = GetOpponentLobbyMember();
        if (opponent == null)
        {
            return false;
        }
        bool res = false;
        if(bool.TryParse(steamNetwork.GetLobbyMemberData(opponent.steamID, "isReady"), out res))
        {
            opponent.isReady = res;
        }
        else
        {
            opponent.isReady = false;
        }
        return isReady && opponent.isReady;
    }

    /// <summary>
    /// Reliable sends are used for handshake, game and update messages; pings use the unreliable
    /// overloads below.
    /// </summary>
    public bool SendP2PPacket(BaseServerMessage message)
    {
        return SendP2PPacket(otherPlayer.steamID, message);
    }

    public bool SendP2PPacket(CSteamID steamIDRemote, BaseServerMessage message)
    {
        return SendP2PPacket(steamIDRemote, message.ToBytes());
    }

    public bool SendP2PPacket(CSteamID steamIDRemote, byte[] data)
    {
        return SteamNetworking.SendP2PPacket(steamIDRemote, data, (uint)data.Length,
                EP2PSend.k_EP2PSendReliable, 0);
    }

    public bool SendP2PPacketUnreliable(BaseServerMessage message)
    {
        return SendP2PPacketUnreliable(otherPlayer.steamID, message);
    }

    public bool SendP2PPacketUnreliable(CSteamID steamIDRemote, BaseServerMessage message)
    {
        return SendP2PPacketUnreliable(steamIDRemote, message.ToBytes());
    }

    public bool SendP2PPacketUnreliable(CSteamID steamIDRemote, byte[] data)
    {
        return SteamNetworking.SendP2PPacket(steamIDRemote, data, (uint)data.Length,
                EP2PSend.k_EP2PSendUnreliable, 0);
    }

    /// <summary>
    /// On each successful lobby data change, the opponent's ready state and lumberjack choice are
    /// checked in the relevant states. Seed and EnvId are then copied from lobby data, so a restart
    /// uses the values the last writer published.
    /// </summary>
    public void OnLobbyDataUpdate(LobbyDataUpdate_t pCallback)
    {
        if (pCallback.m_bSuccess == 0)
        {
            return;
        }
        switch (clientState)
        {
            case ClientState.WaitingForReady:
            case ClientState.Died:
                bool allReady = CheckIfAllReady();
                multiplayerScene.SetReadyText(1, GetOpponentLobbyMember().isReady);
                CheckOpponentLumberId();
                if (allReady)
                {
                    PlayersReadyInLobby();
                }
                break;
            case ClientState.Presentation:
                CheckOpponentLumberId();
                break;
        }
        int.TryParse(steamNetwork.GetLobbyData("Seed"), out currSeed);
        int.TryParse(steamNetwork.GetLobbyData("EnvId"), out currEnvId);
    }

    /// <summary>
    /// A lumberjack id of -1 means not chosen yet, so the opponent's model is rebuilt only when a
    /// non-negative id differs from the cached one; an unparseable id is stored as 0 without a
    /// rebuild.
    /// </summary>
    private void CheckOpponentLumberId()
    {
        LobbyMember member = GetOpponentLobbyMember();
        if (member == null)
        {
            return;
        }
        int oldLumberId = member.lumberId;
        int newLumberId = 0;
        if (int.TryParse(steamNetwork.GetLobbyMemberData(member.steamID, "lumberId"), out newLumberId))
        {
            member.lumberId = newLumberId;

            if (newLumberId >= 0 && oldLumberId != newLumberId)
            {
                multiplayerScene.SetUpLumberJack(GetOpponentLobbyMember(), PlayerId.Two, false);
            }
        }
        else
        {
            member.lumberId = 0;
        }
    }


    /// <summary>
    /// Both players are ready. After any round, or once a match has ended, the scene is reloaded
    /// and EnvironmentInitialized finishes the connection in the RestartingScene branch. Before the
    /// first round, the connection is set up here directly and the server sends Connect.
    /// </summary>
    private void PlayersReadyInLobby()
    {
        imServer = steamNetwork.IamLobbyOwner;

        if (currentRound > 0 || needRestart)
        {
            UIManager.instance.blockInputHard = true;
            clientState = ClientState.RestartingScene;
            GameEngine.Instance.DismissPanel(PanelId.LobbyPanel);
            multiplayerScene.PrepareSceneAgain(currEnvId, currSeed, GameMode.NetworkMultiplayer);
        }
        else
        {
            imServer = steamNetwork.IamLobbyOwner;
            otherPlayer = new LobbyMember(GetOpponentLobbyMember());
            thisPlayer = new LobbyMember(GetThisLobbyMember());

            diedSend = false;

            multiplayerScene.GetTreeManager(0).networkClient = this;
            multiplayerScene.GetTreeManager(1).networkClient = this;

            lastNetworkMessageTime = Time.unscaledTime;

            UIManager.instance.blockInputHard = true;
            clientState = ClientState.Connecting;

            GameEngine.Instance.DismissPanel(PanelId.LobbyPanel);

            if (imServer)
            {
                SendP2PPacket(new BaseServerMessage(TimbermanNetworkMessage.Connect));
            }
        }
    }

    public bool IsLocalPlayer(int playerId)
    {
        return playerId == 0;
    }

    /// <summary>
    /// Only the local player's hits are buffered for sending; the remote player's hits arrive
    /// through PlayerUpdate messages.
    /// </summary>
    public void TreeHitted(int playerId, bool left, int strength)
    {
        if (playerId == 0)
        {
            OnTreeHitted(left, strength);
        }
    }

    private void OnTreeHitted(bool left, int strength)
    {
        directions.Add(left ? (byte)1 : (byte)0);
        // The cast keeps only the low 8 bits in the default unchecked context, so strengths above
        // 255 wrap around.
        strengths.Add((byte)strength);
    }

    public void TreeCutted(int playerId)
    {
        multiplayerScene.HandleTreeCuted((PlayerId)playerId, imServer);
    }

    /// <summary>
    /// Encodes the death from the receiver's point of view: local player 0 dying becomes code 1,
    /// and any other player becomes 0; a death by stripe adds 10. For example, a local death by
    /// stripe gives 11. Clearing diedSend lets Update send this code once.
    /// </summary>
    public void LuberjackDied(int playerId, bool dieByStripe)
    {
        if (playerId == 0)
        {
            diedPlayerId = 1;
        }
        else
        {
            diedPlayerId = 0;
        }
        if (dieByStripe)
        {
            diedPlayerId += 10;
        }
        diedSend = false;
        OnLumberjackDied((PlayerId)playerId);
    }

    /// <summary>
    /// Runs once per round: a second death report, local or remote, returns at the Died check. The
    /// loser's opponent gains a win, skill is updated, unlocks are checked and input is disabled.
    /// </summary>
    private void OnLumberjackDied(PlayerId playerId)
    {
        if (clientState == ClientState.Died)
        {
            return;
        }

        GameEngine.Instance.handlePlayerDiedInMultiplayer();

        // ReadyState(false) is called before the state becomes Died, so the unready flag is still
        // written to lobby data.
        ReadyState(false);
        clientState = ClientState.Died;
        GetThisLobbyMember().isReady = false;
        GetOpponentLobbyMember().isReady = false;

        if (playerId == PlayerId.One)
        {
            pl2Wins++;
            multiplayerScene.OnMultiplayerRoundEnd(false);
        }
        else
        {
            pl1Wins++;
            multiplayerScene.OnMultiplayerRoundEnd(true);
        }

        GameEngine.Instance.UpdatePlayerSkill(true);
        GameEngine.Instance.CheckUnlockedTimbermansNumber();

        multiplayerScene.setInputAllowed(PlayerId.One, false);

        // prevent data lost in case of crash
        MyProfilePrefs.Save();
    }

    /// <summary>
    /// Leaves the lobby if the opponent is gone; otherwise shows the waiting text unless the
    /// opponent is ready and checkOther is true.
    /// </summary>
    public void ToggleReady(bool checkOther = true)
    {
        if (steamNetwork.IsLobbyExist && steamNetwork.GetNumLobbyMembers() > 1)
        {
            if (!GetOpponentLobbyMember().isReady || !checkOther)
            {
                multiplayerScene.ChangeStatusMsg("Waiting for ready...", false);
            }
        }
        else
        {
            LeaveLobby();
        }
    }

    public void OnLobbyChatUpdate(LobbyChatUpdate_t pCallback)
    {
        // Leaving, disconnecting and being kicked are all handled as the member leaving; other
        // membership changes are ignored.
        switch ((EChatMemberStateChange)pCallback.m_rgfChatMemberStateChange)
        {
            case EChatMemberStateChange.k_EChatMemberStateChangeLeft:
            case EChatMemberStateChange.k_EChatMemberStateChangeDisconnected:
            case EChatMemberStateChange.k_EChatMemberStateChangeKicked:
                MemberLeft(pCallback.m_ulSteamIDUserChanged);
                break;
            case EChatMemberStateChange.k_EChatMemberStateChangeEntered:
                MemberEntered(pCallback.m_ulSteamIDUserChanged);
                break;
        }
    }

    public void OnLobbyChatMsg(LobbyChatMsg_t pCallback)
    {
    }

    public void OnLobbyGameCreated(LobbyGameCreated_t pCallback)
    {
        if (steamNetwork.IsLobbyExist)
        {
            clientState = ClientState.EnteringLobby;
        }
        else
        {
            ShowErrorMessage("Created lobby doesn't exist!", true);
        }
    }

    /// <summary>
    /// With joinLobbyNow set, a developer build joins the first lobby named "FE_Developer". Other
    /// builds take the first lobby whose "Version" is "1.1", looking past one hosted by
    /// prevOpponent. For example, with A hosted by prevOpponent and B by someone else, B is joined;
    /// if only A exists, A is joined. If nothing matches, a lobby is created after a delay.
    /// </summary>
    public void OnLobbyMatchList(LobbyMatchList_t pCallback, bool bIOFailure)
    {
        if (!bIOFailure && pCallback.m_nLobbiesMatching > 0)
        {
            if (joinLobbyNow)
            {
                if (LaunchOptions.Instance.developr)
                {
                    CSteamID lobbyId = CSteamID.Nil;

                    for (int i = 0; i < pCallback.m_nLobbiesMatching; i++)
                    {
                        lobbyId = steamNetwork.GetLobbyByIndex(i);
                        if (steamNetwork.GetLobbyData(lobbyId, "Name") == "FE_Developer")
                            break;
                        lobbyId = CSteamID.Nil;
                    }

                    if (lobbyId.m_SteamID > 0) //founded
                    {
                        clientState = ClientState.EnteringLobby;
                        steamNetwork.JoinLobby(lobbyId);
                    }
                    else
                    {
                        if (Platform.Current.AllowDebug) Debug.Log("Lobby not found!");
                        StartCoroutine(GameNotFoundDelay());
                    }
                }
                else
                {
                    CSteamID firstLobby = CSteamID.Nil;
                    CSteamID lobbyId = CSteamID.Nil;

                    for (int i = 0; i < pCallback.m_nLobbiesMatching; i++)
                    {
                        lobbyId = steamNetwork.GetLobbyByIndex(i);
                        if (steamNetwork.GetLobbyData(lobbyId, "Version") == "1.1")
                        {
                            if (firstLobby.m_SteamID == 0)
                            {
                                firstLobby = steamNetwork.GetLobbyByIndex(i);
                            }
                            string sSteamID = steamNetwork.GetLobbyData(lobbyId, "SteamID");
                            ulong steamID = 0;
                            ulong.TryParse(sSteamID, out steamID);
                            if(steamID != prevOpponent)
                                break;
                        }
                        // Clearing the id on each pass that does not break leaves it Nil when the
                        // loop ends without a match, so the first-lobby fallback below is used.
                        lobbyId = CSteamID.Nil;
                    }

                    if(lobbyId.m_SteamID == 0)
                        lobbyId = firstLobby;

                    if (lobbyId.m_SteamID > 0) //founded
                    {
                        clientState = ClientState.EnteringLobby;
                        steamNetwork.JoinLobby(lobbyId);
                    }
                    else
                    {
                        if (Platform.Current.AllowDebug) Debug.Log("Lobby not found!");
                        StartCoroutine(GameNotFoundDelay());
                    }
                }
            }
            else
            {
                // Without joinLobbyNow, the number of matching lobbies is kept, capped at 10, for
                // the selection state.
                m_LobbyCount = (uint)Mathf.Clamp(pCallback.m_nLobbiesMatching, 0, 10);
                clientState = ClientState.SelectingLobby;
            }
        }
        else
        {
            if (Platform.Current.AllowDebug) Debug.Log("Lobby not found!");
            StartCoroutine(GameNotFoundDelay());
        }
    }
    public void OnLobbyKicked(LobbyKicked_t pCallback)
    {
    }

    /// <summary>
    /// Returns early for an IO failure that reports OK; otherwise each listed failure code is shown
    /// as a message, and any other result shows nothing.
    /// </summary>
    public void OnLobbyCreated(LobbyCreated_t pCallback, bool bIOFailure)
    {
        if (bIOFailure && pCallback.m_eResult == EResult.k_EResultOK)
        {
            return;
        }

        switch (pCallback.m_eResult)
        {
            case EResult.k_EResultNoConnection:
                ShowErrorMessage("Steam client doesn't have a connection!", false);
                break;
            case EResult.k_EResultTimeout:
                ShowErrorMessage("Steam servers didn't respond!", false);
                break;
            case EResult.k_EResultFail:
                ShowErrorMessage("Unknown internal error!", false);
                break;
            case EResult.k_EResultAccessDenied:
                ShowErrorMessage("You don't have rights to create lobby!", false);
                break;
            case EResult.k_EResultLimitExceeded:
                ShowErrorMessage("Your game client has created too many lobbies!", false);
                break;
        }
    }
    public void OnFavoritesListAccountsUpdated(FavoritesListAccountsUpdated_t pCallback)
    {
    }
    public void OnGameLobbyJoinRequested(GameLobbyJoinRequested_t pCallback)
    {
        JoinLobby(pCallback.m_steamIDLobby);
    }
    /// <summary>
    /// P2P sessions are accepted only from the chosen opponent; requests arriving before
    /// otherPlayer is set are ignored.
    /// </summary>
    public void OnP2PSessionRequest(P2PSessionRequest_t pCallback)
    {
        if (otherPlayer != null && pCallback.m_steamIDRemote == otherPlayer.steamID)
        {
            steamNetwork.AcceptP2PSessionWithUser(otherPlayer.steamID);
        }
    }
    /// <summary>
    /// Every failure is logged, but the error panel is shown only while the first connection is
    /// being set up.
    /// </summary>
    public void OnP2PSessionConnectFail(P2PSessionConnectFail_t pCallback)
    {
        Debug.LogWarning("P2PFAILED " + pCallback.m_eP2PSessionError);
        if (clientState == ClientState.Connecting)
        {
            ShowErrorMessage("P2P connection fail: " + pCallback.m_eP2PSessionError, false);
        }
    }
    public void OnSocketStatusCallback(SocketStatusCallback_t pCallback)
    {
        Debug.Log("SocketStatus " + pCallback.m_eSNetSocketState);
    }

	public string GetLocalPlayerName ()
	{
        return SteamFriends.GetPersonaName();
	}

    public void OnNetworkClientUpdate(MsgClientSendLocalUpdate_t msg)
    {
    }
}
