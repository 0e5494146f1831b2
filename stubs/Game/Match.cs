// Stand-in for the game: the match loop, its session, level bounds, platforms, pickups, the ability spawner and sudden death.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class GameLobby
{
    public static bool isOnlineGame, isPlayingAReplay;
}

public static partial class Constants
{
    public const int ENVIRONMENTAL_PLAYER_ID = 255;
    public static bool isSpaceLevel;
}

public enum GameModeSelection { FFA, Teams }

public partial class GameSession
{
    static readonly GameSession session = new GameSession();
    public static bool inMenus = true;
    static byte currentLevel;
    readonly List<byte> bag = new List<byte>();
    public static byte CurrentLevel() { return currentLevel; }
    public static void SetCurrentLevel(byte level) { currentLevel = level; }
    internal static byte NextLevel() { return session.RandomBagLevel(); }
    // Draws the levels in random order, each once, before any repeats.
    public byte RandomBagLevel()
    {
        if (bag.Count == 0)
            for (int level = 0; level < SceneManager.sceneCountInBuildSettings - 6; level++) bag.Add((byte)level);
        if (bag.Count == 0) return 0;
        int index = Updater.RandomInt(0, bag.Count);
        byte next = bag[index];
        bag.RemoveAt(index);
        return next;
    }
}

public static partial class GameTime
{
    public static int timeStoppedBy = -1;
    public static bool IsTimeStopped() { return timeStoppedBy >= 0; }
    public static bool IsTimeStoppedFor(int playerId) { return timeStoppedBy >= 0 && timeStoppedBy != playerId; }
    public static Fix FixedDeltaTime(int playerId, Fix simDeltaTime) { return IsTimeStoppedFor(playerId) ? Fix.Zero : simDeltaTime; }
}

public partial class MonoUpdatable : MonoBehaviour
{
    public int HierarchyNumber;
    public bool IsDestroyed;
    public virtual void Init() { }
    public virtual void UpdateSim(Fix simDeltaTime) { }
    public virtual void OnDestroyUpdatable() { }
}

public partial class Updater : MonoBehaviour
{
    public static int SimulationTicks;
    public static bool gameHasStopped;
    public static readonly Fix SimDeltaTime = Fix.One / (Fix)60;
    static readonly List<MonoUpdatable> updatables = new List<MonoUpdatable>();
    static int nextHierarchyNumber;
    public static uint RandomState = 1;
    float pending;

    public static void RegisterUpdatable(MonoUpdatable updatable)
    {
        if (updatables.Contains(updatable)) return;
        updatable.HierarchyNumber = ++nextHierarchyNumber;
        updatables.Add(updatable);
        updatable.Init();
    }
    public static void DestroyFix(GameObject target)
    {
        if (target == null) return;
        foreach (MonoUpdatable updatable in target.GetComponentsInChildren<MonoUpdatable>(true))
        {
            updatable.IsDestroyed = true;
            updatable.OnDestroyUpdatable();
            updatables.Remove(updatable);
        }
        Object.Destroy(target);
    }
    public static int RandomInt(int min, int max)
    {
        uint x = RandomState == 0 ? 1u : RandomState;
        x ^= x << 13; x ^= x >> 17; x ^= x << 5;
        RandomState = x;
        return max <= min ? min : min + (int)(x % (uint)(max - min));
    }
    public static void PreLevelLoad()
    {
        foreach (MonoUpdatable updatable in updatables.ToArray()) if (updatable != null) updatable.OnDestroyUpdatable();
        updatables.Clear();
        gameHasStopped = false;
    }
    public static void TickSimulation(Fix simDeltaTime)
    {
        SimulationTicks++;
        updatables.RemoveAll(updatable => updatable == null || updatable.IsDestroyed);
        foreach (MonoUpdatable updatable in updatables.ToArray())
            if (!updatable.IsDestroyed && updatable.isActiveAndEnabled) updatable.UpdateSim(simDeltaTime);
        DetPhysics.Get().Simulate(simDeltaTime);
    }
    void Update()
    {
        if (gameHasStopped || GameSessionHandler.GameIsPaused) return;
        for (pending += Time.deltaTime; pending >= 1f / 60f; pending -= 1f / 60f) TickSimulation(SimDeltaTime);
    }
}

