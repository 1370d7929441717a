/*
 * Checks the cfg across two game starts: the first writes every section, key and default and logs
 * one load line; the second edits ToggleKey, reloads, and must read, log and keep the new key.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SquadUI.Tests;

public class LoadTests
{
    // Job 1: the cfg is written with every section, key and default, and an edited value is used on the next load.
    [Fact]
    public void Load_WritesCfgWithDefaults_AndUsesEditedValueOnNextLoad()
    {
        using (var game = new Game())
        {
            string cfg = game.Cfg;
            foreach (string section in new[] { "1-General", "2-Layout", "3-Content", "4-Colours", "5-Colours", "5-SelfPanel" })
                Assert.Contains("[" + section + "]", cfg);
            // Counts lines that begin with a word followed by " = ", so each key counts once
            // however its value looks.
            Assert.Equal(55, Regex.Matches(cfg, "^\\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("ToggleKey = F9", cfg);
            Assert.Contains("UpdateHz = 15", cfg);
            Assert.Contains("Enabled = true", cfg);
            Assert.Contains("ColHealth = #D6403A", cfg);
            Assert.Equal(1, game.Lines("v1.0.0 loaded"));
        }

        // This Game loads twice: once to create the defaults, then again after the edit is
        // written.
        using (var game = new Game("ToggleKey = F10"))
        {
            Assert.Equal("F10", Plugin.Settings.ToggleKey.Value);
            Assert.Contains("开关热键=F10", game.Log.ToString());
            Assert.Contains("ToggleKey = F10", game.Cfg);
        }
    }
}
