/*
 * Turns an item standing in the truck into a refund. Validate runs ordered checks and returns a
 * short error code, or null when the sale may go ahead. Sell then removes the item's stats record,
 * rebroadcasts the purchase count, spawns a money bag worth the refund or credits run currency
 * directly, releases any grabbers and destroys the object. The refund is the item value in
 * thousands times a configured percentage, rounded down to hundreds with a floor of 100. Lookup
 * helpers find an item by its instance name or by the player holding it.
 */
using System;
using Photon.Pun;
using UnityEngine;

namespace BriraRex
{
    /// <summary>
    /// 把 InflationSell 的「删物品→钱袋」思路落到管理员模组里：
    /// 黑名单、按比例回收（默认 80%）、钱袋落地、广播 itemsPurchased 让战利品表刷新。
    /// </summary>
    internal static class SellService
    {
        /// <summary>校验：找不到物品 / 商店占位物 / 黑名单内 / 已购清单外 都拒绝。</summary>
        internal static string Validate(ItemAttributes attr, PlayerAvatar seller) => Validate(attr, seller, false);

        /// <summary>
        /// Checks stop at the first failure. knownInTruck skips only the item's truck-position
        /// test; the seller's own position is still checked.
        /// </summary>
        internal static string Validate(ItemAttributes attr, PlayerAvatar seller, bool knownInTruck)
        {
            if (attr == null || attr.gameObject == null) return "no_item";
            if (GameRefs.IsShopItem(attr)) return "shop_item";

            var item = attr.item;
            if (item == null) return "no_item_asset";

            // 黑名单：作者与房主可跳过
            if (Permissions.IsItemBlacklisted(item) && !CanIgnoreItemBlacklist(seller)) return "item_blacklisted";

            var instance = GameRefs.InstanceName(attr);
            // An instance name with no slash counts as never purchased, since purchased items are
            // keyed as name/slot.
            if (string.IsNullOrEmpty(instance) || instance.IndexOf('/') < 0) return "not_purchased";

            var stats = StatsManager.instance;
            if (stats == null || stats.item == null || !stats.item.ContainsKey(instance)) return "not_registered";

            // 只有关卡里才允许出售；开启大厅出售选项时大厅也可以。
            bool inLevel = SemiFunc.RunIsLevel();
            // Outside a level, the sale is refused unless lobby selling is enabled and the run is
            // currently in the lobby.
            if (!inLevel && !(Plugin.AllowLobbySell.Value && SemiFunc.RunIsLobby())) return "not_in_level";

            if (!knownInTruck && !GameRefs.ItemInTruck(attr, seller)) return "item_not_in_truck";
            // A null seller, as in a console sale, skips the player position and grab checks.
            if (seller != null)
            {
                if (!GameRefs.InTruck(seller)) return "player_not_in_truck";
                // 防抢单：物品只能被卖家本人抓着
                if (!OnlyGrabbedBy(attr, seller)) return "grabbed_by_other";
            }

            return null;
        }

        /// <summary>
        /// True when not in a room, in offline mode, or as master client.
        /// </summary>
        private static bool LocalIsHost =>
            !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;

        /// <summary>黑名单豁免：作者总是可以；主机本人也可以；控制台强卖（无卖家）仅限主机。</summary>
        private static bool CanIgnoreItemBlacklist(PlayerAvatar seller)
        {
            // Exemption order: the author's Steam ID always passes; otherwise only the host's own
            // avatar passes, matched by non-empty Steam IDs, so on a client only the author is
            // exempt.
            if (seller == null) return LocalIsHost; // 控制台强卖：仅主机
            var ss = GameRefs.SteamId(seller);
            if (Permissions.IsAuthorSteam(ss)) return true;
            if (!LocalIsHost) return false;
            var local = GameRefs.LocalSteamId();
            return !string.IsNullOrEmpty(ss) && !string.IsNullOrEmpty(local) && ss == local;
        }

        internal static bool TrySell(ItemAttributes attr, PlayerAvatar seller, out int bagDollars, out string error)
            => Sell(attr, seller, false, out bagDollars, out error);

