/// <summary>
/// The panels GameEngine brings in and dismisses.
/// </summary>
public enum PanelId {
	MenuPanel,
	TitlePanel,
	MultiplayerPanel,
	AvatarPanel_1,
	AvatarPanel_2,
	ShopPanel,
	LobbyPanel,
	OpponentPanel,
	WarmupPanel,
	InGamePanel,
	EndMultiplayerGamePanel,
	RematchPanel,
	MessagePanel,
	GrayPanel,
	BlackPanel
}
