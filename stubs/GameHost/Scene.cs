// Stand-in host, the level: a scene file (JSON) of players and their gear, built into the game's
// stand-in managers as GTFO would hold them in a level.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using GameData;
using Gear;
using Player;
using SNetwork;
using SquadUI;
using UnityEngine;

namespace GameHost;

internal sealed class Scene
{
    public int Frames = 60;
    public List<SceneKey> Keys = new();
    public Dictionary<uint, string> Items = new();   // item id -> name in the game's item data
    public List<ScenePlayer> Players = new();

    private static readonly JsonSerializerOptions s_json = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };

    internal static Scene Parse(string json) => JsonSerializer.Deserialize<Scene>(json, s_json);
    internal static Scene Load(string path) => Parse(File.ReadAllText(path));
}

/// <summary>A key held from Frame for Hold frames.</summary>
internal sealed class SceneKey
{
    public string Key;
    public int Frame;
    public int Hold = 1;
}

internal sealed class ScenePlayer
{
    public string Name;
    public int Slot;
    public bool Local;
    public bool Alive = true;
    public float Health = 25f, HealthMax = 25f, DamageMax = 25f, Infection;
    public float Stamina = 1f;   // relative
    public float? Armor;
    public SceneWeapon Standard, Special;
    public SceneTool Tool;
    public SceneMelee Melee;
    public SceneCarry Pack, Consumable, LevelItem;
    public List<ScenePocket> Pocket = new();
}

internal class SceneWeapon
{
    public string Name;
    public int Clip, ClipSize;
    public float Ammo, MaxCap, Cost = 1f;
    public bool Reloading;
}

/// <summary>Kind: sentry (in hand), placed (a sentry placed in the level), scanner, mine, or another tool.</summary>
internal sealed class SceneTool : SceneWeapon
{
    public string Kind;
    public bool Deployed;
    public float SentryAmmo, SentryMaxCap;
    public bool Tagging, Recharging;
    public float TagStart, RechargeStart, RechargeDuration;   // seconds from the level's start
}

internal sealed class SceneMelee
{
    public string Name;
    public string State = "Idle";
    public float Elapsed, MaxTime, AnimRel;
}

internal sealed class SceneCarry
{
    public string Name;
    public string Type;   // a resource pack's kind
    public float Amount, Max;
}

internal sealed class ScenePocket
{
    public uint Id;
    public int Count = 1;
}

internal static class Level
{
    /// <summary>Leaves the level: no manager, no players, no item data.</summary>
    internal static void Clear()
    {
        PlayerManager.Current = null;
        PlayerManager.PlayerAgentsInLevel = new();
        PlayerBackpackManager.Backpacks.Clear();
        GameDataBlockBase<ItemDataBlock>.s_blockByID = new();
    }

    internal static void Build(Scene scene)
    {
        Clear();
        PlayerManager.Current = new PlayerManager();
        foreach (KeyValuePair<uint, string> kv in scene.Items)
            GameDataBlockBase<ItemDataBlock>.s_blockByID[kv.Key] = new ItemDataBlock { name = kv.Value, publicName = kv.Value };
        foreach (ScenePlayer p in scene.Players) AddPlayer(p, Time.time);
        // Another mod hands armor over by slot, -1 for the local player.
        foreach (ScenePlayer p in scene.Players)
            if (p.Armor is float armor) SquadUIArmor.Set(p.Local ? -1 : p.Slot, armor);
    }

