/*
 * Plugin entry point: Load keeps the instance and logger in static fields, gets settings from
 * HudSettings.Bind, adds the HudBehaviour component and logs the settings values.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SquadUI;

/// <summary>
/// 队友状态栏插件。
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "obrevik.squadui";
    public const string Name = "Squad UI";
    public const string Version = "1.0.0";

    internal static Plugin Instance;
    internal static ManualLogSource LogSource;
    internal static HudSettings Settings;

    public override void Load()
    {
        Instance = this;
        LogSource = Log;

        // Bound first, since the startup log below reads these values.
        Settings = HudSettings.Bind(Config);

        // If adding the component throws, only a warning is logged and loading continues.
        try { AddComponent<HudBehaviour>(); }
        catch (Exception ex) { LogSource.LogWarning("[hud] 无法注入 HUD 组件：" + ex.Message); }

        LogSource.LogInfo($"{Name}（全队 UI）v{Version} loaded | 显示={Settings.Enabled.Value} " +
                          $"开关热键={Settings.ToggleKey.Value} 方向键移动={Settings.MoveWithArrows.Value} " +
                          $"缩放={Settings.Scale.Value} 采集={Settings.UpdateHz.Value}Hz");
        LogSource.LogInfo("[hud] 面板已就绪。");
    }

    public override bool Unload()
    {
        return true;
    }
}
