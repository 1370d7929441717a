// Stand-in for GTFO's items, gear and data blocks (Assembly-CSharp: Item, Gear, GameData): plain state
// holders that a level (the host, or a test) fills; the class-ammo reads look up the owner's backpack.
using Player;
using UnityEngine;

public enum eResourceContainerSpawnType
{
    Health, Ammo, ToolRefill, Disinfection, ConsumableAmmo, ResourceSmall, ResourceMedium, ResourceLarge, KeyCard, GearArtifact
}

public class Item : MonoBehaviour
{
    public string PublicName;
    public string ArchetypeName;
    public GameData.ItemDataBlock ItemDataBlock;
}

public class ItemEquippable : Item
{
    public int Clip;
    public int ClipSize;
    public bool IsReloading;
    public GameData.ArchetypeDataBlock ArchetypeData;

    public int GetCurrentClip() => Clip;
    public int GetMaxClip() => ClipSize;

    /// <summary>Class ammo in the player's pack, in whole uses.</summary>
    public int GetClassAmmoInPackAbs(SNetwork.SNet_Player player) => ClassAmmo(player)?.BulletsInPack ?? 0;
    public int GetClassAmmoMaxCap(SNetwork.SNet_Player player) => ClassAmmo(player)?.BulletsMaxCap ?? 0;

    private static InventorySlotAmmo ClassAmmo(SNetwork.SNet_Player player)
        => PlayerBackpackManager.GetBackpack(player)?.AmmoStorage?.GetInventorySlotAmmo(AmmoType.Class);
}

public class SentryGunFirstPerson : ItemEquippable { }

public class MineDeployerInstance : ItemEquippable { }

/// <summary>A sentry placed in the level; its ammo is in ammo units, CostOfBullet per round.</summary>
public class SentryGunInstance : Item
{
    public PlayerAgent Owner;
    public float Ammo;
    public float AmmoMaxCap;
    public float CostOfBullet;
    public bool m_isFiring;

    public int GetCurrentClip() => CostOfBullet > 0f ? Mathf.FloorToInt(Ammo / CostOfBullet) : 0;
    public float GetCurrentClipRel() => AmmoMaxCap > 0f ? Ammo / AmmoMaxCap : 0f;
}

namespace Gear
{
    public enum eMeleeWeaponState
    {
        None, Idle,
        ChargeCharge1, ChargeCharge2, ChargeCharge3, ChargeStartSpECharging, ChargeSpECharging, ChargeSpECharged
    }

    public class EnemyScanner : ItemEquippable
    {
        /// <summary>Seconds a tagging pass takes.</summary>
        public static float TagDuration = 3f;

        public bool m_tagging;
        public bool m_recharging;
        public float m_tagStartTime;
        public float m_lockTimer;
        public float m_scanTimer;
        public float m_scanDelay;
        public float m_rechargeStartTime;
        public float m_rechargeDuration;
    }

    public class MWS_Base : Il2CppSystem.Object { }

    public class MWS_ChargeUp : MWS_Base
    {
        public float m_maxDamageTime;
        public float m_elapsed;
        public float m_animTimeRel;
    }

    public class MeleeWeaponFirstPerson : ItemEquippable
    {
        public eMeleeWeaponState CurrentStateName;
        public MWS_Base CurrentState;
    }

    public class ResourcePackFirstPerson : ItemEquippable
    {
        public eResourceContainerSpawnType m_packType;
    }
}

namespace GameData
{
    public class GameDataBlockBase<T> : Il2CppSystem.Object
    {
        public static Il2CppSystem.Collections.Generic.Dictionary<uint, T> s_blockByID = new Il2CppSystem.Collections.Generic.Dictionary<uint, T>();

        public string name;

        public string GetName() => name;
    }

    public class ItemDataBlock : GameDataBlockBase<ItemDataBlock>
    {
        public string publicName;
    }

    public class ArchetypeDataBlock : GameDataBlockBase<ArchetypeDataBlock>
    {
        public float CostOfBullet;
        public int DefaultClipSize;
        public float Sentry_DetectionMaxRange;
        public float Sentry_DetectionMaxAngle;

        /// <summary>Ammo a sentry of this archetype spends per round; the flag does not change it here.</summary>
        public float GetSentryCostOfBullet(bool forOwner) => CostOfBullet;
    }
}
