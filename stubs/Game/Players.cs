// Stand-in for the game: players, their slimes, bodies, collisions and abilities.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.Events;

public enum ReviveStatus { NotActivated, ExtraLifeUsed }
public enum CauseOfDeath { None, Other, BlastZone }

public partial class Player
{
    public int Id;
    public int Team;
    public ulong steamId;
    public bool IsLocalPlayer = true;
    public bool IsAlive;
    public bool ignoreAllInputs;
    public int GamesWon;
    public Fix Scale = Fix.One;
    public Vec2 Position;
    public Vec2 SpawnPosition;
    public ReviveStatus ExtraLife;
    public Material playerMaterial;
    public List<GameObject> Abilities = new List<GameObject>();
    public List<GameObject> CurrentAbilities = new List<GameObject>();
    public List<Sprite> AbilityIcons = new List<Sprite>();
    public Vec2 aim, move;
    public bool[] buttons = new bool[3];
    public Material Color { get { return playerMaterial; } }
    public Vec2 AimVector() { return aim; }
    public Vec2 InputVector() { return move; }
    public bool AbilityButtonIsDown(int index) { return !ignoreAllInputs && index >= 0 && index < buttons.Length && buttons[index]; }
}

public partial class PlayerHandler
{
    static PlayerHandler instance = new PlayerHandler();
    readonly List<Player> players = new List<Player>();
    public static PlayerHandler Get() { return instance; }
    public List<Player> PlayerList() { return players; }
    public Player GetPlayer(int id)
    {
        foreach (Player player in players) if (player.Id == id) return player;
        return null;
    }
}

public partial class PlayerInfo
{
    public int playerId;
    public int AbilityButtonUsedIndex012;
    public SlimeController slimeController;
    public Vec2 position, forwardsVector, selfImposedVelocity, externalVelocity;
    public Fix radius;
    public bool isGrounded, isFacingRight;
    public Sprite EntrySprite;
    public Material playerMaterial;
}

public partial class AbilityExitInfo
{
    public Vec2 position, externalVelocity, selfImposedVelocity;
    public Fix radius;
    public bool isFacingRight, isDead;
    public Sprite lastSprite;
}

public interface IAbilityComponent
{
    void OnEnterAbility();
    void ExitAbility(AbilityExitInfo info);
    void OnScaleChanged(Fix scale);
}

public partial class AbilityMonoBehaviour : MonoUpdatable
{
    public Fix Cooldown = Fix.One;
    public bool IsRope;
    protected PlayerInfo playerInfoBase;
    public Fix GetCooldown() { return Cooldown; }
    public PlayerInfo GetPlayerInfo() { return playerInfoBase; }
}

public partial class Ability : AbilityMonoBehaviour
{
    public bool KillPlayersOnContact;
    public Fix Duration = Fix.One / (Fix)2;
    Fix elapsed;
    public void EnterAbility(PlayerInfo info)
    {
        playerInfoBase = info;
        elapsed = Fix.Zero;
        gameObject.SetActive(true);
        Updater.RegisterUpdatable(this);
        foreach (IAbilityComponent part in GetComponents<IAbilityComponent>()) part.OnEnterAbility();
    }
    // An ability with no components of its own to end it ends after its duration, where its owner stands.
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (GetComponents<IAbilityComponent>().Length > 0 || (elapsed += simDeltaTime) < Duration || playerInfoBase == null) return;
        SlimeController owner = playerInfoBase.slimeController;
        PlayerBody body = owner != null ? owner.GetPlayerBody() : null;
        ExitAbility(new AbilityExitInfo { position = body != null ? body.position : playerInfoBase.position, radius = playerInfoBase.radius });
    }
    public void ExitAbility(AbilityExitInfo info)
    {
        foreach (IAbilityComponent part in GetComponents<IAbilityComponent>()) part.ExitAbility(info);
        gameObject.SetActive(false);
        if (playerInfoBase != null && playerInfoBase.slimeController != null) playerInfoBase.slimeController.onExitAbility(info);
    }
}

public partial class InstantAbility : AbilityMonoBehaviour
{
    public UnityEvent funcOnEnter;
    public PlayerInfo playerInfo;
    public void SetCoolDown(Fix cooldown) { Cooldown = cooldown; }
    public void EnterAbility(PlayerInfo info)
    {
        playerInfo = info;
        playerInfoBase = info;
        // Like a transforming ability, the slot's copy wakes on its first use.
        gameObject.SetActive(true);
        if (funcOnEnter != null) funcOnEnter.Invoke();
    }
}

