// Stand-in for GTFO's player types (Assembly-CSharp: Agents, SNetwork, Player, damage and stamina):
// plain state holders that a level (the host, or a test) fills, and the managers that look it up.
using System.Collections.Generic;
using UnityEngine;

namespace Agents
{
    public class Agent : MonoBehaviour
    {
        public bool Alive = true;
        public bool IsLocallyOwned;
    }
}

namespace SNetwork
{
    public class SNet_Player : Il2CppSystem.Object
    {
        public bool IsBot;
    }
}

namespace Player
{
    public enum InventorySlot { None, GearStandard, GearSpecial, GearClass, GearMelee, ResourcePack, Consumable, InLevelCarry }

    public enum AmmoType { None, Standard, Special, Class, ResourcePackRel, CurrentConsumable }

    public class PlayerAgent : Agents.Agent
    {
        public int PlayerSlotIndex;
        public string PlayerName;
        public Dam_PlayerDamageBase Damage;
        public PlayerStamina Stamina;
        public SNetwork.SNet_Player Owner;
    }

    public class PlayerManager : MonoBehaviour
    {
        private static readonly Color[] s_slotColors =
        {
            new Color(0.93f, 0.33f, 0.33f), new Color(0.33f, 0.80f, 0.45f),
            new Color(0.35f, 0.60f, 0.95f), new Color(0.80f, 0.45f, 0.90f),
        };

        /// <summary>The level's manager; null outside a level.</summary>
        public static PlayerManager Current;
        public static Il2CppSystem.Collections.Generic.List<PlayerAgent> PlayerAgentsInLevel = new Il2CppSystem.Collections.Generic.List<PlayerAgent>();

        /// <summary>Slot of the locally owned player in the level, -1 when there is none.</summary>
        public static int GetLocalPlayerSlotIndex()
        {
            if (Current == null) return -1;
            foreach (PlayerAgent a in PlayerAgentsInLevel)
                if (a != null && a.IsLocallyOwned) return a.PlayerSlotIndex;
            return -1;
        }

        /// <summary>One colour per player slot.</summary>
        public static Color GetStaticPlayerColor(int slot) => s_slotColors[((slot % s_slotColors.Length) + s_slotColors.Length) % s_slotColors.Length];
    }

    public class PocketItem : Il2CppSystem.Object
    {
        public uint itemID;
    }

    public class BackpackItem : Il2CppSystem.Object
    {
        public Item Instance;
    }

    public class PlayerBackpack : Il2CppSystem.Object
    {
        public readonly Dictionary<InventorySlot, BackpackItem> Items = new Dictionary<InventorySlot, BackpackItem>();
        public readonly HashSet<InventorySlot> Deployed = new HashSet<InventorySlot>();
        public PlayerAmmoStorage AmmoStorage = new PlayerAmmoStorage();
        public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.List<PocketItem>> PocketItemsGroups =
            new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.List<PocketItem>>();

        /// <summary>Whether the item of that slot is placed in the world (a sentry, say).</summary>
        public bool IsDeployed(InventorySlot slot) => Deployed.Contains(slot);
    }

    public static class PlayerBackpackManager
    {
        public static readonly Dictionary<SNetwork.SNet_Player, PlayerBackpack> Backpacks = new Dictionary<SNetwork.SNet_Player, PlayerBackpack>();

        public static PlayerBackpack GetBackpack(SNetwork.SNet_Player player)
            => player != null && Backpacks.TryGetValue(player, out PlayerBackpack bp) ? bp : null;

        public static PlayerBackpack GetLocalOrSyncBackpack(SNetwork.SNet_Player player) => GetBackpack(player);

        public static BackpackItem GetItem(SNetwork.SNet_Player player, InventorySlot slot)
        {
            PlayerBackpack bp = GetBackpack(player);
            return bp != null && bp.Items.TryGetValue(slot, out BackpackItem item) ? item : null;
        }
    }

    /// <summary>One ammo type in a backpack: ammo and cap in ammo units, bullets cost CostOfBullet each.</summary>
    public class InventorySlotAmmo : Il2CppSystem.Object
    {
        public float AmmoInPack;
        public float AmmoMaxCap;
        public float CostOfBullet = 1f;
        public int BulletClipSize;

        public int BulletsInPack => Bullets(AmmoInPack);
        public int BulletsMaxCap => Bullets(AmmoMaxCap);
        public float BulletsToRelConv => AmmoMaxCap > 0f ? CostOfBullet / AmmoMaxCap : 0f;
        public float RelInPack => AmmoMaxCap > 0f ? AmmoInPack / AmmoMaxCap : 0f;
        public bool IsFull => AmmoInPack >= AmmoMaxCap;

        // Whole bullets; the small margin keeps 0.6 / 0.2 at 3.
        private int Bullets(float ammo) => CostOfBullet > 0f ? Mathf.FloorToInt(ammo / CostOfBullet + 0.0001f) : 0;
    }

    public class PlayerAmmoStorage : Il2CppSystem.Object
    {
        public readonly Dictionary<AmmoType, InventorySlotAmmo> Ammo = new Dictionary<AmmoType, InventorySlotAmmo>();

        /// <summary>Bullets in the clip of each slot's weapon, as synced for the slot.</summary>
        public readonly Dictionary<InventorySlot, float> ClipAmmo = new Dictionary<InventorySlot, float>();

        public static AmmoType GetAmmoTypeFromSlot(InventorySlot slot)
        {
            switch (slot)
            {
                case InventorySlot.GearStandard: return AmmoType.Standard;
                case InventorySlot.GearSpecial: return AmmoType.Special;
                case InventorySlot.GearClass: return AmmoType.Class;
                case InventorySlot.ResourcePack: return AmmoType.ResourcePackRel;
                case InventorySlot.Consumable:
                case InventorySlot.InLevelCarry: return AmmoType.CurrentConsumable;
                default: return AmmoType.None;
            }
        }

        public float GetClipAmmoFromSlot(InventorySlot slot) => ClipAmmo.TryGetValue(slot, out float clip) ? clip : 0f;

        public InventorySlotAmmo GetInventorySlotAmmo(AmmoType type) => Ammo.TryGetValue(type, out InventorySlotAmmo isa) ? isa : null;

        public float GetAmmoInPack(AmmoType type) => GetInventorySlotAmmo(type)?.AmmoInPack ?? 0f;
        public int GetBulletsInPack(AmmoType type) => GetInventorySlotAmmo(type)?.BulletsInPack ?? 0;
        public int GetBulletMaxCap(AmmoType type) => GetInventorySlotAmmo(type)?.BulletsMaxCap ?? 0;
    }
}

public class Dam_PlayerDamageBase : Il2CppSystem.Object
{
    public float Health;
    public float HealthMax;
    public float DamageMax;
    public float Infection;
}

public class PlayerStamina : Il2CppSystem.Object
{
    public static float MaxStamina { get; set; } = 100f;

    public float Stamina;
    public float Tiredness;

    public float StaminaRelative => MaxStamina > 0f ? Stamina / MaxStamina : 0f;
}
