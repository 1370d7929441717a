/*
 * Converts hex colour text into a Unity Color, accepting an optional leading '#' and 3, 6 or 8 hex
 * digits, and returns the given fallback for anything else.
 */
using System;
using UnityEngine;

namespace SquadUI;

internal static class Colors
{
    /// <summary>解析 #RRGGBB 或 #RRGGBBAA；任何格式问题都返回 fallback，绝不抛异常。</summary>
    internal static Color Parse(string hex, Color fallback)
    {
        if (string.IsNullOrEmpty(hex)) return fallback;
        string s = hex.Trim();
        if (s.Length > 0 && s[0] == '#') s = s.Substring(1);
        // Each digit is doubled, so "F80" becomes "FF8800" and then gets an FF alpha below.
        if (s.Length == 3) s = s[0] + "" + s[0] + s[1] + s[1] + s[2] + s[2];
        if (s.Length == 6) s += "FF";
        if (s.Length != 8) return fallback;

        try
        {
            int r = Convert.ToInt32(s.Substring(0, 2), 16);
            int g = Convert.ToInt32(s.Substring(2, 2), 16);
            int b = Convert.ToInt32(s.Substring(4, 2), 16);
            int a = Convert.ToInt32(s.Substring(6, 2), 16);
            return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
        }
        catch
        {
            return fallback;
        }
    }
}