public partial class SceneBounds : MonoBehaviour
{
    public static Fix WaterHeight = (Fix)(-12), BlastZone_XMin = (Fix)(-60), BlastZone_XMax = (Fix)60, BlastZone_YMax = (Fix)60;
    public static Fix Camera_XMin = (Fix)(-40), Camera_XMax = (Fix)40, Camera_YMin = (Fix)(-12), Camera_YMax = (Fix)30;
    public static bool IsInSceneBounds(Vec2 position)
    {
        return position.x > BlastZone_XMin && position.x < BlastZone_XMax && position.y < BlastZone_YMax;
    }
}

public partial class StickyRoundedRectangle : MonoUpdatable
{
    public bool iceTexture;
    public Vec2 surfaceVelocity;
    public bool isIcePlatform { get { return iceTexture; } }
    public DPhysicsRoundedRect DPhysicsShape() { return GetComponent<DPhysicsRoundedRect>(); }
    public BoplBody GetGroundBody() { return GetComponent<BoplBody>(); }
    Vec2 Center() { FixTransform fix = GetComponent<FixTransform>(); return fix != null ? fix.position : Vec2.zero; }
    // The surface normal: from the nearest point of the inner box toward the position.
    public Vec2 currentNormal(Vec2 position)
    {
        DetPhysics.Closest(DPhysicsShape().Outline(), position, out Vec2 normal, out _);
        return normal;
    }
    public Vec2 currentNormal(PlayerBody body) { return currentNormal(body.position); }
    public Vec2 forwardsDirection(PlayerBody body) { Vec2 n = currentNormal(body); return new Vec2(n.y, -n.x); }
    public Vec2 VelocityAtPos(Vec2 position) { return surfaceVelocity; }
    public Vec2 PositionFromLocalPlayerPos(Fix localPosition, Fix radius)
    {
        // The local position runs along the platform's top, measured from its centre.
        return Center() + new Vec2(localPosition, DPhysicsShape() != null ? DPhysicsShape().halfHeight : Fix.Zero) + Vec2.up * radius;
    }
    public Fix externalForceAlongSurface(PlayerBody body) { return Vec2.Dot(surfaceVelocity, forwardsDirection(body)); }
}

public partial class ScaleBasedOnCameraWidth : MonoBehaviour { }
public partial class FullScreenQuad : MonoBehaviour { }

public partial class SceneBoundArrowController : MonoBehaviour
{
    public int playerId;
    public SpriteRenderer arrow;
    public void Start()
    {
        Player player = PlayerHandler.Get().GetPlayer(playerId);
        if (player != null && arrow != null) arrow.material = player.Color;
    }
}

public partial class DynamicAbilityPickup : MonoUpdatable
{
    [SerializeField] private GameObject abilityPrefab;
    public Sprite abilityIcon;
    public void InitPickup(GameObject ability, Sprite icon, Vec2 startVelocity)
    {
        abilityPrefab = ability;
        abilityIcon = icon;
        SpriteRenderer sprite = GetComponentInChildren<SpriteRenderer>(true);
        if (sprite != null) sprite.sprite = icon;
    }
    public void SwapToRandomAbility()
    {
        NamedSpriteList icons = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
        if (icons == null || icons.sprites.Count == 0) return;
        NamedSprite pick = RandomAbility.GetRandomAbilityPrefab(icons, icons);
        InitPickup(pick.associatedGameObject, pick.sprite, Vec2.zero);
    }

    static DynamicAbilityPickup template;

    // The pickup every slime drops, kept as an asset under an inactive holder.
    internal static DynamicAbilityPickup Template()
    {
        if (template != null) return template;
        GameObject assets = new GameObject("PickupPrefabs");
        assets.SetActive(false);
        Object.DontDestroyOnLoad(assets);
        GameObject pickup = new GameObject("AbilityPickup", typeof(FixTransform));
        pickup.transform.SetParent(assets.transform, false);
        new GameObject("Icon", typeof(SpriteRenderer)).transform.SetParent(pickup.transform, false);
        return template = pickup.AddComponent<DynamicAbilityPickup>();
    }

    void Awake() { Updater.RegisterUpdatable(this); }

    public override void UpdateSim(Fix simDeltaTime)
    {
        Vec2 position = GetComponent<FixTransform>().position;
        foreach (SlimeController slime in FindObjectsOfType<SlimeController>())
        {
            Player player = PlayerHandler.Get().GetPlayer(slime.playerNumber);
            if (player == null || !player.IsAlive || !slime.HasSpawned || slime.isAbilitylessClone || Vec2.SqrMagnitude(slime.GetPos() - position) > Fix.One) continue;
            // A free slot takes the ability; with all three full it replaces the first.
            slime.AddAdditionalAbility(player.CurrentAbilities.Count < 3 ? player.CurrentAbilities.Count : 0, abilityIcon, abilityPrefab);
            Updater.DestroyFix(gameObject);
            return;
        }
    }
}

