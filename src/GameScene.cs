/*
 * Build makes each object with Add, which always puts a Renderer on it first, then stores in
 * public fields the references the parts use to reach each other: the engine holds the
 * environment, panels and multiplayer scene, and the scene and the MultiplayerManager point at
 * each other. Per-player parts (trees, lumberjacks, avatar slots) come in pairs indexed 0 and 1.
 * Art makes 1x1 textures that differ only by name, which is what the printed screen shows for a
 * lumberjack.
 */
using UnityEngine;

/// <summary>
/// The game's scene, built as the engine builds it from the scene file: the objects, their parts and
/// their public fields. The art is blank placeholders. Load it through the engine, which calls Awake
/// after Build.
/// </summary>
public static class GameScene {
	public static GameEngine Build() {
		GameEngine engine = Add<GameEngine>("GameEngine", null);
		engine.gameObject.AddComponent<UIGamepadManager>();
		engine.audioSource = engine.gameObject.AddComponent<AudioSource>();
		engine.clickSound = new AudioClip();
		engine.memberLeftSound = new AudioClip();
		engine.connectedSound = new AudioClip();
		engine.dieSound = new AudioClip();
		engine.multiplayerGravity = new Vector3(0f, -20f, 0f);
		engine.doneConditionColor = new Color(0.2f, 0.8f, 0.2f);
		engine.undoneConditionColor = new Color(0.8f, 0.2f, 0.2f);
		engine.environmentPrefabs = new GameObject[] { new GameObject("Forest"), new GameObject("Winter"), new GameObject("Night") };
		engine.timberTextures = new Texture2D[] { Art("lumberjack 0"), Art("lumberjack 1"), Art("lumberjack 2"), Art("lumberjack 3") };
		engine.grayTimberTexture = Art("grey lumberjack");
		engine.deadTimberTexture = Art("gravestone");

		engine.environment = Add<EnvironmentManager>("Environment", null);
		// Both arrays have two slots; slot i holds tree i, whose index field is set to i, and the
		// lumberjack created as that tree's child.
		engine.environment.trees = new TreeManager[2];
		engine.environment.timbers = new LumberJack[2];
		for (int i = 0; i < 2; i++) {
			TreeManager tree = Add<TreeManager>("Tree " + i, engine.environment.transform);
			tree.index = i;
			tree.tree = tree.gameObject.AddComponent<Tree>();
			engine.environment.trees[i] = tree;
			engine.environment.timbers[i] = Add<LumberJack>("Lumberjack " + i, tree.transform);
		}

		engine.endMuliplayerPanel = Add<EndMultiplayerPanel>("EndMultiplayerGamePanel", null);
		engine.endMuliplayerPanel.text = Add<SpriteText>("Stats", engine.endMuliplayerPanel.transform);
		engine.endMuliplayerPanel.rankText = Add<SpriteText>("Rank", engine.endMuliplayerPanel.transform);
		engine.warmupPanel = Add<WarmupPanel>("WarmupPanel", null);
		engine.warmupPanel.text = Add<SpriteText>("Round", engine.warmupPanel.transform);
		engine.lobbyPanel = Add<LobbyPanel>("LobbyPanel", null);
		engine.shops = new Shop[] { Add<Shop>("ShopPanel", null) };
		// Add<Renderer> hands back the Renderer Add already put on the object, so no second one is
		// added; only its transform is kept.
		engine.rightAlignedButtonPanel = Add<Renderer>("RightAlignedButtonPanel", null).transform;
		engine.localMultiplayer = Add<LocalMultiplayer>("LocalMultiplayer", null);

		MultiplayerScene scene = Add<MultiplayerScene>("MultiplayerScene", null);
		engine.multiplayerScene = scene;
		scene.stripeManager = scene.gameObject.AddComponent<StripeManagerMulti>();
		scene.statusMsg = Add<SpriteText>("Status", scene.transform);
		scene.avatarDefaultTex = Art("default avatar");
		scene.avatarRenderer = new Renderer[2];
		scene.avatarNames = new TextMesh[2];
		scene.avatarSkill = new SpriteText[2];
		scene.avatarRank = new SpriteText[2];
		scene.avatarReadyText = new SpriteText[2];
		for (int i = 0; i < 2; i++) {
			// Each avatar slot is its own object; its name, rank and ready texts are its children,
			// while the skill text sits one level deeper under Skill group.
			Transform slot = Add<Renderer>("Avatar " + i, scene.transform).transform;
			scene.avatarRenderer[i] = slot.renderer;
			scene.avatarNames[i] = Add<TextMesh>("Name", slot);
			scene.avatarRank[i] = Add<SpriteText>("Rank", slot);
			scene.avatarSkill[i] = Add<SpriteText>("Skill", Add<Renderer>("Skill group", slot).transform);
			scene.avatarReadyText[i] = Add<SpriteText>("Ready", slot);
		}
		// The parent of avatarRank[1] is avatar slot 1, so both labels hang under the opponent's
		// slot.
		scene.player2Rank = Add<Renderer>("Rank label", scene.avatarRank[1].transform.parent);
		scene.player2SKill = Add<Renderer>("Skill label", scene.avatarRank[1].transform.parent);
		scene.opponentPanel = Add<OpponentPanel>("OpponentPanel", null);
		scene.opponentPanel.info = Add<SpriteText>("Info", scene.opponentPanel.transform);
		// The Ready button sits in the lobby panel and names ToggleReady on the scene as the
		// method to call, one of the names Program also accepts.
		scene.readyToggleBtn = Add<UIButton>("Ready", engine.lobbyPanel.transform);
		scene.readyToggleBtn.scriptWithMethodToInvoke = scene;
		scene.readyToggleBtn.methodToInvoke = "ToggleReady";
		engine.lobbyPanel.buttonToHover = scene.readyToggleBtn;

		// The manager and the scene are linked both ways before the engine is returned.
		MultiplayerManager manager = Add<MultiplayerManager>("MultiplayerManager", null);
		manager.multiplayerScene = scene;
		scene.multiManager = manager;
		return engine;
	}

	/// <summary>
	/// An object with a renderer and the given part, under parent.
	/// </summary>
	static T Add<T>(string name, Transform parent) where T : Component, new() {
		// When T is Renderer the object keeps its single Renderer and that is returned; any other
		// T is added beside it, so Add<TextMesh> gives an object with a Renderer and a TextMesh.
		GameObject obj = new GameObject(name);
		obj.transform.parent = parent;
		Renderer renderer = obj.AddComponent<Renderer>();
		if (renderer is T) {
			return renderer as T;
		}
		return obj.AddComponent<T>();
	}

	static Texture2D Art(string name) {
		// A 1x1 texture; only its name tells one piece of art from another.
		Texture2D texture = new Texture2D(1, 1);
		texture.name = name;
		return texture;
	}
}
