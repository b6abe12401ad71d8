using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BriraRex
{
    // Translates known English labels to Chinese (and back) by prefixing the text
    // setters of TMP and UGUI text components. Labels that went through Translate are
    // tracked weakly so they can be re-set when the language changes.
    internal static class ConfigLabels
    {
        // English -> Chinese, and Chinese -> English for pairs added both ways.
        static readonly Dictionary<string, string> EnToCn = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Written only by AddPair with bothWays set. Add in the static constructor writes EnToCn
        /// only.
        /// </summary>
        static readonly Dictionary<string, string> CnToEn = new Dictionary<string, string>(StringComparer.Ordinal);

        // The text property of each carrier type, cached by SetText.
        static readonly Dictionary<Type, PropertyInfo> TextSetters = new Dictionary<Type, PropertyInfo>();
        /// <summary>
        /// Kept oldest first; when the table is full, eviction drops index 0.
        /// </summary>
        static readonly List<TrackedLabel> Tracked = new List<TrackedLabel>();
        /// <summary>
        /// Once this cap is reached, collected entries are purged first; only if all are alive is
        /// the oldest live one dropped.
        /// </summary>
        const int MaxTracked = 512;

        /// <summary>
        /// Both the joined key form and the spaced form map to the same Chinese text, so a label is
        /// recognised in either spelling.
        /// </summary>
        static ConfigLabels()
        {
            Add("General", "通用");
            Add("Sell", "出售");
            Add("Input", "按键");
            Add("Permissions", "权限");
            Add("UI", "界面");
            Add("Language", "语言");
            Add("RefundPercent", "回收比例");
            Add("PanelKey", "面板按键");
            Add("Refund Percent", "回收比例");
            Add("Panel Key", "面板按键");
            Add("SellKey", "手持出售键");
            Add("Sell Key", "手持出售键");
            Add("AllowLobbySell", "允许大厅出售");
            Add("Allow Lobby Sell", "允许大厅出售");
            Add("WhitelistSteamIds", "白名单");
            Add("Whitelist Steam Ids", "白名单");
            Add("BlacklistSteamIds", "黑名单");
            Add("Blacklist Steam Ids", "黑名单");
            Add("ShowStatusHud", "显示状态提示");
            Add("Show Status Hud", "显示状态提示");
            Add("Debug", "调试日志");
            // Enum values / setting text
            Add("Auto", "自动");
            Add("Chinese", "中文");
            Add("English", "英文");
        }

        /// <summary>
        /// A repeated English key overwrites the earlier Chinese value.
        /// </summary>
        static void Add(string english, string chinese)
        {
            EnToCn[english] = chinese;
        }

        // Adds a translation pair; the Chinese -> English direction only when bothWays is set.
        internal static void AddPair(string english, string chinese, bool bothWays)
        {
            if (string.IsNullOrEmpty(english) || string.IsNullOrEmpty(chinese))
                return;
            // An identical pair would translate to itself, so it is skipped.
            if (string.Equals(english, chinese, StringComparison.Ordinal))
                return;
            EnToCn[english] = chinese;
            if (bothWays)
                CnToEn[chinese] = english;
        }

        /// <summary>
        /// Fallback prefix, used only when Translate patched no setter. It maps English to Chinese
        /// and never back. It tracks nothing, so RefreshAll has no entries from it.
        /// </summary>
        static void TranslateOnly(ref string __0)
        {
            if (string.IsNullOrEmpty(__0))
                return;
            if (!EnToCn.TryGetValue(__0, out string cn))
                return;
            if (Plugin.Chinese)
                __0 = cn;
        }

        /// <summary>
        /// Accepts input in either language. Lookups are exact and ordinal, so "Sell " or "sell"
        /// passes through unchanged.
        /// </summary>
        static void Translate(ref string __0, object __instance)
        {
            // Empty text goes on to the lookups, which miss, so it untracks the carrier too.
            if (__0 is null)
                return;
            string text = __0;
            string english;
            string chinese;
            if (EnToCn.TryGetValue(text, out chinese))
                english = text;
            else if (CnToEn.TryGetValue(text, out english))
                chinese = text;
            else
            {
                // Other text replaces any tracked label, so RefreshAll must not restore it. Runs
                // backwards, as RefreshAll does, and allocates nothing on this hot setter path.
                for (int i = Tracked.Count - 1; i >= 0; i--)
                    if (ReferenceEquals(Tracked[i].Target.Target, __instance))
                        Tracked.RemoveAt(i);
                return;
            }
            // Tracked before the rewrite, so the stored form is always the English one, whichever
            // language came in.
            Track(__instance, english);
            __0 = Plugin.Chinese ? chinese : english;
        }

        internal static void Install(Harmony harmony)
        {
            // A non-zero count here stops the fallback. TranslateOnly is patched only if Translate
            // patched nothing.
            int patched = PatchEverything(harmony, "Translate");
            if (patched == 0)
                patched = PatchEverything(harmony, "TranslateOnly");
            if (patched == 0)
            {
                Plugin.Warn("配置菜单文本补丁没有找到可挂的 setter，标题保持英文。");
                return;
            }
            Plugin.Dbg("配置菜单文本补丁：" + patched + " 个 setter");
        }

        // Patches the text setters of the common TMP / UGUI text types.
        static int PatchEverything(Harmony harmony, string prefixName)
        {
            MethodInfo prefix = typeof(ConfigLabels).GetMethod(prefixName, BindingFlags.Static | BindingFlags.NonPublic);
            if (prefix is null)
                return 0;
            HarmonyMethod hm = new HarmonyMethod(prefix);
            // Derived types can resolve to the same method, so dedupe on the method.
            HashSet<MethodInfo> seen = new HashSet<MethodInfo>();
            int count = 0;
            // The order matters only for the count. A method already patched through an earlier
            // type is skipped by seen.
            count += PatchSetter(harmony, hm, seen, "TMPro.TMP_Text", "Unity.TextMeshPro");
            count += PatchSetter(harmony, hm, seen, "TMPro.TextMeshProUGUI", "Unity.TextMeshPro");
            count += PatchSetter(harmony, hm, seen, "TMPro.TextMeshPro", "Unity.TextMeshPro");
            count += PatchSetter(harmony, hm, seen, "UnityEngine.UI.Text", "UnityEngine.UI");
            return count;
        }

        static int PatchSetter(Harmony harmony, HarmonyMethod prefix, HashSet<MethodInfo> seen, string typeName, string assemblyName)
        {
            int count = 0;
            try
            {
                Type type = FindType(typeName, assemblyName);
                if (type is null)
                    return 0;
                // Prefer the "text" property setter.
                PropertyInfo textProp = type.GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                MethodInfo textSetter = Declared(textProp?.GetSetMethod());
                if (textSetter is not null && textSetter.GetParameters().Length == 1 && seen.Add(textSetter))
                {
                    harmony.Patch(textSetter, prefix: prefix);
                    count++;
                }
                // SetText(string) overloads.
                foreach (MethodInfo mi in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (mi.Name != "SetText")
                        continue;
                    ParameterInfo[] pars = mi.GetParameters();
                    // Only SetText(string) is taken; overloads with other or more parameters are
                    // left alone.
                    if (pars.Length != 1 || pars[0].ParameterType != typeof(string))
                        continue;
                    // Resolved to the declaring type, so an inherited overload is patched once, on
                    // its owner, and deduplicated there.
                    MethodInfo target = Declared(mi);
                    if (target is null || !seen.Add(target))
                        continue;
                    harmony.Patch(target, prefix: prefix);
                    count++;
                }
            }
            catch (Exception e)
            {
                // A failure on one type keeps the patches already applied for it, and the
                // remaining types are still tried.
                Plugin.Dbg("配置标签补丁跳过 " + typeName + "：" + e.Message);
            }
            return count;
        }

        // GetMethod on a derived type may return an inherited MethodInfo; resolve the
        // same method on its declaring type instead.
        static MethodInfo Declared(MethodInfo m)
        {
            // Already the declaring method, or nothing to resolve: returned as is.
            if (m is null || m.DeclaringType is null || m.DeclaringType == m.ReflectedType)
                return m;
            ParameterInfo[] pars = m.GetParameters();
            Type[] sig = new Type[pars.Length];
            for (int i = 0; i < pars.Length; i++)
                sig[i] = pars[i].ParameterType;
            return m.DeclaringType.GetMethod(m.Name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, sig, null) ?? m;
        }

        static Type FindType(string typeName, string assemblyName)
        {
            // Assembly-qualified lookup first; the scan below finds the type among loaded
            // assemblies if this returns null.
            Type t = Type.GetType(typeName + ", " + assemblyName, throwOnError: false);
            if (t is not null)
                return t;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.GetName().Name != assemblyName)
                    continue;
                t = asm.GetType(typeName, throwOnError: false);
                if (t is not null)
                    return t;
            }
            return null;
        }

        // Weak track; expired refs dropped lazily so the table cannot grow without bound if a panel is rebuilt.
        sealed class TrackedLabel
        {
            internal WeakReference Target;
            internal string English;
        }

        static void Track(object instance, string english)
        {
            if (instance is null)
                return;
            // Linear scan by reference. A carrier already tracked gets its English form updated
            // instead of a second entry; cost is bounded by MaxTracked.
            for (int i = 0; i < Tracked.Count; i++)
            {
                object target = Tracked[i].Target.Target;
                if (target is not null && ReferenceEquals(target, instance))
                {
                    Tracked[i].English = english;
                    return;
                }
            }
            // Full: drop collected entries, then evict the oldest entry if every one is still
            // alive.
            if (Tracked.Count >= MaxTracked)
            {
                // Runs backwards so RemoveAt does not shift entries not yet visited.
                for (int i = Tracked.Count - 1; i >= 0; i--)
                {
                    if (!Tracked[i].Target.IsAlive)
                        Tracked.RemoveAt(i);
                }
                if (Tracked.Count >= MaxTracked)
                    Tracked.RemoveAt(0);
            }
            Tracked.Add(new TrackedLabel { Target = new WeakReference(instance), English = english });
        }

        // Re-sets every tracked text carrier from its stored English form, which the
        // patched setter translates again for the current language.
        internal static void RefreshAll()
        {
            // Runs backwards because entries are removed in place.
            for (int i = Tracked.Count - 1; i >= 0; i--)
            {
                TrackedLabel entry = Tracked[i];
                object target = entry.Target.Target;
                if (target is null)
                {
                    Tracked.RemoveAt(i);
                    continue;
                }
                try
                {
                    // Setting English through the patched setter lets Translate choose the current
                    // language. Track finds this carrier by reference, so no entry is added during
                    // the loop.
                    SetText(target, entry.English);
                }
                catch
                {
                    // A carrier whose setter throws is dropped rather than retried on every
                    // refresh.
                    Tracked.RemoveAt(i);
                }
            }
        }

        static bool SetText(object target, string english)
        {
            Type type = target.GetType();
            // Cached per concrete type, including a null result, so types without a text property
            // are not reflected again.
            if (!TextSetters.TryGetValue(type, out PropertyInfo setter))
            {
                setter = type.GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                TextSetters[type] = setter;
            }
            if (setter is null || !setter.CanWrite)
                return false;
            setter.SetValue(target, english, null);
            return true;
        }

        // True when the game's active locale is Chinese, or, if that cannot be read,
        // when the system language is Chinese.
        internal static bool GameIsChinese()
        {
            // The game's LocalizationManager reports the active locale; accept any zh* code.
            try
            {
                Type locType = FindGameType("LocalizationManager");
                if (locType is not null)
                {
                    // The singleton is read from a static field or, failing that, a static
                    // property.
                    object instance = locType.GetField("instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                        ?? locType.GetProperty("instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null, null);
                    if (instance is not null)
                    {
                        object locale = locType.GetProperty("ActiveLocale")?.GetValue(instance, null);
                        object reference = locale?.GetType().GetProperty("LocaleReference")?.GetValue(locale, null);
                        object identifier = reference?.GetType().GetProperty("Identifier")?.GetValue(reference, null);
                        object code = identifier?.GetType().GetProperty("Code")?.GetValue(identifier, null);
                        // "zh-Hans" or "zh-TW" count as Chinese, "en" does not. An empty or
                        // non-string code falls through to the system language.
                        if (code is string codeText && codeText.Length > 0)
                            return codeText.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
                // Fall through to the platform language.
            }

            SystemLanguage platform = Application.systemLanguage;
            return platform == SystemLanguage.Chinese
                || platform == SystemLanguage.ChineseSimplified
                || platform == SystemLanguage.ChineseTraditional;
        }

        static Type FindGameType(string name)
        {
            // Search Assembly-CSharp among the loaded assemblies, then fall back to Type.GetType.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.GetName().Name != "Assembly-CSharp")
                    continue;
                Type found = asm.GetType(name, throwOnError: false);
                if (found is not null)
                    return found;
            }
            // Used when no loaded assembly is named Assembly-CSharp or none holds the type.
            return Type.GetType(name + ", Assembly-CSharp", throwOnError: false);
        }
    }
}