// Drops a random ability at its place every interval.
public partial class AbilitySpawner : MonoUpdatable
{
    public Fix spawnInterval = (Fix)8;
    Fix elapsed;

    void Awake() { Updater.RegisterUpdatable(this); }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if ((elapsed += simDeltaTime) < spawnInterval) return;
        elapsed = Fix.Zero;
        NamedSpriteList icons = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
        if (icons == null || icons.sprites.Count < 3) return;
        NamedSprite pick = RandomAbility.GetRandomAbilityPrefab(icons, icons);
        FixTransform.InstantiateFixed(DynamicAbilityPickup.Template(), GetComponent<FixTransform>().position, Fix.Zero).InitPickup(pick.associatedGameObject, pick.sprite, Vec2.zero);
    }
}

// Once a round has lasted startTime seconds, the water rises until the last players drown.
public partial class SuddenDeath : MonoUpdatable
{
    public Fix startTime = (Fix)90, riseSpeed = (Fix)4;
    Fix elapsed;

    void Awake() { Updater.RegisterUpdatable(this); }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if ((elapsed += simDeltaTime) >= startTime) SceneBounds.WaterHeight += riseSpeed * simDeltaTime;
    }
}

public static partial class RandomAbility
{
    public static NamedSprite GetRandomAbilityPrefab(NamedSpriteList abilityIcons, NamedSpriteList abilityIconsDemo)
    {
        return abilityIcons.sprites[Updater.RandomInt(2, abilityIcons.sprites.Count)];
    }
    public static NamedSprite GetRandomAbilityPrefab(NamedSpriteList abilityIcons, NamedSpriteList abilityIconsDemo, Sprite notThis)
    {
        for (int attempt = 0; attempt < 16; attempt++)
        {
            NamedSprite pick = GetRandomAbilityPrefab(abilityIcons, abilityIconsDemo);
            if (pick.sprite != notThis) return pick;
        }
        return GetRandomAbilityPrefab(abilityIcons, abilityIconsDemo);
    }
}

public partial class ShootDuplicator : MonoBehaviour
{
    public bool ApplyDuplicationEffect(Vec2 position, Vec2 direction, int playerId, GameObject projectile)
    {
        if (projectile == null) return false;
        FixTransform.InstantiateFixed(projectile, position + direction, Fix.Zero);
        return true;
    }
}

public partial class ShakableCamera : MonoBehaviour
{
    public float maxOffset = 1f;
    public float shakeAmount;
    void Update()
    {
        float offset = maxOffset * shakeAmount;
        transform.localPosition = new Vector3(offset, offset, transform.localPosition.z);
        shakeAmount = Mathf.Max(0f, shakeAmount - Time.deltaTime);
    }
}

public partial class WinnerTriangleCanvas : MonoBehaviour
{
    public static WinnerTriangleCanvas instance;
    void Awake() { instance = this; }
}

public partial class ExitGameMenu : MonoBehaviour
{
    public bool isOpen;
    void Update()
    {
        if (UnityEngine.InputSystem.Keyboard.current != null && UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            isOpen = !isOpen;
            GameSessionHandler.GameIsPaused = isOpen;
        }
    }
}

public partial class GameSessionHandler : MonoBehaviour
{
    public static GameSessionHandler instance;
    public static bool GameIsPaused;
    public static int winsToEndGame = 5;
    static bool gameEnded;
    [SerializeField] private SlimeController[] slimeControllers = new SlimeController[0];
    [SerializeField] private Vec2[] teamSpawns = { new Vec2((Fix)(-6), Fix.Zero), new Vec2((Fix)6, Fix.Zero), new Vec2((Fix)(-2), Fix.Zero), new Vec2((Fix)2, Fix.Zero) };
    bool roundOver;