        private static bool Sell(ItemAttributes attr, PlayerAvatar seller, bool knownInTruck, out int bagDollars, out string error)
        {
            bagDollars = 0;
            error = Validate(attr, seller, knownInTruck);
            if (error != null) return false;

            // The refund and spawn pose are captured before the item is removed; the bag appears
            // 0.35 units above the item with a random yaw.
            var instance = GameRefs.InstanceName(attr);
            int refund = RefundDollars(GameRefs.GetValue(attr));
            var pos = attr.transform.position + Vector3.up * 0.35f;
            var rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

            // 先删记录，避免 Destroy 后某处仍遍历已销毁对象
            try
            {
                // If removal throws, nothing else has changed yet, so the sale aborts with
                // remove_failed.
                StatsManager.instance.ItemRemove(instance);
            }
            catch (Exception e)
            {
                Plugin.Warn("ItemRemove 失败: " + e);
                error = "remove_failed";
                return false;
            }

            BroadcastRemaining(instance);

            bool bag = false;
            try { bag = SpawnMoneyBag(pos, rot, refund); }
            catch (Exception e) { Plugin.Warn("生成钱袋异常: " + e); }
            // If the bag cannot be spawned (a non-master client, a missing prefab key, or a
            // missing or unsettable ValuableObject), the refund goes straight to run currency
            // instead.
            if (!bag) RefundDirect(refund);

            // Reports the refund amount whether it went into a bag or was credited directly.
            bagDollars = refund;

            // 先把物品从抓取者手里解开，再销毁
            ReleaseGrabbers(attr);
            DestroyItem(attr);

            Plugin.Notice($"回收 {GameRefs.DisplayName(attr)} → ${refund}" + (bag ? "（钱袋）" : "（到账）"));
            return true;
        }

        internal static int RefundDollars(int valueK)
        {
            // The percent is clamped to 0..1, and 0.8 is used only when the setting is absent.
            // Example at 75%: value 3 gives 2250, rounds down to 2200; value 0 gives 0, raised to
            // the 100 minimum.
            float percent = Plugin.RefundPercent != null ? Mathf.Clamp01(Plugin.RefundPercent.Value) : 0.8f;
            int d = Mathf.FloorToInt(valueK * 1000f * percent);
            int rounded = (d / 100) * 100; // 抹掉零头，取整到百
            return Mathf.Max(100, rounded);
        }

        /// <summary>广播剩余数量，让战利品表重新计权。</summary>
        private static void BroadcastRemaining(string instance)
        {
            int slash = instance.IndexOf('/');
            // A slash at index 0 means an empty item name, so nothing is broadcast; otherwise the
            // remaining purchase count for that name is sent through PunManager.
            if (slash <= 0) return;
            string name = instance.Substring(0, slash);
            try
            {
                int left = SemiFunc.StatGetItemsPurchased(name);
                if (PunManager.instance != null)
                    PunManager.instance.UpdateStat("itemsPurchased", name, left);
            }
            catch (Exception e) { Plugin.Warn("广播 itemsPurchased 失败: " + e.Message); }
        }

        private static void RefundDirect(int dollars)
        {
            try
            {
                // Dollars are converted back to thousands and rounded, with a minimum of 1; e.g.
                // 5600 becomes 6 and 2200 becomes 2.
                int k = Mathf.Max(1, Mathf.RoundToInt(dollars / 1000f));
                int run = SemiFunc.StatGetRunCurrency();
                SemiFunc.StatSetRunCurrency(run + k);
            }
            catch (Exception e) { Plugin.Warn("直接退款失败: " + e.Message); }
        }

        /// <summary>用游戏自带的 surplusValuableSmall 生成钱袋（联机时仅主机）。</summary>
        private static bool SpawnMoneyBag(Vector3 position, Quaternion rotation, int dollars)
        {
            var assets = AssetManager.instance;
            var bag = assets != null ? assets.surplusValuableSmall : null;
            if (bag == null) return false;

            GameObject go;
            // In a networked room only the master client may create room objects; offline or
            // single play instantiates the prefab locally.
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
            {
                // 只有房主（Master）有权生成房间对象
                if (!PhotonNetwork.IsMasterClient) return false;
                // The pool key for the prefab is tried first, then a Valuables/ path built from
                // its name; if neither exists, the caller falls back to a direct refund.
                string key = PoolPrefabs.KeyFor(bag);
                if (string.IsNullOrEmpty(key))
                {
                    key = "Valuables/" + bag.name;
                    if (!PoolPrefabs.KeyExists(key))
                    {
                        Plugin.Warn("钱袋预制体 key 缺失：" + key + "，改为直接到账");
                        return false;
                    }
                }

                go = PhotonNetwork.InstantiateRoomObject(key, position, rotation, 0);
            }
            else go = UnityEngine.Object.Instantiate(bag, position, rotation);

            if (go == null) return false;
            // A spawned object lacking a ValuableObject, or whose value cannot be set, is
            // destroyed and reported as a failure.
            var valuable = go.GetComponent<ValuableObject>();
            if (valuable == null)
            {
                UnityEngine.Object.Destroy(go);
                return false;
            }

            if (!GameRefs.SetBagValue(valuable, dollars))
            {
                UnityEngine.Object.Destroy(go);
                return false;
            }

            var rb = go.GetComponent<Rigidbody>();
            // A small upward velocity kick makes the bag pop up from where it spawned.
            if (rb != null) rb.AddForce(Vector3.up * 1.1f, ForceMode.VelocityChange);
            return true;
        }

