using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace SquadUI.Tests;

public class PanelTests
{
    private const string Squad = """
    { "players": [
      { "name": "Ann", "slot": 0, "local": true, "standard": { "name": "S49", "clip": 9, "clipSize": 12, "ammo": 60, "maxCap": 120 } },
      { "name": "Bo", "slot": 1 },
      { "name": "Cy", "slot": 2, "alive": false, "health": 0 } ] }
    """;

    // The vertical names: one letter a label, in the name column at the panel's left.
    private static string Names(float x) => string.Concat(Game.Labels.Where(d => d.Text.Length == 1 && d.Rect.x == x).Select(d => d.Text));

    /// <summary>
    /// InvariantCulture so a saved "138.5" parses the same under any locale.
    /// </summary>
    private static float CfgValue(Game game, string key)
        => float.Parse(Regex.Match(game.Cfg, "^" + key + " = (.*)$", RegexOptions.Multiline).Groups[1].Value, CultureInfo.InvariantCulture);

    // Job 9: the panel in the Repaint pass, a block of rows per member stacked from the offsets, the Show filters,
    // colours from the cfg (#RGB, #RRGGBBAA, a bad one falling back), the font size; nothing when off or out of a level.
    [Fact]
    public void Panel()
    {
        // #0F0 is the short form, #11223344 carries alpha, and #12345 has five digits and is not
        // valid.
        using (var game = new Game("ColHealth = #0F0", "ColArmor = #11223344", "ColInfection = #12345", "BaseFontSize = 20"))
        {
            game.Enter(Squad);
            game.Frames(5);
            Assert.All(Engine.Drawn, d => Assert.Equal(EventType.Repaint, d.Pass));
            string[] texts = Game.Labels.Select(d => d.Text).ToArray();
            foreach (string row in new[] { "护甲", "感染", "血量", "体力", "主武器", "特殊武器", "蓄力" })
                Assert.Equal(3, texts.Count(t => t.StartsWith(row)));
            // 18 is the default OffsetX, which MovePanel reads back from the cfg.
            Assert.Equal("AnBoCy", Names(18f));   // at this font size two letters fit beside the four rows
            float[] nameY = Game.Labels.Where(d => d.Text.Length == 1 && d.Rect.x == 18f).Select(d => d.Rect.y).ToArray();
            Assert.True(nameY.Zip(nameY.Skip(1), (a, b) => b > a).All(up => up));
            Assert.Equal(149f, Engine.Drawn.First(d => d.Text == null).Rect.y);   // first bar's border, OffsetY - 1
            Assert.All(Game.Labels, d => Assert.Equal(26f, d.Rect.height));       // small font 18 + 8

            Assert.Equal(new Color(0f, 1f, 0f, 1f), Game.Label("血量 100%").Color);
            Assert.Contains(Engine.Drawn, d => d.Text == null && d.Color.Equals(new Color(0f, 1f, 0f, 1f)));
            Assert.Equal(new Color(0x11 / 255f, 0x22 / 255f, 0x33 / 255f, 0x44 / 255f), Game.Label("护甲 0%").Color);
            // The bad ColInfection falls back to its default colour.
            Assert.Equal(new Color(0.26f, 0.76f, 0.29f), Game.Label("感染 0%").Color);
        }
        using (var game = new Game("ShowSelf = false", "ShowDead = false"))
        {
            game.Enter(Squad);
            game.Frames(5);
            // ShowSelf off hides Ann, and ShowDead off hides dead Cy.
            Assert.Equal("Bo", Names(18f));
        }
        using (var game = new Game("Enabled = false"))
        {
            game.Enter(Squad);
            game.Frames(5);
            Assert.Empty(Engine.Drawn);
        }
        using (var game = new Game())
        {
            // No Enter here, so this runs outside a level.
            game.Frames(5);
            Assert.Empty(Engine.Drawn);
        }
    }

    // Job 10: the toggle key hides the panel and saves Enabled = false; pressed again, it shows.
    [Fact]
    public void ToggleKey()
    {
        using var game = new Game();
        game.Enter(Squad);
        game.Frames(5);
        Assert.NotEmpty(Engine.Drawn);

        // Held for three frames, F9 toggles only once: one log line, and the panel stays hidden.
        game.Frames(3, KeyCode.F9);
        game.Frames(5);
        Assert.Empty(Engine.Drawn);
        Assert.Contains("Enabled = false", game.Cfg);
        Assert.Equal(1, game.Lines("[hud] 小队面板 关"));

        game.Frames(1, KeyCode.F9);
        game.Frames(5);
        Assert.NotEmpty(Engine.Drawn);
        Assert.Contains("Enabled = true", game.Cfg);
    }

    // Job 11: Ctrl + arrows move the panel at MoveSpeed, arrows alone do not; the offsets are saved about 1 s after release.
    [Fact]
    public void MovePanel()
    {
        using var game = new Game();
        game.Enter(Squad);
        game.Frames(5);
        Drawn start = Game.Labels[0];

        game.Frames(30, KeyCode.RightArrow);
        Assert.Equal(start.Rect.x, Game.Labels[0].Rect.x);

        // Either Ctrl key works. The move is 4 px a frame: 30 frames give 120 and 15 give 60.
        game.Frames(30, KeyCode.LeftControl, KeyCode.RightArrow);
        game.Frames(15, KeyCode.RightControl, KeyCode.DownArrow);
        Assert.Equal(start.Rect.x + 120f, Game.Labels[0].Rect.x, 2);
        Assert.Equal(start.Rect.y + 60f, Game.Labels[0].Rect.y, 2);

        // 30 frames after release the cfg still holds OffsetX 18. By 70 it holds 18 + 120 = 138,
        // and OffsetY 150 + 60 = 210.
        game.Frames(30);
        Assert.Equal(18f, CfgValue(game, "OffsetX"));
        game.Frames(40);
        Assert.Equal(138f, CfgValue(game, "OffsetX"), 2);
        Assert.Equal(210f, CfgValue(game, "OffsetY"), 2);
    }

    // Job 12: probe, ammo and perf lines once a second when on, none when off; failures logged at most every 5 s.
    [Fact]
    public void Diagnostics()
    {
        using (var game = new Game("ProbeLog = true", "AmmoDump = true", "PerfLog = true"))
        {
            game.Enter(Squad);
            game.Frames(180);
            // The ranges allow for where the once-a-second boundaries fall.
            Assert.InRange(game.Lines("[probe] inLevel=True members=3"), 2, 4);
            Assert.InRange(game.Lines("[ammo] t="), 6, 12);
            Assert.InRange(game.Lines("[perf] capture="), 2, 4);
        }
        using (var game = new Game("ProbeLog = false", "AmmoDump = false", "PerfLog = false"))
        {
            game.Enter(Squad);
            game.Frames(180);
            Assert.Equal(0, game.Lines("[probe]") + game.Lines("[ammo]") + game.Lines("[perf]"));
        }
        using (var game = new Game("BaseFontSize = 27"))
        {
            // A GUI skin with no label style makes every OnGUI fail.
            GUISkin skin = GUI.skin;
            GUI.skin = new GUISkin { label = null };
            try
            {
                game.Enter(Squad);
                // Failing every frame for 360 frames logs twice, because failures are logged at
                // most every 5 s.
                game.Frames(360);
                Assert.Equal(2, game.Lines("[hud] gui failed: NullReferenceException"));
            }
            finally { GUI.skin = skin; }
        }
    }
}