    // A round's handler loads only while a match goes on: it ticks, and has not ended.
    void Awake() { instance = this; gameEnded = Updater.gameHasStopped = false; }
    void Start() { SpawnPlayers(); }
    public static bool HasGameEnded() { return gameEnded; }
    public void SpawnPlayers()
    {
        List<Player> players = PlayerHandler.Get().PlayerList();
        slimeControllers = new SlimeController[players.Count];
        for (int i = 0; i < players.Count; i++)
        {
            Player player = players[i];
            Vec2 spawn = teamSpawns[i % teamSpawns.Length];
            SlimeController slime = SlimeFactory.Create(spawn).GetComponent<SlimeController>();
            slime.playerNumber = player.Id;
            slime.GetPlayerSprite().material = player.Color;
            for (int slot = 0; slot < player.CurrentAbilities.Count; slot++)
                slime.AddAdditionalAbility(slot, slot < player.AbilityIcons.Count ? player.AbilityIcons[slot] : null, player.CurrentAbilities[slot]);
            player.SpawnPosition = spawn;
            player.Position = spawn;
            player.IsAlive = true;
            slime.ReSpawn(spawn);
            slimeControllers[i] = slime;
        }
        roundOver = false;
    }
    void Update()
    {
        if (roundOver || GameIsPaused || slimeControllers.Length == 0) return;
        int alive = 0;
        Player last = null;
        foreach (Player player in PlayerHandler.Get().PlayerList()) if (player.IsAlive) { alive++; last = player; }
        if (alive > 1 || (alive == 1 && slimeControllers.Length == 1)) return;
        roundOver = true;
        if (last != null) last.GamesWon++;
        ActivateWinnerTriangle();
        prepareNextlevel();
    }
    public void ActivateWinnerTriangle()
    {
        if (WinnerTriangleCanvas.instance != null)
            foreach (Transform child in WinnerTriangleCanvas.instance.transform) child.gameObject.SetActive(true);
    }
    public void prepareNextlevel()
    {
        foreach (Player player in PlayerHandler.Get().PlayerList())
            if (player.GamesWon >= winsToEndGame) gameEnded = true;
        // An ended match stops: no more ticks, no more pickups.
        if (gameEnded) { Updater.gameHasStopped = true; return; }
        GameSession.SetCurrentLevel(GameSession.NextLevel());
        LoadNextLevelScene();
    }
    public static void LoadNextLevelScene()
    {
        Updater.PreLevelLoad();
        SceneManager.LoadScene(GameSession.CurrentLevel() + 6);
    }
    public static void LeaveGame(bool abandoned, bool leaveLobby)
    {
        Updater.PreLevelLoad();
        gameEnded = false;
        GameIsPaused = false;
        GameSession.inMenus = true;
        GameSession.SetCurrentLevel(0);
        if (leaveLobby && SteamManager.instance != null) SteamManager.instance.LeaveLobby();
        SceneManager.LoadScene(GameLobby.isOnlineGame ? "ChSelect_online" : "CharacterSelect");
    }
}

static partial class SlimeFactory
{
    internal static GameObject Create(Vec2 position)
    {
        GameObject slime = new GameObject("Player", typeof(FixTransform), typeof(PlayerBody), typeof(PlayerPhysics), typeof(DPhysicsCircle), typeof(PlayerCollision), typeof(SlimeController));
        GameObject face = new GameObject("Sprite", typeof(SpriteRenderer));
        face.transform.SetParent(slime.transform, false);
        face.GetComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        new GameObject("SlimeTrailBlob", typeof(SpriteRenderer), typeof(SlimeTrailHandler)).transform.SetParent(slime.transform, false);
        SlimeController controller = slime.GetComponent<SlimeController>();
        controller.playerPhysics = slime.GetComponent<PlayerPhysics>();
        // The collider the physics meets the slime by: immovable, as the slime's own step moves it.
        slime.GetComponent<DPhysicsCircle>().radius = controller.playerPhysics.radius;
        controller.EquipPickups(SteamManager.instance != null ? SteamManager.instance.abilityIcons : null);
        controller.AbilityReadyIndicators = new AbilityReadyIndicator[3];
        for (int i = 0; i < 3; i++)
        {
            GameObject indicator = new GameObject("AbilityReadyIndicator" + i, typeof(SpriteRenderer), typeof(AbilityReadyIndicator));
            indicator.transform.SetParent(slime.transform, false);
            controller.AbilityReadyIndicators[i] = indicator.GetComponent<AbilityReadyIndicator>();
        }
        slime.GetComponent<PlayerBody>().position = position;
        slime.GetComponent<FixTransform>().position = position;
        foreach (MonoUpdatable updatable in slime.GetComponents<MonoUpdatable>()) Updater.RegisterUpdatable(updatable);
        return slime;
    }
}