public partial class NullAbility : AbilityMonoBehaviour { }
public partial class Dash : Ability { }
public partial class MachoThrow2 : Ability
{
    public Player player;
    public SpriteRenderer sprite;
    public void OnEnterAbility() { if (player != null && sprite != null) sprite.material = player.Color; }
}

public partial class AbilityReadyIndicator : MonoBehaviour
{
    private SpriteRenderer spriteRen;
    Sprite primary;
    public SpriteRenderer GetSpriteRen() { return spriteRen; }
    public Sprite GetPrimarySprite() { return primary; }
    public void SetSprite(Sprite sprite, bool primarySprite)
    {
        if (spriteRen == null) spriteRen = GetComponent<SpriteRenderer>();
        if (primarySprite) primary = sprite;
        if (spriteRen != null) spriteRen.sprite = sprite;
    }
    public void UpdateOverriden(bool overriden) { if (spriteRen != null && overriden) spriteRen.sprite = primary; }
    public void ResetAnimation() { if (spriteRen != null) spriteRen.transform.localScale = Vector3.one; }
}

public partial class SlimeController : MonoUpdatable
{
    public int playerNumber;
    public bool isAbilitylessClone, HasSpawned, suppressInput;
    public PlayerPhysics playerPhysics;
    public AbilityReadyIndicator[] AbilityReadyIndicators = new AbilityReadyIndicator[0];
    private List<AbilityMonoBehaviour> abilities = new List<AbilityMonoBehaviour>();
    private Fix[] abilityCooldownTimers = new Fix[3];
    private bool isInAbility;
    [SerializeField] private DynamicAbilityPickup abilityPickupPrefab;
    [SerializeField] private NamedSpriteList abilityIconsFull;
    PlayerBody body;
    PlayerCollision collision;

    public PlayerBody GetPlayerBody() { return body != null ? body : body = GetComponent<PlayerBody>(); }
    public PlayerCollision GetPlayerCollision() { return collision != null ? collision : collision = GetComponent<PlayerCollision>(); }
    public PlayerCollision GetActivePlayerCollision() { return isInAbility ? null : GetPlayerCollision(); }
    public Vec2 GetPos() { return GetPlayerBody() != null ? GetPlayerBody().position : Vec2.zero; }
    public SpriteRenderer GetPlayerSprite() { return GetComponentInChildren<SpriteRenderer>(true); }
    public Material GetPlayerMaterial()
    {
        Player player = PlayerHandler.Get().GetPlayer(playerNumber);
        return player != null ? player.Color : null;
    }
    public bool isAbilityReady(int index)
    {
        return index >= 0 && index < abilities.Count && abilityCooldownTimers[index] >= abilities[index].GetCooldown();
    }
    public bool isAbilityCastable(int index)
    {
        return !isInAbility && HasSpawned && isAbilityReady(index);
    }
    public void EnterAbility(int index)
    {
        if (!isAbilityCastable(index)) return;
        AbilityMonoBehaviour ability = abilities[index];
        abilityCooldownTimers[index] = Fix.Zero;
        PlayerInfo info = new PlayerInfo { playerId = playerNumber, AbilityButtonUsedIndex012 = index, slimeController = this, position = GetPos() };
        if (GetPlayerBody() != null) { info.selfImposedVelocity = GetPlayerBody().selfImposedVelocity; info.externalVelocity = GetPlayerBody().externalVelocity; }
        if (GetPlayerSprite() != null) { info.EntrySprite = GetPlayerSprite().sprite; info.playerMaterial = GetPlayerMaterial(); }
        if (playerPhysics != null) { info.radius = playerPhysics.radius; info.isGrounded = playerPhysics.IsGrounded(); }
        Ability transformed = ability as Ability;
        if (transformed != null)
        {
            isInAbility = true;
            transformed.EnterAbility(info);
        }
        else
        {
            InstantAbility instant = ability as InstantAbility;
            if (instant != null) instant.EnterAbility(info);
        }
    }
    public void onExitAbility(AbilityExitInfo info)
    {
        isInAbility = false;
        if (GetPlayerBody() != null) { GetPlayerBody().position = info.position; GetPlayerBody().externalVelocity = info.externalVelocity; }
        if (info.isDead && GetPlayerCollision() != null)
            GetPlayerCollision().killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, false, true, CauseOfDeath.Other);
    }
    public void AddAdditionalAbility(int index, Sprite icon, GameObject abilityPrefab)
    {
        Player player = PlayerHandler.Get().GetPlayer(playerNumber);
        GameObject instance = abilityPrefab != null ? Instantiate(abilityPrefab, transform, false) : null;
        if (instance != null) instance.SetActive(false);
        AbilityMonoBehaviour ability = instance != null ? instance.GetComponent<AbilityMonoBehaviour>() : null;
        if (index < abilities.Count) abilities[index] = ability; else abilities.Add(ability);
        if (player != null)
        {
            if (index < player.CurrentAbilities.Count) player.CurrentAbilities[index] = abilityPrefab; else player.CurrentAbilities.Add(abilityPrefab);
            if (index < player.AbilityIcons.Count) player.AbilityIcons[index] = icon; else player.AbilityIcons.Add(icon);
        }
        if (index < AbilityReadyIndicators.Length && AbilityReadyIndicators[index] != null) AbilityReadyIndicators[index].SetSprite(icon, true);
    }
    internal void EquipPickups(NamedSpriteList catalogue)
    {
        abilityPickupPrefab = DynamicAbilityPickup.Template();
        abilityIconsFull = catalogue;
    }
    public void DropAbilities()
    {
        if (abilityPickupPrefab == null || abilityIconsFull == null) return;
        Player player = PlayerHandler.Get().GetPlayer(playerNumber);
        if (player == null) return;
        for (int i = 0; i < player.CurrentAbilities.Count; i++)
        {
            foreach (NamedSprite entry in abilityIconsFull.sprites)
            {
                if (entry.associatedGameObject != player.CurrentAbilities[i]) continue;
                DynamicAbilityPickup pickup = FixTransform.InstantiateFixed(abilityPickupPrefab, GetPos(), Fix.Zero);
                pickup.InitPickup(entry.associatedGameObject, entry.sprite, Vec2.up);
                break;
            }
        }
    }
    public void PrepareToRevive(Vec2 position)
    {
        HasSpawned = false;
        if (GetPlayerBody() != null) GetPlayerBody().position = position;
    }
    public void ReSpawn(Vec2 position)
    {
        gameObject.SetActive(true);
        HasSpawned = true;
        isInAbility = false;
        if (GetPlayerBody() != null) { GetPlayerBody().position = position; GetPlayerBody().externalVelocity = Vec2.zero; GetPlayerBody().selfImposedVelocity = Vec2.zero; }
        Player player = PlayerHandler.Get().GetPlayer(playerNumber);
        if (player != null) player.IsAlive = true;
    }
    public override void UpdateSim(Fix simDeltaTime)
    {
        for (int i = 0; i < abilityCooldownTimers.Length; i++) abilityCooldownTimers[i] += simDeltaTime;
        Player player = PlayerHandler.Get().GetPlayer(playerNumber);
        if (player == null || suppressInput || player.ignoreAllInputs) return;
        for (int i = 0; i < 3; i++) if (player.AbilityButtonIsDown(i)) EnterAbility(i);
        if (playerPhysics != null && !isInAbility) playerPhysics.Move(player.InputVector(), simDeltaTime, player.InputVector().y > Fix.Zero);
        if (player.Position != GetPos()) player.Position = GetPos();
    }
}

