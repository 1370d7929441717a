using System.IO;
using System.Linq;
using GameHost;
using Gear;
using Il2CppInterop.Runtime;
using Player;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SquadUI.Tests;

public class CaptureTests
{
    // Job 2: members by slot, name fallback, health clamp and DamageMax, infection threshold, stamina and BPM, death.
    [Fact]
    public void Vitals()
    {
        using var game = new Game();
        // The first player has an empty name, HealthMax 0 and DamageMax 20. Its name falls back to
        // P3 from slot 2, and its health of 10 is read against DamageMax: 10 / 20 = 0.5. Ann's 30
        // over a max of 25 clamps to 1.
        game.Enter("""
        { "players": [
          { "name": "", "slot": 2, "health": 10, "healthMax": 0, "damageMax": 20, "infection": 0.001, "stamina": 0.5 },
          { "name": "Ann", "slot": 0, "local": true, "health": 30, "healthMax": 25, "infection": 0.3, "stamina": 1 },
          { "name": "Bo", "slot": 1, "alive": false, "health": 0, "healthMax": 25 } ] }
        """);
        game.Frames(5);

        // Members come back ordered by slot, although the scene lists slot 2 first.
        Assert.Equal(new[] { 0, 1, 2 }, SquadReader.Members.Select(m => m.SlotIndex));
        MemberView ann = Game.Member(0), bo = Game.Member(1), p3 = Game.Member(2);
        Assert.Equal("P3", p3.Name);
        Assert.True(ann.IsLocal);
        Assert.False(p3.IsLocal);
        Assert.NotEqual(ann.Color, bo.Color);
        Assert.Equal(1f, ann.HealthRel);
        Assert.Equal(0.5f, p3.HealthRel, 3);
        Assert.True(ann.HasInfection);
        Assert.False(p3.HasInfection);
        // Ann at full stamina gives 68; the P3 player at stamina 0.5, stored as 0.5 × MaxStamina,
        // gives 118.
        Assert.Equal(68f, ann.Bpm);
        Assert.Equal(118f, p3.Bpm, 3);
        Assert.False(bo.Alive);
        Assert.True(ann.Alive);
        string[] texts = Game.Labels.Select(d => d.Text).ToArray();
        // There is one label per member, in the order Ann, Bo, P3; dead Bo with health 0 shows 0%.
        Assert.Equal(new[] { "血量 100%", "血量 0%", "血量 50%" }, texts.Where(t => t.StartsWith("血量")));
        // Infection 0.001 rounds to 0% and stays under the HasInfection threshold, while 0.3 shows
        // 30%.
        Assert.Equal(new[] { "感染 30%", "感染 0%", "感染 0%" }, texts.Where(t => t.StartsWith("感染")));
        // Bo is left at the scene's default stamina of 1, so he shows 100%.
        Assert.Equal(new[] { "体力 100%", "体力 100%", "体力 50%" }, texts.Where(t => t.StartsWith("体力")));
        Assert.Contains("118 ♥", texts);
    }

    // Job 3: armor handed over by another mod, -1 for the local player, clamped, then cleared.
    [Fact]
    public void Armor()
    {
        using var game = new Game();
        game.Enter("""{ "players": [ { "name": "Ann", "slot": 0 }, { "name": "Bo", "slot": 1, "local": true } ] }""");
        // Bo is the local player, so -1 reaches slot 1, where 1.5 is clamped to 1; slot 0 keeps
        // 0.25.
        SquadUIArmor.Set(-1, 1.5f);
        SquadUIArmor.Set(0, 0.25f);
        game.Frames(5);
        Assert.Equal(1f, Game.Member(1).ArmorRel);
        Assert.Equal(0.25f, Game.Member(0).ArmorRel);
        Assert.Equal(new[] { "护甲 25%", "护甲 100%" }, Game.Labels.Select(d => d.Text).Where(t => t.StartsWith("护甲")));

        // Clearing slot 1 removes only Bo's armor. A member without armor still draws an armor
        // label at 0%.
        SquadUIArmor.Clear(1);
        game.Frames(5);
        Assert.False(Game.Member(1).HasArmor);
        Assert.True(Game.Member(0).HasArmor);
        Assert.Equal(new[] { "护甲 25%", "护甲 0%" }, Game.Labels.Select(d => d.Text).Where(t => t.StartsWith("护甲")));

        // -1 clears the local player's armor, as it sets it.
        SquadUIArmor.Set(-1, 0.6f);
        SquadUIArmor.Clear(-1);
        game.Frames(5);
        Assert.False(Game.Member(1).HasArmor);

        // ClearAll also removes Ann's 0.25, which no call above had touched.
        SquadUIArmor.ClearAll();
        game.Frames(5);
        Assert.DoesNotContain(SquadReader.Members, m => m.HasArmor);
    }

