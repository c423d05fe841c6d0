// Stand-in for the game's own classes: only what the plug-in patches or reads, and what a host needs
// to take a weapon out, load it, put it away and fire it.
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (this is Player player && player.IsWeaponLoaded(item)) player.ResetLoadedWeapon();
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private ItemDrop.ItemData m_weaponLoaded;
    private ItemDrop.ItemData m_reloading;

    public bool IsWeaponLoaded(ItemDrop.ItemData weapon) => weapon != null && m_weaponLoaded == weapon;
    public bool IsReloading() => m_reloading != null;

    public void SetWeaponLoaded(ItemDrop.ItemData weapon)
    {
        m_weaponLoaded = weapon;
    }

    // Also what a shot does.
    public void ResetLoadedWeapon()
    {
        m_weaponLoaded = null;
    }

    // Runs each frame for the held weapon.
    public void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon.m_shared.m_attack.m_requiresReload && m_weaponLoaded != weapon) m_reloading = weapon;
    }

    private void CancelReloadAction()
    {
        m_reloading = null;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    }

    public class SharedData
    {
        public string m_name;
        public Attack m_attack;
    }
}

public class Attack
{
    public bool m_requiresReload;
    public GameObject m_attackProjectile;
}

public class Projectile : MonoBehaviour
{
    public GameObject m_spawnOnHit;
}

public class GrapplingPoint : MonoBehaviour
{
}