public partial class PlayerBody : MonoUpdatable
{
    public Vec2 position, selfImposedVelocity, externalVelocity, extraSwingForce;
    public Fix rotation;
    public Rope ropeBody;
    public Vec2 Velocity { get { return selfImposedVelocity + externalVelocity; } }
    public void AddForce(Vec2 force) { externalVelocity += force; }
}

public partial class Rope : MonoBehaviour
{
    // The points the rope runs through, from its anchor to the body hanging on it.
    public List<Vec2> points = new List<Vec2>();

    public void Cut() { Destroy(gameObject); }
}

public partial class PlayerPhysics : MonoUpdatable
{
    public Fix radius = Fix.One / (Fix)2;
    public Fix Speed = (Fix)20, jumpStrength = (Fix)40;
    // Each step gravity adds gravity_accel to the fall speed, less a drag of gravity_accel / gravity_maxFallSpeed of it: a fall settles just under gravity_maxFallSpeed.
    public Fix gravity_modifier = Fix.One, gravity_accel = Fix.One, gravity_maxFallSpeed = (Fix)60;
    // Speed gained a second toward the input, speed lost a second without input, and the share of both in the air and on ice.
    public Fix acceleration = (Fix)400, braking = (Fix)400, airControl = Fix.One / (Fix)2, iceControl = Fix.One / (Fix)8;
    public Fix inverseMass01 = Fix.One;
    public Fix LocalPlatformPos;
    public Fix groundedSpeed { get; private set; }
    StickyRoundedRectangle ground;
    void Awake() { Updater.RegisterUpdatable(this); }
    public PlayerBody GetPlayerBody() { return GetComponent<PlayerBody>(); }
    public bool IsGrounded() { return ground != null; }
    public StickyRoundedRectangle getAttachedGround() { return ground; }
    public void UnGround(bool keepVelocity, bool jumped) { ground = null; groundedSpeed = Fix.Zero; }
    public void AddForce(Vec2 force) { PlayerBody body = GetPlayerBody(); if (body != null) body.externalVelocity += force * inverseMass01; }
    public void AddGravityFactor(Fix simDeltaTime)
    {
        PlayerBody body = GetPlayerBody();
        if (body == null || IsGrounded()) return;
        Fix pull = gravity_accel * gravity_modifier, fall = body.selfImposedVelocity.y - pull;
        body.selfImposedVelocity = new Vec2(body.selfImposedVelocity.x, fall - fall * (pull / gravity_maxFallSpeed));
    }
    Fix Accelerate(Fix current, Fix target, Fix simDeltaTime)
    {
        Fix step = (target == Fix.Zero ? braking : acceleration) * (!IsGrounded() ? airControl : ground.isIcePlatform ? iceControl : Fix.One) * simDeltaTime;
        return target > current ? Fix.Min(target, current + step) : Fix.Max(target, current - step);
    }
    // The input's part: walking and jumping. The body moves in the step that follows.
    public void Move(Vec2 input, Fix simDeltaTime, bool jump)
    {
        PlayerBody body = GetPlayerBody();
        if (body == null) return;
        body.selfImposedVelocity = new Vec2(Accelerate(body.selfImposedVelocity.x, input.x * Speed, simDeltaTime), body.selfImposedVelocity.y);
        if (IsGrounded()) groundedSpeed = body.selfImposedVelocity.x;
        if (jump && IsGrounded()) { UnGround(true, true); body.selfImposedVelocity = new Vec2(body.selfImposedVelocity.x, jumpStrength); }
    }
    // Each tick the body falls, moves, lands on the platform below it, and takes its collider along.
    public override void UpdateSim(Fix simDeltaTime)
    {
        PlayerBody body = GetPlayerBody();
        if (body == null) return;
        AddGravityFactor(simDeltaTime);
        Vec2 step = body.Velocity * simDeltaTime;
        ground = null;
        if (step.y <= Fix.Zero)
        {
            RaycastInformation hit = DetPhysics.Get().RaycastToClosestRoundedRect(body.position, -Vec2.up, radius - step.y);
            if (hit.HitSomething() && hit.pp.fixTrans != null) ground = hit.pp.fixTrans.GetComponent<StickyRoundedRectangle>();
            if (ground != null)
            {
                step = new Vec2(step.x, hit.nearPos.y + radius - body.position.y);
                body.selfImposedVelocity = new Vec2(body.selfImposedVelocity.x, Fix.Zero);
                // The ground's grip slows a knockback's sideways speed as it slows a walk, and a moving surface carries the body along it.
                body.externalVelocity = new Vec2(Accelerate(body.externalVelocity.x, Fix.Zero, simDeltaTime), Fix.Zero);
                step += ground.forwardsDirection(body) * (ground.externalForceAlongSurface(body) * simDeltaTime);
                LocalPlatformPos = body.position.x - hit.pp.fixTrans.position.x;
            }
        }
        body.position = body.position + step;
        FixTransform anchor = GetComponent<FixTransform>();
        if (anchor != null) anchor.position = body.position;
        DPhysicsCollider shape = GetComponent<DPhysicsCollider>();
        if (shape != null) shape.position = body.position;
        if (!SceneBounds.IsInSceneBounds(body.position) || body.position.y < SceneBounds.WaterHeight)
        {
            PlayerCollision collision = GetComponent<PlayerCollision>();
            if (collision != null) collision.killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, false, false, CauseOfDeath.BlastZone);
        }
    }
}