    // Job 4: clip/pack/max and percent of both weapons, bullets counted at the weapon's cost.
    [Fact]
    public void WeaponAmmo()
    {
        using var game = new Game();
        // Special rounds cost 2 ammo units each, so Ann's 20 of 40 units are 10 of 20 bullets,
        // giving 2/10/20. At cost 1 the standard weapons map units to bullets one to one.
        game.Enter("""
        { "players": [
          { "name": "Ann", "slot": 0, "local": true,
            "standard": { "name": "S49", "clip": 9, "clipSize": 12, "ammo": 60, "maxCap": 120, "cost": 1 },
            "special": { "name": "R66", "clip": 2, "clipSize": 5, "ammo": 20, "maxCap": 40, "cost": 2 } },
          { "name": "Bo", "slot": 1,
            "standard": { "name": "3RB", "clip": 30, "clipSize": 30, "ammo": 225, "maxCap": 300, "cost": 1 } } ] }
        """);
        game.Frames(5);

        Assert.Equal("9/60/120", Game.Member(0).Standard.Text());
        Assert.Equal("2/10/20", Game.Member(0).Special.Text());
        Assert.Equal("30/225/300", Game.Member(1).Standard.Text());
        // Bo has no special weapon, so its text is "--" and its label carries no percent.
        Assert.Equal("--", Game.Member(1).Special.Text());
        string[] texts = Game.Labels.Select(d => d.Text).ToArray();
        Assert.Contains("9/60/120", texts);
        Assert.Contains("2/10/20", texts);
        Assert.Contains("30/225/300", texts);
        // Percents are ammo in pack over cap: 60/120 and 20/40 both give 50%, and Bo's 225/300
        // gives 75%.
        Assert.Equal(new[] { "主武器  50%", "特殊武器  50%", "主武器  75%", "特殊武器" }, texts.Where(t => t.Contains("武器")));
    }

    // Job 5: class ammo of a tool, a sentry in hand, a placed sentry found by the scan and its cost remembered.
    [Fact]
    public void ClassTool()
    {
        using var game = new Game();
        // Ann's mine at cost 1 reads 3/5, which is 60%. Cy's placed sentry holds 60 units at 0.5
        // per round: 120 rounds out of 100 / 0.5 = 200. Di's in-hand pack of 50 of 100 units at
        // the same cost reads 100/200.
        game.Enter("""
        { "players": [
          { "name": "Ann", "slot": 0, "local": true, "tool": { "kind": "mine", "name": "Krieger O4 Mine Deployer", "ammo": 3, "maxCap": 5 } },
          { "name": "Bo", "slot": 1, "tool": { "kind": "sentry", "name": "Job5 SGB3 Sentry", "clip": 25, "ammo": 50, "maxCap": 100 } },
          { "name": "Di", "slot": 2, "tool": { "kind": "sentry", "name": "Job5 Meduza Sentry", "cost": 0.5, "clip": 25, "ammo": 50, "maxCap": 100 } },
          { "name": "Cy", "slot": 3, "tool": { "kind": "placed", "name": "Job5 Meduza Sentry", "cost": 0.5, "ammo": 20, "maxCap": 100,
                                               "sentryAmmo": 60, "sentryMaxCap": 100 } } ] }
        """);
        game.Frames(30);

        Assert.Equal("3/5", Game.Member(0).Tool.Text());
        // Bo's in-hand sentry has the default cost of 1 and shows only its clip of 25.
        Assert.Equal("炮台 25", Game.Member(1).Tool.Text());
        Assert.Equal("炮台 120/200", Game.Member(3).Tool.Text());
        Assert.Equal("炮台 100/200", Game.Member(2).Tool.Text());   // the same model in hand shows its own pack, not Cy's sentry
        string[] texts = Game.Labels.Select(d => d.Text).ToArray();
        Assert.Contains("布雷  60%", texts);
        Assert.Contains("25", texts);
        Assert.Contains("120/200", texts);
        Assert.Contains("连发炮台", texts);
        Assert.Contains("hel炮台  60%", texts);
        // The placed model's cost of 0.5 is written to the sentries file under the game's config
        // folder. The cost line is logged exactly once across 30 frames.
        Assert.Contains("Job5 Meduza Sentry=0.5", File.ReadAllLines(Path.Combine(game.Dir, "config", "obrevik.squadui.sentries.txt")));
        Assert.Equal(1, game.Lines("[sentry] 记下型号成本：Job5 Meduza Sentry = 0.5"));

        // Cy picks the sentry up and places it again a minute later: it is found at once.
        var sentry = (SentryGunInstance)Object.FindObjectsOfType(Il2CppType.From(typeof(SentryGunInstance))).Single();
        PlayerBackpack cyBackpack = PlayerBackpackManager.GetBackpack(sentry.Owner.Owner);
        sentry.gameObject.SetActive(false);
        cyBackpack.Deployed.Remove(InventorySlot.GearClass);
        // 3600 frames are a minute without the sentry. Cy's pack of 20 units is still read at the
        // remembered 0.5 per round, giving 40/200.
        game.Frames(3600);
        Assert.Equal("炮台 40/200", Game.Member(3).Tool.Text());
        sentry.gameObject.SetActive(true);
        cyBackpack.Deployed.Add(InventorySlot.GearClass);
        // Within 60 frames of the sentry being placed again, its 60 units show as 120/200.
        game.Frames(60);
        Assert.Equal("炮台 120/200", Game.Member(3).Tool.Text());
    }