        private static void ReleaseGrabbers(ItemAttributes attr)
        {
            var pgo = attr.GetComponent<PhysGrabObject>();
            // There is nothing to release with no grab component or no grabbers, and nothing can
            // be addressed without a PhotonView ID.
            if (pgo == null || pgo.playerGrabbing == null || pgo.playerGrabbing.Count == 0) return;
            var view = attr.GetComponent<PhotonView>();
            if (view == null) return;

            int viewId = view.ViewID;
            // Loops over a copy so releases do not iterate the live grabber list.
            var grabbers = pgo.playerGrabbing.ToArray();
            foreach (var pg in grabbers)
            {
                if (pg == null) continue;
                try
                {
                    // Online, each grabber's release goes out as an RPC to all clients; otherwise
                    // it is called directly on the grabber.
                    if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && pg.photonView != null)
                        pg.photonView.RPC("ReleaseObjectRPC", RpcTarget.All, false, 0.1f, viewId, -1);
                    else pg.ReleaseObject(viewId, 0.1f);
                }
                catch (Exception e) { Plugin.Warn("松手失败: " + e.Message); }
            }
        }

        private static void DestroyItem(ItemAttributes attr)
        {
            try
            {
                // The grab object's own destroy path is preferred; if it throws, the GameObject is
                // destroyed directly while it still exists.
                var pgo = attr.GetComponent<PhysGrabObject>();
                if (pgo != null) pgo.DestroyPhysGrabObject();
                else UnityEngine.Object.Destroy(attr.gameObject);
            }
            catch (Exception e)
            {
                Plugin.Warn("销毁物品失败: " + e);
                if (attr != null && attr.gameObject) UnityEngine.Object.Destroy(attr.gameObject);
            }
        }

        /// <summary>用 `物品名/位置ID` 在场景里回找物品（控制台用）。</summary>
        internal static ItemAttributes FindByInstance(string instance)
        {
            if (string.IsNullOrEmpty(instance)) return null;
            // Scans every ItemAttributes in the scene and returns the first whose instance name
            // matches exactly.
            foreach (var attrs in UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
            {
                if (attrs == null) continue;
                if (GameRefs.InstanceName(attrs) == instance) return attrs;
            }
            return null;
        }

        /// <summary>该玩家当前手上的物品，没拿东西就 null。</summary>
        internal static ItemAttributes HeldItem(PlayerAvatar avatar)
        {
            if (avatar == null) return null;
            // The grabber may sit on the avatar or a child. All grab objects are scanned for one
            // whose grabber list contains it, and ItemAttributes is looked for on that object,
            // then on its parents.
            var pg = avatar.GetComponent<PhysGrabber>();
            if (pg == null) pg = avatar.GetComponentInChildren<PhysGrabber>();
            if (pg == null) return null;
            foreach (var pgo in UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
            {
                if (pgo == null || pgo.playerGrabbing == null || !pgo.playerGrabbing.Contains(pg)) continue;
                var a = pgo.GetComponent<ItemAttributes>();
                if (a == null) a = pgo.GetComponentInParent<ItemAttributes>();
                if (a != null) return a;
            }
            return null;
        }

        /// <summary>物品目前是否只被这一个玩家拿着（没人抓也算通过）。</summary>
        internal static bool OnlyGrabbedBy(ItemAttributes attr, PlayerAvatar avatar)
        {
            var pgo = attr.GetComponent<PhysGrabObject>();
            if (pgo == null || pgo.playerGrabbing == null || pgo.playerGrabbing.Count == 0) return true;
            // Returns false as soon as any non-null grabber belongs to a different avatar; null
            // entries are ignored.
            foreach (var pg in pgo.playerGrabbing)
            {
                if (pg == null) continue;
                var owner = pg.GetComponentInParent<PlayerAvatar>();
                if (owner != avatar) return false;
            }
            return true;
        }
    }
}
