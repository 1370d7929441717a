/*
 * Adds a per-frame component that samples squad data at a configurable rate and draws an IMGUI
 * panel with one block per squad member: a vertical name column, four status bars and four
 * weapon/charge bars. OnTick runs once per frame from Update. It handles the hotkeys, then calls
 * SquadReader.Capture at most UpdateHz times per second. OnGUI only reads what SquadReader holds
 * and draws it, using a shared HudSkin that EnsureSkin rebuilds when the font settings change.
 * OnGUI adds its timings to static counters, and PerfLog reports them and resets them once per
 * second.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;
using Player;
using SNetwork;

namespace SquadUI
{
    // ============================================================
    //  每帧驱动 + 绘制：IMGUI 小队面板（自己 + 队友）
    // ============================================================
    public class HudBehaviour : MonoBehaviour
    {
        private static bool s_tickLogged;
        private static bool s_guiLogged;

        /// <summary>
        /// Starts at -1 so the first real frame number never matches and the first tick runs.
        /// </summary>
        private static int  s_lastFrame = -1;
        /// <summary>
        /// Unscaled time of the next allowed capture. Starting at 0 means the first enabled tick
        /// captures at once.
        /// </summary>
        private static float s_nextCapture;

        /// <summary>
        /// Shared style object. EnsureSkin replaces it whenever the size or font name no longer
        /// match the settings.
        /// </summary>
        private static HudSkin s_skin;
        /// <summary>
        /// Starts far in the past so the first Warn call always logs.
        /// </summary>
        private static float s_warnAt = -999f;

        /// <summary>
        /// Total OnGUI milliseconds and frame count since the last perf log. PerfLog divides them
        /// to get a per-frame average, then zeroes both.
        /// </summary>
        private static float s_guiMs;
        private static int s_guiFrames;
        private static float s_nextPerfLog;


        // ---------- 驱动 ----------
        private void Update()
        {
            // OnTick is internal and static, so it may also be called from outside. Its frame
            // guard makes a second call in the same frame do nothing.
            OnTick();
        }

        internal static void OnTick()
        {
            try
            {
                int frame = Time.frameCount;
                if (frame == s_lastFrame) return;   // 一帧只采集一次
                s_lastFrame = frame;

                // Logs only the first tick, so the log line confirms sampling has started without
                // repeating each frame.
                if (!s_tickLogged)
                {
                    s_tickLogged = true;
                    Plugin.LogSource.LogInfo("[hud] 数据采集已启动。");
                }
                var s = Plugin.Settings;
                if (s == null) return;

                // Keys are handled before the Enabled check, so the toggle key can still turn a
                // disabled panel back on.
                HandleKeys(s);

                if (s.Enabled.Value)
                {
                    // 按设定频率采集，不每帧采集
                    float hz = Mathf.Clamp(s.UpdateHz.Value, 2f, 60f);
                    // Unscaled time keeps the sample rate steady when the game's time scale
                    // changes. For example, UpdateHz 10 gives a capture every 0.1 s, and a setting
                    // of 100 is clamped to 60.
                    float now = Time.unscaledTime;
                    if (now >= s_nextCapture)
                    {
                        s_nextCapture = now + 1f / hz;
                        SquadReader.Capture();
                    }
                }
                PerfLog(s);
            }
            catch (Exception e) { Warn("tick", e); }
        }

        // 开关热键 + 按住修饰键的方向键位移（坐标写进配置文件，下次启动保持）
        private static void HandleKeys(HudSettings s)
        {
            try
            {
                string key = s.ToggleKey.Value;
                KeyCode kc;
                // The configured key name is parsed case-insensitively as a KeyCode each frame. An
                // empty or unknown name disables the toggle without raising an error.
                if (!string.IsNullOrEmpty(key) && Enum.TryParse(key, true, out kc) && Input.GetKeyDown(kc))
                {
                    s.Enabled.Value = !s.Enabled.Value;
                    // Saves at once so the on/off state persists. Save errors are swallowed so a
                    // failed write cannot stop the tick.
                    try { s.Enabled.ConfigFile.Save(); } catch { }
                    Plugin.LogSource.LogInfo("[hud] 小队面板 " + (s.Enabled.Value ? "开" : "关"));
                }

                if (!s.MoveWithArrows.Value) return;
                bool modifier = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                // When Ctrl is released but a move has not been saved yet, the code keeps going so
                // the delayed save below can still run.
                if (!modifier && !s_offsetDirty) return;
                float dx = 0f, dy = 0f;
                if (Input.GetKey(KeyCode.LeftArrow))  dx -= 1f;
                if (Input.GetKey(KeyCode.RightArrow)) dx += 1f;
                // Up subtracts because IMGUI's y axis grows downward.
                if (Input.GetKey(KeyCode.UpArrow))    dy -= 1f;
                if (Input.GetKey(KeyCode.DownArrow))  dy += 1f;
                if (modifier && (dx != 0f || dy != 0f))
                {
                    // Movement is frame-rate independent and never slower than 20 px/s. For
                    // example, MoveSpeed 300 at a frame time of 0.016 s moves the panel 4.8 px per
                    // frame.
                    float step = Mathf.Max(20f, s.MoveSpeed.Value) * Time.unscaledDeltaTime;
                    // Clamping keeps the panel from drifting far off screen: x stays within
                    // -400..4000 and y within -400..3000.
                    s.OffsetX.Value = Mathf.Clamp(s.OffsetX.Value + dx * step, -400f, 4000f);
                    s.OffsetY.Value = Mathf.Clamp(s.OffsetY.Value + dy * step, -400f, 3000f);
                    s_offsetDirty = true;
                    s_offsetDirtyAt = Time.unscaledTime;
                }
                else if (s_offsetDirty && Time.unscaledTime - s_offsetDirtyAt > 1f)
                {
                    s_offsetDirty = false;
                    try { s.OffsetX.ConfigFile.Save(); } catch { }
                }
            }
            catch { }
        }

        private static bool s_offsetDirty;
        private static float s_offsetDirtyAt;

        // ---------- 绘制 ----------
        private void OnGUI()
        {
            try
            {
                if (!s_guiLogged)
                {
                    s_guiLogged = true;
                    Plugin.LogSource.LogInfo("[hud] 界面绘制已启动。");
                }
                var s = Plugin.Settings;
                if (s == null) return;

                // 只在重绘事件里绘制，其他事件跳过。
                Event e = Event.current;
                // IMGUI calls OnGUI once for each event, so drawing only on Repaint avoids
                // repeated layout and input passes. A null current event is still allowed to draw.
                if (e != null && e.type != EventType.Repaint) return;

                float tStart = Time.realtimeSinceStartup;
                EnsureSkin(s);
                // A lower depth draws on top of other OnGUI content, which keeps the panel above
                // other IMGUI layers.
                GUI.depth = -1000;

                bool visible = SquadReader.InLevel && SquadReader.Members.Count > 0;

                // AlwaysDraw lets the panel be drawn outside a level or with no members, for
                // example to position it.
                if (s.Enabled.Value && (visible || s.AlwaysDraw.Value))
                {
                    DrawSquadPanel(s);
                }

                // Only drawing passes reach this line, so the average covers repaint frames only.
                s_guiMs += (Time.realtimeSinceStartup - tStart) * 1000f;
                s_guiFrames++;
            }
            catch (Exception e) { Warn("gui", e); }
        }

        // ---------- 面板绘制 ----------
        private static readonly List<MemberView> s_rows = new List<MemberView>();
        private static readonly List<float> s_rowH = new List<float>();

        private static void DrawSquadPanel(HudSettings s)
        {
            // ---- 左主列（状态条）+ 右辅列（武器）----
            float ss = Mathf.Clamp(s.SelfScale.Value, 0.6f, 2f);  // 整体缩放，条宽/条高/条间距等比放大
            float selfBarW = s.SelfBarW.Value * ss;
            float selfBarH = s.SelfBarH.Value * ss;
            float selfRowGap = s.SelfRowGap.Value * ss;
            float selfColGap = s.SelfColGap.Value * ss;
            float selfStep = selfBarH + selfRowGap;
            float selfTotalH = selfStep * 4f - selfRowGap;

            Color colArmor = Colors.Parse(s.SelfColArmor.Value,     new Color(0.24f, 0.48f, 0.84f));
            Color colInf   = Colors.Parse(s.SelfColInfection.Value, new Color(0.26f, 0.76f, 0.29f));
            Color colHp    = Colors.Parse(s.SelfColHealth.Value,    new Color(0.84f, 0.25f, 0.23f));
            Color colSta   = Colors.Parse(s.SelfColStamina.Value,   new Color(0.91f, 0.76f, 0.23f));
            Color colWeap  = Colors.Parse(s.SelfColWeapon.Value,    new Color(0.31f, 0.85f, 0.48f));
            Color colTool  = Colors.Parse(s.SelfColTool.Value,      new Color(0.50f, 0.78f, 0.91f));
            // 弹药状态色与近战蓄力色取 Settings
            Color ammoEmpty = Colors.Parse(s.ColorAmmoEmpty.Value, new Color(0.88f, 0.27f, 0.23f, 1f));
            Color phaseReady = Colors.Parse(s.ColorPhaseReady.Value, new Color(0.31f, 0.85f, 0.48f, 1f));
            Color meleeCharge = Colors.Parse(s.ColorMeleeCharge.Value, new Color(1f, 0.6f, 0.23f, 1f));
            Color colBg    = Colors.Parse(s.SelfBarBg.Value,        new Color(1f, 1f, 1f, 0.95f));
            Color colBorder = new Color(1f, 1f, 1f, 0.35f);

            float selfLabW = s.SelfLabelW.Value * ss;
            try
            {
                string[] labs = new string[] { "护甲 100%", "感染 100%", "血量 100%", "体力 100%" };
                float lmax = 0f;
                for (int i = 0; i < labs.Length; i++)
                {
                    float w = s_skin.Small.CalcSize(new GUIContent(labs[i])).x;
                    if (w > lmax) lmax = w;
                }
                // The label column is the configured width plus the widest sample label at full
                // 100% plus 8 px padding, so a changing percentage never widens the column. If
                // measuring throws, the bare configured width is kept.
                selfLabW = selfLabW + lmax + 8f;
            }
            catch { }
            float selfNameW = s.SelfNameW.Value * ss;
            try
            {
                float nmax = 0f;
                for (int i = 0; i < SquadReader.Members.Count; i++)
                {
                    MemberView mv0 = SquadReader.Members[i];
                    string tLab = (mv0.Tool != null && !string.IsNullOrEmpty(mv0.Tool.Name)) ? ToolLabel(mv0.Tool.Name) : "工具";
                    // Each member's own tool label is measured with the weapon samples, so the
                    // right-hand label column fits the longest tool name in the squad.
                    string[] labs = new string[] { "主武器 100%", "特殊武器 100%", tLab + " 100%", "蓄力 100%  0.0s" };
                    for (int k = 0; k < labs.Length; k++)
                    {
                        float w = s_skin.Small.CalcSize(new GUIContent(labs[k])).x;
                        if (w > nmax) nmax = w;
                    }
                }
                selfNameW = selfNameW + nmax + 8f;
            }
            catch { }

            // 左侧：名字竖排一列（每字一行）
            float nameColW = 0f;   // 名字列宽（按最宽字算）
            try
            {
                for (int i = 0; i < SquadReader.Members.Count; i++)
                {
                    string nm = SquadReader.Members[i].Name;
                    if (string.IsNullOrEmpty(nm)) continue;
                    for (int ci = 0; ci < nm.Length; ci++)
                    {
                        float w = s_skin.Small.CalcSize(new GUIContent(nm.Substring(ci, 1))).x;
                        if (w > nameColW) nameColW = w;
                    }
                }
                // The column fits the widest single character of any name, plus 8. With no named
                // members it stays at 8.
                nameColW += 8f;
            }
            catch { }

            float originX = s.OffsetX.Value;
            float originY = s.OffsetY.Value;
            for (int memIdx = 0; memIdx < SquadReader.Members.Count; memIdx++)
            {
                MemberView mv = SquadReader.Members[memIdx];
                // Hidden members are skipped before originY advances, so they leave no empty gap
                // in the stack.
                if (!s.ShowSelf.Value && mv.IsLocal) continue;
                if (!s.ShowDead.Value && !mv.Alive) continue;

                float x = originX + nameColW;
                float weaponX = x + selfBarW + selfLabW + selfColGap;

                // 左侧：名字竖排一列（紧贴面板左缘，竖直居中）
                s_skin.Small.normal.textColor = mv.Color;
                string nmVert = string.IsNullOrEmpty(mv.Name) ? "?" : mv.Name;
                float nf = s_skin.Small.fontSize + 8f;
                // Each character takes fontSize+8 px. For example, font 12 gives 20 px per
                // character, and a 68 px block fits floor(68/20) = 3 characters, so a five-letter
                // name shows only its first three.
                int maxChars = Mathf.Max(1, Mathf.FloorToInt(selfTotalH / nf));   // 一列最多几字
                int nch = Mathf.Min(nmVert.Length, maxChars);
                float pitch = nf;                                                // 按上限排布，超出部分截断
                float usedH = nch * pitch;
                // With 3 characters the used height is 60, so the column starts (68-60)/2 = 4 px
                // down. Max keeps it from going above the block.
                float ny = originY + Mathf.Max(0f, (selfTotalH - usedH) * 0.5f);    // 居中
                for (int ci = 0; ci < nch; ci++)
                    TextInBar(originX, ny + ci * pitch, nameColW, nf, nmVert.Substring(ci, 1));

                // 四个状态条共用同一个名字宽度（selfLabW）
                float relA   = mv.HasArmor    ? mv.ArmorRel    : 0f;
                float relInf = mv.HasInfection ? mv.Infection   : 0f;
                float relHp  = mv.HasDamage   ? mv.HealthRel   : 0f;

                SelfRow(x, originY + 0f * selfStep, selfBarW, selfBarH, selfLabW, relA,   colArmor, colBg, colBorder,
                        "护甲", Pct01(relA), null);
                SelfRow(x, originY + 1f * selfStep, selfBarW, selfBarH, selfLabW, relInf, colInf,   colBg, colBorder,
                        "感染", Pct01(relInf), null);
                SelfRow(x, originY + 2f * selfStep, selfBarW, selfBarH, selfLabW, relHp,  colHp,    colBg, colBorder,
                        "血量", Pct01(relHp), null);

                // 体力条内字显示心率（BPM）
                float relSta = mv.HasStamina ? mv.StaminaRel : 0f;
                // The BPM text is drawn inside the stamina bar. The row label shows the percentage
                // or "--".
                string bpmText = mv.HasStamina ? Mathf.RoundToInt(mv.Bpm).ToString() + " ♥" : "--";
                SelfRow(x, originY + 3f * selfStep, selfBarW, selfBarH, selfLabW, relSta, colSta, colBg, colBorder,
                        "体力", mv.HasStamina ? Pct01(relSta) : "--", bpmText);

                //右侧武器三条
                WeaponRow(weaponX, originY + 0f * selfStep, selfBarW, selfBarH, selfNameW, mv.Standard, colWeap, colBg, colBorder, false,
                          ammoEmpty, phaseReady, "主武器");
                WeaponRow(weaponX, originY + 1f * selfStep, selfBarW, selfBarH, selfNameW, mv.Special,  colWeap, colBg, colBorder, false,
                          ammoEmpty, phaseReady, "特殊武器");
                // The tool row gets no fixed name, so WeaponRow picks its label through ToolLabel.
                WeaponRow(weaponX, originY + 2f * selfStep, selfBarW, selfBarH, selfNameW, mv.Tool,     colTool, colBg, colBorder, true,
                          ammoEmpty, phaseReady, null);
                // 第四行：近战蓄力
                float relMc = mv.MeleeChargeRel;
                // The percentage and required charge time are shown only when the required time is
                // over 0.01 s. For example, rel 0.5 and need 1.24 give "50%  1.2s".
                string mcName = mv.MeleeChargeNeed > 0.01f
                    ? Mathf.RoundToInt(Mathf.Clamp01(relMc) * 100f).ToString() + "%  " + One(mv.MeleeChargeNeed) + "s"
                    : "--";
                SelfRow(weaponX, originY + 3f * selfStep, selfBarW, selfBarH, selfNameW, relMc, meleeCharge, colBg, colBorder,
                        "蓄力", mcName, null);

                // The next member's block starts one block height plus two row gaps lower, for
                // example 68+8 = 76 px.
                originY += selfTotalH + selfRowGap * 2f;   // 多玩家换行
            }
        }

        // ---------- 工具 ----------
        private static void EnsureSkin(HudSettings s)
        {
            // The font size is clamped to 8..28, and a null font name is treated as empty. Any
            // mismatch with the current skin, or a skin that is not ready, rebuilds it.
            int size = Mathf.Clamp(s.BaseFontSize.Value, 8, 28);
            string fname = s.FontName.Value ?? "";
            if (s_skin == null || !s_skin.Ready || s_skin.Size != size
                || !string.Equals(s_skin.FontName, fname)) s_skin = HudSkin.Build(size, fname);
        }

        private static string Fit(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "?";
            if (s.Length <= max) return s;
            return s.Substring(0, Mathf.Max(1, max - 1)) + "~";
        }

        private static string Two(float v)
        {
            // Rounds to hundredths and writes the digits by hand. For example, 1.234 becomes 123,
            // which gives "1.23".
            int i = Mathf.RoundToInt(v * 100f);
            return (i / 100).ToString() + "." + (i / 10 % 10).ToString() + (i % 10).ToString();
        }
        private static void PerfLog(HudSettings s)
        {
            try
            {
                if (s == null || !s.PerfLog.Value) return;
                float now = Time.unscaledTime;
                if (now < s_nextPerfLog) return;
                // The log runs at most once a second. Afterwards it zeroes the scan peak and the
                // GUI counters, so each line covers only the last interval.
                s_nextPerfLog = now + 1f;
                float guiMsAvg = s_guiFrames > 0 ? (s_guiMs / s_guiFrames) : 0f;
                Plugin.LogSource.LogInfo("[perf] capture=" + Two(SquadReader.MsCapture) + "ms  scan峰值=" + Two(SquadReader.MsScanMax) + "ms  ongui=" + Two(guiMsAvg) + "ms/帧(" + s_guiFrames.ToString() + "帧)  members=" + SquadReader.LastMemberCount.ToString() + "  placed=" + SquadReader.PlacedCount.ToString());
                SquadReader.MsScanMax = 0f; s_guiMs = 0f; s_guiFrames = 0;
            }
            catch { }
        }



        // 比例 → "NN%"
        private static string Pct01(float rel)
        {
            // The value is clamped first, so 1.3 shows "100%" and -0.2 shows "0%".
            return Mathf.RoundToInt(Mathf.Clamp01(rel) * 100f).ToString() + "%";
        }

        // 把工具原始英文名缩成普通玩家能看懂的短词
        private static string ToolLabel(string itemName)
        {
            // Matching is by substring, and the first match wins, so the order of the checks
            // matters. Unrecognised names are returned unchanged.
            if (string.IsNullOrEmpty(itemName)) return "--";
            if (itemName.Contains("Optron")) return "扫描";
            if (itemName.Contains("Krieger")) return "布雷";
            if (itemName.Contains("Stalwart")) return "胶沫";
            if (itemName.Contains("SGB3")) return "连发炮台";
            if (itemName.Contains("Meduza")) return "hel炮台";
            if (itemName.Contains("51 RSG")) return "狙击炮台";
            if (itemName.Contains("B5 LFR")) return "霰弹炮台";
            return itemName;
        }

        private static void TextAt(float x, float y, float w, float h, string text)
        {
            GUI.Label(new Rect(x, y, w, h), text, s_skin.Small);
        }

        // 把文字垂直居中放进条区间
        private static void TextInBar(float x, float y, float w, float barH, string text)
        {
            // The line height is fontSize+8 and is centred on the bar. For example, a 14 px bar
            // with a 20 px line starts 3 px above the bar, so the text can overflow the bar's
            // edges.
            float lh = s_skin.Small.fontSize + 8f;
            GUI.Label(new Rect(x, y + (barH - lh) * 0.5f, w, lh), text, s_skin.Small);
        }

        // ---- 状态条：色条 + 条内小字 + 右侧标签 ----
        private static void SelfRow(float x, float y, float w, float h, float labW,
                                    float rel, Color fill, Color bg, Color border,
                                    string label, string value, string inner)
        {
            // The style's text color is shared and changed on each call, so it is set right before
            // every label this method draws.
            HudSkin.Bar(new Rect(x, y, w, h), rel, fill, bg, border);
            // 深色内字直接写在亮条上
            s_skin.Small.normal.textColor = new Color(0.05f, 0.05f, 0.06f, 1f);
            if (!string.IsNullOrEmpty(inner))
                TextInBar(x + 4f, y, w - 8f, h, inner);
            s_skin.Small.normal.textColor = fill;
            // The label sits 6 px to the right of the bar, in the bar's own fill color.
            TextInBar(x + w + 6f, y, labW, h, label + " " + value);
        }

        // ---- 武器行：类型名 + 百分比（工具有后备弹片时显示后备比例）----
        private static void WeaponRow(float x, float y, float w, float h, float nameW,
                                      AmmoView a, Color fill, Color bg, Color border,
                                      bool isTool, Color warnCol, Color readyCol,
                                      string fixedName)
        {
            float rel = (a != null) ? a.Rel : 0f;
            // The warning color takes precedence over the ready color, and the ready color over
            // the normal fill.
            Color barCol = (a != null && a.PhaseWarn) ? warnCol
                         : (a != null && a.PhaseReady) ? readyCol
                         : fill;
            HudSkin.Bar(new Rect(x, y, w, h), rel, barCol, bg, border);

            // 条内文字：该武器的状态文本（AmmoView.Text）
            string innerTxt = (a != null) ? a.Text() : "--";
            // For tools whose text starts with that prefix, everything up to and including the
            // first space is dropped, which keeps the bar text short. Text without a space is left
            // as it is.
            if (isTool && innerTxt.StartsWith("炮台"))
            {
                int spI = innerTxt.IndexOf(' ');
                if (spI > 0) innerTxt = innerTxt.Substring(spI + 1);
            }
            s_skin.Small.normal.textColor = new Color(0.05f, 0.05f, 0.06f, 1f);
            TextInBar(x + 4f, y, w - 8f, h, innerTxt);

            // 类型/名字：固定名优先，工具用短词
            string nm = (a != null && !string.IsNullOrEmpty(a.Name)) ? a.Name : "";
            string typeName = !string.IsNullOrEmpty(fixedName) ? fixedName
                             : (isTool ? ToolLabel(nm) : (nm.Length > 0 ? nm : "--"));

            string tail = "";
            if (a != null && a.Present)
            {
                // Weapons show their percentage. Tools show the spare pack ratio only when they
                // use ammo and have a non-zero pack maximum; otherwise no number is shown.
                if (!isTool) tail = "  " + Pct01(a.RelPercent);
                else if (!a.NoAmmo && a.PackMax > 0) tail = "  " + Pct01(a.PackRel);   // 工具带后备弹片 → 后备比例
            }

            // 只显示类型 + 百分比，并按状态色区分
            s_skin.Small.normal.textColor = barCol;
            TextInBar(x + w + 6f, y, nameW, h, typeName + tail);
        }
        // 一位小数
        private static string One(float v)
        {
            // Rounds to tenths. For example, 1.26 becomes 13, which gives "1.3".
            int i = Mathf.RoundToInt(v * 10f);
            return (i / 10).ToString() + "." + Mathf.Abs(i % 10).ToString();
        }
        private static void Warn(string where, Exception e)
        {
            float now = Time.unscaledTime;
            // One 5-second window is shared by every source, so any other failure inside it is
            // dropped rather than logged.
            if (now - s_warnAt < 5f) return;
            s_warnAt = now;
            try { Plugin.LogSource.LogWarning("[hud] " + where + " failed: " + e.GetType().Name + ": " + e.Message); } catch { }
        }
    }
}