    // Jobs 3 and 5 over two levels: frames outside a level drop the last level's armor and backpacks,
    // so the next level's placed sentry is found on the slot that held another tool.
    [Fact]
    public void NextLevel()
    {
        // ProbeLog makes the plugin write the probe lines that game.Lines counts below.
        using var game = new Game("ProbeLog = true");
        game.Enter("""
        { "players": [
          { "name": "Ann", "slot": 0, "local": true, "armor": 0.8 },
          { "name": "Bo", "slot": 1, "tool": { "kind": "mine", "name": "Krieger O4 Mine Deployer", "ammo": 3, "maxCap": 5 } } ] }
        """);
        game.Frames(30);
        // Ann's armor of 0.8 came in through Level.Build, handed over as -1 because she is local.
        Assert.True(Game.Member(0).HasArmor);

        // Level.Clear nulls PlayerManager.Current and empties agents, backpacks and item data.
        // After 90 frames like that, the probe reports no level and no members.
        Level.Clear();
        game.Frames(90);
        Assert.True(game.Lines("[probe] inLevel=False members=0") > 0);

        // In the second level Bo's slot, which held a mine before, has a placed sentry: 60 units
        // at 0.5 per round give 120 rounds of 200.
        game.Enter("""
        { "players": [
          { "name": "Ann", "slot": 0, "local": true },
          { "name": "Bo", "slot": 1, "tool": { "kind": "placed", "name": "Level2 Meduza Sentry", "cost": 0.5, "ammo": 20, "maxCap": 100,
                                               "sentryAmmo": 60, "sentryMaxCap": 100 } } ] }
        """);
        game.Frames(600);
        Assert.Equal("炮台 120/200", Game.Member(1).Tool.Text());
        // The first level's armor must not carry over, yet Ann still draws an armor label at 0%.
        Assert.False(Game.Member(0).HasArmor);
        Assert.Contains("护甲 0%", Game.Labels.Select(d => d.Text));
    }

    // Job 6: the local scanner preparing, cooling down and ready as time goes; a remote one only with RemoteScannerPhase.
    [Fact]
    public void ScannerPhases()
    {
        // Both scanners start tagging and recharging at the level's start, with a 10 s recharge. A
        // tagging pass takes EnemyScanner.TagDuration, which is 3 s.
        const string scene = """
        { "players": [
          { "name": "Ann", "slot": 0, "local": true, "tool": { "kind": "scanner", "name": "Optron IV", "tagging": true, "recharging": true, "rechargeDuration": 10 } },
          { "name": "Bo", "slot": 1, "tool": { "kind": "scanner", "name": "Optron IV", "tagging": true, "recharging": true, "rechargeDuration": 10 } } ] }
        """;
        using (var game = new Game())
        {
            // The settings are read once here for the colour checks below. Colors.Parse falls back
            // to white.
            HudSettings s = Plugin.Settings;
            game.Enter(scene);
            game.Frames(90);
            AmmoView tool = Game.Member(0).Tool;
            // 90 frames are 1.5 s into a 3 s tagging pass, so the ratio sits near 0.5.
            Assert.StartsWith("准备 ", tool.PhaseText);
            Assert.InRange(tool.PhaseRel, 0.3f, 0.7f);
            Assert.Equal("—", Game.Member(1).Tool.PhaseText);

            game.Frames(180);
            tool = Game.Member(0).Tool;
            // 270 frames are 4.5 s. A 10 s recharge counted from the level's start then has about
            // 5.5 s left, which fits the pattern's 5.x or 6.x seconds.
            Assert.Matches("^冷却 [5-6]\\.\\ds$", tool.PhaseText);
            Assert.Equal(Colors.Parse(s.ColorAmmoEmpty.Value, Color.white), Game.Label("扫描").Color);
            Assert.Contains(Game.Labels, d => d.Text == tool.PhaseText);

            game.Frames(420);
            // At 690 frames, 11.5 s, the 10 s recharge is over.
            Assert.Equal("就绪", Game.Member(0).Tool.PhaseText);
            Assert.Equal(Colors.Parse(s.ColorPhaseReady.Value, Color.white), Game.Label("扫描").Color);
            Assert.Equal("—", Game.Member(1).Tool.PhaseText);
        }
        using (var game = new Game("RemoteScannerPhase = true"))
        {
            game.Enter(scene);
            game.Frames(90);
            // The same scene with the option on shows Bo's scanner preparing too.
            Assert.StartsWith("准备 ", Game.Member(1).Tool.PhaseText);
        }
    }

