/*
 * Runs the example plug-in end to end inside the example's Host, where each test starts from a
 * fresh level. Tests drive it with text commands through Do, then check the screen text, the
 * events in PhotonServer.Outbox, config values and game singletons. Host, Plugin, the outbox,
 * permissions and Console.Out are process-wide, so tests must run one at a time. Some tests change
 * shared values such as the prefab pool, Resources or the system language, and one resets an item
 * flag in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BriraRex.Example;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriraRex.Tests
{
    /// <summary>Each test starts on a fresh level of the example's host, with the plug-in loaded once.</summary>
    public abstract class LevelTest
    {
        /// <summary>
        /// A fixed 17-digit id used for the player who joins as actor 2 and for whitelist checks.
        /// </summary>
        protected const string Ann = "76561198000000002";

        /// <summary>
        /// xUnit creates a new test-class instance for every test, so this runs Host.NewLevel
        /// before each one.
        /// </summary>
        protected LevelTest() => Host.NewLevel();

        /// <summary>Runs the commands and returns the screen after them, one text a line.</summary>
        protected static string Do(params string[] lines)
        {
            // Every command runs before the screen is read, so the result shows only the state
            // after the last command.
            foreach (string line in lines) Host.Run(line);
            return string.Join("\n", Host.Screen());
        }

        /// <summary>
        /// True when any screen text begins with "Refund ", which is how the panel header's refund
        /// label starts (for example "Refund 80%").
        /// </summary>
        protected static bool PanelOpen => Host.Screen().Any(t => t.StartsWith("Refund "));

        /// <summary>Payload of the last event with that code sent to the actor.</summary>
        protected static object[] Sent(byte code, int actor) =>
            PhotonServer.Outbox.LastOrDefault(s => s.Rpc == null && s.Code == code && s.Actor == actor)?.Content as object[];

        /// <summary>
        /// Console.Out is restored in finally even when the action throws, so later tests write to
        /// the real console again.
        /// </summary>
        protected static string Log(Action action)
        {
            var previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(previous); }
            return writer.ToString();
        }
    }

    public class FeatureTests : LevelTest
    {
        [Fact]
        public void LoadBindsConfigInstallsPatchesAndStartsNetAndPanel()
        {
            Assert.Same(Host.Plugin, Plugin.Instance);
            // Assert.Equal compares the sequences in order, so the config must bind these
            // section.key entries in exactly this order.
            Assert.Equal(new[] { "General.Language", "General.Debug", "Sell.RefundPercent", "Sell.AllowLobbySell", "Input.PanelKey", "Input.SellKey",
                "Permissions.WhitelistSteamIds", "Permissions.BlacklistSteamIds", "UI.ShowStatusHud" },
                Host.Plugin.Config.Entries.Select(e => e.Definition.Section + "." + e.Definition.Key));
            Assert.Equal(0.8f, Plugin.RefundPercent.Value);
            Assert.Equal("`", Plugin.PanelKey.Value);
            Assert.True(Plugin.Net && Plugin.Panel && Plugin.Net.gameObject == Plugin.Panel.gameObject);
            Assert.NotNull(Plugin.Net.GetComponent<AuthorTag>());
            // The base id patches the uGUI Text.text setter and the ".tag" id patches the
            // TMP_Text.text setter.
            Assert.Contains("com.telviza.brirarex", Harmony.GetPatchInfo(typeof(UnityEngine.UI.Text).GetProperty("text").GetSetMethod()).Owners);
            Assert.Contains("com.telviza.brirarex.tag", Harmony.GetPatchInfo(typeof(TMPro.TMP_Text).GetProperty("text").GetSetMethod()).Owners);
        }

        [Fact]
        public void StatusHudShowsModeAndPanelKeyOnlyInTheTruck()
        {
            // A fresh level starts as a singleplayer host inside the truck, so the status HUD is
            // the first screen line.
            Assert.Equal("BriraRex  HOST · SINGLEPLAYER  [` / ~] panel", Host.Screen()[0]);
            Assert.DoesNotContain(Do("config ShowStatusHud false").Split('\n'), t => t.StartsWith("BriraRex"));
            // Turning the HUD back on and then leaving the truck still hides it, because it shows
            // only inside the truck.
            Assert.DoesNotContain(Do("config ShowStatusHud true", "out").Split('\n'), t => t.StartsWith("BriraRex"));
        }

        [Fact]
        public void HeldItemHintShowsRefundOrReason()
        {
            // Item 1 has value 3, giving $3000 × 0.8 = $2400, which is already a multiple of 100.
            Assert.Contains("Press X to sell · $2400  ($3000 × 80%, rounded down to 100)", Do("hold 1"));
            // Item 4 starts outside the truck on a fresh level, so the hint gives the reason
            // instead of a price.
            Assert.Contains("Holding an item · cannot sell: The item must be inside the truck", Do("hold 4"));
            Assert.DoesNotContain("Holding", Do("drop"));
        }

        [Fact]
        public void SellKeySellsTheHeldItem()
        {
            Assert.Contains("You are not holding an item", Do("key X"));
            Assert.Contains("Sold for $2400", Do("hold 1", "key X"));
            Assert.Equal(new[] { 2400 }, Host.Bags());
            // The implicit bool is false once the sold item is destroyed.
            Assert.False(Host.Items[0]);
            Assert.Null(Host.Local.GetComponent<PhysGrabber>().grabbedPhysGrabObject);
            Assert.Contains("You can only sell inside the truck", Do("hold 2", "out", "key X"));
            Assert.Single(Host.Bags());
            // After three seconds the refusal message is no longer on screen.
            Assert.DoesNotContain("You can only sell", Do("wait 3"));
        }

        [Fact]
        public void PanelOpensInTheTruckAndClosesEveryWay()
        {
            Assert.Contains("The recycle panel only opens inside the truck", Do("out", "key BackQuote"));
            Assert.False(PanelOpen);
            Do("in", "key BackQuote");
            Assert.True(PanelOpen);
            // Opening the panel frees the cursor and sets a positive unlock timer, and Escape
            // later resets that timer to 0.
            Assert.True(Cursor.visible && Cursor.lockState == CursorLockMode.None && CursorManager.instance.unlockTimer > 0f);
            Assert.True(new[] { InputKey.View, InputKey.Interact, InputKey.Grab }.All(InputManager.instance.KeyDisabled));
            Assert.False(InputManager.instance.KeyDisabled(InputKey.Jump));
            Do("key Escape");
            Assert.False(PanelOpen);
            Assert.Equal(0f, CursorManager.instance.unlockTimer);
            // Each pair first reopens the panel by typing a character (~, · or `), then closes it
            // by right click, by clicking ×, or by leaving the truck.
            foreach (string[] close in new[] { new[] { "type ~", "rclick" }, new[] { "type ·", "click ×" }, new[] { "type `", "out" } })
            {
                Do(close[0]);
                Assert.True(PanelOpen);
                Do(close[1]);
                Assert.False(PanelOpen);
            }
        }

        [Fact]
        public void ItemsTabListsSortedRefundsWithTotalPagesAndSellPerRow()
        {
            // Six extra items of value 2, each refunding $1600, are placed in the truck.
            for (int i = 0; i < 6; i++) Host.AddItem("Extra" + i, 2, 10 + i, Host.Truck, false);
            string screen = Do("key BackQuote");
            // Worked total: 5600 + 2400 + 800 from the starting items plus 6 × 1600 gives $18400
            // over 9 items.
            Assert.Contains("9 sellable   total $18400", screen);
            Assert.Contains("1 / 2", screen);
            var sells = Host.Screen().Where(t => t.StartsWith("Sell $")).ToList();
            // Rows are sorted by refund, highest first, and page 1 holds seven of them, so one
            // $1600 row and the $800 row go to page 2.
            Assert.Equal(new[] { "Sell $5600", "Sell $2400", "Sell $1600", "Sell $1600", "Sell $1600", "Sell $1600", "Sell $1600" }, sells);
            Assert.DoesNotContain("Tracker", screen);
            Assert.DoesNotContain("Orb", screen);
            // The panel spans y 240-840; the version and refund status sit in its 72 px header.
            foreach (string label in new[] { "v0.2.0", "Refund 80%", "1 / 2" })
            {
                var c = new Vector3[4];
                ((RectTransform)UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None).First(t => t.text.StartsWith(label)).transform).GetWorldCorners(c);
                // The pager label only has to lie inside the panel, while header labels must have
                // their bottom edge at y 760 or higher.
                Assert.InRange(c[0].y, label == "1 / 2" ? 240f : 760f, c[1].y);
                Assert.InRange(c[1].y, c[0].y, 840f);
            }
            screen = Do("click Next");
            Assert.Contains("2 / 2", screen);
            Assert.Contains("Sell $800", screen);
            Do("click Sell $800");
            Assert.Equal(new[] { 800 }, Host.Bags());
            // The sale message is still on screen after paging back.
            Assert.Contains("Sold for $800", Do("click Prev"));
        }

        [Fact]
        public void UnauthorizedClientSeesTheItemsReadOnly()
        {
            // In the host's 191 reply, false after b:1 means not authorized, so the list stays
            // visible but clicking Sell sends no 192 request.
            string screen = Do("client", "recv 1 191 b:1 false false 0.2.0", "key BackQuote", "click Sell $2400");
            Assert.Contains("Read-only · Not authorized. Ask the host for permission.", screen);
            Assert.Contains("Sell $2400", screen);
            Assert.Null(Sent(192, 1));
        }

        [Fact]
        public void SellAllSellsEveryListedItem()
        {
            // The three sellable starting items become bags, and only the Tracker stays in the
            // item stats.
            Assert.Contains("Submitted: 3 item(s)", Do("key BackQuote", "click Sell All"));
            Assert.Equal(new[] { 800, 2400, 5600 }, Host.Bags().OrderBy(v => v));
            Assert.Equal(new[] { "Tracker/4" }, StatsManager.instance.item.Keys);
            Assert.Equal(10, SemiFunc.StatGetRunCurrency());
        }

        [Fact]
        public void HostBlocksAnItemAndOnlyHostOrAuthorMaySellIt()
        {
            var drone = Host.Items[1];
            try
            {
                // Actor 2 is whitelisted, and actor 3 joins with the author's SteamID.
                Do("host", $"join 2 Ann {Ann} in", $"join 3 Telv {Permissions.AuthorSteamId} in", $"config WhitelistSteamIds {Ann}", "key BackQuote");
                string screen = Do("click Block");
                Assert.Contains("Drone   (blocked)", screen);
                Assert.True(Permissions.IsItemBlacklisted(drone.item));
                // Validate returns null for the local host, so a blocked item can still be sold by
                // the host.
                Assert.Null(SellService.Validate(drone, Host.Local));
                Do("recv 2 192 Drone/2 7");
                // A 193 reply carries the request id, the dollars paid and a reason code, which is
                // null on success.
                Assert.Equal(new object[] { 7, 0, "item_blacklisted" }, Sent(193, 2));
                Do("click Unblock");
                Assert.False(Permissions.IsItemBlacklisted(drone.item));
                Do("click Block", "recv 3 192 Drone/2 8");
                // The author's request succeeds even while the item is blocked: value 7 gives 7000
                // × 0.8 = 5600.
                Assert.Equal(new object[] { 8, 5600, null }, Sent(193, 3));
            }
            finally { Permissions.SetItemBlacklisted(drone.item, false); }
        }

        [Fact]
        public void PlayersTabListsRoomAndOfflineEntriesWithAllowAndBan()
        {
            // Id …009 is on both lists and is shown as Blocked, while …008 is only whitelisted and
            // is shown as Allowed.
            Do("host", $"join 2 Ann {Ann} in", $"join 3 Telv {Permissions.AuthorSteamId} out", "recv 2 190 b:1 0.2.0",
                "config BlacklistSteamIds 76561198000000009", "config WhitelistSteamIds 76561198000000008,76561198000000009", "key BackQuote");
            var rows = Do("click Players").Split('\n');
            Assert.Contains("Rex  Host", rows);
            Assert.Contains("Ann  Denied", rows);
            Assert.Contains("<color=#FFD700>Telv</color> [author]  Author · Allowed", rows);
            Assert.Contains("offline …000009  [offline] Blocked", rows);
            Assert.Contains("offline …000008  [offline] Allowed", rows);
            // Three rows carry a whitelist toggle button.
            Assert.Equal(3, rows.Count(t => t == "Allow" || t == "Revoke"));
            Assert.Contains("Ann  Allowed", Do("click Allow"));
            // Event 194 pushes the new authorization state to actor 2.
            Assert.Equal(new object[] { true }, Sent(194, 2));
            Assert.Contains(Ann, Plugin.WhitelistSteamIds.Value);
            Assert.Contains("Ann  Blocked", Do("click Ban"));
            Assert.Equal(new object[] { false }, Sent(194, 2));
            Assert.DoesNotContain(Ann, Plugin.WhitelistSteamIds.Value);
            Assert.Contains("Added to whitelist: Ann", Do("click Allow"));
            Assert.Contains("Ann  Allowed", Do("click Unban"));
        }

        [Fact]
        public void ManualSteamIdIsTypedAndCommittedToEitherList()
        {
            Do("key BackQuote", "click Players", "click SteamID64");
            // The field keeps at most 17 characters of the 21 typed digits and shows "|" as a
            // caret.
            Assert.Contains("12345678901234567|", Do("type 123456789012345678901"));
            // The text \b and \n in the command act as Backspace and Enter, so one digit is
            // removed and the remaining 16 are committed.
            Assert.Contains("Added to whitelist: 1234567890123456", Do("type \\b\\n"));
            Assert.Equal("1234567890123456", Plugin.WhitelistSteamIds.Value);
            Assert.Contains("Enter a full SteamID64 first", Do("click SteamID64", "type 12345", "click Blacklist"));
            // Five backspaces clear "12345" before the local player's own id is typed.
            Assert.Contains("You cannot blacklist your own SteamID", Do("type \\b\\b\\b\\b\\b" + Host.LocalSteamId, "click Blacklist"));
            Assert.Equal("", Plugin.BlacklistSteamIds.Value);
            Assert.Contains("Added to blacklist: 7656119800000077", Do("type \\b\\b\\b\\b\\b\\b\\b\\b\\b\\b\\b\\b\\b\\b\\b\\b\\b7656119800000077", "click Blacklist"));
            Assert.Equal("7656119800000077", Plugin.BlacklistSteamIds.Value);
            // Escape leaves the field but keeps the panel open, and the typed digits do not reach
            // the field.
            Do("click SteamID64", "key Escape", "type 99");
            Assert.True(PanelOpen);
            Assert.Contains("Enter SteamID64", Host.Screen());
        }

        [Fact]
        public void PermissionsAreKeptInAndReadFromTheConfig()
        {
            // Spaces are trimmed and the duplicate 111111 is dropped.
            Do("config WhitelistSteamIds 111111, 222222 ,111111");
            Assert.Equal(new[] { "111111", "222222" }, Permissions.WhitelistIds());
            Assert.True(Permissions.CanSell("222222"));
            Assert.False(Permissions.CanSell("333333"));
            Permissions.SetBlacklisted("222222", true);
            Assert.Equal("222222", Plugin.BlacklistSteamIds.Value);
            Assert.False(Permissions.CanSell("222222"));
            Permissions.SetWhitelisted("111111", false);
            Assert.Equal("222222", Plugin.WhitelistSteamIds.Value);
            // The author can sell without being listed.
            Assert.True(Permissions.CanSell(Permissions.AuthorSteamId));
        }

        [Fact]
        public void RefundIsValueTimesPercentDownToHundredsAtLeastOneHundred()
        {
            // Value 3: 3000 × 0.8 = 2400. Value 0 gives 0, which is raised to the $100 minimum.
            Assert.Equal(2400, SellService.RefundDollars(3));
            Assert.Equal(100, SellService.RefundDollars(0));
            Do("config RefundPercent 0.75");
            // 7000 × 0.75 = 5250, rounded down to 5200.
            Assert.Equal(5200, SellService.RefundDollars(7));
            Do("config RefundPercent 1.5");
            // 150% pays only the full 3000, so the refund percent is capped at 1.
            Assert.Equal(3000, SellService.RefundDollars(3));
            Do("config RefundPercent 0");
            // A zero percent gives 0 for any value, which the minimum lifts to 100.
            Assert.Equal(100, SellService.RefundDollars(9));
        }

        [Fact]
        public void LobbySalesNeedTheSetting()
        {
            // The short waits give the held-item hint time to refresh after the setting or the run
            // type changes.
            Assert.Contains("cannot sell: Only in normal levels (not shop/lobby/tutorial)", Do("run lobby", "hold 1"));
            Assert.Contains("Press X to sell · $2400", Do("config AllowLobbySell true", "wait 0.3"));
            Assert.Contains("cannot sell: Only in normal levels", Do("run shop", "wait 0.3"));
        }

        [Fact]
        public void OnlineHostPaysARoomBagReleasesAndRemovesTheItem()
        {
            var grabber = Host.Local.GetComponent<PhysGrabber>();
            // The bag prefab is registered only under "Bags/Surplus", so the Instantiate RPC below
            // must use the key the pool actually holds.
            var pool = ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache;
            pool["Bags/Surplus"] = AssetManager.instance.surplusValuableSmall;
            pool.Remove("Valuables/Valuable Surplus Small");
            Do("host", "hold 1", "key X");
            Assert.Contains(PhotonServer.Outbox, s => s.Rpc == "Instantiate" && ((object[])s.Content)[0].Equals("Bags/Surplus"));
            Assert.Contains(PhotonServer.Outbox, s => s.Rpc == "ReleaseObjectRPC" && s.Target == "All");
            Assert.Equal(new[] { 2400 }, Host.Bags());
            Assert.Null(grabber.grabbedPhysGrabObject);
            Assert.False(Host.Items[0]);
            Assert.False(StatsManager.instance.item.ContainsKey("Cart/1"));
            // Selling removes the item's stats entry and brings the Cart purchase count back to 0.
            Assert.Equal(0, StatsManager.instance.itemsPurchased["Cart"]);
        }

        [Fact]
        public void UnpooledBagComesFromResourcesElseTheRefundGoesToTheRunMoney()
        {
            ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache.Clear();
            // With an empty pool and no Resources entry, no bag is spawned and the refund is added
            // to the run money instead.
            Do("host", "hold 2", "key X");
            Assert.Empty(Host.Bags());
            Assert.Equal(16, SemiFunc.StatGetRunCurrency());
            // The Resources entry is enough for the next sale to spawn a bag.
            Resources.Assets["Valuables/Valuable Surplus Small"] = AssetManager.instance.surplusValuableSmall;
            Do("hold 3", "key X");
            Assert.Equal(new[] { 800 }, Host.Bags());
            // With no surplus prefab at all, even a singleplayer sale pays into the run money.
            AssetManager.instance.surplusValuableSmall = null;
            Do("single", "hold 1", "key X");
            Assert.Equal(18, SemiFunc.StatGetRunCurrency());
        }

        [Fact]
        public void HostAnswersHelloAndSellAndPushesAuth()
        {
            Do("host", $"join 2 Ann {Ann} in", "recv 2 190 b:1 0.2.0");
            // The 191 reply echoes the hello's (byte)1 and version, with false flags because actor
            // 2 is not yet authorized.
            Assert.Equal(new object[] { (byte)1, false, false, "0.2.0" }, Sent(191, 2));
            Do("recv 2 192 Cart/1 5");
            Assert.Equal(new object[] { 5, 0, "not_authorized" }, Sent(193, 2));
            Plugin.Net.ToggleWhitelist(Ann);
            Assert.Equal(new object[] { true }, Sent(194, 2));
            Do("recv 2 192 Cart/1 6");
            Assert.Equal(new object[] { 6, 2400, null }, Sent(193, 2));
            Assert.Equal(new[] { 2400 }, Host.Bags());
            Do("recv 2 192 Cart/1 7");
            // The item was already sold by request 6, so it is not found.
            Assert.Equal(new object[] { 7, 0, "not_found" }, Sent(193, 2));
            Do("recv 4 192 Drone/2 8");
            // Actor 4 never joined, so there is no seller to pay.
            Assert.Equal(new object[] { 8, 0, "no_seller" }, Sent(193, 4));
        }

        [Fact]
        public void ClientSaysHelloSellsThroughTheHostAndFollowsAuth()
        {
            Do("client", "wait 2.1");
            // Within 2.1 seconds and with no reply, the client sends its hello twice.
            Assert.Equal(2, PhotonServer.Outbox.Count(s => s.Code == 190 && s.Actor == 1));
            Assert.Equal(new object[] { (byte)1, "0.2.0" }, Sent(190, 1));
            Assert.Contains("CLIENT MODE · AUTHORIZED", Do("recv 1 191 b:1 true false 0.2.0"));
            Assert.Contains("Sell request sent to the host...", Do("hold 1", "key X"));
            Assert.Equal(new object[] { "Cart/1", 1 }, Sent(192, 1));
            Assert.Contains("Host sold it for $2400", Do("recv 1 193 1 2400"));
            // A 193 reply with the not_registered reason is shown as a missing purchase record.
            Assert.Contains("No purchase record for this item", Do("recv 1 193 2 0 not_registered"));
            Assert.Contains("CLIENT MODE · NOT AUTHORIZED", Do("recv 1 194 false"));
            Assert.Contains("Not authorized. Ask the host for permission.", Do("key X"));
            // A host reply with b:2 and version 0.3.0 disables the mod and closes the open panel.
            string screen = Do("recv 1 194 true", "key BackQuote", "recv 1 191 b:2 true false 0.3.0");
            Assert.Contains("Host has no BriraRex — disabled", screen);
            Assert.False(PanelOpen);
            Assert.Contains("Host has no BriraRex — the mod is disabled", Do("key BackQuote"));
            Assert.Contains("HOST MODE", Do("master 2"));
        }

        [Fact]
        public void LanguageFollowsSettingThenGameLocaleThenSystem()
        {
            Assert.Contains("主机模式 · 单人", Do("config Language Chinese"));
            Assert.Contains("HOST · SINGLEPLAYER", Do("config Language Auto"));
            Assert.Contains("主机模式 · 单人", Do("locale zh-Hans"));
            Assert.Contains("HOST · SINGLEPLAYER", Do("locale en"));
            // The system language applies only when the game locale is none, so this wait still
            // shows English.
            Application.systemLanguage = SystemLanguage.ChineseSimplified;
            Assert.Contains("HOST · SINGLEPLAYER", Do("wait 0.1"));
            Assert.Contains("主机模式 · 单人", Do("locale none"));
            Assert.Contains("HOST · SINGLEPLAYER", Do("config Language English"));
        }

        [Fact]
        public void ConfigLabelsAreTranslatedAndResetOnLanguageChange()
        {
            Assert.Contains("label: Refund Percent", Host.Run("label Refund Percent"));
            Assert.Contains("label: 回收比例", Host.Run("config Language Chinese"));
            Assert.Contains("label: 允许出售的 SteamID64，用逗号分隔。", Host.Run("label SteamID64s allowed to sell, joined by commas."));
            Assert.Contains("label: SteamID64s allowed to sell, joined by commas.", Host.Run("config Language English"));
            Assert.Contains("label: SteamID64s allowed to sell, joined by commas.", Host.Run("label 允许出售的 SteamID64，用逗号分隔。"));
            Assert.Contains("label: Sell it", Host.Run("label Sell it"));
            // A uGUI Text created after load is still translated by the setter patch once the
            // language is Chinese.
            var ugui = new GameObject("Menu", typeof(UnityEngine.UI.Text)).GetComponent<UnityEngine.UI.Text>();
            Do("config Language Chinese");
            ugui.text = "Panel Key";
            Assert.Equal("面板按键", ugui.text);
        }

        [Fact]
        public void AuthorNameIsGoldInRichTextDuringALevel()
        {
            // Gold highlighting applies only inside a level, for both the text setter and SetText;
            // in the lobby the text is left as set.
            var text = new GameObject("Chat", typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>();
            Do($"join 3 Telv {Permissions.AuthorSteamId} in", "wait 5");
            text.text = "Telv: hi";
            Assert.Equal("<color=#FFD700>Telv</color>: hi", text.text);
            text.SetText("hi Telv");
            Assert.Equal("hi <color=#FFD700>Telv</color>", text.text);
            Do("run lobby");
            text.text = "Telv: hi";
            Assert.Equal("Telv: hi", text.text);
        }

        [Fact]
        public void KeysRebindAtOnceAndBadValuesFallBack()
        {
            // After rebinding, the old BackQuote key no longer opens the panel.
            Do("config PanelKey F8", "key BackQuote");
            Assert.False(PanelOpen);
            Do("key F8");
            Assert.True(PanelOpen);
            // SellKey "q" is accepted in lowercase and fires on KeyCode.Q, not on the old X.
            Do("key F8", "config SellKey q", "hold 1", "key X");
            Assert.Empty(Host.Bags());
            Do("key Q");
            Assert.Equal(new[] { 2400 }, Host.Bags());
            // An unparsable key is logged and falls back to the backquote.
            string log = Log(() => Do("config PanelKey ??"));
            Assert.Contains("PanelKey 无法解析：??，回退到 `", log);
            Do("key BackQuote");
            Assert.True(PanelOpen);
        }

        [Fact]
        public void DebugLinesOnlyWhenEnabled()
        {
            // Debug logging is off by default, so no debug line appears until General.Debug is
            // set.
            Assert.DoesNotContain("进入房间", Log(() => Do("host")));
            Assert.Contains("进入房间", Log(() => Do("config Debug true", "single", "host")));
        }
    }
}
