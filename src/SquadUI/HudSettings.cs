/*
 * Declares the squad HUD's tunable settings as BepInEx ConfigEntry fields and binds them all in
 * one static call. Bind must run against the ConfigFile it is given before any field is read,
 * because every field is null until then. Each Bind call takes the value already stored in the cfg
 * file or, when the key is absent, the default shown here. Colour entries hold hex text in the
 * form Colors.Parse reads. Some entries also carry an AcceptableValueRange or a value list.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace SquadUI;

/// <summary>
/// Squad toolkit settings — edit BepInEx/config/obrevik.squadui.cfg.
/// Colours are "#RRGGBB" or "#RRGGBBAA" hex strings.
/// </summary>
public sealed class HudSettings
{
    // ---------------------------------------------------------------- general
    public ConfigEntry<bool> Enabled;
    /// <summary>
    /// These general switches have no doc comment. AlwaysDraw keeps the panel drawn without level
    /// data, UpdateHz is the sampling rate, and ProbeLog and AmmoDump each turn on a once-a-second
    /// diagnostic log line.
    /// </summary>
    public ConfigEntry<bool> AlwaysDraw;
    public ConfigEntry<float> UpdateHz;
    public ConfigEntry<bool> ProbeLog;
    public ConfigEntry<bool> AmmoDump;

    /// <summary>Write timing lines to the log once per second — see where 60fps goes.</summary>
    public ConfigEntry<bool> PerfLog;

    /// <summary>Toggle key — press to show/hide. Editable in the cfg, persisted on change. Default F9.</summary>
    public ConfigEntry<string> ToggleKey;

    /// <summary>Hold <b>Ctrl</b> + an arrow key to move the panel.</summary>
    public ConfigEntry<bool> MoveWithArrows;

    /// <summary>Arrow-move speed, px/s.</summary>
    public ConfigEntry<float> MoveSpeed;

    // ------------------------------------------------------ left self panel

    /// <summary>Left panel: pixels from screen left edge.</summary>
    public ConfigEntry<float> SelfX;

    /// <summary>Left panel: pixels from screen top edge.</summary>
    public ConfigEntry<float> SelfY;

    /// <summary>Overall scale for the self panel (0.6–2.0).</summary>
    public ConfigEntry<float> SelfScale;

    /// <summary>Bar width in pixels.</summary>
    public ConfigEntry<float> SelfBarW;

    /// <summary>Bar height in pixels.</summary>
    public ConfigEntry<float> SelfBarH;

    /// <summary>Vertical gap between metric rows.</summary>
    public ConfigEntry<float> SelfRowGap;

    /// <summary>Extra width for the label column.</summary>
    public ConfigEntry<float> SelfLabelW;

    /// <summary>Extra gap between the two columns.</summary>
    public ConfigEntry<float> SelfColGap;
    /// <summary>Extra width for the right column's name + percent row.</summary>
    public ConfigEntry<float> SelfNameW;

    /// <summary>
    /// Self-panel bar colours as hex strings; SelfBarBg is the colour shown for the empty part of
    /// each bar.
    /// </summary>
    public ConfigEntry<string> SelfColArmor;
    public ConfigEntry<string> SelfColInfection;
    public ConfigEntry<string> SelfColHealth;
    public ConfigEntry<string> SelfColStamina;
    public ConfigEntry<string> SelfColWeapon;
    public ConfigEntry<string> SelfColTool;
    public ConfigEntry<string> SelfBarBg;

    // ---------------------------------------------------------------- layout
    public ConfigEntry<string> Anchor;
    /// <summary>
    /// OffsetX and OffsetY are pixels from the corner named by Anchor; PanelWidth is given in
    /// unscaled pixels.
    /// </summary>
    public ConfigEntry<float> OffsetX;
    public ConfigEntry<float> OffsetY;
    public ConfigEntry<float> Scale;
    public ConfigEntry<float> Opacity;
    public ConfigEntry<float> PanelWidth;
    public ConfigEntry<string> FontName;
    public ConfigEntry<int> BaseFontSize;

    // --------------------------------------------------------------- content
    public ConfigEntry<bool> ShowSelf;
    /// <summary>
    /// Content toggles; ShowCarry gives each teammate a row of their own, not only the local
    /// player.
    /// </summary>
    public ConfigEntry<bool> ShowDead;
    public ConfigEntry<bool> ShowHealth;
    public ConfigEntry<bool> ShowInfection;
    public ConfigEntry<bool> ShowStamina;
    public ConfigEntry<bool> ShowHeartbeat;
    public ConfigEntry<bool> ShowAmmo;
    public ConfigEntry<bool> ShowSelfDetail;
    public ConfigEntry<bool> ShowMelee;
    public ConfigEntry<bool> ShowCarry;
    public ConfigEntry<bool> ShowPocket;

    /// <summary>
    /// Whether real-teammate scanners also display prep / cooldown / ready.
    /// Off by default: it may show a wrong cooldown.
    /// </summary>
    public ConfigEntry<bool> RemoteScannerPhase;

    // ---------------------------------------------------------------- colours
    public ConfigEntry<string> ColorPanel;
    /// <summary>
    /// The defaults below all spell out the alpha byte as FF, fully opaque.
    /// </summary>
    public ConfigEntry<string> ColorText;
    public ConfigEntry<string> ColorHealthGood;
    public ConfigEntry<string> ColorHealthBad;
    public ConfigEntry<string> ColorStamina;
    public ConfigEntry<string> ColorInfection;
    public ConfigEntry<string> ColorAmmo;
    public ConfigEntry<string> ColorAmmoEmpty;
    public ConfigEntry<string> ColorMeleeCharge;

    /// <summary>Bar colour of a phase-driven tool（生物探测器）when **ready**.
    ///   Cooldown uses <see cref="ColorAmmoEmpty"/> red.</summary>
    public ConfigEntry<string> ColorPhaseReady;

    /// <summary>
    /// Builds a description with empty text whose AcceptableValueList limits a string setting to
    /// the given names.
    /// </summary>
    private static ConfigDescription Choice(params string[] values)
    {
        return new ConfigDescription(
            string.Empty,
            new AcceptableValueList<string>(values));
    }

    /// <summary>
    /// Creates a fresh instance and assigns every field of it, so none is left null on return.
    /// </summary>
    public static HudSettings Bind(ConfigFile cfg)
    {
        var s = new HudSettings();

        s.Enabled = cfg.Bind("1-General", "Enabled", true, "总开关。");
        s.AlwaysDraw = cfg.Bind("1-General", "AlwaysDraw", true,
            "没有关卡数据时也显示面板（例如在标题界面）。进关卡后不影响显示。");
        // Range is 2–60 samples per second; at the default 15 that is one sample about every 67 ms
        // (1000 / 15).
        s.UpdateHz = cfg.Bind("1-General", "UpdateHz", 15f,
            new ConfigDescription("每秒采集多少次队友数据。15 足够顺滑且几乎无开销。",
                new AcceptableValueRange<float>(2f, 60f)));
        s.ProbeLog = cfg.Bind("1-General", "ProbeLog", false,
            "详细日志：每秒把读取到的队友数据写一行到 BepInEx 日志。");
        s.AmmoDump = cfg.Bind("1-General", "AmmoDump", false,
            "详细日志：每秒输出各槽位的弹药字段（AmmoInPack/AmmoMaxCap/BulletsInPack/CostOfBullet/GetClassAmmoInPackAbs…）。用来校正工具弹药口径，确认后我会关掉默认值。");

        // OffsetX and OffsetY are measured from the edges of this corner; with a bottom anchor,
        // OffsetY is the distance from the bottom.
        s.Anchor = cfg.Bind("2-Layout", "Anchor", "BottomRight",
            new ConfigDescription("状态栏吸附在屏幕哪个角。",
                Choice("TopLeft", "TopRight", "BottomLeft", "BottomRight")));
        s.OffsetX = cfg.Bind("2-Layout", "OffsetX", 18f,
            new ConfigDescription("距屏幕边缘的水平像素。", new AcceptableValueRange<float>(0f, 1200f)));
        s.OffsetY = cfg.Bind("2-Layout", "OffsetY", 150f,
            new ConfigDescription("距屏幕边缘的垂直像素（底部吸附时是离底距离）。", new AcceptableValueRange<float>(0f, 1200f)));
        // Scale accepts 0.6–2.5 here, while the self panel's own Scale entry has no attached
        // range.
        s.Scale = cfg.Bind("2-Layout", "Scale", 1.0f,
            new ConfigDescription("整体缩放。", new AcceptableValueRange<float>(0.6f, 2.5f)));
        s.Opacity = cfg.Bind("2-Layout", "Opacity", 0.85f,
            new ConfigDescription("面板背景不透明度（文字不受影响）。", new AcceptableValueRange<float>(0f, 1f)));
        s.PanelWidth = cfg.Bind("2-Layout", "PanelWidth", 470f,
            new ConfigDescription("面板宽度（未缩放像素）。", new AcceptableValueRange<float>(300f, 900f)));
        // An empty FontName leaves the game's default font, which lacks Chinese glyphs;
        // HudSkin.Build only asks the OS for a dynamic font when the name is non-empty.
        s.FontName = cfg.Bind("2-Layout", "FontName", "Microsoft YaHei",
            "IMGUI 动态字体名；留空则用游戏默认字体（默认字体不含中文）。");
        s.BaseFontSize = cfg.Bind("2-Layout", "BaseFontSize", 13,
            new ConfigDescription("基准字号。", new AcceptableValueRange<int>(8, 28)));

        s.ShowSelf = cfg.Bind("3-Content", "ShowSelf", true, "状态栏里是否也显示自己。");
        s.ShowDead = cfg.Bind("3-Content", "ShowDead", true, "是否显示已阵亡的队友。");
        s.ShowHealth = cfg.Bind("3-Content", "ShowHealth", true, "显示血量条。");
        s.ShowInfection = cfg.Bind("3-Content", "ShowInfection", true, "显示感染度。");
        s.ShowStamina = cfg.Bind("3-Content", "ShowStamina", true, "显示体力（心跳）条。");
        s.ShowHeartbeat = cfg.Bind("3-Content", "ShowHeartbeat", true, "在体力条上显示估算心跳 BPM。");
        s.ShowAmmo = cfg.Bind("3-Content", "ShowAmmo", true, "显示主武器/特殊武器/工具弹药（弹匣/备弹）。");
        s.ShowSelfDetail = cfg.Bind("3-Content", "ShowSelfDetail", true, "显示自己的近战武器与随身资源包详情块。");
        s.ShowMelee = cfg.Bind("3-Content", "ShowMelee", true, "详情块里显示近战武器（名称 + 蓄力）。");
        s.ShowCarry = cfg.Bind("3-Content", "ShowCarry", true,
            "每个队友各占一行显示他身上的资源包/消耗品种类与数量（不是只显示自己）。");
        s.ShowPocket = cfg.Bind("3-Content", "ShowPocket", true, "详情块里显示口袋物品（物品 ID + 数量）。");
        s.RemoteScannerPhase = cfg.Bind("3-Content", "RemoteScannerPhase", false,
            "队友（真人）的探测器是否也显示 准备/冷却/就绪。默认关闭：开着可能显示错误的冷却。有真人队友时可以打开试，若数字不对就报给我。");
        // ToggleKey holds a KeyCode name as plain text, such as F9 or Insert. It lands in
        // 1-General even though it is bound after the content keys, because the section comes from
        // the name and not the call order.
        s.ToggleKey = cfg.Bind("1-General", "ToggleKey", "F9",
            "小队面板的开关热键（KeyCode 名，如 F9 / F10 / Insert）。按一下切换显示，会自动存回本文件。");
        s.MoveWithArrows = cfg.Bind("1-General", "MoveWithArrows", true,
            "是否用 **Ctrl + 方向键** 移动小队面板（按住即移动，松手约 1 秒后自动存回本文件）。");
        // The speed is in pixels per second, so at 240, holding an arrow for half a second moves
        // the panel 120 px.
        s.MoveSpeed = cfg.Bind("1-General", "MoveSpeed", 240f, "方向键移动速度（像素/秒）。");

        // Left self panel.
        s.SelfX = cfg.Bind("5-SelfPanel", "OffsetX", 12f, "距屏幕左边像素。");
        // These keys reuse the names OffsetX and OffsetY from 2-Layout. BepInEx tells entries
        // apart by section plus key, so they remain separate settings.
        s.SelfY = cfg.Bind("5-SelfPanel", "OffsetY", 30f, "距屏幕上边像素。");
        // Only the description states 0.6–2.0; no acceptable range is attached, so the config does
        // not clamp this value.
        s.SelfScale = cfg.Bind("5-SelfPanel", "Scale", 1.0f, "整体缩放 0.6–2.0。");
        s.SelfBarW = cfg.Bind("5-SelfPanel", "BarWidth", 130f, "条宽。");
        s.SelfBarH = cfg.Bind("5-SelfPanel", "BarHeight", 14f, "条高。");
        s.SelfRowGap = cfg.Bind("5-SelfPanel", "RowGap", 7f, "行间距。");
        // LabelWidth and NameWidth add padding on top of the measured text width, so 0 means the
        // column fits the text exactly.
        s.SelfLabelW = cfg.Bind("5-SelfPanel", "LabelWidth", 0f, "第一列标签列的**额外留白**（列宽 = 文字实际宽度 + 这个值）。");
        s.SelfColGap = cfg.Bind("5-SelfPanel", "ColGap", 16f, "两列之间的额外间距。");
        s.SelfNameW = cfg.Bind("5-SelfPanel", "NameWidth", 0f, "第二列右侧「名字 + 百分号」的**额外留白**（同 LabelWidth）。");
        s.SelfColArmor = cfg.Bind("5-SelfPanel", "ColArmor", "#3E7BD6", "护甲条颜色。");
        s.SelfColInfection = cfg.Bind("5-SelfPanel", "ColInfection", "#43C24A", "感染条颜色。");
        s.SelfColHealth = cfg.Bind("5-SelfPanel", "ColHealth", "#D6403A", "血量条颜色。");
        s.SelfColStamina = cfg.Bind("5-SelfPanel", "ColStamina", "#E8C13A", "体力条 / 蓄力条颜色。");
        s.SelfColWeapon = cfg.Bind("5-SelfPanel", "ColWeapon", "#4FD97A", "主/特殊武器条颜色（绿）。");
        s.SelfColTool = cfg.Bind("5-SelfPanel", "ColTool", "#7FC7E8", "工具条颜色（蓝）。探测器不受此色影响（它用就绪绿/冷却红）。");
        // The alpha byte 66 is 102, so Colors.Parse yields 102 / 255 = 0.4, a 40% white.
        s.SelfBarBg = cfg.Bind("5-SelfPanel", "BarBg", "#FFFFFF66", "条内「空」的底色。#RRGGBBAA，末两位是透明度 —— 66 约为四成白，压暗场景上看着是浅灰、黑字清楚。想更亮写 99/B0，想更暗写 40/33。");

        // Diagnostic: when on, writes draw timing (ms) to the log, once a second.
        s.PerfLog = cfg.Bind("1-General", "PerfLog", true,
            "性能日志：每秒打印一次采集/绘制耗时（ms）。不需要可以关掉。");

        // The alpha byte B8 is 184, giving a panel opacity of 184 / 255 ≈ 0.72.
        s.ColorPanel = cfg.Bind("4-Colours", "Panel", "#0A0F14B8", "面板底色，#RRGGBB 或 #RRGGBBAA。");
        s.ColorText = cfg.Bind("5-Colours", "Text", "#E6F0F5FF", "主文字颜色。");
        s.ColorHealthGood = cfg.Bind("5-Colours", "HealthGood", "#4FD97AFF", "血量充足时的颜色。");
        s.ColorHealthBad = cfg.Bind("5-Colours", "HealthBad", "#E0453AFF", "血量危险时的颜色。");
        s.ColorStamina = cfg.Bind("5-Colours", "Stamina", "#F2C14EFF", "体力条颜色。");
        s.ColorInfection = cfg.Bind("5-Colours", "Infection", "#B06BE8FF", "感染度颜色。");
        s.ColorAmmo = cfg.Bind("5-Colours", "Ammo", "#57B8E8FF", "弹药条颜色。");
        s.ColorAmmoEmpty = cfg.Bind("5-Colours", "AmmoEmpty", "#E0453AFF", "弹药耗尽时的文字颜色。");
        s.ColorMeleeCharge = cfg.Bind("5-Colours", "MeleeCharge", "#FF9A3CFF", "近战蓄力条颜色。");
        s.ColorPhaseReady = cfg.Bind("5-Colours", "PhaseReady", "#4FD97AFF",
            "非弹药工具（生物探测器）**就绪**时的条颜色（冷却时固定用 AmmoEmpty 的红色）。");

        // The caller keeps this instance; its entries follow later edits through their Value.
        return s;
    }
}
