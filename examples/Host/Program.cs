// A host example: loads the plug-in as BepInEx does, then plays each weapon's cycle as the game does.
using BepInEx;
using BepInEx.Bootstrap;
using ConditionalConfigSync;
using UnityEngine;

// Passing --no-configsync runs the plug-in as if ConditionalConfigSync were absent, so the loop
// below shows what it registers in each case.
if (!args.Contains("--no-configsync"))
{
    // Only the presence of this key is used, so the empty PluginInfo value is enough.
    Chainloader.PluginInfos["_shudnal.ConditionalConfigSync"] = new PluginInfo();
}
// AddComponent runs the plug-in's Awake straight away, so its settings and any ConfigSync exist
// before the next loop reads them.
new GameObject().AddComponent<KeepLoaded.KeepLoaded>();
// The tests expect one instance when the sync key is present; a run without the key adds none.
foreach (ConfigSync sync in ConfigSync.Instances)
{
    Console.WriteLine($"ConfigSync {sync.Name}: locking entry \"{sync.LockingConfigEntry.Definition.Key}\"");
    foreach (var (entry, mode) in sync.Entries)
    {
        Console.WriteLine($"ConfigSync {sync.Name}: \"{entry.Definition.Key}\" is {mode}");
    }
}

// Only the local player is expected to keep weapons loaded, so the same Player is also set as
// Player.m_localPlayer.
Player player = Player.m_localPlayer = new GameObject().AddComponent<Player>();
GameObject grapplingPoint = new GameObject();
grapplingPoint.AddComponent<GrapplingPoint>();
GameObject grapplingShot = new GameObject();
// A hook is recognised by its projectile spawning a GrapplingPoint on hit. The third weapon is
// recognised by its name alone.
grapplingShot.AddComponent<Projectile>().m_spawnOnHit = grapplingPoint;

foreach (ItemDrop.ItemData weapon in new[] { Weapon("Crossbow", null), Weapon("Hook", grapplingShot), Weapon("Grappling hook", null) })
{
    string name = weapon.m_shared.m_name;
    player.UpdateWeaponLoading(weapon, 0.02f);
    player.SetWeaponLoaded(weapon);
    Console.WriteLine($"{name}: taken out and loaded");
    PutAwayAndTakeOut(weapon);
    // A shot clears the loaded state, so the later take-out should start a reload.
    player.ResetLoadedWeapon();
    Console.WriteLine($"{name}: fired");
    PutAwayAndTakeOut(weapon);
}

void PutAwayAndTakeOut(ItemDrop.ItemData weapon)
{
    player.UnequipItem(weapon);
    Console.WriteLine($"{weapon.m_shared.m_name}: put away");
    player.UpdateWeaponLoading(weapon, 0.02f);
    // Loaded is checked first: a weapon that comes back loaded is not also expected to be
    // reloading.
    string state = player.IsWeaponLoaded(weapon) ? "came back loaded" : player.IsReloading() ? "a reload started" : "not loaded";
    Console.WriteLine($"{weapon.m_shared.m_name}: taken out again, {state}");
}

static ItemDrop.ItemData Weapon(string name, GameObject projectile)
{
    Attack attack = new Attack { m_requiresReload = true, m_attackProjectile = projectile };
    return new ItemDrop.ItemData { m_shared = new ItemDrop.SharedData { m_name = name, m_attack = attack } };
}
