namespace BoplReborn.Abilities;

// The order is CombatBalance.Default's and CombatSound.Pitch's: the values index the pitch table
// and enter the balance hash, so a new kind goes at the end.
internal enum CombatKind
{
    Brake, Ballast, Hammer, Pinball, Rebound, Gyroscope, Orbit, Spring, MomentumLink, Slip,
    Kite, Porcupine, Hinge, Boomerang, TimeAnchor, Eraser, Compass, TimeDebt, Siphon, Hourglass,
    Bolas, Ink, Seal, Mirror, Conveyor, Sawblade, Decoy
}

// The value enters the ability payload hash. The combat catalogue calls a recast "tap twice".
internal enum ActivationMode { InstantCooldown, Hold, Recast, TapTwice = Recast }

// Ready is the zero value: a new lifecycle starts ready.
internal enum AbilityPhase { Ready, Active, Cooling, Disposed, Faulted }

internal enum AbilityEnd { Completed, Released, OwnerDied, SceneUnloaded, RoundEnded, Fault }

// The bound names become config keys ("MenuKey"); the rest are menu-only actions.
internal enum TrainingAction
{
    Menu, Slot, Next, Previous, Restart, Pickup, Hints, Respawn, ResetCooldowns,
    SelectAbility, PlaceTarget, ClearTargets, ClearPickups
}

internal enum TrainingRespawnMode { Standard, Random, LastSafe }

internal interface IAbilityLogic<TContext>
{
    bool CanActivate(TContext context);
    // False finishes the ability at once.
    bool Activate(TContext context, AbilityScope scope);
    // False ends the ability.
    bool Recast(TContext context);
    bool Step(TContext context, long deltaRaw);
    void End(AbilityEnd reason);
}
