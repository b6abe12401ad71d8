/*
 * Turns a configured key string into a Unity KeyCode, reporting through ok whether the text
 * matched or the fallback was returned.
 */
using UnityEngine;

namespace BriraRex
{
    internal static class Keys
    {
        /// <summary>
        /// 解析按键：支持 KeyCode 名称（如 F1~F12 / Tab）、单个字母或数字，
        /// 以及 ~ / ` / ·（Unity 里就是 BackQuote）。
        /// 解析时大小写无关，写 “f8”、“tab”、“`”都能用。
        /// </summary>
        internal static KeyCode Parse(string raw, KeyCode fallback, out bool ok)
        {
            ok = false;
            if (string.IsNullOrEmpty(raw)) return fallback;
            string s = raw.Trim();
            if (s.Length == 0) return fallback;

            if (s == "~" || s == "`" || s == "·" || s == "BackQuote") { ok = true; return KeyCode.BackQuote; }

            // 优先让 UnityEngine.KeyCode 原生名（如 “Tab”“F8”）生效
            foreach (var name in System.Enum.GetNames(typeof(KeyCode)))
            {
                // Compares against every KeyCode name ignoring case, e.g. "f8" matches F8; the
                // matched name is then parsed so its exact casing is used.
                if (string.Equals(name, s, System.StringComparison.OrdinalIgnoreCase))
                {
                    ok = true;
                    return (KeyCode)System.Enum.Parse(typeof(KeyCode), name);
                }
            }

            string up = s.ToUpperInvariant();
            if (up.Length == 1)
            {
                char c = up[0];
                if (c >= 'A' && c <= 'Z') { ok = true; return (KeyCode)System.Enum.Parse(typeof(KeyCode), up); }
                // A single digit d maps to Alpha0 plus d, e.g. "7" gives Alpha7, the top-row key
                // and not the keypad.
                if (c >= '0' && c <= '9') { ok = true; return KeyCode.Alpha0 + (c - '0'); }
            }
            // Any other text returns the fallback with ok left false.
            return fallback;
        }
    }
}