    private static void AddPlayer(ScenePlayer p, float t0)
    {
        var owner = new SNet_Player();
        var agent = new PlayerAgent
        {
            PlayerSlotIndex = p.Slot, PlayerName = p.Name, IsLocallyOwned = p.Local, Alive = p.Alive, Owner = owner,
            Damage = new Dam_PlayerDamageBase { Health = p.Health, HealthMax = p.HealthMax, DamageMax = p.DamageMax, Infection = p.Infection },
            Stamina = new PlayerStamina { Stamina = p.Stamina * PlayerStamina.MaxStamina },
        };
        var bp = new PlayerBackpack();
        PlayerBackpackManager.Backpacks[owner] = bp;

        Weapon(bp, InventorySlot.GearStandard, AmmoType.Standard, p.Standard, new ItemEquippable());
        Weapon(bp, InventorySlot.GearSpecial, AmmoType.Special, p.Special, new ItemEquippable());
        if (p.Tool != null) Tool(bp, agent, p.Tool, t0);
        if (p.Melee != null)
        {
            var m = p.Melee;
            bool charging = m.State.StartsWith("Charge", StringComparison.OrdinalIgnoreCase);
            Put(bp, InventorySlot.GearMelee, new MeleeWeaponFirstPerson
            {
                PublicName = m.Name,
                CurrentStateName = Enum.Parse<eMeleeWeaponState>(m.State, true),
                CurrentState = charging ? new MWS_ChargeUp { m_elapsed = m.Elapsed, m_maxDamageTime = m.MaxTime, m_animTimeRel = m.AnimRel } : new MWS_Base(),
            });
        }
        if (p.Pack != null)
            Carry(bp, InventorySlot.ResourcePack, AmmoType.ResourcePackRel, p.Pack,
                  new ResourcePackFirstPerson { m_packType = Enum.Parse<eResourceContainerSpawnType>(p.Pack.Type, true) });
        if (p.Consumable != null) Carry(bp, InventorySlot.Consumable, AmmoType.CurrentConsumable, p.Consumable, new ItemEquippable());
        if (p.LevelItem != null) Carry(bp, InventorySlot.InLevelCarry, AmmoType.CurrentConsumable, p.LevelItem, new Item());
        foreach (ScenePocket pk in p.Pocket)
        {
            var group = new Il2CppSystem.Collections.Generic.List<PocketItem>();
            for (int i = 0; i < pk.Count; i++) group.Add(new PocketItem { itemID = pk.Id });
            bp.PocketItemsGroups.Add(group);
        }
        PlayerManager.PlayerAgentsInLevel.Add(agent);
    }

    private static void Tool(PlayerBackpack bp, PlayerAgent agent, SceneTool t, float t0)
    {
        ItemEquippable item = t.Kind switch
        {
            "scanner" => new EnemyScanner
            {
                m_tagging = t.Tagging, m_tagStartTime = t0 + t.TagStart,
                m_recharging = t.Recharging, m_rechargeStartTime = t0 + t.RechargeStart, m_rechargeDuration = t.RechargeDuration,
            },
            "sentry" or "placed" => new SentryGunFirstPerson(),
            "mine" => new MineDeployerInstance(),
            _ => new ItemEquippable(),
        };
        Weapon(bp, InventorySlot.GearClass, AmmoType.Class, t, item);
        if (t.Kind == "placed")
        {
            // The placed sentry lives in the level, where a scan of the scene finds it.
            SentryGunInstance si = new GameObject(t.Name).AddComponent<SentryGunInstance>();
            si.Owner = agent;
            si.PublicName = t.Name;
            si.Ammo = t.SentryAmmo;
            si.AmmoMaxCap = t.SentryMaxCap;
            si.CostOfBullet = t.Cost;
        }
        if (t.Deployed || t.Kind == "placed") bp.Deployed.Add(InventorySlot.GearClass);
    }

    private static void Weapon(PlayerBackpack bp, InventorySlot slot, AmmoType type, SceneWeapon w, ItemEquippable item)
    {
        if (w == null) return;
        item.PublicName = w.Name;
        item.Clip = w.Clip;
        item.ClipSize = w.ClipSize;
        item.IsReloading = w.Reloading;
        item.ArchetypeData = new ArchetypeDataBlock { name = w.Name, CostOfBullet = w.Cost, DefaultClipSize = w.ClipSize };
        Put(bp, slot, item);
        bp.AmmoStorage.ClipAmmo[slot] = w.Clip;
        bp.AmmoStorage.Ammo[type] = new InventorySlotAmmo { AmmoInPack = w.Ammo, AmmoMaxCap = w.MaxCap, CostOfBullet = w.Cost, BulletClipSize = w.ClipSize };
    }

    private static void Carry(PlayerBackpack bp, InventorySlot slot, AmmoType type, SceneCarry c, Item item)
    {
        item.PublicName = c.Name;
        Put(bp, slot, item);
        if (c.Amount > 0f || c.Max > 0f)
            bp.AmmoStorage.Ammo[type] = new InventorySlotAmmo { AmmoInPack = c.Amount, AmmoMaxCap = Math.Max(c.Max, c.Amount) };
    }

    private static void Put(PlayerBackpack bp, InventorySlot slot, Item item) => bp.Items[slot] = new BackpackItem { Instance = item };
}