    // Job 7: charge ratio and the seconds needed; the last known need kept when the state gives none.
    [Fact]
    public void MeleeCharge()
    {
        using var game = new Game();
        // Bo's knife is in ChargeCharge1 with 0.6 of 1.2 s elapsed, so the ratio is 0.5 and the
        // need is 1.2 s. Ann's hammer is Idle, so she is not charging and shows "--".
        game.Enter("""
        { "players": [
          { "name": "Ann", "slot": 0, "local": true, "melee": { "name": "Hammer", "state": "Idle" } },
          { "name": "Bo", "slot": 1, "melee": { "name": "Knife", "state": "ChargeCharge1", "elapsed": 0.6, "maxTime": 1.2 } } ] }
        """);
        game.Frames(5);
        MemberView bo = Game.Member(1);
        Assert.True(bo.MeleeCharging);
        Assert.False(Game.Member(0).MeleeCharging);
        Assert.Equal(0.5f, bo.MeleeChargeRel, 3);
        Assert.Equal(new[] { "蓄力 --", "蓄力 50%  1.2s" }, Game.Labels.Select(d => d.Text).Where(t => t.StartsWith("蓄力")));

        // With the max damage time zeroed, the ratio comes from the animation's 0.25, and the need
        // stays at the last known 1.2 s.
        var charge = (MWS_ChargeUp)Game.Item<MeleeWeaponFirstPerson>(1, InventorySlot.GearMelee).CurrentState;
        charge.m_maxDamageTime = 0f;
        charge.m_animTimeRel = 0.25f;
        game.Frames(5);
        Assert.Equal(1.2f, Game.Member(1).MeleeChargeNeed, 3);
        Assert.Contains(Game.Labels, d => d.Text == "蓄力 25%  1.2s");
    }

    // Job 8: resource pack by kind, consumable and level item, pocket names from the item data, #id when ShowPocket is off.
    [Fact]
    public void CarryAndPocket()
    {
        // Item 101 is named in the item data and 999 is not, so 999 falls back to #999. The Ammo
        // pack kind gives the pack's display name.
        const string scene = """
        { "items": { "101": "Glow Stick" },
          "players": [ { "name": "Ann", "slot": 0, "local": true,
            "pack": { "type": "Ammo", "amount": 3, "max": 5 },
            "consumable": { "name": "Fog Repeller", "amount": 2 },
            "levelItem": { "name": "Neonate HSU" },
            "pocket": [ { "id": 101, "count": 2 }, { "id": 999 } ] } ] }
        """;
        using (var game = new Game("ProbeLog = true"))
        {
            game.Enter(scene);
            game.Frames(70);
            MemberView ann = Game.Member(0);
            Assert.Equal(new[] { "弹药包", "Fog Repeller", "Neonate HSU" }, ann.Carry.Select(g => g.Name));
            Assert.True(ann.Carry[0].IsResourcePack);
            Assert.Equal(3, ann.Carry[0].Amount);
            Assert.Equal(5, ann.Carry[0].AmountMax);
            // The consumable has an amount of 2 and no max; Level.Carry stores its cap as
            // Math.Max(0, 2) = 2. The level item has neither, so it gets no ammo entry.
            Assert.Equal(2, ann.Carry[1].Amount);
            Assert.Equal(new[] { "Glow Stick:2", "#999:1" }, ann.Pocket.Select(g => g.Name + ":" + g.Amount));
            // With ProbeLog on, 70 frames log three carried items and two pocket groups.
            Assert.Contains("carry=3 pocket=2", game.Log.ToString());
        }
        using (var game = new Game("ShowPocket = false"))
        {
            game.Enter(scene);
            game.Frames(5);
            // With ShowPocket off, names fall back to #id even for item 101, which the item data
            // names.
            Assert.Equal(new[] { "#101", "#999" }, Game.Member(0).Pocket.Select(g => g.Name));
        }
    }
}
