/*
 * Builds a fresh per-player snapshot on every call to Capture: health, infection, stamina, three
 * ammo slots, melee charge state, carried items and pocket items. Capture walks the player
 * manager's in-level agents through ReadMember, which fans out to ReadAmmo, ReadCarry and
 * ReadMeleeState, and then runs ScanPlacedSentry and two throttled log dumps. ReadAmmo records
 * which owner slots have a deployed class tool. ScanPlacedSentry uses that record to decide when
 * to search the scene for sentries, and the placed-sentry readings it leaves are used by ReadAmmo
 * on the next Capture. Sentry cost per round and scanner model names persist in a config text
 * file, and most interop reads sit in their own try/catch so one failing getter leaves a default
 * instead of ending the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace SquadUI
{
    /// <summary>
    /// Snapshot of mission players read from the game's own managers
    /// through the IL2CPP interop layer.
    /// Read-only, no patches.
    /// </summary>
    internal static class SquadReader
    {
        /// <summary>
        /// Cleared at the start of each Capture, refilled and sorted by slot index, so it always
        /// reflects the most recent Capture only.
        /// </summary>
        internal static readonly List<MemberView> Members = new List<MemberView>();
        /// <summary>
        /// True only when the player manager exists and returned a non-null in-level agent list; a
        /// false value makes Capture drop every per-slot sentry, deployment and armor cache.
        /// </summary>
        internal static bool InLevel;
        /// <summary>
        /// Set to the message of an exception that escaped the whole member loop and reset to null
        /// at the start of each Capture; an exception inside one member is stored on that member's
        /// Error instead.
        /// </summary>
        internal static string LastError;

        // Sentry model name -> ammo cost per round, remembered across sessions
        // in a config file.
        private static readonly Dictionary<string, float> s_sentryCostByName = new Dictionary<string, float>();

        // Model names known to be sentries / scanners.
        private static readonly HashSet<string> s_sentryModels = new HashSet<string>();
        /// <summary>
        /// Both sets are seeded from the memory file and also grow at runtime: sentry names from
        /// ScanPlacedSentry, scanner names when ReadAmmo sees a held EnemyScanner.
        /// </summary>
        private static readonly HashSet<string> s_scannerModels = new HashSet<string>();

        // Owner slot -> backpack, cached for the deployed-state check.
        private static readonly Dictionary<int, Player.PlayerBackpack> s_backpackBySlot = new Dictionary<int, Player.PlayerBackpack>();

        // Owner slot -> last time its deployed state was checked.
        private static readonly Dictionary<int, float> s_deployedCheckedAt = new Dictionary<int, float>();

        // Owner slot -> model name of a deployed class tool.
        private static readonly Dictionary<int, string> s_deployedSlots = new Dictionary<int, string>();

        // Owner slot -> last known melee charge time.
        private static readonly Dictionary<int, float> s_lastMeleeNeed = new Dictionary<int, float>();

        /// <summary>
        /// MsCapture spans LoadSentryMemory plus the member loop, and MsScan spans ScanPlacedSentry
        /// alone; both are in milliseconds. MsScanMax keeps the largest MsScan seen and is not
        /// reset in this class.
        /// </summary>
        internal static float MsCapture;
        internal static float MsScan;
        internal static float MsScanMax;
        internal static int LastMemberCount;

        // Item ID -> name.
        private static readonly Dictionary<uint, string> s_itemNameCache = new Dictionary<uint, string>();

        // Placed sentries found by the scan, by owner slot, and by model name while the owner is not known.
        private static readonly Dictionary<int, PlacedSentry> s_scanPlaced = new Dictionary<int, PlacedSentry>();
        /// <summary>
        /// The model-keyed map only receives sentries whose owner slot could not be resolved, keyed
        /// by PublicName, so ReadAmmo can still match them by the held tool's name. Both maps are
        /// cleared and rebuilt on every ScanPlacedSentry call.
        /// </summary>
        private static readonly Dictionary<string, PlacedSentry> s_scanByModel = new Dictionary<string, PlacedSentry>();

        /// <summary>
        /// Holds rounds, not raw ammo: Cur and Max are ammo divided by cost per round and floored,
        /// with -1 meaning the value could not be read.
        /// </summary>
        private sealed class PlacedSentry
        {
            internal int    Cur = -1;
            internal int    Max = -1;
        }

        /// <summary>
        /// Parallel lists: s_scanSlots[i] is the owner slot of s_scanRefs[i], or -1 until it has
        /// been resolved. Entries are added and removed at the same index to keep them aligned, and
        /// the index guards tolerate the lists differing in length.
        /// </summary>
        private static readonly List<SentryGunInstance> s_scanRefs = new List<SentryGunInstance>();
        private static readonly List<int> s_scanSlots = new List<int>();
        /// <summary>
        /// s_nextSentryScan is the unscaled time before which no new scene search runs, and
        /// s_scanMisses counts consecutive searches made while a deployed tool stayed unmatched;
        /// the count drives the back-off.
        /// </summary>
        private static float s_nextSentryScan;
        private static int   s_scanMisses;

        /// <summary>
        /// Counts only placed sentries matched to an owner slot by the last scan; those kept under
        /// their model name alone are not included.
        /// </summary>
        internal static int PlacedCount => s_scanPlaced.Count;

        /// <summary>
        /// Returns null when the BepInEx config path cannot be read, and both load and save treat
        /// null as having no file to use.
        /// </summary>
        private static string SentryMemPath()
        {
            try { return Path.Combine(BepInEx.Paths.ConfigPath, "obrevik.squadui.sentries.txt"); }
            catch { return null; }
        }

        /// <summary>
        /// Guards a single load per process; later saves rewrite the file from the in-memory sets
        /// instead of re-reading it.
        /// </summary>
        private static bool s_memLoaded;

        /// <summary>
        /// Each line is either "name=cost", with an invariant-culture float, or "!scan=model".
        /// Lines with no '=' or a leading '=' are skipped, and costs that fail to parse or are
        /// 0.0001 or less are dropped. A later line for the same name overwrites an earlier one;
        /// for example, "A B=2.5" stores cost 2.5 and marks "A B" as a sentry model.
        /// </summary>
        private static void LoadSentryMemory()
        {
            if (s_memLoaded) return;
            // Set before the try, so a missing or unreadable file is not retried on every Capture.
            s_memLoaded = true;
            try
            {
                string path = SentryMemPath();
                if (path == null || !File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path);
                foreach (string line in lines)
                {
                    if (string.IsNullOrEmpty(line)) continue;
                    int eq = line.IndexOf('=');
                    // eq is -1 when there is no '=' and 0 when the name part is empty, and both
                    // cases are skipped.
                    if (eq <= 0) continue;
                    string name = line.Substring(0, eq).Trim();
                    string rest = line.Substring(eq + 1).Trim();
                    // "!scan=<model>" lines name scanner models.
                    if (name == "!scan")
                    {
                        if (!string.IsNullOrEmpty(rest)) s_scannerModels.Add(rest);
                        continue;
                    }
                    // Catches names that were only whitespace before Trim, such as " =3".
                    if (string.IsNullOrEmpty(name)) continue;
                    // The invariant culture makes "2.5" parse the same under any system locale,
                    // matching how SaveSentryMemory writes it.
                    if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float cost)
                        && cost > 0.0001f)
                    {
                        s_sentryCostByName[name] = cost;
                        s_sentryModels.Add(name);
                    }
                }
                Plugin.LogSource.LogInfo("[sentry] 已载入型号记忆：" + s_sentryCostByName.Count + " 个型号 -> " + (path ?? "?"));
            }
            catch (Exception ex)
            {
                Plugin.LogSource.LogWarning("[sentry] 载入型号记忆失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Rewrites the whole file each time, with scanner lines first and then one cost line per
        /// sentry model. It is called mid-Capture whenever a new scanner model or a new or changed
        /// sentry cost appears, so the file only changes on such events. Failures are only logged
        /// as warnings.
        /// </summary>
        private static void SaveSentryMemory()
        {
            try
            {
                string path = SentryMemPath();
                if (path == null) return;
                List<string> lines = new List<string>();
                foreach (string scannerModel in s_scannerModels)
                    lines.Add("!scan=" + scannerModel);
                foreach (KeyValuePair<string, float> kv in s_sentryCostByName)
                {
                    // Up to ten decimals keep a reloaded cost very close to the value that was
                    // measured, so rounds computed from it stay consistent across sessions.
                    lines.Add(kv.Key + "=" + kv.Value.ToString("0.##########", CultureInfo.InvariantCulture));
                }
                File.WriteAllLines(path, lines.ToArray());
            }
            catch (Exception ex)
            {
                Plugin.LogSource.LogWarning("[sentry] 保存型号记忆失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Joins the bullet cost, default clip size, detection range and detection angle with '|',
        /// each float formatted to three decimals by F. In the code shown here only DumpSlot prints
        /// it; a null archetype gives null.
        /// </summary>
        private static string ArchKey(GameData.ArchetypeDataBlock arch)
        {
            if (arch == null) return null;
            return F(arch.CostOfBullet) + "|" + arch.DefaultClipSize + "|"
                 + F(arch.Sentry_DetectionMaxRange) + "|" + F(arch.Sentry_DetectionMaxAngle);
        }

        /// <summary>
        /// Re-reads the known placed sentries; searches the scene again, with a growing
        /// back-off, while a deployed tool has no match.
        /// </summary>
        private static void ScanPlacedSentry()
        {
            // Walks backwards so RemoveAt does not skip the element after a removed one. A
            // reference is dropped along with its slot when the object is null, inactive, or
            // throws on access.
            float tNow = UnityEngine.Time.unscaledTime;
            for (int i = s_scanRefs.Count - 1; i >= 0; i--)
            {
                SentryGunInstance si = s_scanRefs[i];
                bool alive = false;
                try { alive = si != null && si.gameObject != null && si.gameObject.activeInHierarchy; }
                catch { }
                if (!alive)
                {
                    s_scanRefs.RemoveAt(i);
                    if (i < s_scanSlots.Count) s_scanSlots.RemoveAt(i);
                }
            }
            // Readings are rebuilt from the surviving references on every call, so a sentry that
            // is picked up or destroyed stops being reported on the next Capture.
            s_scanPlaced.Clear();
            s_scanByModel.Clear();
            for (int i = 0; i < s_scanRefs.Count; i++)
            {
                SentryGunInstance si = s_scanRefs[i];
                if (si == null) continue;

                // The owner slot is resolved lazily and written back into s_scanSlots, so once it
                // succeeds the Owner lookup is not repeated for that reference.
                int slot = i < s_scanSlots.Count ? s_scanSlots[i] : -1;
                if (slot < 0)
                {
                    try { Player.PlayerAgent owner = si.Owner; if (owner != null) { slot = owner.PlayerSlotIndex; if (i < s_scanSlots.Count) s_scanSlots[i] = slot; } }
                    catch { }
                }
                float cbScan = -1f, cur = -1f, max = -1f;
                // Each getter has its own try so that one failure leaves only that value at -1.
                try { cbScan = si.CostOfBullet; }         catch { }
                try { cur    = si.Ammo; }                 catch { }
                try { max    = si.AmmoMaxCap; }           catch { }

                // Without a cost per round no rounds can be shown.
                if (cbScan <= 0.0001f) continue;

                PlacedSentry p = new PlacedSentry();
                // Floors the division by cost: Ammo 37.5 at cost 2.5 gives Cur 15, and AmmoMaxCap
                // 100 gives Max 40. A failed read stays at -1 rather than being divided.
                p.Cur =  cur >= 0f ? Mathf.FloorToInt(cur / cbScan) : -1;
                p.Max =  max >= 0f ? Mathf.FloorToInt(max / cbScan) : -1;

                // A sentry without a known owner never enters the slot map and can only be reached
                // through s_scanByModel.
                if (slot >= 0) s_scanPlaced[slot] = p;
                try
                {
                    string pn = si.PublicName;
                    // Only names that contain a space after their first character are used as
                    // model keys and remembered, so single-word names are neither matched by model
                    // nor saved.
                    if (!string.IsNullOrEmpty(pn) && pn.IndexOf(' ') > 0)
                    {
                        if (slot < 0) s_scanByModel[pn] = p;
                        float before;
                        // added is true for a model not seen before or one whose cost moved by
                        // more than 0.0001, and only then is the file rewritten and a log line
                        // written.
                        bool added = !s_sentryCostByName.TryGetValue(pn, out before)
                                     || Mathf.Abs(before - cbScan) > 0.0001f;
                        s_sentryCostByName[pn] = cbScan;
                        s_sentryModels.Add(pn);
                        if (added)
                        {
                            SaveSentryMemory();
                            Plugin.LogSource.LogInfo("[sentry] 记下型号成本："
                                                     + pn + " = " + cbScan.ToString("0.##########",
                                                                                  CultureInfo.InvariantCulture));
                        }
                    }
                }
                catch { }
            }

            // missing becomes true when any slot listed as deployed in s_deployedSlots, which
            // ReadAmmo fills, has no reading under its owner slot and none under its recorded
            // model name. An empty recorded name counts as unmatched.
            bool missing = false;
            foreach (KeyValuePair<int, string> kv in s_deployedSlots)
            {
                if (!s_scanPlaced.TryGetValue(kv.Key, out PlacedSentry _)
                    && (string.IsNullOrEmpty(kv.Value) || !s_scanByModel.TryGetValue(kv.Value, out PlacedSentry _)))
                {
                    missing = true;
                    break;
                }
            }
            // The scene is searched only while something is unmatched and the back-off time has
            // passed; matching everything resets the miss count instead.
            if (missing && tNow >= s_nextSentryScan)
            {
                s_scanMisses++;
                // Starts at 3 seconds and doubles for each earlier consecutive miss, capped at
                // 120. Misses 1 to 6 wait 3, 6, 12, 24, 48 and 96 seconds; on miss 7 the loop
                // reaches 192, which is cut to 120.
                float retry = 3f;
                for (int i = 1; i < s_scanMisses && retry < 120f; retry *= 2f, i++) { }
                if (retry > 120f) retry = 120f;
                s_nextSentryScan = tNow + retry;
                try
                {
                    // The IL2CPP type object is built once and reused for later searches.
                    if (s_sentryType == null) s_sentryType = Il2CppInterop.Runtime.Il2CppType.From(typeof(SentryGunInstance));
                    var arr = UnityEngine.Object.FindObjectsOfType(s_sentryType);
                    if (arr != null)
                    {
                        for (int i = 0; i < arr.Length; i++)
                        {
                            SentryGunInstance si = arr[i] != null ? arr[i].TryCast<SentryGunInstance>() : null;
                            if (si == null) continue;
                            bool dup = false;
                            // A linear reference comparison keeps a sentry from being added twice.
                            // New entries start with slot -1 and give readings only on the next
                            // call, because the rebuild loop above has already run.
                            for (int j = 0; j < s_scanRefs.Count; j++) { if (s_scanRefs[j] == si) { dup = true; break; } }
                            if (!dup) { s_scanRefs.Add(si); s_scanSlots.Add(-1); }
                        }
                    }
                }
                catch { }
            }
            else if (!missing)
            {
                // nothing missing: reset failure count
                s_scanMisses = 0;
            }
        }

        /// <summary>
        /// The order of steps matters. The memory file is loaded first so ReadAmmo can use
        /// remembered costs. Members are read before ScanPlacedSentry, so ReadAmmo sees the placed
        /// readings from the previous call, while the scan sees the deployed states refreshed in
        /// this one. Probe and DumpAmmo run after both timing marks and are not counted in either
        /// figure.
        /// </summary>
        internal static void Capture()
        {
            float tCapStart = UnityEngine.Time.realtimeSinceStartup;
            LoadSentryMemory();
            // Reset before the try, so a Capture that throws early leaves an empty list, InLevel
            // false unless set, and LastError set.
            Members.Clear();
            InLevel = false;
            LastError = null;
            try
            {
                Il2CppSystem.Collections.Generic.List<Player.PlayerAgent> list =
                    Player.PlayerManager.Current != null ? Player.PlayerManager.PlayerAgentsInLevel : null;

                InLevel = list != null;
                int localIdx = -1;
                // Stays at -1 when the lookup throws; ReadMember then falls back to the agent's
                // own IsLocallyOwned flag.
                try { localIdx = Player.PlayerManager.GetLocalPlayerSlotIndex(); } catch { }

                // InLevel in the loop condition keeps a null list from being indexed.
                for (int i = 0; InLevel && i < list.Count; i++)
                {
                    MemberView mv = null;
                    try
                    {
                        Player.PlayerAgent pa = list[i];
                        // continue here also skips the Members.Add below, so null agents leave no
                        // entry.
                        if (pa == null) continue;
                        mv = new MemberView();
                        ReadMember(pa, mv, localIdx);
                    }
                    catch (Exception e)
                    {
                        // A member whose read threw partway is still added, keeping the fields
                        // filled so far plus the exception's type name.
                        if (mv == null) mv = new MemberView();
                        mv.Error = e.GetType().Name;
                    }
                    if (mv != null) Members.Add(mv);
                }

                // Sorting by slot index makes the display order independent of the manager's list
                // order.
                Members.Sort((x, y) => x.SlotIndex.CompareTo(y.SlotIndex));
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }

            // Once outside a level, all per-slot caches, sentry references and armor values are
            // dropped so nothing carries into the next level. The melee-need map, the item-name
            // cache and the next-search time are kept.
            if (!InLevel)
            {
                s_backpackBySlot.Clear();
                s_deployedCheckedAt.Clear();
                s_deployedSlots.Clear();
                SquadUIArmor.ClearAll();
                s_scanRefs.Clear();
                s_scanSlots.Clear();
                s_scanPlaced.Clear();
                s_scanMisses = 0;
            }

            float tCapEnd = UnityEngine.Time.realtimeSinceStartup;
            ScanPlacedSentry();
            float tEnd = UnityEngine.Time.realtimeSinceStartup;
            // Each of the two dumps logs at most once per second and only when its own setting is
            // enabled.
            Probe();
            DumpAmmo();
            MsCapture = (tCapEnd - tCapStart) * 1000f;
            MsScan    = (tEnd    - tCapEnd)   * 1000f;
            if (MsScan > MsScanMax) MsScanMax = MsScan;
            LastMemberCount = Members.Count;
        }

        /// <summary>
        /// Fills one view from one agent; localSlot is the local player's slot index from Capture,
        /// or -1 when it was unknown.
        /// </summary>
        private static void ReadMember(Player.PlayerAgent a, MemberView mv, int localSlot)
        {
            mv.SlotIndex = a.PlayerSlotIndex;
            mv.Alive = a.Alive;

            try
            {
                float armor;
                // Armor is kept as a fraction in 0..1 and HasArmor is set only when SquadUIArmor
                // has a value for this slot.
                if (SquadUIArmor.TryGet(mv.SlotIndex, out armor))
                {
                    mv.HasArmor = true;
                    mv.ArmorRel = Mathf.Clamp01(armor);
                }
            }
            catch { }

            try { mv.Name = a.PlayerName; } catch { }
            // The fallback name uses the 1-based slot, so slot 0 becomes "P1".
            if (string.IsNullOrEmpty(mv.Name)) mv.Name = "P" + (mv.SlotIndex + 1);

            try
            {
                // Comparing slot indices is preferred; IsLocallyOwned is used only when Capture
                // could not get the local slot.
                mv.IsLocal = localSlot >= 0
                    ? mv.SlotIndex == localSlot
                    : a.IsLocallyOwned;
            }
            catch { mv.IsLocal = false; }

            try { mv.Color = Player.PlayerManager.GetStaticPlayerColor(mv.SlotIndex); }
            catch { mv.Color = Color.white; }

            Dam_PlayerDamageBase dmg = a.Damage;
            if (dmg != null)
            {
                mv.HasDamage = true;
                // Raw Health isn't clamped to HealthMax: a medpack/revive can leave it transiently above. Clamp for healthRel/pips.
                try { mv.Health = dmg.Health; }     catch { }
                try { mv.HealthMax = dmg.HealthMax; } catch { }
                // DamageMax stands in when HealthMax reads as zero or nearly zero.
                if (mv.HealthMax <= 0.01f) { try { mv.HealthMax = dmg.DamageMax; } catch { } }
                // For example, Health 30 with HealthMax 25 clamps to 1, and an unknown maximum
                // gives 0 rather than a division by zero.
                mv.HealthRel = mv.HealthMax > 0.01f ? Mathf.Clamp01(mv.Health / mv.HealthMax) : 0f;

                float inf = 0f;
                try { inf = dmg.Infection; } catch { }
                mv.Infection = Mathf.Clamp01(inf);
                // The threshold is checked on the raw value, so traces at or below 0.002 do not
                // flag infection while Infection still carries them.
                mv.HasInfection = inf > 0.002f;
            }

            PlayerStamina stam = a.Stamina;
            if (stam != null)
            {
                mv.HasStamina = true;
                try { mv.Stamina = stam.Stamina; } catch { }
                // PlayerStamina.MaxStamina is a static getter, not a field.
                try { mv.StaminaMax = PlayerStamina.MaxStamina; } catch { }
                try { mv.StaminaRel = stam.StaminaRelative; } catch { }
                try { mv.IsTired = stam.Tiredness > 0.5f; } catch { }
                // When the relative getter failed or returned 0, it is recomputed from absolute
                // values whenever a maximum is known.
                if (mv.StaminaRel <= 0f && mv.StaminaMax > 0.01f) mv.StaminaRel = Mathf.Clamp01(mv.Stamina / mv.StaminaMax);
                // Recover absolute MaxStamina from rel if the static getter failed.
                if (mv.StaminaMax <= 0.01f && mv.StaminaRel > 0.001f) mv.StaminaMax = mv.Stamina / mv.StaminaRel;
                mv.StaminaRel = Mathf.Clamp01(mv.StaminaRel);
                // Maps remaining stamina linearly to a display rate: full stamina gives 68, empty
                // gives 168, and half gives 118.
                mv.Bpm = Mathf.Clamp(Mathf.Lerp(68f, 168f, 1f - mv.StaminaRel), 55f, 185f);
            }

            SNetwork.SNet_Player owner = null;
            try { owner = a.Owner; } catch { }
            // The SNet_Player is kept on the view so DumpAmmo can find the backpack again later
            // without the agent.
            mv.Player = owner;

            Player.PlayerBackpack bp = null;
            if (owner != null)
            {
                try { mv.IsBot = owner.IsBot; } catch { }
                // All three ReadAmmo calls pass IsLocal as preferItem, so the local player's clip
                // comes from the held item and remote players' clips come from ammo storage. Only
                // the class slot is read as a tool.
                bp = GetBackpack(owner);
                if (bp != null)
                {
                    Player.PlayerAmmoStorage ammo = null;
                    try { ammo = bp.AmmoStorage; } catch { }
                    ReadAmmo(owner, ammo, Player.InventorySlot.GearStandard,
                             Player.AmmoType.Standard, mv.Standard, mv.IsLocal, false, mv.SlotIndex);
                    ReadAmmo(owner, ammo, Player.InventorySlot.GearSpecial,
                             Player.AmmoType.Special, mv.Special, mv.IsLocal, false, mv.SlotIndex);
                    ReadAmmo(owner, ammo, Player.InventorySlot.GearClass,
                             Player.AmmoType.Class, mv.Tool, mv.IsLocal, true, mv.SlotIndex);
                    ReadCarry(owner, bp, ammo, mv);
                }

                try
                {
                    // Melee name and charge state are read straight from the melee slot item,
                    // whether or not a backpack was found.
                    Player.BackpackItem mel = GetItem(owner, Player.InventorySlot.GearMelee);
                    if (mel != null && mel.Instance != null)
                    {
                        mv.MeleeName = SafeName(mel.Instance);
                        Gear.MeleeWeaponFirstPerson mwf = mel.Instance.TryCast<Gear.MeleeWeaponFirstPerson>();
                        if (mwf != null) ReadMeleeState(mwf, mv, mv.IsLocal);
                    }
                }
                catch { }

                // Runs after ReadAmmo has set Tool.Present. A class item that is reloading marks
                // the tool busy and adds a label, and changes nothing else.
                if (mv.Tool.Present)
                {
                    try
                    {
                        Player.BackpackItem classItem = GetItem(owner, Player.InventorySlot.GearClass);
                        ItemEquippable ie = (classItem != null && classItem.Instance != null)
                            ? classItem.Instance.TryCast<ItemEquippable>() : null;
                        if (ie != null && ie.IsReloading) { mv.ToolBusy = true; mv.ToolBusyLabel = "装填中"; }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Resets the view, then fills it. For weapon slots the clip comes from the item or the
        /// storage, and the pack from the slot's InventorySlotAmmo. For the class slot the first
        /// matching case wins and returns: held scanner, remembered scanner name, placed-sentry
        /// reading, known sentry model using the pack and remembered cost, sentry held in hand, and
        /// finally generic class ammo.
        /// </summary>
        private static void ReadAmmo(SNetwork.SNet_Player p, Player.PlayerAmmoStorage ammo,
                                     Player.InventorySlot slot, Player.AmmoType fallbackType, AmmoView v,
                                     bool preferItem, bool isTool, int ownerSlot)
        {
            Player.AmmoType type = fallbackType;
            // The type derived from the slot replaces the fallback type the caller passed in; the
            // fallback is used only when that lookup throws.
            try { type = Player.PlayerAmmoStorage.GetAmmoTypeFromSlot(slot); } catch { }

            // Clip and ClipMax start at -1, meaning unknown. NoAmmo, PhaseText and PhaseRel are
            // not reset here and are only written by the tool branches.
            v.Name = null; v.Clip = -1; v.Pack = 0; v.PackMax = 0; v.ClipMax = -1; v.Present = false; v.Tool = isTool;
            v.OwnerSlot = ownerSlot;

            // The item's own clip is preferred when asked for; the storage-side
            // slot clip (GetClipAmmoFromSlot) otherwise.
            int itemClip = -1;
            Player.BackpackItem bpItem = GetItem(p, slot);
            if (bpItem != null && bpItem.Instance != null)
            {
                v.Present = true;
                v.Name = SafeName(bpItem.Instance);
                try
                {
                    ItemEquippable ie = bpItem.Instance.TryCast<ItemEquippable>();
                    if (ie != null) { itemClip = ie.GetCurrentClip(); v.ClipMax = ie.GetMaxClip(); }
                }
                catch { }
            }

            int storageClip = -1;
            if (ammo != null)
            {
                // A successful storage read is rounded and floored at 0, so only a failed read
                // leaves -1.
                try { storageClip = Mathf.Max(0, Mathf.RoundToInt(ammo.GetClipAmmoFromSlot(slot))); } catch { }
            }
            // For example, with preferItem true, itemClip 12 and storageClip 10, the clip is 12;
            // an item that is not an ItemEquippable leaves itemClip at -1, so 10 is used. Without
            // preferItem the storage value wins whenever it was read.
            v.Clip = preferItem ? (itemClip >= 0 ? itemClip : storageClip)
                                : (storageClip >= 0 ? storageClip : itemClip);

            // Without storage, only presence, name and clip are filled and the pack stays at 0.
            if (ammo == null) return;

            Player.InventorySlotAmmo isa = null;
            try { isa = ammo.GetInventorySlotAmmo(type); } catch { }

            if (isTool)
            {
                // Tool views never show a clip, whatever was read above.
                v.Clip = -1; v.ClipMax = 0;

                string heldName = null;
                try { heldName = bpItem != null && bpItem.Instance != null ? SafeName(bpItem.Instance) : null; }
                catch { }
                Gear.EnemyScanner heldSc = bpItem != null && bpItem.Instance != null
                    ? bpItem.Instance.TryCast<Gear.EnemyScanner>() : null;

                if (heldSc != null)
                {
                    v.Present = true;
                    v.NoAmmo = true;
                    // HashSet.Add returns true only for a name not yet known, so the file is
                    // rewritten once per new scanner model.
                    if (!string.IsNullOrEmpty(heldName) && s_scannerModels.Add(heldName))
                        SaveSentryMemory();
                    // Remote players' scanner phases only when enabled in the settings.
                    bool wantsPhase = preferItem;
                    // The local player always gets phases; remote players get them only when
                    // RemoteScannerPhase is on, and a failed settings read keeps them off.
                    if (!wantsPhase)
                    {
                        try
                        {
                            HudSettings set = Plugin.Settings;
                            wantsPhase = set != null && set.RemoteScannerPhase.Value;
                        }
                        catch { }
                    }
                    if (wantsPhase)
                    {
                        ReadScanner(heldSc, v);
                        return;
                    }

                    // Scanners without a phase read show a dash with PhaseRel 0, while the
                    // remembered-name case below uses -1.
                    v.PhaseText = "—";
                    v.PhaseRel = 0f;
                    return;
                }
                // This catches a class item whose name was seen as a scanner before but whose
                // EnemyScanner cast failed this time.
                if (!string.IsNullOrEmpty(heldName) && s_scannerModels.Contains(heldName))
                {
                    // Remembered scanner model: no ammo, no phase.
                    v.Present = true;
                    v.NoAmmo = true;
                    v.PhaseText = "—";
                    v.PhaseRel = -1.0f;
                    return;
                }

                // Remember which owner slots have their class tool deployed.
                try
                {
                    Player.PlayerBackpack sbp = null;
                    // The backpack is cached per owner slot after the first successful lookup,
                    // which calls the manager directly rather than the GetBackpack helper with its
                    // fallback.
                    if (v.OwnerSlot >= 0 && !s_backpackBySlot.TryGetValue(v.OwnerSlot, out sbp))
                    {
                        try { sbp = Player.PlayerBackpackManager.GetBackpack(p); }
                        catch { }
                        if (sbp != null) s_backpackBySlot[v.OwnerSlot] = sbp;
                    }
                    if (sbp != null && v.OwnerSlot >= 0)
                    {
                        if (!s_deployedCheckedAt.TryGetValue(v.OwnerSlot, out float checkedAt)) checkedAt = -999f;
                        float tNow = UnityEngine.Time.unscaledTime;
                        // Each slot's deployed state is polled at most once every 0.2 seconds, and
                        // the -999 default makes the first check run at once. A deployed slot
                        // records the held tool's name, or "" when it is unknown, which
                        // ScanPlacedSentry then uses to match by model.
                        if (tNow - checkedAt > 0.2f)
                        {
                            s_deployedCheckedAt[v.OwnerSlot] = tNow;
                            try { if (sbp.IsDeployed(Player.InventorySlot.GearClass)) s_deployedSlots[v.OwnerSlot] = heldName ?? ""; else s_deployedSlots.Remove(v.OwnerSlot); }
                            catch { }
                        }
                    }
                }
                catch { }

                // Placed sentry: by owner slot first, then by model name.
                bool haveScan = s_scanPlaced.TryGetValue(v.OwnerSlot, out PlacedSentry sp);
                // The model-name lookup runs only when no reading exists under the owner's slot.
                if (!haveScan && !string.IsNullOrEmpty(heldName))
                    haveScan = s_scanByModel.TryGetValue(heldName, out sp);
                if (haveScan)
                {
                    v.Present = true;
                    v.Tool = true;
                    // PhaseRel is -1 when either count is unknown; for example, Cur 15 and Max 40
                    // give 0.375 and the text shows "15/40".
                    v.PhaseRel = sp.Max > 0 && sp.Cur >= 0
                        ? Mathf.Clamp01((float)sp.Cur / sp.Max) : -1f;
                    v.Pack = sp.Cur;
                    v.PackMax = sp.Max;
                    v.PhaseText = "炮台 " + (sp.Cur >= 0 ? sp.Cur.ToString() : "--")
                                  + (sp.Max > 0 ? "/" + sp.Max.ToString() : "");
                    return;
                }
                // Known sentry model: rounds from the pack and the remembered cost per round.
                if (!string.IsNullOrEmpty(heldName) && s_sentryModels.Contains(heldName))
                {
                    float ownCost;
                    float basePack = -1f, baseMax = -1f;
                    try { if (isa != null) { basePack = isa.AmmoInPack; baseMax = isa.AmmoMaxCap; } } catch { }
                    // Needs both a remembered cost and a readable pack. For example, pack 60 at
                    // cost 2.5 gives 24 rounds, and a cap of 100 gives 40. Max is raised to at
                    // least cur so the ratio cannot pass 1.
                    if (s_sentryCostByName.TryGetValue(heldName, out ownCost)
                        && ownCost > 0.0001f && basePack >= 0f)
                    {
                        int cur = Mathf.Max(0, Mathf.FloorToInt(basePack / ownCost));
                        int max = baseMax >= 0f ? Mathf.Max(cur, Mathf.FloorToInt(baseMax / ownCost)) : -1;
                        v.Present = true;
                        v.Tool = true;
                        v.PhaseRel = max > 0 ? Mathf.Clamp01((float)cur / max) : -1f;
                        v.Pack = cur;
                        v.PackMax = max;
                        v.PhaseText = "炮台 " + cur + (max > 0 ? "/" + max : "");
                        return;
                    }
                }

                // Sentry in hand: its clip, capacity from the remembered cost.
                SentryGunFirstPerson heldSentry = null;
                // Reached when no placed reading or usable remembered cost applied; the held
                // sentry's own clip gives the current rounds.
                try { heldSentry = bpItem != null && bpItem.Instance != null ? bpItem.Instance.TryCast<SentryGunFirstPerson>() : null; }
                catch { }
                if (heldSentry != null)
                {
                    int cur = -1;
                    try { cur = heldSentry.GetCurrentClip(); } catch { }
                    int max = -1;
                    if (!string.IsNullOrEmpty(heldName))
                    {
                        float ownCost, baseMax = -1f;
                        try { if (isa != null) baseMax = isa.AmmoMaxCap; } catch { }
                        // The capacity in rounds is shown only when a cost is remembered for this
                        // name and the pack cap is positive; otherwise max stays -1 and no "/max"
                        // appears.
                        if (s_sentryCostByName.TryGetValue(heldName, out ownCost)
                            && ownCost > 0.0001f && baseMax > 0f)
                            max = Mathf.FloorToInt(baseMax / ownCost);
                    }
                    // When the clip read failed, this falls through to the generic class-ammo read
                    // below.
                    if (cur >= 0)
                    {
                        v.Present = true;
                        v.Tool = true;
                        v.PhaseRel = max > 0 ? Mathf.Clamp01((float)cur / max) : -1f;
                        v.Pack = cur;
                        v.PackMax = max;
                        v.PhaseText = "炮台 " + cur + (max > 0 ? "/" + max : "");
                        return;
                    }
                }

                // Generic class tool: the item's own class-ammo figures are tried first.
                int toolPack = -1, toolMax = -1;
                try
                {
                    ItemEquippable tie = bpItem != null && bpItem.Instance != null
                        ? bpItem.Instance.TryCast<ItemEquippable>() : null;
                    if (tie != null && p != null)
                    {
                        toolPack = tie.GetClassAmmoInPackAbs(p);
                        toolMax  = tie.GetClassAmmoMaxCap(p);
                    }
                }
                catch { }

                // Item figures are used when the pack read succeeded. Otherwise storage is used:
                // bullet counts when a bullet cap exists, else raw ammo rounded.
                if (toolPack >= 0) { v.Pack = toolPack; v.PackMax = toolMax; }
                else if (isa != null)
                {
                    if (isa.BulletsMaxCap > 0)
                    {
                        v.Pack = isa.BulletsInPack;
                        v.PackMax = isa.BulletsMaxCap;
                    }
                    else { v.Pack = Mathf.RoundToInt(isa.AmmoInPack); v.PackMax = Mathf.RoundToInt(isa.AmmoMaxCap); }
                }

                // With no item found, a slot still counts as present when its storage has any
                // capacity.
                if (!v.Present && isa != null)
                    v.Present = isa.AmmoMaxCap > 0f || isa.BulletsMaxCap > 0;
                return;
            }

            try
            {
                if (isa != null)
                {
                    // Bullet counts are used when the slot has a bullet cap; otherwise raw ammo is
                    // rounded to whole numbers.
                    if (isa.BulletsMaxCap > 0)
                    {
                        v.Pack = isa.BulletsInPack;
                        v.PackMax = isa.BulletsMaxCap;
                    }
                    else { v.Pack = Mathf.RoundToInt(isa.AmmoInPack); v.PackMax = Mathf.RoundToInt(isa.AmmoMaxCap); }
                    // The slot's clip size is used only when the item gave no maximum clip.
                    if (v.ClipMax < 0) v.ClipMax = isa.BulletClipSize;
                    try { v.RelPercent = isa.RelInPack; } catch { }
                    // Presence is OR-ed in, so an item found earlier stays present even when the
                    // storage reads empty.
                    v.Present |= isa.BulletClipSize > 0 || v.PackMax > 0 || isa.AmmoInPack > 0f;
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows one of three phases: tagging with progress, recharging with a countdown, or ready.
        /// All elapsed times are measured against Time.time.
        /// </summary>
        private static void ReadScanner(Gear.EnemyScanner sc, AmmoView v)
        {
            // Scanner uses charging, not ammo, so its pips read as phases.
            bool tagging = false, recharging = false;
            try { tagging = sc.m_tagging; } catch { }
            try { recharging = sc.m_recharging; } catch { }
            float now = UnityEngine.Time.time;

            float tagDur = 0f;
            try { tagDur = Gear.EnemyScanner.TagDuration; } catch { }
            float tagStart = 0f;
            try { tagStart = sc.m_tagStartTime; } catch { }

            if (tagging)
            {
                float elapsed = now - tagStart;
                // The tagging phase is held for up to 0.75 seconds past TagDuration. If the flag
                // stays set longer, the recharge and ready checks below decide instead. When the
                // duration is unknown, tagging shows without a percentage.
                if (tagDur <= 0.01f || elapsed <= tagDur + 0.75f)
                {
                    if (tagDur > 0.01f)
                    {
                        // For example, TagDuration 2 with 1.5 seconds elapsed gives 0.75 and
                        // "75%".
                        v.PhaseRel = Mathf.Clamp01(elapsed / tagDur);
                        v.PhaseText = "准备 " + Mathf.RoundToInt(v.PhaseRel * 100f) + "%";
                        return;
                    }
                    v.PhaseRel = -1f;
                    v.PhaseText = "准备";
                    return;
                }
            }

            float rechDur = 0f;
            try { rechDur = sc.m_rechargeDuration; } catch { }
            float rechStart = 0f;
            try { rechStart = sc.m_rechargeStartTime; } catch { }
            float remaining = rechDur - (now - rechStart);
            if (recharging && rechDur > 0.01f && remaining > 0f)
            {
                // PhaseRel fills as the cooldown runs out; for example, a 10-second recharge with
                // 4 seconds left gives 0.6.
                v.PhaseRel = Mathf.Clamp01(1f - remaining / rechDur);
                v.PhaseWarn = true;
                // Builds one decimal place by hand: 3.46 seconds left gives dt 35 and text "3.5s".
                int dt = Mathf.RoundToInt(remaining * 10f);
                v.PhaseText = "冷却 " + (dt / 10) + "." + (dt % 10) + "s";
                return;
            }

            // Neither a live tag nor a running recharge means the scanner is ready.
            v.PhaseRel = 1f;
            v.PhaseReady = true;
            v.PhaseText = "就绪";
        }

        // ---------------- ammo diagnostics (toggleable, why is the wrong ammo showing?) ----------------

        private static string F(float v)
        {
            // Three decimals in the invariant culture: 1.23456 becomes "1.235" and 2 becomes "2".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds one diagnostic line for a slot. It returns "no-ammo" without storage and
        /// otherwise appends the storage figures, the item, any sentry, archetype and scanner
        /// values, and the remembered cost. Each read has its own try so one failure does not lose
        /// the rest.
        /// </summary>
        private static string DumpSlot(SNetwork.SNet_Player p, Player.PlayerAmmoStorage ammo, Player.InventorySlot slot)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (ammo == null) return "no-ammo";

            Player.AmmoType type = Player.AmmoType.None;
            try { type = Player.PlayerAmmoStorage.GetAmmoTypeFromSlot(slot); } catch { }
            sb.Append("type=" + type);

            try
            {
                Player.InventorySlotAmmo isa = ammo.GetInventorySlotAmmo(type);
                if (isa == null) { sb.Append(" isa=-"); }
                else
                {
                    sb.Append(" pack=" + F(isa.AmmoInPack) + " cap=" + F(isa.AmmoMaxCap));
                    sb.Append(" blt=" + isa.BulletsInPack + " bltCap=" + isa.BulletsMaxCap);
                    sb.Append(" clipSize=" + isa.BulletClipSize + " cost=" + F(isa.CostOfBullet));
                    sb.Append(" conv=" + F(isa.BulletsToRelConv) + " rel=" + F(isa.RelInPack)
                              + " full=" + isa.IsFull);
                }
            }
            catch (Exception e) { sb.Append(" isaERR=" + e.GetType().Name); }

            // Raw storage getters are printed next to the InventorySlotAmmo values so the two
            // sources can be compared.
            try { sb.Append(" clipAbs=" + F(ammo.GetClipAmmoFromSlot(slot))); } catch { }
            try { sb.Append(" getPack=" + F(ammo.GetAmmoInPack(type))); } catch { }
            try { sb.Append(" getBlt=" + ammo.GetBulletsInPack(type) + "/" + ammo.GetBulletMaxCap(type)); } catch { }

            Player.BackpackItem bi = GetItem(p, slot);
            Item inst = bi != null ? bi.Instance : null;
            if (inst == null) { sb.Append(" item=-"); return sb.ToString(); }

            sb.Append(" item=" + SafeName(inst));
            // The cast to object makes GetType return the managed wrapper's type name.
            try { sb.Append("(" + ((object)inst).GetType().Name + ")"); } catch { }

            try
            {
                SentryGunInstance si = inst.TryCast<SentryGunInstance>();
                if (si != null)
                {
                    // Rounds are computed as in ScanPlacedSentry, with raw ammo printed unchanged
                    // when the cost is zero or near zero.
                    sb.Append(" SENTRY ammo=" + F(si.Ammo) + "/" + F(si.AmmoMaxCap)
                              + " cost=" + F(si.CostOfBullet)
                              + " rounds=" + F(si.CostOfBullet > 0.0001f ? si.Ammo / si.CostOfBullet : si.Ammo)
                              + "/" + F(si.CostOfBullet > 0.0001f ? si.AmmoMaxCap / si.CostOfBullet : si.AmmoMaxCap)
                              + " clip=" + si.GetCurrentClip() + " clipRel=" + F(si.GetCurrentClipRel())
                              + " firing=" + si.m_isFiring);
                }
            }
            catch { }
            try
            {
                ItemEquippable ie = inst.TryCast<ItemEquippable>();
                if (ie != null)
                {
                    try
                    {
                        GameData.ArchetypeDataBlock arch = ie.ArchetypeData;
                        if (arch != null)
                        {
                            sb.Append(" ARCH cost=" + F(arch.CostOfBullet)
                                      + " clip=" + arch.DefaultClipSize
                                      + " sRange=" + F(arch.Sentry_DetectionMaxRange)
                                      + " sAngle=" + F(arch.Sentry_DetectionMaxAngle));
                            try { sb.Append(" sentryCost(false)=" + F(arch.GetSentryCostOfBullet(false))); } catch { }
                            try { sb.Append(" sentryCost(true)=" + F(arch.GetSentryCostOfBullet(true))); } catch { }
                        }
                        string nm = SafeName(inst);
                        float ownNow;
                        // Shows the remembered cost for the held item's name, when there is one.
                        if (!string.IsNullOrEmpty(nm) && s_sentryCostByName.TryGetValue(nm, out ownNow))
                            sb.Append(" CACHE_NAME=" + F(ownNow));
                        try
                        {
                            if (ie.ArchetypeData != null)
                                sb.Append(" ARCHKEY_HAND=[" + ArchKey(ie.ArchetypeData) + "]");
                        }
                        catch { }
                    }
                    catch { }
                    sb.Append(" itemClip=" + ie.GetCurrentClip() + "/" + ie.GetMaxClip());
                    try { sb.Append(" classAbs=" + ie.GetClassAmmoInPackAbs(p) + "/" + ie.GetClassAmmoMaxCap(p)); }
                    catch { }
                }
            }
            catch { }
            try
            {
                Gear.EnemyScanner sc = inst.TryCast<Gear.EnemyScanner>();
                if (sc != null)
                {
                    sb.Append(" SCANNER tag=" + sc.m_tagging + " rech=" + sc.m_recharging
                              + " tagStart=" + F(sc.m_tagStartTime) + " lock=" + F(sc.m_lockTimer)
                              + " scanTimer=" + F(sc.m_scanTimer) + " scanDelay=" + F(sc.m_scanDelay)
                              + " rechStart=" + F(sc.m_rechargeStartTime) + " rechDur=" + F(sc.m_rechargeDuration)
                              + " TagDur=" + F(Gear.EnemyScanner.TagDuration));
                }
                else
                {
                    // When the item is not a scanner, this lists which of five casts succeed on
                    // it.
                    sb.Append(" CASTS[");
                    try { if (inst.TryCast<Gear.EnemyScanner>() != null) sb.Append("EnemyScanner "); } catch { }
                    try { if (inst.TryCast<SentryGunFirstPerson>() != null) sb.Append("SentryGunFirstPerson "); } catch { }
                    try { if (inst.TryCast<SentryGunInstance>() != null) sb.Append("SentryGunInstance "); } catch { }
                    try { if (inst.TryCast<MineDeployerInstance>() != null) sb.Append("MineDeployerInstance "); } catch { }
                    try { if (inst.TryCast<ItemEquippable>() != null) sb.Append("ItemEquippable "); } catch { }
                    sb.Append("]");
                }
            }
            catch { }
            return sb.ToString();
        }

        /// <summary>
        /// Runs only with AmmoDump enabled and at most once per second of unscaled time. It writes
        /// one line per member with the deployed flag and the standard, special and class slots.
        /// </summary>
        private static void DumpAmmo()
        {
            try
            {
                HudSettings set = Plugin.Settings;
                if (set == null || !set.AmmoDump.Value) return;
                float now = UnityEngine.Time.unscaledTime;
                if (now - s_lastDump < 1.0f) return;
                s_lastDump = now;

                for (int i = 0; i < Members.Count; i++)
                {
                    MemberView mv = Members[i];
                    SNetwork.SNet_Player p = mv.Player;
                    if (p == null) { Plugin.LogSource.LogInfo("[ammo] " + mv.Name + " no SNet_Player"); continue; }

                    Player.PlayerBackpack bp = GetBackpack(p);
                    Player.PlayerAmmoStorage ammo = bp != null ? bp.AmmoStorage : null;

                    // IsDeployed(GearClass): true when the backpack's class tool is deployed.
                    string depPart = "";
                    try
                    {
                        if (bp != null) depPart = " DEPLOYED[isDeployed=" + bp.IsDeployed(Player.InventorySlot.GearClass) + "]";
                        else depPart = " DEPLOYED[bp=null]";
                    }
                    catch (Exception de) { depPart = " DEPLOYED[err:" + de.GetType().Name + "]"; }

                    Plugin.LogSource.LogInfo("[ammo] t=" + F(UnityEngine.Time.time) + " " + mv.Name
                        + " slot=" + mv.SlotIndex + (mv.IsLocal ? " LOCAL" : "") + depPart
                        + " || STD " + DumpSlot(p, ammo, Player.InventorySlot.GearStandard)
                        + " || SPC " + DumpSlot(p, ammo, Player.InventorySlot.GearSpecial)
                        + " || TOL " + DumpSlot(p, ammo, Player.InventorySlot.GearClass));
                }
            }
            catch (Exception e) { Plugin.LogSource.LogWarning("[ammo] dump failed: " + e.Message); }
        }

        /// <summary>
        /// Carried entries are added in a fixed order, resource pack, consumable, then in-level
        /// carry item, each only if the slot holds an item. Pocket items follow as one entry per
        /// non-empty group.
        /// </summary>
        private static void ReadCarry(SNetwork.SNet_Player p, Player.PlayerBackpack bp,
                                      Player.PlayerAmmoStorage ammo, MemberView mv)
        {
            mv.Carry.Clear();

            // Resource pack, consumable and carried item; pocket items come from PocketItemsGroups.
            AddCarry(p, ammo, Player.InventorySlot.ResourcePack, Player.AmmoType.ResourcePackRel, mv);
            AddCarry(p, ammo, Player.InventorySlot.Consumable, Player.AmmoType.CurrentConsumable, mv);
            // The in-level carry slot reads the same CurrentConsumable ammo entry as the
            // consumable slot, so its amount comes from that entry.
            AddCarry(p, ammo, Player.InventorySlot.InLevelCarry, Player.AmmoType.CurrentConsumable, mv);

            mv.Pocket.Clear();
            try
            {
                // bp is non-null here because ReadMember calls this only after a backpack was
                // found.
                Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.List<Player.PocketItem>> groups = bp.PocketItemsGroups;
                if (groups == null) return;
                for (int i = 0; i < groups.Count; i++)
                {
                    Il2CppSystem.Collections.Generic.List<Player.PocketItem> g = groups[i];
                    if (g == null || g.Count == 0) continue;
                    uint id = 0;
                    // The group is named after its first item's ID, and the amount is the group
                    // size; a failed read leaves ID 0, shown as "#0" unless that ID resolves.
                    try { id = g[0].itemID; } catch { }
                    mv.Pocket.Add(new GearView { Name = ItemName(id), Amount = g.Count });
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds nothing when the slot is empty. The amount comes from the given ammo type and stays
        /// at its default when storage is missing.
        /// </summary>
        private static void AddCarry(SNetwork.SNet_Player p, Player.PlayerAmmoStorage ammo,
                                     Player.InventorySlot slot, Player.AmmoType type, MemberView mv)
        {
            Player.BackpackItem bi = GetItem(p, slot);
            if (bi == null || bi.Instance == null) return;
            Item inst = bi.Instance;

            GearView gv = new GearView();
            gv.Name = SafeName(inst);

            // Resource packs are named by their pack type.
            try
            {
                Gear.ResourcePackFirstPerson rp = inst.TryCast<Gear.ResourcePackFirstPerson>();
                // A resource pack takes its pack-type label instead of its item name.
                if (rp != null) { gv.IsResourcePack = true; gv.Name = PackKindName(rp.m_packType); }
            }
            catch { }

            if (ammo != null)
            {
                try
                {
                    Player.InventorySlotAmmo isa = ammo.GetInventorySlotAmmo(type);
                    if (isa != null)
                    {
                        // The amount uses bullets when there are more than zero and the maximum
                        // uses bullets when the cap is positive; otherwise each falls back to the
                        // rounded raw ammo value.
                        gv.Amount    = isa.BulletsInPack > 0 ? isa.BulletsInPack : Mathf.RoundToInt(isa.AmmoInPack);
                        gv.AmountMax = isa.BulletsMaxCap > 0 ? isa.BulletsMaxCap : Mathf.RoundToInt(isa.AmmoMaxCap);
                    }
                }
                catch { }
            }
            mv.Carry.Add(gv);
        }

        /// <summary>
        /// Records the weapon's state name and whether it is charging. For a charge-up state it
        /// also records progress, elapsed time and the time needed for a full charge.
        /// </summary>
        private static void ReadMeleeState(Gear.MeleeWeaponFirstPerson mwf, MemberView mv, bool local)
        {
            Gear.eMeleeWeaponState raw;
            // A failed state read leaves all melee fields at their defaults.
            try { raw = mwf.CurrentStateName; } catch { return; }

            mv.MeleeState = raw.ToString();
            mv.MeleeCharging = IsChargeState(raw);

            try
            {
                Gear.MWS_Base st = mwf.CurrentState;
                Gear.MWS_ChargeUp c = st != null ? st.TryCast<Gear.MWS_ChargeUp>() : null;
                if (c != null)
                {
                    float max = c.m_maxDamageTime;
                    float elapsed = c.m_elapsed;
                    float rel;
                    // For example, 0.6 seconds elapsed of a 1.2-second maximum gives 0.5; without
                    // a usable maximum, the animation's relative time is used.
                    if (max > 0.01f) rel = elapsed / max;
                    else rel = c.m_animTimeRel;

                    mv.MeleeChargeRel = Mathf.Clamp01(rel);
                    mv.MeleeChargeElapsed = elapsed;
                    // The last known maximum is kept per slot across Captures, so the needed
                    // charge time can still be shown while the current state reports none.
                    if (max > 0.01f) { s_lastMeleeNeed[mv.SlotIndex] = max; mv.MeleeChargeSeconds = max; mv.MeleeChargeNeed = max; }
                    else if (s_lastMeleeNeed.TryGetValue(mv.SlotIndex, out float lastNeed)) mv.MeleeChargeNeed = lastNeed;
                }
                else mv.MeleeChargeRel = 0f;
            }
            catch { mv.MeleeChargeRel = 0f; }
        }

        /// <summary>
        /// True for the six charge states listed, which feeds MeleeCharging.
        /// </summary>
        private static bool IsChargeState(Gear.eMeleeWeaponState s)
        {
            return s == Gear.eMeleeWeaponState.ChargeCharge1
                || s == Gear.eMeleeWeaponState.ChargeCharge2
                || s == Gear.eMeleeWeaponState.ChargeCharge3
                || s == Gear.eMeleeWeaponState.ChargeStartSpECharging
                || s == Gear.eMeleeWeaponState.ChargeSpECharging
                || s == Gear.eMeleeWeaponState.ChargeSpECharged;
        }

        /// <summary>
        /// Tries the manager's GetBackpack first and falls back to GetLocalOrSyncBackpack when it
        /// returns null or throws; null when both fail.
        /// </summary>
        private static Player.PlayerBackpack GetBackpack(SNetwork.SNet_Player p)
        {
            if (p == null) return null;
            try { Player.PlayerBackpack bp = Player.PlayerBackpackManager.GetBackpack(p); if (bp != null) return bp; }
            catch { }
            try { return Player.PlayerBackpackManager.GetLocalOrSyncBackpack(p); }
            catch { return null; }
        }

        private static Player.BackpackItem GetItem(SNetwork.SNet_Player p, Player.InventorySlot slot)
        {
            if (p == null) return null;
            // Any exception from the manager becomes null, which callers treat as an empty slot.
            try { return Player.PlayerBackpackManager.GetItem(p, slot); }
            catch { return null; }
        }

        // IL2CPP property getters can throw: falls back through the item's name sources.
        private static string SafeName(Item inst)
        {
            if (inst == null) return null;
            try { string n = inst.PublicName; if (!string.IsNullOrEmpty(n)) return n; }
            catch { }
            try { string n = inst.ArchetypeName; if (!string.IsNullOrEmpty(n)) return n; }
            catch { }
            try { GameData.ItemDataBlock blk = inst.ItemDataBlock; if (blk != null) { string n = blk.GetName(); if (!string.IsNullOrEmpty(n)) return n; } }
            catch { }
            return null;
        }

        /// <summary>
        /// Enum values not listed fall back to the enum's own name.
        /// </summary>
        private static string PackKindName(eResourceContainerSpawnType t)
        {
            switch (t)
            {
                case eResourceContainerSpawnType.Health:          return "医疗包";
                case eResourceContainerSpawnType.Ammo:            return "弹药包";
                case eResourceContainerSpawnType.ToolRefill:      return "工具包";
                case eResourceContainerSpawnType.Disinfection:    return "消毒包";
                case eResourceContainerSpawnType.ConsumableAmmo:  return "消耗品";
                case eResourceContainerSpawnType.ResourceSmall:   return "物资(小)";
                case eResourceContainerSpawnType.ResourceMedium:  return "物资(中)";
                case eResourceContainerSpawnType.ResourceLarge:   return "物资(大)";
                case eResourceContainerSpawnType.KeyCard:         return "钥匙卡";
                case eResourceContainerSpawnType.GearArtifact:    return "神器";
                default:                                          return t.ToString();
            }
        }

        /// <summary>
        /// While pocket items are hidden it returns "#id" without any lookup. Only successful names
        /// are cached, so IDs that fail to resolve are looked up again on later calls.
        /// </summary>
        private static string ItemName(uint id)
        {
            try
            {
                HudSettings set = Plugin.Settings;
                if (set != null && !set.ShowPocket.Value) return "#" + id;   // no ItemData interop traffic when hidden
                string cached;
                if (s_itemNameCache.TryGetValue(id, out cached)) return cached;
                string n = null;
                try
                {
                    // Looks the ID up in the game's static ItemDataBlock table, trying publicName
                    // first and GetName second.
                    var dict = GameData.GameDataBlockBase<GameData.ItemDataBlock>.s_blockByID;
                    if (dict != null && dict.TryGetValue(id, out GameData.ItemDataBlock blk) && blk != null)
                    {
                        try { n = blk.publicName; } catch { }
                        if (string.IsNullOrEmpty(n)) { try { n = blk.GetName(); } catch { } }
                    }
                }
                catch { }
                if (!string.IsNullOrEmpty(n)) { s_itemNameCache[id] = n; return n; }
                return "#" + id;
            }
            catch { return "#" + id; }
        }

        // ---------------- diagnostics ----------------

        private static float s_lastProbe;
        /// <summary>
        /// Set on the first scene search in ScanPlacedSentry and reused after that.
        /// </summary>
        private static Il2CppSystem.Type s_sentryType;
        private static float s_lastDump;

        /// <summary>
        /// Runs only with ProbeLog enabled, at most once per second of unscaled time, and writes a
        /// single line summarizing every member plus any root error.
        /// </summary>
        private static void Probe()
        {
            try
            {
                HudSettings set = Plugin.Settings;
                if (set == null || !set.ProbeLog.Value) return;
                float now = UnityEngine.Time.unscaledTime;
                if (now - s_lastProbe < 1.0f) return;
                s_lastProbe = now;

                var sb = new System.Text.StringBuilder();
                sb.Append("[probe] inLevel=" + InLevel + " members=" + Members.Count);
                for (int i = 0; i < Members.Count; i++)
                {
                    MemberView mv = Members[i];
                    sb.Append(" | " + mv.Name + " slot=" + mv.SlotIndex + (mv.IsLocal ? " local" : "")
                        + " hp=" + Mathf.RoundToInt(mv.Health) + "/" + Mathf.RoundToInt(mv.HealthMax)
                        + " inf=" + Mathf.RoundToInt(mv.Infection * 100f));
                    if (mv.HasStamina) sb.Append(" sta=" + Mathf.RoundToInt(mv.StaminaRel * 100f));
                    sb.Append(" std=" + mv.Standard.Clip + "/" + mv.Standard.Pack + "/" + mv.Standard.PackMax
                        + " spc=" + mv.Special.Clip + "/" + mv.Special.Pack + "/" + mv.Special.PackMax
                        + " tol=" + mv.Tool.Clip + "/" + mv.Tool.Pack + "/" + mv.Tool.PackMax
                        + " melee=" + (mv.MeleeName ?? "-")
                        + " carry=" + mv.Carry.Count + " pocket=" + mv.Pocket.Count);
                    if (mv.Error != null) sb.Append(" ERR=" + mv.Error);
                }
                if (LastError != null) sb.Append(" ROOTERR=" + LastError);
                Plugin.LogSource.LogInfo(sb.ToString());
            }
            catch { }
        }
    }
}
