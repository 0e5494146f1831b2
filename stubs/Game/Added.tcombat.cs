// Stand-in for the game's ability pickups: a slime drops its abilities when it dies, and a living slime takes a pickup it touches.
using BoplFixedMath;
using UnityEngine;

public partial class DynamicAbilityPickup
{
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

public partial class SlimeController
{
    internal void EquipPickups(NamedSpriteList catalogue)
    {
        abilityPickupPrefab = DynamicAbilityPickup.Template();
        abilityIconsFull = catalogue;
    }
}
