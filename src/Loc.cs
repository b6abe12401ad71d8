/*
 * Picks Chinese or English text: the plugin's language setting once its instance exists, otherwise
 * the game's own language check.
 */
using BepInEx.Configuration;

namespace BriraRex
{
    /// <summary>
    /// 语言：插件已加载时按插件设置，否则按游戏语言判断是否为中文。
    /// </summary>
    internal static class Loc
    {
        internal static bool Chinese
        {
            get
            {
                if (Plugin.Instance != null) return Plugin.Chinese;
                return ConfigLabels.GameIsChinese();
            }
        }

        /// <summary>按当前语言返回中文或英文文本。</summary>
        internal static string T(string cn, string en) => Chinese ? cn : en;
    }
}
