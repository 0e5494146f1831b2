// Stand-in for the game's movement tuning, the arena's ability spawner and its sudden death.
using BoplFixedMath;
using UnityEngine;

public partial class PlayerPhysics
{
    // Speed gained a second toward the input, speed lost a second without input, and the share of both in the air.
    public Fix acceleration = (Fix)400, braking = (Fix)400, airControl = Fix.One / (Fix)2;

    Fix Accelerate(Fix current, Fix target, Fix simDeltaTime)
    {
        Fix step = (target == Fix.Zero ? braking : acceleration) * (IsGrounded() ? Fix.One : airControl) * simDeltaTime;
        return target > current ? Fix.Min(target, current + step) : Fix.Max(target, current - step);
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
