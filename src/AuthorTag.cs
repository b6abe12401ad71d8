/*
 * Harmony prefixes on TMP_Text's text setter and SetText(string) wrap the author's current in-game
 * name in a gold color tag before the text reaches TextMeshPro. A component added to the given
 * root rescans the players every five seconds and stores the name in a static field that both
 * prefixes read. Until a scan finds the author, that field is null and no text is changed. Init
 * has to run once, with a root object, before patching and scanning begin.
 */
using System;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BriraRex
{
    // Colours the author's in-game name gold wherever it appears in rich-text TMP text
    // while a level is running. The name is looked up from the connected players by
    // steam id every few seconds.
    internal class AuthorTag : MonoBehaviour
    {
        const string Gold = "#FFD700";
        /// <summary>
        /// Decorate also uses this opening tag as a marker. Text that is read back already
        /// decorated and then set again is not wrapped a second time.
        /// </summary>
        const string GoldOpen = "<color=" + Gold + ">";

        /// <summary>
        /// Written only by ScanAuthorName and read by every patched setter. Null means the author
        /// has not been found, and nothing is decorated.
        /// </summary>
        static string _authorName;
        static Harmony _harmony;
        /// <summary>
        /// Starts at 0, so the first Update scans straight away.
        /// </summary>
        static float _nextScan;

        internal static void Init(GameObject root)
        {
            try
            {
                _harmony = new Harmony("com.telviza.brirarex.tag");

                // Patch the base TMP_Text.text setter; derived text types reach it
                // through virtual dispatch.
                PropertyInfo textProp = typeof(TMP_Text).GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                // When the property is missing, the setter is left unpatched, but the SetText
                // patch is still tried.
                if (textProp != null)
                {
                    MethodInfo setter = textProp.GetSetMethod();
                    _harmony.Patch(
                        setter,
                        prefix: new HarmonyMethod(typeof(AuthorTag).GetMethod("TextSetterPrefix", BindingFlags.NonPublic | BindingFlags.Static)));
                }

                // SetText(string) is patched separately.
                MethodInfo setText = HarmonyLib.AccessTools.Method(typeof(TMP_Text), "SetText", new Type[] { typeof(string) });
                if (setText != null)
                {
                    _harmony.Patch(
                        setText,
                        prefix: new HarmonyMethod(typeof(AuthorTag).GetMethod("SetTextPrefix", BindingFlags.NonPublic | BindingFlags.Static)));
                }

                // The component is added only after both patches succeed. If either patch throws,
                // the catch skips this line, so no scan runs and the name stays null.
                root.AddComponent<AuthorTag>();
            }
            catch (Exception e)
            {
                Plugin.Warn("名字高亮补丁挂载失败: " + e);
            }
        }

        // Rescans the author's in-game name every five seconds.
        void Update()
        {
            // Unscaled time keeps rescans running while the game's time scale is 0.
            if (Time.unscaledTime < _nextScan)
                return;
            _nextScan = Time.unscaledTime + 5f;
            ScanAuthorName();
        }

        static void ScanAuthorName()
        {
            // The first author avatar with a non-empty name wins. An author whose name is empty is
            // skipped, and the search goes on.
            foreach (PlayerAvatar avatar in GameRefs.Players())
            {
                if (Permissions.IsAuthorSteam(GameRefs.SteamId(avatar)))
                {
                    string name = GameRefs.PlayerName(avatar);
                    if (!string.IsNullOrEmpty(name))
                    {
                        _authorName = name;
                        return;
                    }
                }
            }
            // Cleared when the author is absent, so the name stops being decorated after the
            // author leaves.
            _authorName = null;
        }

        static void TextSetterPrefix(TMP_Text __instance, ref string value)
        {
            // Harmony binds `value` to the setter's parameter by name; `ref` passes the
            // replacement on to the real setter.
            if (ShouldDecorate(__instance, value))
                value = Decorate(value);
        }

        static void SetTextPrefix(TMP_Text __instance, ref string __0)
        {
            // `__0` binds SetText's first argument by position.
            if (ShouldDecorate(__instance, __0))
                __0 = Decorate(__0);
        }

        // Cheap rejections first. Only rich-text, non-input text is decorated, and only
        // while a level is running.
        static bool ShouldDecorate(TMP_Text target, string text)
        {
            if (target == null || string.IsNullOrEmpty(text))
                return false;
            string author = _authorName;
            if (string.IsNullOrEmpty(author))
                return false;
            // This is an ordinal, case-sensitive match, so "rex" never matches an author named
            // "Rex".
            if (text.IndexOf(author, StringComparison.Ordinal) < 0)
                return false;
            if (!target.richText)
                return false;
            if (IsInputFieldText(target))
                return false;
            try
            {
                // A throw from the game's state check counts as "not in a level".
                return SemiFunc.RunIsLevel();
            }
            catch { return false; }
        }

        // Editable fields keep raw text.
        static bool IsInputFieldText(TMP_Text target)
        {
            try
            {
                // GetComponentInParent also checks the text's own object, not just its parents.
                return target.GetComponentInParent<TMP_InputField>() != null;
            }
            catch { return false; }
        }

        // Wraps each standalone occurrence of the author's name in gold. "Standalone"
        // means the characters either side are not name characters. A string that
        // already carries the gold wrapper is left alone.
        static string Decorate(string source)
        {
            if (string.IsNullOrEmpty(source))
                return source;
            string author = _authorName;
            if (string.IsNullOrEmpty(author))
                return source;
            // If the wrapper appears anywhere in the string, no occurrence is wrapped, including
            // bare ones.
            if (source.IndexOf(GoldOpen, StringComparison.Ordinal) >= 0)
                return source;

            // The builder is created only on the first bounded hit. If there is none, the original
            // string instance is returned without allocating.
            StringBuilder builder = null;
            int copied = 0;
            int index = 0;
            while (true)
            {
                int hit = source.IndexOf(author, index, StringComparison.Ordinal);
                if (hit < 0)
                    break;
                int end = hit + author.Length;
                bool boundedBefore = hit == 0 || !IsNameChar(source[hit - 1]);
                // For author "Rex" in "Rex and Rexy", the hit at 0 is bounded by ' ' and gets
                // wrapped. The hit at 8 is followed by 'y', so it is skipped, giving
                // "<color=#FFD700>Rex</color> and Rexy".
                bool boundedAfter = end >= source.Length || !IsNameChar(source[end]);
                if (boundedBefore && boundedAfter)
                {
                    if (builder == null)
                        builder = new StringBuilder(source.Length + 32);
                    builder.Append(source, copied, hit - copied);
                    builder.Append(GoldOpen).Append(author).Append("</color>");
                    // `copied` marks where the not-yet-appended tail of the source begins.
                    copied = end;
                    index = end;
                }
                else
                {
                    // Stepping by one instead of by the name's length means overlapping candidates
                    // still get checked.
                    index = hit + 1;
                }
            }
            if (builder == null)
                return source;
            builder.Append(source, copied, source.Length - copied);
            return builder.ToString();
        }

        static bool IsNameChar(char c)
        {
            // IsLetterOrDigit covers Unicode letters, so CJK characters next to the name also
            // block a match.
            return char.IsLetterOrDigit(c) || c == '_';
        }
    }
}
