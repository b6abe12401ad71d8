/*
 * Supplies one cached font for the IMGUI panels. OS fonts are tried in order at size 20 and the
 * first that loads is kept; otherwise the built-in LegacyRuntime font is used, with a warning if
 * that also fails.
 */
using UnityEngine;

namespace BriraRex
{
    /// <summary>
    /// IMGUI 默认字体不含中文，面板上的中文会显示成方框。
    /// 优先用操作系统自带字体（Microsoft YaHei 等）；取不到时退到内置 LegacyRuntime.ttf。
    /// </summary>
    internal static class UiFont
    {
        private static Font _font;

        internal static Font Get()
        {
            // A cached font returns at once; if none was ever found, each call repeats the whole
            // search.
            if (_font != null) return _font;

            string[] names = { "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "SimSun", "Noto Sans CJK SC", "Arial" };
            foreach (var name in names)
            {
                try
                {
                    var f = Font.CreateDynamicFontFromOSFont(name, 20);
                    if (f != null) { _font = f; Plugin.Dbg("使用系统字体: " + name); return _font; }
                }
                catch { }
            }
            try { _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            catch { }
            if (_font == null) Plugin.Warn("找不到可用字体，面板文字可能不可见");
            return _font;
        }
    }
}
