/*
 * Keeps reload-requiring weapons loaded after they are put away by marking each loaded item with a
 * key in its custom data. Harmony patches on the player drive the flag: loading the weapon sets
 * it, a reset clears it unless the reset happens during an unequip, and the per-update loading
 * check restores the loaded state for a flagged item instead of starting a reload. Two settings
 * choose separately whether crossbows and grappling hooks are kept loaded. When the optional
 * ConditionalConfigSync plugin is installed, those settings are registered with it so a server can
 * control them, and a lock entry is registered too.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;

namespace KeepLoaded
{
    /// <summary>
    /// The soft dependency lets the plugin load with or without ConditionalConfigSync; Awake checks
    /// for it at runtime.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class KeepLoaded : BaseUnityPlugin
    {
        public const string Guid = "com.drabevex.keeploaded";
        public const string Name = "Keep Loaded";
        public const string Version = "1.0.1";

        /// <summary>
        /// Both the dependency attribute and the Chainloader lookup use this GUID, so it must match
        /// the one ConditionalConfigSync registers under.
        /// </summary>
        internal const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";

        internal static ManualLogSource Log;
        /// <summary>
        /// Set once in Awake, and every ConfigSyncCompat call is guarded by it, so the optional
        /// assembly is only used when it is present.
        /// </summary>
        internal static bool ConfigSyncAvailable;

        private static ConfigEntry<bool> ConfigLockedEntry;
        private static ConfigEntry<bool> KeepCrossbowEntry;
        private static ConfigEntry<bool> KeepGrapplingHookEntry;

        /// <summary>
        /// The entry is read on every check, so a value changed locally or by a server sync takes
        /// effect at the next check.
        /// </summary>
        internal static bool KeepCrossbow => KeepCrossbowEntry.Value;
        internal static bool KeepGrapplingHook => KeepGrapplingHookEntry.Value;

        private void Awake()
        {
            Log = Logger;
            ConfigSyncAvailable = Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);

            if (ConfigSyncAvailable)
            {
                // Must run before AddLockingConfigEntry or AddConfigEntry, because both cast the
                // instance stored here.
                ConfigSyncCompat.Initialize(Guid, Name, Version);
            }
            else
            {
                Log.LogInfo("ConditionalConfigSync not found; configuration will not be synced from the server.");
            }

            ConfigLockedEntry = Config.Bind("General", "Lock Configuration", true,
                "If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
            if (ConfigSyncAvailable) ConfigSyncCompat.AddLockingConfigEntry(ConfigLockedEntry);

            KeepCrossbowEntry = BindShared("General", "KeepCrossbowLoaded", true,
                "A loaded crossbow stays loaded when you put it away, until you fire it.");
            KeepGrapplingHookEntry = BindShared("General", "KeepGrapplingHookLoaded", true,
                "A loaded grappling hook stays loaded when you put it away, until you fire it.");

            // Runs last so the config entries already exist before any patched method reads them.
            new Harmony(Guid).PatchAll();
        }

        private ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, description);
            // ServerWins lets server values override the local ones for these entries.
            if (ConfigSyncAvailable) ConfigSyncCompat.AddConfigEntry(entry, serverControlled: true);
            return entry;
        }
    }

    internal static class ConfigSyncCompat
    {
        /// <summary>
        /// Typed as object so this class has no field of a ConfigSync type, which keeps the
        /// optional assembly out of its type loading.
        /// </summary>
        private static object configSync;

        /// <summary>
        /// NoInlining keeps each ConfigSync reference inside its own method. The JIT then resolves
        /// ConditionalConfigSync only when one of these methods is actually called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize(string guid, string name, string version)
        {
            ConfigSync c = new ConfigSync(guid);
            c.DisplayName = name;
            c.CurrentVersion = version;
            c.MinimumRequiredVersion = version;
            c.ModRequired = false;
            c.ModRequirementMode = ModRequirementMode.IfAvailable;
            configSync = c;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry) =>
            ((ConfigSync)configSync).AddLockingConfigEntry(entry);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddConfigEntry<T>(ConfigEntry<T> entry, bool serverControlled) =>
            ((ConfigSync)configSync).AddConfigEntry(entry, serverControlled ? ConfigSyncMode.ServerWins : ConfigSyncMode.ClientOwn);
    }

    /// <summary>
    /// Tracks whether a weapon is loaded via a flag stored in the item's custom data.
    /// </summary>
    internal static class LoadState
    {
        public const string Key = "KeepLoaded_Loaded";
        /// <summary>
        /// True only while the local player's UnequipItem runs. It tells FiredPatch that a reset
        /// comes from putting the weapon away, not from firing.
        /// </summary>
        public static bool Unequipping;

        /// <summary>
        /// The lookup is by name through reflection and may return null, which Restore checks.
        /// </summary>
        private static readonly MethodInfo SetWeaponLoaded = AccessTools.Method(typeof(Player), "SetWeaponLoaded");
        private static readonly MethodInfo CancelReloadAction = AccessTools.Method(typeof(Player), "CancelReloadAction");

        public static bool RequiresReload(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_attack != null
                && item.m_shared.m_attack.m_requiresReload;
        }

        // True for items whose projectile spawns a grappling point, or whose name mentions a grappling hook.
        public static bool IsGrapplingHook(ItemDrop.ItemData item)
        {
            // Any exception while inspecting the projectile is swallowed, and the name test below
            // decides.
            try
            {
                GameObject proj = item.m_shared.m_attack.m_attackProjectile;
                if (proj != null)
                {
                    Projectile p = proj.GetComponent<Projectile>();
                    if (p != null && p.m_spawnOnHit != null
                        && p.m_spawnOnHit.GetComponent<GrapplingPoint>() != null)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            string name = item.m_shared.m_name;
            // Case-insensitive substring match, so a name like "Grappling Hook" counts and
            // "Crossbow" does not.
            return name != null && name.IndexOf("grapp", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // True when this weapon should be kept loaded, split by type.
        public static bool Enabled(ItemDrop.ItemData item)
        {
            // Weapons without m_requiresReload are never kept loaded, whatever the settings.
            if (!RequiresReload(item)) return false;
            // For example, a hook with KeepGrapplingHookLoaded off returns false even if
            // KeepCrossbowLoaded is on.
            return IsGrapplingHook(item) ? KeepLoaded.KeepGrapplingHook : KeepLoaded.KeepCrossbow;
        }

        public static bool IsFlagged(ItemDrop.ItemData item)
        {
            // Only the key's presence matters; the stored value "1" is never read.
            return item != null && item.m_customData != null && item.m_customData.ContainsKey(Key);
        }

        public static void SetFlag(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null) item.m_customData[Key] = "1";
        }

        public static void ClearFlag(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null) item.m_customData.Remove(Key);
        }

        // Restore the weapon's loaded state.
        public static void Restore(Player player, ItemDrop.ItemData item)
        {
            if (SetWeaponLoaded == null)
            {
                KeepLoaded.Log.LogWarning("Could not find Player.SetWeaponLoaded - cannot restore loaded state.");
                return;
            }
            // Cancel any pending reload action before marking the weapon loaded.
            if (CancelReloadAction != null) CancelReloadAction.Invoke(player, null);
            // This call also runs WeaponLoadedPatch's postfix, which sets the flag again.
            SetWeaponLoaded.Invoke(player, new object[] { item });
        }
    }

    [HarmonyPatch(typeof(Player), "SetWeaponLoaded")]
    internal static class WeaponLoadedPatch
    {
        // Mark the weapon when the game loads it - including our own restore below.
        private static void Postfix(Player __instance, ItemDrop.ItemData __0)
        {
            // Only the local player's weapons are tracked; other players are ignored.
            if (__0 == null || __instance != Player.m_localPlayer) return;
            if (LoadState.Enabled(__0)) LoadState.SetFlag(__0);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class UnequipPatch
    {
        // A loaded weapon keeps its flag when it is put away. The flag is only dropped
        // here when keeping this type of weapon loaded is turned off.
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData __0)
        {
            if (__instance != Player.m_localPlayer) return;
            LoadState.Unequipping = true;
            // For example, if a setting is turned off while a flagged weapon is held, putting it
            // away drops the flag, so it reloads normally later.
            if (LoadState.IsFlagged(__0) && !LoadState.Enabled(__0)) LoadState.ClearFlag(__0);
        }

        /// <summary>
        /// A finalizer runs even when UnequipItem throws, so Unequipping cannot stay true and block
        /// FiredPatch.
        /// </summary>
        private static void Finalizer()
        {
            LoadState.Unequipping = false;
        }
    }

    [HarmonyPatch(typeof(Player), "ResetLoadedWeapon")]
    internal static class FiredPatch
    {
        // ResetLoadedWeapon() marks the weapon as no longer loaded, so the flag is cleared
        // here - except while the weapon is being unequipped.
        private static void Prefix(Player __instance, ItemDrop.ItemData ___m_weaponLoaded)
        {
            if (__instance != Player.m_localPlayer || LoadState.Unequipping) return;
            // Clears the flag on the weapon the game currently treats as loaded; ClearFlag does
            // nothing for null.
            LoadState.ClearFlag(___m_weaponLoaded);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateWeaponLoading")]
    internal static class RestorePatch
    {
        // If the flagged item in the player's hand is not currently the loaded one
        // (it was swapped out and back in), restore its loaded state and skip the
        // game's own loading.
        private static bool Prefix(Player __instance, ItemDrop.ItemData __0, ItemDrop.ItemData ___m_weaponLoaded)
        {
            if (__instance != Player.m_localPlayer || __0 == null) return true;
            // The item is already the loaded weapon, so the game's own logic handles it.
            if (___m_weaponLoaded == __0) return true;

            if (!LoadState.Enabled(__0) || !LoadState.IsFlagged(__0)) return true;

            LoadState.Restore(__instance, __0);
            // Returning false skips the original UpdateWeaponLoading for this call, so no reload
            // is started.
            return false;
        }
    }
}
