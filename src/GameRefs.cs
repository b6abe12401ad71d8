/*
 * These helpers give guarded reflection access to game fields that Init resolves once, plus
 * lookups of players and where players and items are. Each accessor checks for a null target or
 * field and catches exceptions. It then returns a fallback such as 1, false, null or "?", so
 * callers keep working when a field is missing or the game state is not ready. Init must run
 * before the accessors are used; until then every cached FieldInfo is null and only fallbacks come
 * back. Player lookups read GameDirector.instance.PlayerList, and truck checks read
 * RoomVolumeCheck.CurrentRooms.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Platforms;
using UnityEngine;

namespace BriraRex
{
    // Reflection access to the underlying game: ItemAttributes {value, shopItem,
    // instanceName, cachedItemName}, ValuableObject.dollarValueOverride,
    // PlayerAvatar.{steamID, playerName} and MenuManager.currentMenuPage.
    internal static class GameRefs
    {
        /// <summary>
        /// These four fields are null before Init or when not found. A null _attrValue makes
        /// GetValue return 1.
        /// </summary>
        static FieldInfo _attrValue;        // ItemAttributes.value
        static FieldInfo _attrShopItem;     // ItemAttributes.shopItem
        static FieldInfo _attrInstanceName; // ItemAttributes.instanceName
        static FieldInfo _attrCachedName;   // ItemAttributes.cachedItemName

        static FieldInfo _valuableOverride; // ValuableObject.dollarValueOverride (see SetBagValue)

        /// <summary>
        /// Without this field, SteamId always returns null, and LocalSteamId relies on the platform
        /// id alone.
        /// </summary>
        static FieldInfo _playerSteamId;    // PlayerAvatar.steamID
        static FieldInfo _playerName;       // PlayerAvatar.playerName

        // MenuManager.currentMenuPage; stays null if the field is not found.
        internal static FieldInfo MenuPage;

        /// <summary>
        /// If any lookup throws, every field after it stays null. The checks after the try then
        /// warn about each one that is missing.
        /// </summary>
        internal static void Init()
        {
            try
            {
                Type attrType = typeof(ItemAttributes);
                _attrValue = HarmonyLib.AccessTools.Field(attrType, "value");
                _attrShopItem = HarmonyLib.AccessTools.Field(attrType, "shopItem");
                _attrInstanceName = HarmonyLib.AccessTools.Field(attrType, "instanceName");
                _attrCachedName = HarmonyLib.AccessTools.Field(attrType, "cachedItemName");

                _valuableOverride = HarmonyLib.AccessTools.Field(typeof(ValuableObject), "dollarValueOverride");

                // PlayerAvatar.steamID / PlayerAvatar.playerName
                Type pa = typeof(PlayerAvatar);
                _playerSteamId = HarmonyLib.AccessTools.Field(pa, "steamID");
                _playerName = HarmonyLib.AccessTools.Field(pa, "playerName");

                MenuPage = HarmonyLib.AccessTools.Field(typeof(MenuManager), "currentMenuPage");
            }
            catch (Exception e)
            {
                Plugin.Warn("反射初始化失败（部分功能会降级）: " + e);
            }

            // These are warnings only. Init never throws, and loading goes on in a degraded mode.
            if (_attrValue == null)
                Plugin.Warn("ItemAttributes.value 未找到，回收金额会退化为最低值");
            if (_attrValue == null || _attrShopItem == null || _attrInstanceName == null)
                Plugin.Warn("ItemAttributes 关键字段缺失，出售校验可能失效");
            if (_valuableOverride == null)
                Plugin.Warn("ValuableObject.dollarValueOverride 未找到，钱袋金额会随机");
            if (_playerSteamId == null)
                Plugin.Warn("PlayerAvatar.steamID 未找到，权限系统将失效");
        }

        // -------- item attribute access --------

        internal static int GetValue(ItemAttributes attr)
        {
            // Returns 1 for a null attribute, a missing field, a read that throws, or a value that
            // is not an int.
            if (attr == null || _attrValue == null)
                return 1;
            try
            {
                object v = _attrValue.GetValue(attr);
                if (v is int i)
                    return i;
            }
            catch (Exception e) { Plugin.Dbg("GetValue: " + e.Message); }
            return 1;
        }

        internal static bool IsShopItem(ItemAttributes attr)
        {
            if (attr == null || _attrShopItem == null)
                return false;
            // A value that is not a bool makes the cast throw, which is caught and reported as
            // false.
            try { return (bool)_attrShopItem.GetValue(attr); }
            catch { return false; }
        }

        internal static string InstanceName(ItemAttributes attr)
        {
            if (attr == null || _attrInstanceName == null)
                return null;
            try { return _attrInstanceName.GetValue(attr) as string; }
            catch { return null; }
        }

        internal static string DisplayName(ItemAttributes attr)
        {
            // Name sources are tried in order: cachedItemName, then item.itemName, then the
            // GameObject's name, and finally "?".
            if (attr == null)
                return "?";
            try
            {
                string cached = _attrCachedName != null ? _attrCachedName.GetValue(attr) as string : null;
                if (!string.IsNullOrEmpty(cached))
                    return cached;
            }
            catch { }
            // Unity's bool conversion is false for destroyed objects as well as null ones.
            if (attr.item)
            {
                try
                {
                    if (!string.IsNullOrEmpty(attr.item.itemName))
                        return attr.item.itemName;
                }
                catch { }
            }
            return attr.gameObject ? attr.gameObject.name : "?";
        }

        // Writes the dollar value of a valuable through ValuableObject.dollarValueOverride.
        internal static bool SetBagValue(ValuableObject valuable, int dollars)
        {
            if (valuable == null)
                return false;
            if (_valuableOverride == null)
            {
                Plugin.Warn("无法设置钱袋金额（dollarValueOverride 缺失）");
                return false;
            }
            try
            {
                // The boxed int must match the field's type. A mismatch throws, is logged, and
                // returns false.
                _valuableOverride.SetValue(valuable, dollars);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Warn("设置钱袋金额失败: " + e.Message);
                return false;
            }
        }

        // -------- players --------

        internal static PlayerAvatar LocalAvatar => PlayerAvatar.instance;

        internal static string SteamId(PlayerAvatar avatar)
        {
            // Returns null when the field is missing, the value is not a string, or the read
            // throws.
            if (avatar == null || _playerSteamId == null)
                return null;
            try { return _playerSteamId.GetValue(avatar) as string; }
            catch { return null; }
        }

        internal static string PlayerName(PlayerAvatar avatar)
        {
            if (avatar == null)
                return null;
            // The playerName field is preferred; the Photon owner's nickname is used only when
            // that field is missing or empty.
            if (_playerName != null)
            {
                try
                {
                    string n = _playerName.GetValue(avatar) as string;
                    if (!string.IsNullOrEmpty(n))
                        return n;
                }
                catch { }
            }
            try
            {
                // A null Owner throws here, and the catch turns that into null.
                return avatar.photonView != null ? avatar.photonView.Owner.NickName : null;
            }
            catch { return null; }
        }

        // Prefers the platform user id, falling back to the local avatar's steam id.
        internal static string LocalSteamId()
        {
            try
            {
                // The avatar's steamID is used only if the platform manager is absent, returns an
                // empty id, or throws.
                PlatformManager platform = PlatformManager.instance;
                if (platform != null)
                {
                    string id = platform.GetPlatformUserId();
                    if (!string.IsNullOrEmpty(id))
                        return id;
                }
            }
            catch (Exception e) { Plugin.Dbg("GetPlatformUserId: " + e.Message); }
            return SteamId(LocalAvatar);
        }

        /// <summary>
        /// Matches on the Photon owner actor number and returns the first avatar that matches.
        /// Returns null when there is no director or list, or no avatar matches.
        /// </summary>
        internal static PlayerAvatar AvatarByActor(int actorNumber)
        {
            try
            {
                GameDirector director = GameDirector.instance;
                if (director == null || director.PlayerList == null)
                    return null;
                foreach (PlayerAvatar p in director.PlayerList)
                {
                    if (p == null || p.photonView == null)
                        continue;
                    if (p.photonView.OwnerActorNr == actorNumber)
                        return p;
                }
            }
            catch (Exception e) { Plugin.Dbg("AvatarByActor: " + e.Message); }
            return null;
        }

        internal static List<PlayerAvatar> Players()
        {
            // A new list is built on each call, skipping null entries. If iteration throws
            // partway, the avatars gathered so far are returned.
            List<PlayerAvatar> result = new List<PlayerAvatar>();
            try
            {
                GameDirector director = GameDirector.instance;
                if (director != null && director.PlayerList != null)
                {
                    foreach (PlayerAvatar p in director.PlayerList)
                    {
                        if (p != null)
                            result.Add(p);
                    }
                }
            }
            catch (Exception e) { Plugin.Dbg("Players: " + e.Message); }
            return result;
        }

        // -------- context --------

        internal static bool InGameLevel()
        {
            try
            {
                // Lobby and shop count here, unlike AuthorTag, which checks for a running level
                // only.
                return SemiFunc.RunIsLevel() || SemiFunc.RunIsLobby() || SemiFunc.RunIsShop();
            }
            catch (Exception e)
            {
                Plugin.Dbg("InGameLevel: " + e.Message);
                return false;
            }
        }

        // -------- truck containment --------

        // A player is in the truck when its RoomVolumeCheck lists a RoomVolume flagged Truck.
        internal static bool InTruck(PlayerAvatar avatar)
        {
            if (avatar == null)
                return false;
            try
            {
                RoomVolumeCheck check = avatar.RoomVolumeCheck;
                if (check == null || check.CurrentRooms == null)
                    return false;
                foreach (RoomVolume room in check.CurrentRooms)
                {
                    // A single truck-flagged room among the avatar's current rooms is enough to
                    // return true.
                    if (room != null && room.Truck)
                        return true;
                }
            }
            catch (Exception e) { Plugin.Dbg("InTruck(player): " + e.Message); }
            return false;
        }

        // Items with their own RoomVolumeCheck report the Truck volume directly. Otherwise
        // the item counts as in the truck when the seller is in the truck and the item is
        // within 4 m of the seller.
        internal static bool ItemInTruck(ItemAttributes attr, PlayerAvatar seller)
        {
            if (attr == null || !attr.gameObject)
                return false;
            try
            {
                // The item's own object is checked first, then its parents.
                RoomVolumeCheck direct = attr.gameObject.GetComponent<RoomVolumeCheck>();
                if (direct == null)
                    direct = attr.gameObject.GetComponentInParent<RoomVolumeCheck>();
                // When the check lists no rooms, the code falls through to the seller test. When
                // it lists rooms and none is the truck, it returns false without measuring
                // distance.
                if (direct != null && direct.CurrentRooms != null && direct.CurrentRooms.Count > 0)
                {
                    foreach (RoomVolume room in direct.CurrentRooms)
                    {
                        if (room != null && room.Truck)
                            return true;
                    }
                    return false;
                }
            }
            catch (Exception e) { Plugin.Dbg("ItemInTruck: " + e.Message); }

            if (seller == null || !InTruck(seller))
                return false;
            // With the seller in the truck, an item 3.5 m away counts and one 4.2 m away does not.
            return Vector3.Distance(attr.transform.position, seller.transform.position) <= 4f;
        }
    }
}
