/*
 * Bootstraps the mod when BepInEx adds this component. Awake binds the nine config entries, each
 * with its English description and a Chinese twin registered in ConfigLabels. It then installs the
 * ConfigLabels Harmony patches and builds a persistent BriraRex object carrying SellNet, SellPanel
 * and AuthorTag. The static fields give the rest of the mod its config, the two components and
 * logging, and all of them are null until Awake has run. Chinese is read live from the Language
 * entry: English gives false even in a Chinese game, while Auto follows
 * ConfigLabels.GameIsChinese.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BriraRex
{
    /// <summary>界面语言选项。</summary>
    internal enum LanguageOption
    {
        Auto,
        Chinese,
        English,
    }

    /// <summary>
    /// 插件入口：绑定配置、挂配置菜单翻译补丁，并在常驻对象上启动 SellNet / SellPanel / AuthorTag。
    /// </summary>
    [BepInPlugin("com.telviza.brirarex", "BriraRex", "0.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;
        internal static SellNet Net;
        internal static SellPanel Panel;

        internal static ConfigEntry<LanguageOption> Language;
        internal static ConfigEntry<bool> Debug;
        internal static ConfigEntry<float> RefundPercent;
        internal static ConfigEntry<bool> AllowLobbySell;
        internal static ConfigEntry<string> PanelKey;
        internal static ConfigEntry<string> SellKey;
        internal static ConfigEntry<string> WhitelistSteamIds;
        internal static ConfigEntry<string> BlacklistSteamIds;
        internal static ConfigEntry<bool> ShowStatusHud;

        private static ManualLogSource _log;
        private static Harmony _harmony;

        /// <summary>Chinese when set so, or on Auto when the game (else the system) is Chinese.</summary>
        internal static bool Chinese =>
            Language.Value == LanguageOption.Chinese
            || (Language.Value == LanguageOption.Auto && ConfigLabels.GameIsChinese());

        private void Awake()
        {
            Instance = this;
            _log = Logger;

            Language = Bind("General", "Language", LanguageOption.Auto,
                "Interface language: Auto follows the game, else Chinese or English.", "界面语言：自动跟随游戏，或中文 / 英文。");
            Debug = Bind("General", "Debug", false, "Write debug log lines.", "输出调试日志。");
            RefundPercent = Bind("Sell", "RefundPercent", 0.8f,
                "Share of the item's value paid back (0-1), rounded down to $100, at least $100.", "回收时退还物品价值的比例（0-1），向下取整到百位，至少 $100。");
            AllowLobbySell = Bind("Sell", "AllowLobbySell", false, "Also allow selling in the lobby.", "允许在大厅出售。");
            PanelKey = Bind("Input", "PanelKey", "`",
                "Key that opens the sell panel: a KeyCode name, one letter or digit, or ` ~ ·.", "打开回收面板的按键：KeyCode 名称、单个字母或数字，或 ` ~ ·。");
            SellKey = Bind("Input", "SellKey", "X", "Key that sells the held item.", "出售手持物品的按键。");
            WhitelistSteamIds = Bind("Permissions", "WhitelistSteamIds", string.Empty,
                "SteamID64s allowed to sell, joined by commas.", "允许出售的 SteamID64，用逗号分隔。");
            BlacklistSteamIds = Bind("Permissions", "BlacklistSteamIds", string.Empty,
                "SteamID64s banned from selling, joined by commas.", "禁止出售的 SteamID64，用逗号分隔。");
            ShowStatusHud = Bind("UI", "ShowStatusHud", true, "Show the status line while in the truck.", "在卡车里显示状态提示。");
            // A language change re-sets every translated config label.
            Language.SettingChanged += (_, __) => ConfigLabels.RefreshAll();

            GameRefs.Init();
            // The Harmony id reuses the plug-in GUID string.
            _harmony = new Harmony("com.telviza.brirarex");
            ConfigLabels.Install(_harmony);

            var root = new GameObject("BriraRex");
            // This object is its own root and is kept through scene loads, so SellNet and
            // SellPanel persist across levels apart from the loader's object.
            DontDestroyOnLoad(root);
            Net = root.AddComponent<SellNet>();
            Panel = root.AddComponent<SellPanel>();
            AuthorTag.Init(root);
            _log.LogInfo("BriraRex 0.2.0 已加载");
        }

        /// <summary>Binds an entry with its English description and registers the Chinese twin.</summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string english, string chinese)
        {
            // The pair is registered before binding, so the label is known by the time the entry
            // exists; only the English text goes into the config description.
            ConfigLabels.AddPair(english, chinese, true);
            return Config.Bind(section, key, defaultValue, english);
        }

        internal static void Dbg(string message)
        {
            // Silent before Awake and whenever Debug is off; Warn and Notice below likewise do
            // nothing until Awake sets _log.
            if (Debug != null && Debug.Value) _log?.LogDebug(message);
        }

        internal static void Warn(string message) => _log?.LogWarning(message);

        internal static void Notice(string message) => _log?.LogInfo(message);
    }
}
