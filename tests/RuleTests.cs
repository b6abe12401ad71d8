/*
 * Exercises the sell rules and their helpers against a simulated level built by the LevelTest
 * fixture. Each test changes one piece of state, then checks what SellService.Validate, GameRefs,
 * Keys, Permissions or the network mode return, or the text that Do returns after running scripted
 * commands such as wait, client, recv, join and master. Some tests change shared static state,
 * such as the item blacklist, runState or the stats records, so they reset it through NewLevel or
 * a finally block.
 */
using System;
using System.Linq;
using BriraRex.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace BriraRex.Tests
{
    /// <summary>
    /// Host, Do, PhotonServer and the Ann id all come from the LevelTest base, so each test starts
    /// from that fixture's host, items and avatars.
    /// </summary>
    public class RuleTests : LevelTest
    {
        [Fact]
        public void ValidateReturnsEachErrorCodeInOrderAndTheResultShowsItsText()
        {
            // Each case holds the expected code, the panel text for that code, and a setup that
            // breaks one rule and returns the item to check. The list follows Validate's order:
            // every setup leaves the other rules passing, so only the broken rule's code can
            // appear. Items[4] is a shop display item and Items[3] sits outside the truck.
            var cases = new (string code, string text, Func<ItemAttributes> setup)[]
            {
                ("shop_item", "Shop display items cannot be sold", () => Host.Items[4]),
                ("no_item_asset", "Item asset missing", () => { Host.Items[0].item = null; return Host.Items[0]; }),
                ("not_purchased", "This is not a purchased item", () => { Host.Items[0].instanceName = "Cart"; return Host.Items[0]; }),
                ("not_registered", "No purchase record for this item", () => { StatsManager.instance.item.Clear(); return Host.Items[0]; }),
                ("not_in_level", "Only in normal levels", () => { SemiFunc.runState = "shop"; return Host.Items[0]; }),
                ("item_not_in_truck", "The item must be inside the truck", () => Host.Items[3]),
                ("player_not_in_truck", "You must stand inside the truck", () => { Host.Local.RoomVolumeCheck.CurrentRooms.Clear(); return Host.Items[0]; }),
                ("grabbed_by_other", "Another player is holding it", () =>
                {
                    // Adds a second avatar, then puts its grabber on the item's grab list so
                    // someone other than the seller is holding it.
                    var other = Host.AddAvatar(PhotonServer.AddPlayer(2, "Ann"), "Ann", Ann, true);
                    Host.Items[0].GetComponent<PhysGrabObject>().playerGrabbing.Add(other.GetComponent<PhysGrabber>());
                    return Host.Items[0];
                }),
            };
            foreach (var (code, text, setup) in cases)
            {
                // A fresh level before each case keeps one setup's change from reaching the next
                // case.
                Host.NewLevel();
                var item = setup();
                Assert.Equal(code, SellService.Validate(item, Host.Local));
                // Feeds the code to the panel as a sell result; the short wait lets the message
                // appear in the text that Do returns.
                Plugin.Panel.OnSellResult(1, 0, code);
                Assert.Contains(text, Do("wait 0.1"));
            }
            // A null item is rejected. A null seller passes, even though the last case left
            // another player holding Items[0], so seller-based checks need a seller.
            Assert.Equal("no_item", SellService.Validate(null, Host.Local));
            Assert.Null(SellService.Validate(Host.Items[0], null));
        }

        [Fact]
        public void ItemBlacklistBindsOtherSellersButNotTheHostOrAuthor()
        {
            var cart = Host.Items[0];
            var ann = Host.AddAvatar(PhotonServer.AddPlayer(2, "Ann"), "Ann", Ann, true);
            var author = Host.AddAvatar(PhotonServer.AddPlayer(3, "Telv"), "Telv", Permissions.AuthorSteamId, true);
            // The finally block clears the blacklist entry again, so this change cannot leak into
            // other tests.
            Permissions.SetItemBlacklisted(cart.item, true);
            try
            {
                Assert.Equal("item_blacklisted", SellService.Validate(cart, ann));
                // While this side is host, the blacklist binds only other sellers: the author, the
                // local host and a null seller are exempt.
                Assert.Null(SellService.Validate(cart, author));
                Assert.Null(SellService.Validate(cart, Host.Local));
                Assert.Null(SellService.Validate(cart, null));
                // Once in client mode, the same item is refused even for the local player and for
                // a null seller.
                Do("client");
                Assert.Equal("item_blacklisted", SellService.Validate(cart, Host.Local));
                Assert.Equal("item_blacklisted", SellService.Validate(cart, null));
            }
            finally { Permissions.SetItemBlacklisted(cart.item, false); }
        }

        [Fact]
        public void ItemsWithoutRoomsCountWithin4mOfASellerInTheTruckAndNamesFallBack()
        {
            var near = Host.AddItem("Near", 1, 6, Host.Truck, false);
            // With its rooms cleared, the item can only count as in the truck through the distance
            // check against the seller.
            near.GetComponent<RoomVolumeCheck>().CurrentRooms.Clear();
            // 3.9 m passes and 4.1 m fails, which brackets the 4 m limit.
            near.transform.position = Host.Local.transform.position + new Vector3(3.9f, 0f, 0f);
            Assert.True(GameRefs.ItemInTruck(near, Host.Local));
            near.transform.position = Host.Local.transform.position + new Vector3(4.1f, 0f, 0f);
            Assert.False(GameRefs.ItemInTruck(near, Host.Local));
            near.transform.position = Host.Local.transform.position;
            Assert.False(GameRefs.ItemInTruck(near, null));
            // Items[3] is outside the truck and stays false.
            Assert.False(GameRefs.ItemInTruck(Host.Items[3], Host.Local));
            near.cachedItemName = "A very long cached item name indeed";
            // The list shown by the BackQuote key cuts a cached name to its first 25 characters
            // and adds an ellipsis.
            Assert.Contains("A very long cached item n…", Do("key BackQuote"));
            near.cachedItemName = null;
            // Without a cached name, the item asset's name is used; without that, the GameObject's
            // name; GetValue(null) gives 1.
            Assert.Equal("Near", GameRefs.DisplayName(near));
            near.item.itemName = null;
            near.gameObject.name = "Near object";
            Assert.Equal("Near object", GameRefs.DisplayName(near));
            Assert.Equal(1, GameRefs.GetValue(null));
        }

        [Fact]
        public void KeysParseAliasesNamesCaseLettersDigitsAndFallBack()
        {
            // Every alias, including one padded with spaces, maps to BackQuote and sets ok.
            foreach (string alias in new[] { "~", "`", "·", "BackQuote", " ` " })
            {
                Assert.Equal(KeyCode.BackQuote, Keys.Parse(alias, KeyCode.X, out bool ok));
                Assert.True(ok);
            }
            Assert.Equal(KeyCode.F8, Keys.Parse("f8", KeyCode.X, out _));
            Assert.Equal(KeyCode.Tab, Keys.Parse("TAB", KeyCode.X, out _));
            Assert.Equal(KeyCode.Q, Keys.Parse("q", KeyCode.X, out _));
            // A single digit maps to the matching AlphaN key rather than a keypad key.
            Assert.Equal(KeyCode.Alpha7, Keys.Parse("7", KeyCode.X, out bool digit));
            Assert.True(digit);
            // Null, blank, unknown and two-letter input all return the given fallback and clear
            // ok.
            foreach (string bad in new[] { null, "", "  ", "??", "F99", "ab" })
            {
                Assert.Equal(KeyCode.X, Keys.Parse(bad, KeyCode.X, out bool ok));
                Assert.False(ok);
            }
        }

        [Fact]
        public void AuthorTagWrapsOnlyWholeNamesInRichLevelTextAndNeverTwice()
        {
            // The author joins and the wait gives the tagging time to learn that player's name.
            Do($"join 3 Ann {Permissions.AuthorSteamId} in", "wait 5");
            var text = new GameObject("Chat", typeof(TMPro.TextMeshPro)).GetComponent<TMPro.TextMeshPro>();
            // Only whole names are wrapped: brackets and punctuation count as boundaries, while
            // Anna, x_Ann, Ann2 and AnnAnn do not. Text that already holds the tag is left alone
            // entirely.
            foreach (var (given, shown) in new[]
            {
                ("Ann!", "<color=#FFD700>Ann</color>!"),
                ("[Ann] and Ann", "[<color=#FFD700>Ann</color>] and <color=#FFD700>Ann</color>"),
                ("Anna x_Ann Ann2", "Anna x_Ann Ann2"),
                ("AnnAnn Ann", "AnnAnn <color=#FFD700>Ann</color>"),
                ("<color=#FFD700>Ann</color> Ann", "<color=#FFD700>Ann</color> Ann"),
            })
            {
                text.text = given;
                Assert.Equal(shown, text.text);
            }
            text.text = "Ann";
            // Writing the wrapped text back does not wrap it a second time.
            text.text = text.text;
            Assert.Equal("<color=#FFD700>Ann</color>", text.text);
            // With rich text off, and inside an input field, the name stays plain.
            text.richText = false;
            text.text = "Ann";
            Assert.Equal("Ann", text.text);
            var field = new GameObject("Input", typeof(TMPro.TMP_InputField));
            var inField = new GameObject("Text", typeof(TMPro.TextMeshProUGUI));
            inField.transform.SetParent(field.transform);
            inField.GetComponent<TMPro.TextMeshProUGUI>().text = "Ann";
            Assert.Equal("Ann", inField.GetComponent<TMPro.TextMeshProUGUI>().text);
            // Once the author leaves the player list and the wait passes, the name is no longer
            // tagged.
            GameDirector.instance.PlayerList.RemoveAll(p => p.steamID == Permissions.AuthorSteamId);
            Do("wait 5");
            text.richText = true;
            text.text = "Ann";
            Assert.Equal("Ann", text.text);
        }

        [Fact]
        public void ClientModeFollowsStateMismatchSilenceAndMasterSwitch()
        {
            // A client starts as Unavailable and, after 3.5 s without word from the host, settles
            // on ClientVanilla.
            Do("client");
            Assert.Equal(NetMode.Unavailable, Plugin.Net.Mode);
            Do("wait 3.5");
            Assert.Equal(NetMode.ClientVanilla, Plugin.Net.Mode);
            // An event with code 191 from actor 1 switches to ClientModded. Its false flag keeps
            // the client unauthorized, and the same message from actor 3 does not change that.
            Assert.Contains("Host BriraRex found — enabled", Do("recv 1 191 b:1 false false 0.2.0"));
            Assert.Equal(NetMode.ClientModded, Plugin.Net.Mode);
            Assert.False(Plugin.Net.Authorized);
            Do("recv 3 191 b:1 true false 0.2.0");
            Assert.False(Plugin.Net.Authorized);
            // Five seconds of silence keep the modded mode; one more second falls back to vanilla.
            Do("wait 5");
            Assert.Equal(NetMode.ClientModded, Plugin.Net.Mode);
            Do("wait 1");
            Assert.Equal(NetMode.ClientVanilla, Plugin.Net.Mode);
            // A valid message followed by one whose first field differs leaves the client vanilla
            // and unauthorized.
            Do("recv 1 191 b:1 true false 0.2.0", "recv 1 191 b:9 true false 0.2.0");
            Assert.Equal(NetMode.ClientVanilla, Plugin.Net.Mode);
            Assert.False(Plugin.Net.Authorized);
            // A master switch resets the mode to Unavailable. After the wait, an event with code
            // 190 addressed to the new master appears in the outbox.
            Do("recv 1 191 b:1 true false 0.2.0", "join 3 Bo 76561198000000003 in", "master 3");
            Assert.Equal(NetMode.Unavailable, Plugin.Net.Mode);
            Do("wait 3.5");
            Assert.Equal(NetMode.ClientVanilla, Plugin.Net.Mode);
            Assert.Contains(PhotonServer.Outbox, s => s.Code == 190 && s.Actor == 3);
            // When actor 2 becomes master, the local side takes the Host mode.
            Do("master 2");
            Assert.Equal(NetMode.Host, Plugin.Net.Mode);
        }

        [Fact]
        public void PermissionListsDropWhitelistOnBanSkipTheAuthorAndShowEachIdOnce()
        {
            Do("host", $"join 2 Ann {Ann} in");
            Plugin.Net.AddPermission(Ann, true);
            // Blacklisting empties the whitelist entry, and un-blacklisting does not restore it,
            // so the id still cannot sell.
            Plugin.Net.ToggleBlacklist(Ann);
            Assert.Equal("", Plugin.WhitelistSteamIds.Value);
            Assert.Equal(Ann, Plugin.BlacklistSteamIds.Value);
            Plugin.Net.ToggleBlacklist(Ann);
            Assert.False(Permissions.CanSell(Ann));
            Plugin.Net.AddPermission(Ann, false);
            Plugin.Net.AddPermission(Ann, true);
            Assert.Equal((Ann, ""), (Plugin.WhitelistSteamIds.Value, Plugin.BlacklistSteamIds.Value));
            // Every list operation ignores the author's id.
            Plugin.Net.AddPermission(Permissions.AuthorSteamId, false);
            Plugin.Net.ToggleWhitelist(Permissions.AuthorSteamId);
            Plugin.Net.ToggleBlacklist(Permissions.AuthorSteamId);
            Assert.DoesNotContain(Permissions.AuthorSteamId, Plugin.WhitelistSteamIds.Value + Plugin.BlacklistSteamIds.Value);
            Do($"config WhitelistSteamIds {Ann},{Permissions.AuthorSteamId},777777,777777", "config BlacklistSteamIds 777777");
            var entries = Plugin.Net.HostPermissionEntries();
            // The host comes first, then each id once. The author is dropped, and 777777, set in
            // both lists, shows as blocked, offline and unauthorized.
            Assert.Equal(new[] { Host.LocalSteamId, Ann, "777777" }, entries.Select(e => e.SteamId));
            Assert.True(entries[2].Blocked && !entries[2].Online && !entries[2].Authorized);
        }
    }
}
