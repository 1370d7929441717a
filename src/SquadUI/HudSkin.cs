/*
 * Builds IMGUI label styles that share one font and provides rectangle and bar drawing helpers.
 * The font is taken from the OS by name when one is given; it stays the game's default when the
 * name is empty or creation throws. Build reads GUI.skin, so it has to run inside an OnGUI pass.
 */
using UnityEngine;

namespace SquadUI;

/// <summary>
/// 字体与绘图底座。
/// 游戏默认字体不含 CJK，所以样式都带上系统动态字体。
/// </summary>
internal sealed class HudSkin
{
    internal bool Ready;
    internal int Size;
    internal string FontName;
    internal Font Font;
    internal GUIStyle Text;
    internal GUIStyle Small;
    internal GUIStyle Title;
    internal GUIStyle Right;

    internal static HudSkin Build(int size, string fontName)
    {
        var s = new HudSkin();
        s.Size = size;
        s.FontName = fontName;

        try
        {
            // 用系统动态字体：游戏默认字体不含 CJK 字符。
            if (!string.IsNullOrEmpty(fontName))
            {
                s.Font = Font.CreateDynamicFontFromOSFont(fontName, size);
            }
        }
        catch
        {
            s.Font = null; // 走默认字体
        }

        // Small and Right use two points less, floored at 8: size 13 gives 11, and size 9 gives 8.
        int small = Mathf.Max(8, size - 2);
        s.Text = Make(size, TextAnchor.MiddleLeft, s.Font);
        s.Small = Make(small, TextAnchor.MiddleLeft, s.Font);
        s.Title = Make(size, TextAnchor.MiddleLeft, s.Font);
        s.Title.fontStyle = FontStyle.Bold;
        s.Right = Make(small, TextAnchor.MiddleRight, s.Font);
        s.Ready = true;
        return s;
    }

    private static GUIStyle Make(int size, TextAnchor anchor, Font font)
    {
        var s = new GUIStyle(GUI.skin.label);
        s.fontSize = size;
        s.alignment = anchor;
        s.wordWrap = false;
        s.richText = false;
        if (font != null) s.font = font;
        s.normal.textColor = Color.white;
        return s;
    }

    internal static void Fill(Rect r, Color c)
    {
        // Empty or inverted rects are skipped.
        if (r.width <= 0f || r.height <= 0f) return;
        // GUI.color tints whiteTexture to c and is restored afterwards, so later GUI calls keep
        // their own colour.
        var prev = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = prev;
    }

    /// <summary>一条横向的描边度量：底条 + 按比例填充。</summary>
    internal static void Bar(Rect r, float rel, Color fill, Color bg, Color border)
    {
        // The border is drawn first as a rect 1 px larger on every side; bg and fill then paint
        // over it, leaving a 1 px outline.
        Fill(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), border);
        Fill(r, bg);
        rel = Mathf.Clamp01(rel);
        // The fill width is width × rel, e.g. 130 px at 0.25 gives 32.5 px; rel at or below 0.001
        // draws no fill.
        if (rel > 0.001f) Fill(new Rect(r.x, r.y, r.width * rel, r.height), fill);
    }
}
