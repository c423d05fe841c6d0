/*
 * Tests the KeepLoaded plug-in by driving the stub Player's weapon calls in the order the game
 * makes them: take out and load, fire or put away, take out again. Each test then reads
 * IsWeaponLoaded, IsReloading and a flag in the item's custom data. The plug-in is loaded once
 * into a static field with ConditionalConfigSync marked present, and one test replaces it with a
 * load that has no sync. Its two settings are shared by all tests, so the constructor turns both
 * back on. Each test instance makes a new local player.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConditionalConfigSync;
using UnityEngine;
using Xunit;

// The patches, the local player and the settings are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KeepLoaded.Tests
{
    public class KeepLoadedTests
    {
        /// <summary>
        /// Key the tests look for in m_customData. It is expected only while the local player's
        /// loaded weapon is put away with its setting on.
        /// </summary>
        private const string Flag = "KeepLoaded_Loaded";
        /// <summary>
        /// The stub's UpdateWeaponLoading ignores dt, so this value only stands for one frame.
        /// </summary>
        private const float Frame = 0.02f;

        /// <summary>
        /// Static, so the plug-in and its single ConfigSync are created once for the whole run.
        /// </summary>
        private static KeepLoaded plugin = Load(withConfigSync: true);
        private readonly Player player = Player.m_localPlayer = new GameObject().AddComponent<Player>();

        public KeepLoadedTests()
        {
            // A test that turned a setting off would otherwise leave it off for the next one.
            Setting("KeepCrossbowLoaded").Value = true;
            Setting("KeepGrapplingHookLoaded").Value = true;
        }

        [Fact]
        public void LoadedCrossbowPutAwayComesBackLoadedWithNoReload()
        {
            Assert.True(ComesBackLoaded(Weapon("Crossbow")));
        }

        [Fact]
        public void FiredCrossbowNeedsAReload()
        {
            ItemDrop.ItemData crossbow = Weapon("Crossbow");
            TakeOutAndLoad(crossbow);
            player.ResetLoadedWeapon();
            // The shot came first, so nothing is loaded at put-away and no flag is expected.
            player.UnequipItem(crossbow);
            player.UpdateWeaponLoading(crossbow, Frame);
            Assert.False(player.IsWeaponLoaded(crossbow));
            Assert.True(player.IsReloading());
        }

        [Fact]
        public void EachWeaponKindFollowsItsOwnSetting()
        {
            GameObject grapplingPoint = new GameObject();
            grapplingPoint.AddComponent<GrapplingPoint>();
            GameObject grapplingShot = new GameObject();
            // A hook is recognised by its projectile spawning a GrapplingPoint. The item named
            // "Grappling hook" has no projectile and is expected to follow the same setting.
            grapplingShot.AddComponent<Projectile>().m_spawnOnHit = grapplingPoint;
            ItemDrop.ItemData crossbow = Weapon("Crossbow");
            ItemDrop.ItemData hook = Weapon("Hook", grapplingShot);
            ItemDrop.ItemData namedHook = Weapon("Grappling hook");

            TakeOutAndLoad(crossbow);
            // Turned off after loading but before put-away, so the setting is read when the weapon
            // is put away.
            Setting("KeepCrossbowLoaded").Value = false;
            player.UnequipItem(crossbow);
            Assert.False(crossbow.m_customData.ContainsKey(Flag));
            player.UpdateWeaponLoading(crossbow, Frame);
            Assert.True(player.IsReloading());
            Assert.True(ComesBackLoaded(hook));
            Assert.True(ComesBackLoaded(namedHook));

            Setting("KeepCrossbowLoaded").Value = true;
            Setting("KeepGrapplingHookLoaded").Value = false;
            Assert.True(ComesBackLoaded(crossbow));
            Assert.False(ComesBackLoaded(hook));
            Assert.False(ComesBackLoaded(namedHook));
        }

        [Fact]
        public void WithConfigSyncBothSettingsAreServerControlledAndLocked()
        {
            ConfigSync sync = Assert.Single(ConfigSync.Instances);
            Assert.Equal(KeepLoaded.Version, sync.MinimumRequiredVersion);
            Assert.Equal("Lock Configuration", sync.LockingConfigEntry.Definition.Key);
            // Compared as a sequence, so the settings must appear in the order they were added.
            Assert.Equal(new[] { "KeepCrossbowLoaded ServerWins", "KeepGrapplingHookLoaded ServerWins" },
                sync.Entries.Select(e => e.Key.Definition.Key + " " + e.Value));
        }

        [Fact]
        public void WithoutConfigSyncNothingIsRegisteredAndWeaponsStillStayLoaded()
        {
            // Replaces the static plug-in, so later Setting calls bind against the new instance's
            // Config.
            plugin = Load(withConfigSync: false);
            // Still one, so a load without the sync key must register no new ConfigSync.
            Assert.Single(ConfigSync.Instances);
            Assert.True(ComesBackLoaded(Weapon("Crossbow")));
        }

        [Fact]
        public void AnotherPlayersWeaponIsNeverFlaggedOrRestored()
        {
            // Not assigned to m_localPlayer, so this player stands for someone else.
            Player other = new GameObject().AddComponent<Player>();
            ItemDrop.ItemData crossbow = Weapon("Crossbow");
            other.SetWeaponLoaded(crossbow);
            Assert.False(crossbow.m_customData.ContainsKey(Flag));

            // Set by hand to show that the flag alone does not make another player's weapon loaded
            // again.
            crossbow.m_customData[Flag] = "1";
            other.ResetLoadedWeapon();
            other.UpdateWeaponLoading(crossbow, Frame);
            Assert.False(other.IsWeaponLoaded(crossbow));
        }

        [Fact]
        public void ItemWithNoReloadSharedDataOrAttackIsNeverFlagged()
        {
            ItemDrop.ItemData sword = Weapon("Sword");
            sword.m_shared.m_attack.m_requiresReload = false;
            ItemDrop.ItemData club = new ItemDrop.ItemData { m_shared = new ItemDrop.SharedData { m_name = "Club" } };
            // These items have no reload, no SharedData, or SharedData with no Attack. Setting any
            // of them loaded must neither flag nor throw.
            foreach (ItemDrop.ItemData item in new[] { sword, new ItemDrop.ItemData(), club })
            {
                player.SetWeaponLoaded(item);
                Assert.False(item.m_customData.ContainsKey(Flag));
            }
        }

        [Fact]
        public void ResetWhilePuttingAwayKeepsTheFlagAndOneAfterClearsIt()
        {
            ItemDrop.ItemData crossbow = Weapon("Crossbow");
            Assert.True(ComesBackLoaded(crossbow));
            // UnequipItem inside ComesBackLoaded already reset the weapon while putting it away.
            // Only this later reset is expected to drop the flag.
            player.ResetLoadedWeapon();
            Assert.False(crossbow.m_customData.ContainsKey(Flag));
        }

        private static KeepLoaded Load(bool withConfigSync)
        {
            Chainloader.PluginInfos.Clear();
            // Clearing first keeps a key left by an earlier load from leaking into a load without
            // sync.
            if (withConfigSync) Chainloader.PluginInfos["_shudnal.ConditionalConfigSync"] = new PluginInfo();
            return new GameObject().AddComponent<KeepLoaded>();
        }

        /// <summary>
        /// Bind returns the existing entry when this section and key are already bound, so the
        /// default is used only for a new key.
        /// </summary>
        private static ConfigEntry<bool> Setting(string key) => plugin.Config.Bind("General", key, true, "");

        private static ItemDrop.ItemData Weapon(string name, GameObject projectile = null)
        {
            Attack attack = new Attack { m_requiresReload = true, m_attackProjectile = projectile };
            return new ItemDrop.ItemData { m_shared = new ItemDrop.SharedData { m_name = name, m_attack = attack } };
        }

        private void TakeOutAndLoad(ItemDrop.ItemData weapon)
        {
            // The weapon is not loaded yet, so this update marks it as reloading, as the game does
            // before a load finishes.
            player.UpdateWeaponLoading(weapon, Frame);
            player.SetWeaponLoaded(weapon);
        }

        // Loads the weapon, puts it away and takes it out again, as the game does.
        private bool ComesBackLoaded(ItemDrop.ItemData weapon)
        {
            TakeOutAndLoad(weapon);
            player.UnequipItem(weapon);
            player.UpdateWeaponLoading(weapon, Frame);
            // The stub clears m_reloading only in its private CancelReloadAction. A true result
            // therefore also needs that call to have run.
            return player.IsWeaponLoaded(weapon) && !player.IsReloading();
        }
    }
}
