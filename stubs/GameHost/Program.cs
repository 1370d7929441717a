// Stand-in host for GTFO with BepInEx's IL2CPP loader: loads the [BepInPlugin] class of Squad UI as
// the loader does, builds a level from a scene file, runs its frames through the stand-in engine,
// and prints the plugin's log as it comes, then what the last Repaint drew.
//   dotnet run --project stubs/GameHost -- SCENE.json [BEPINEX_DIR]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace GameHost;

internal static class Host
{
    internal const float FrameTime = 1f / 60f;

    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: GameHost SCENE.json [BEPINEX_DIR]");
            return 2;
        }
        Scene scene = Scene.Load(args[0]);
        Load(args.Length > 1 ? args[1] : "BepInEx");
        Level.Build(scene);
        Run(scene);
        Drawn[] shown = Engine.Drawn.Where(d => d.Pass == EventType.Repaint).ToArray();
        Console.WriteLine($"-- last Repaint drew {shown.Length}:");
        foreach (Drawn d in shown) Console.WriteLine(Format(d));
        return 0;
    }

    /// <summary>As BepInEx's loader: sets the config path, creates the [BepInPlugin] class and calls Load().</summary>
    internal static BasePlugin Load(string bepInExDir)
    {
        Engine.Reset();
        Paths.ConfigPath = Path.Combine(bepInExDir, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        // Only the first [BepInPlugin] class in SquadUI is created and loaded, unlike BepInEx,
        // which loads every plugin class it finds.
        Type type = Assembly.Load("SquadUI").GetTypes()
            .First(t => typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        var plugin = (BasePlugin)Activator.CreateInstance(type);
        plugin.Load();
        return plugin;
    }

    /// <summary>The scene's frames, each key held on its frames.</summary>
    internal static void Run(Scene scene)
    {
        for (int f = 0; f < scene.Frames; f++)
            Engine.Step(FrameTime, scene.Keys.Where(k => f >= k.Frame && f < k.Frame + k.Hold)
                                             .Select(k => Enum.Parse<KeyCode>(k.Key, true)).ToArray());
    }

    internal static string Format(Drawn d)
    {
        Rect r = d.Rect;
        string at = string.Format(CultureInfo.InvariantCulture, "{0:0.#},{1:0.#} {2:0.#}x{3:0.#}", r.x, r.y, r.width, r.height);
        string col = "#" + Hex(d.Color.r) + Hex(d.Color.g) + Hex(d.Color.b) + Hex(d.Color.a);
        return d.Text == null ? $"rect  {at} {col}" : $"label {at} {col} {d.Text}";
    }

    private static string Hex(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f).ToString("X2");
}
