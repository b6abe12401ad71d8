/*
 * Decides who may sell: the author id always, anyone else only when listed in the
 * WhitelistSteamIds config entry and absent from BlacklistSteamIds. Both lists live as
 * comma-joined text in config; Read parses them fresh on every check and Set rewrites them. The
 * item block list is a process-wide set that is lost on restart.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace BriraRex
{
    /// <summary>
    /// 出售权限：作者恒可出售；其他人须在白名单且不在黑名单。名单存于配置（逗号分隔的 SteamID64）。
    /// 物品黑名单只在内存里，按物品资源名记录。
    /// </summary>
    internal static class Permissions
    {
        /// <summary>Placeholder: the author's real SteamID64 is not in these files.</summary>
        internal const string AuthorSteamId = "76561190000000001";

        /// <summary>
        /// Keyed by Item.name, the asset name rather than itemName, so blocking one item blocks
        /// every item that shares that asset name.
        /// </summary>
        private static readonly HashSet<string> BlockedItems = new HashSet<string>(StringComparer.Ordinal);

        internal static bool IsAuthorSteam(string steamId) => !string.IsNullOrEmpty(steamId) && steamId == AuthorSteamId;

        internal static bool IsLocalAuthor() => IsAuthorSteam(GameRefs.LocalSteamId());

        /// <summary>A new client starts without permission until the host whitelists it.</summary>
        internal static bool CanSell(string steamId)
        {
            if (IsAuthorSteam(steamId)) return true;
            // The blacklist overrides the whitelist: an id on both cannot sell. Null or empty ids
            // never can.
            return !string.IsNullOrEmpty(steamId) && WhitelistIds().Contains(steamId) && !IsBlacklisted(steamId);
        }

        internal static bool IsBlacklisted(string steamId) => !string.IsNullOrEmpty(steamId) && BlacklistIds().Contains(steamId);

        internal static void SetWhitelisted(string steamId, bool listed) => Set(Plugin.WhitelistSteamIds, steamId, listed);

        internal static void SetBlacklisted(string steamId, bool listed) => Set(Plugin.BlacklistSteamIds, steamId, listed);

        internal static List<string> WhitelistIds() => Read(Plugin.WhitelistSteamIds);

        internal static List<string> BlacklistIds() => Read(Plugin.BlacklistSteamIds);

        internal static bool IsItemBlacklisted(Item item) => item != null && BlockedItems.Contains(item.name);

        internal static void SetItemBlacklisted(Item item, bool blocked)
        {
            if (item == null) return;
            if (blocked) BlockedItems.Add(item.name);
            else BlockedItems.Remove(item.name);
        }

        // Each id once, in the order written.
        private static List<string> Read(ConfigEntry<string> entry)
        {
            var ids = new List<string>();
            foreach (string part in (entry.Value ?? string.Empty).Split(','))
            {
                string id = part.Trim();
                // Blanks and repeats drop out: " a, b,,a" reads as [a, b].
                if (id.Length > 0 && !ids.Contains(id)) ids.Add(id);
            }
            return ids;
        }

        private static void Set(ConfigEntry<string> entry, string steamId, bool listed)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            var ids = Read(entry);
            // Returns early when nothing changes, so the text stays exactly as written.
            if (listed == ids.Contains(steamId)) return;
            if (listed) ids.Add(steamId);
            else ids.Remove(steamId);
            // Rewritten in normalized form: removing b from " a, b,,a" stores "a".
            entry.Value = string.Join(",", ids);
        }
    }
}
