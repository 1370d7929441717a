using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GameHost;
using Player;
using UnityEngine;
using Xunit;

// The plugin keeps its state in statics, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SquadUI.Tests;

/// <summary>
/// A game start under the stand-in host: a fresh BepInEx folder, the plugin loaded as the loader does,
/// the console log captured. Settings given as "Key = Value" are written into the cfg and the plugin is
/// loaded again, as a user who edits the file and starts the game anew.
/// </summary>
internal sealed class Game : IDisposable
{
    /// <summary>
    /// A fresh folder per game, so the first load writes the cfg from defaults.
    /// </summary>
    internal readonly string Dir = Path.Combine(Path.GetTempPath(), "squadui-" + Guid.NewGuid().ToString("N"));
    internal readonly StringWriter Log = new StringWriter();
    private readonly TextWriter _console = Console.Out;

    internal Game(params string[] settings)
    {
        // Redirected before the load so the load's own lines are captured.
        Console.SetOut(Log);
        Host.Load(Dir);
        // With no settings the plugin loads once, which LoadTests counts by its "loaded" line.
        if (settings.Length == 0) return;
        string cfg = Cfg;
        foreach (string line in settings)
            cfg = Regex.Replace(cfg, "^" + line.Split('=')[0].Trim() + " = .*$", line, RegexOptions.Multiline);
        File.WriteAllText(CfgPath, cfg);
        // The second load reads the edited file.
        Host.Load(Dir);
    }

    internal string CfgPath => Path.Combine(Dir, "config", "obrevik.squadui.cfg");
    internal string Cfg => File.ReadAllText(CfgPath);

    internal void Enter(string sceneJson) => Level.Build(Scene.Parse(sceneJson));

    internal void Frames(int n, params KeyCode[] held)
    {
        for (int i = 0; i < n; i++) Engine.Step(Host.FrameTime, held);
    }

    /// <summary>
    /// Single throws when no member, or more than one, has that slot.
    /// </summary>
    internal static MemberView Member(int slot) => SquadReader.Members.Single(m => m.SlotIndex == slot);

    /// <summary>The item the player of that slot carries in an inventory slot.</summary>
    internal static T Item<T>(int slot, InventorySlot inventorySlot) where T : Item
    {
        PlayerAgent agent = PlayerManager.PlayerAgentsInLevel.Single(a => a.PlayerSlotIndex == slot);
        return (T)PlayerBackpackManager.GetItem(agent.Owner, inventorySlot).Instance;
    }

    internal static List<Drawn> Labels => Engine.Drawn.Where(d => d.Text != null).ToList();

    /// <summary>
    /// First throws when no label has exactly this text.
    /// </summary>
    internal static Drawn Label(string text) => Labels.First(d => d.Text == text);

    internal int Lines(string part) => Log.ToString().Split('\n').Count(l => l.Contains(part));

    public void Dispose()
    {
        // Leave the level as the game does: a capture with no level drops the plugin's per-level state.
        // Half a second holds a capture at the slowest UpdateHz.
        Level.Clear();
        Frames(30);
        // Restored only after the last frames, so their lines still go to Log.
        Console.SetOut(_console);
        // A folder still held open is left behind rather than fail the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