// Hears its body's contacts: each one goes through KillPlayerOnCollision.
public partial class PlayerCollision : MonoBehaviour, ICollisionCallback
{
    public bool IsInvulnerable;
    void Awake() { DPhysicsCollider shape = GetComponent<DPhysicsCollider>(); if (shape != null) shape.RegisterCollisionCallback(this); }
    void ICollisionCallback.OnCollide(CollisionInformation collision) { KillPlayerOnCollision(collision); }
    public bool killPlayer(int idOfKiller, bool isPlayerClone, bool forceKill, CauseOfDeath causeOfDeath)
    {
        if (IsInvulnerable && !forceKill) return false;
        SlimeController slime = GetComponent<SlimeController>();
        if (slime == null) return false;
        Player player = PlayerHandler.Get().GetPlayer(slime.playerNumber);
        if (player == null || !player.IsAlive) return false;
        // A used Revive gives one extra life: the slime comes back at its spawn position and the life is spent.
        if (player.ExtraLife == ReviveStatus.ExtraLifeUsed && !slime.isAbilitylessClone)
        {
            player.ExtraLife = ReviveStatus.NotActivated;
            slime.PrepareToRevive(player.SpawnPosition);
            slime.ReSpawn(player.SpawnPosition);
            return true;
        }
        if (!slime.isAbilitylessClone) { player.IsAlive = false; slime.DropAbilities(); }
        slime.HasSpawned = false;
        slime.gameObject.SetActive(false);
        return true;
    }
    // A shot kills the player it touches, unless the player fired it and it may not hurt its owner; so does another
    // player's form that kills on contact. Other contacts are harmless.
    public bool KillPlayerOnCollision(CollisionInformation collision)
    {
        Projectile shot = collision.colliderPP.fixTrans != null ? collision.colliderPP.fixTrans.GetComponent<Projectile>() : null;
        Ability form = collision.colliderPP.fixTrans != null ? collision.colliderPP.fixTrans.GetComponent<Ability>() : null;
        SlimeController slime = GetComponent<SlimeController>();
        PlayerInfo owner = form != null && form.KillPlayersOnContact ? form.GetPlayerInfo() : null;
        if (owner != null && slime != null && owner.playerId != slime.playerNumber) return killPlayer(owner.playerId, false, false, CauseOfDeath.Other);
        if (shot == null || slime == null || (shot.ownerId == slime.playerNumber && !shot.canHurtOwner)) return false;
        return killPlayer(shot.ownerId, false, false, CauseOfDeath.Other);
    }
    public SlimeController SpawnClone(Player player, SlimeController original, Vec2 position)
    {
        SlimeController clone = FixTransform.InstantiateFixed(original, position, Fix.Zero);
        SpriteRenderer sprite = clone.GetPlayerSprite();
        if (sprite != null) sprite.material = player.Color;
        return clone;
    }
    public SlimeController SpawnAbilityLessClone(Player player, SlimeController original, Vec2 position)
    {
        SlimeController clone = FixTransform.InstantiateFixed(original, position, Fix.Zero);
        clone.isAbilitylessClone = true;
        SpriteRenderer sprite = clone.GetPlayerSprite();
        if (sprite != null) sprite.material = player.Color;
        return clone;
    }
}

