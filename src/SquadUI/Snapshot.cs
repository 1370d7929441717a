using System.Collections.Generic;
using SNetwork;
using UnityEngine;

namespace SquadUI;

/// <summary>
/// 一个工具的显示数据。
/// </summary>
internal sealed class AmmoView
{
    internal string Tag = "?";     // STD / SPC / TOL
    internal string Name;
    internal int Pack, PackMax;    // 备弹 / 备弹上限
    internal int Clip = -1, ClipMax = -1; // 弹匣 / 弹匣上限；only weapons have a 弹匣
    internal bool Present;
    internal bool Tool;            // PickupAndUse（电池 / 求生信标）：没有弹匣一说
    /// <summary>探测器相位文字（准备 / 冷却 / 就绪）；非空时条与字都改用相位态。</summary>
    internal string PhaseText;
    internal bool PhaseWarn;       // 冷却中 → 字走 AmmoEmpty 色
    /// <summary>就绪态：条改用就绪色。</summary>
    internal bool PhaseReady;

    internal bool NoAmmo;
    internal float RelPercent;
    /// <summary>备弹比例（不含相位）。</summary>
    internal float PackRel =>
        PackMax <= 0 ? 0f : Mathf.Clamp01((float)Pack / PackMax);

    /// <summary>The bar: the phase cooldown for a phase tool, spare ammo otherwise.</summary>
    internal float Rel => PhaseRel >= 0f ? Mathf.Clamp01(PhaseRel) : PackRel;

    /// <summary>
    /// Keep this negative unless a phase is running, or Rel stops showing spare ammo.
    /// </summary>
    internal float PhaseRel = -1f; // 准备/冷却：≥0 时条填相位比例
    internal int OwnerSlot = -1;   // 记录持有者槽位

    internal string Text()
    {
        // Phase text wins even when Present is false.
        if (PhaseText != null) return PhaseText; // 准备/冷却/就绪
        if (!Present) return "--";
        // 工具没有弹匣；ClipMax==0 时也只显示 备弹/上限。
        if (Tool || ClipMax == 0) return Pack.ToString() + "/" + PackMax.ToString();
        // Clip -1 means unknown: 12 in the clip with 40 of 120 spare shows 12/40/120, and an
        // unknown clip shows --/40/120.
        return (Clip >= 0 ? Clip.ToString() : "--") + "/" + Pack.ToString() + "/" + PackMax.ToString();
    }
}

/// <summary>
/// 身上的一件指定物品（资源包 / 消耗品）。Carry 列表是 0..N 条，可以是空的。
/// </summary>
internal sealed class GearView
{
    internal string Name;
    internal bool IsResourcePack;
    internal int Amount = -1;       // 剩余量（魔法包 / 子弹），-1 = 不显示数字
    internal int AmountMax = -1;    // 上限，-1 = 不知道
}



internal sealed class MemberView
{
    internal int SlotIndex;
    internal SNet_Player Player;
    internal bool IsLocal;
    internal bool IsBot;
    internal string Error;

    internal string Name = "?";
    internal Color Color = Color.white;
    internal bool Alive = true;

    internal bool HasDamage;
    internal float Health, HealthMax, HealthRel;
    internal float Infection;       // 感染度 0..1
    internal bool HasInfection;
    internal bool HasArmor;         // 护甲条可见的前提
    internal float ArmorRel;        // 护甲剩余汇总 0..1
    internal bool HasStamina;
    internal float Stamina, StaminaMax, StaminaRel;
    internal bool IsTired;
    internal string MeleeName;
    internal string MeleeState;
    internal bool MeleeCharging;
    internal float MeleeChargeRel;
    internal float MeleeChargeSeconds;
    internal float MeleeChargeElapsed;
    internal float MeleeChargeNeed;


    internal bool ToolBusy;           // 正在装备（枪/工具均适用）
    internal string ToolBusyLabel;

    internal AmmoView Standard = new() { Tag = "STD" };
    internal AmmoView Special = new() { Tag = "SPC" };
    internal AmmoView Tool = new() { Tag = "TOL" };

    // 只有成员确实手持这类东西时才有内容。
    internal readonly List<GearView> Carry = new();   // 全部资源包/消耗品：种类 + 数量
    internal readonly List<GearView> Pocket = new(); // 口袋物品（ID + 数量）
    // 估算心跳 BPM
    internal float Bpm;
}