public partial class Projectile : MonoUpdatable
{
    public bool IgnitesExplosives, canHurtOwner;
    public int ownerId;
    public void SetPlayerId(int id) { ownerId = id; }
}

public partial class Beam : MonoUpdatable
{
    private PlayerInfo playerInfo;
    private DetPhysics.BeamColors playerBeamColor;
    private SpriteRenderer preGlowRen, preGlowRen_refl;
    public void calcPlayerBeamColor()
    {
        Player player = playerInfo != null ? PlayerHandler.Get().GetPlayer(playerInfo.playerId) : null;
        Color red = player != null && player.Color != null ? player.Color.GetColor("_Color") : UnityEngine.Color.red;
        playerBeamColor = new DetPhysics.BeamColors { white = UnityEngine.Color.white, yellow = UnityEngine.Color.Lerp(red, UnityEngine.Color.white, 0.48f), orange = UnityEngine.Color.Lerp(red, UnityEngine.Color.white, 0.2f), red = red };
        if (preGlowRen != null) preGlowRen.color = playerBeamColor.red;
        if (preGlowRen_refl != null) preGlowRen_refl.color = playerBeamColor.red;
    }
}

public partial class RevivePositionIndicator : MonoBehaviour
{
    public SpriteRenderer sprite;
    public void SetPlayerId(int id)
    {
        Player player = PlayerHandler.Get().GetPlayer(id);
        if (player != null && sprite != null) sprite.material = player.Color;
    }
}

public partial class ReviveEffect : MonoBehaviour
{
    public int playerId;
    public Material GetPlayerMaterial() { Player player = PlayerHandler.Get().GetPlayer(playerId); return player != null ? player.Color : null; }
}

public partial class TimeStop : MonoBehaviour
{
    public int playerId;
    public Material GetPlayerMaterial() { Player player = PlayerHandler.Get().GetPlayer(playerId); return player != null ? player.Color : null; }
}

public partial class SlimeTrailHandler : MonoBehaviour
{
    public void Start()
    {
        SlimeController slime = GetComponentInParent<SlimeController>();
        SpriteRenderer sprite = GetComponent<SpriteRenderer>();
        if (slime != null && sprite != null) sprite.material = slime.GetPlayerMaterial();
    }
}
