/*
 * Drives the plug-in without the game. Start puts one Plugin on a persistent object. NewLevel
 * resets Photon, the config and the scene, then builds the managers, a truck, a hallway, the local
 * avatar, five items and the money-bag prefab. Run turns one text command into input, network or
 * state changes, steps eight 0.05 s frames, and reports the label, the texts under every Canvas
 * and, when it changed, the money line. The static properties and _lastMoney carry over between
 * calls, so NewLevel must run before the first Run of a level, because Run reads Local, Items and
 * Truck.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BriraRex;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace BriraRex.Example
{
    /// <summary>
    /// Plays the host's part: loads the plug-in as BepInEx would, builds a level as the game would,
    /// runs frames and input as Unity would, and reads the screen back as text.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Given to both PlatformManager.userId and the local avatar's steamID, so the two agree.
        /// It differs from Permissions.AuthorSteamId, so IsAuthorSteam is false for it and CanSell
        /// on it needs the whitelist.
        /// </summary>
        public const string LocalSteamId = "76561198000000001";
        public static Plugin Plugin { get; private set; }
        public static PlayerAvatar Local { get; private set; }
        public static RoomVolume Truck { get; private set; }
        /// <summary>Items 1-3 in the truck, 4 outside it, 5 a shop item.</summary>
        public static List<ItemAttributes> Items { get; } = new List<ItemAttributes>();
        public static RoomVolume Hallway { get; private set; }
        /// <summary>
        /// Created by the first "label" command; while the object exists, every Run output begins
        /// with "label: " and its text.
        /// </summary>
        static TMPro.TextMeshProUGUI _label;
        /// <summary>
        /// Last money line printed. Run adds the line only when it differs, and NewLevel sets this
        /// to null so the first Run of a level always prints it.
        /// </summary>
        static string _lastMoney;

        /// <summary>Like BepInEx: one GameObject carrying the plug-in, once per process.</summary>
        public static void Start()
        {
            // Later calls return here, so NewLevel can call Start every time and the plug-in is
            // created once per process.
            if (Plugin != null) return;
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            Plugin = loader.AddComponent<Plugin>();
        }

        /// <summary>Like the game: a fresh level, single player, with the config at its defaults.</summary>
        public static void NewLevel()
        {
            Start();
            // Leaving the level first lets the plug-in close its panel, as at a scene change.
            SemiFunc.runState = "menu";
            Frames(1);
            // Leaving raises OnLeftRoom on the callbacks, and clearing the outbox makes "sent"
            // show only what the new level sends.
            if (PhotonNetwork.InRoom) PhotonServer.Leave();
            PhotonServer.Outbox.Clear();
            PhotonNetwork.OfflineMode = false;
            // Puts every entry back to its default. Through BoxedValue an entry raises
            // SettingChanged only if its value really changes; for example, Language going from
            // English back to Auto reruns ConfigLabels.RefreshAll.
            foreach (ConfigEntryBase entry in Plugin.Config.Entries) entry.BoxedValue = entry.DefaultValue;
            Engine.LoadScene();
            ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache.Clear();
            // With the pool cache cleared above, this and Items.Clear drop what the last level
            // registered, so Items starts empty and its indices match the slots added below.
            Resources.Assets.Clear();
            Items.Clear();
            SemiFunc.runState = "level";
            SemiFunc.textInputActive = false;
            Application.systemLanguage = SystemLanguage.English;

            // Each manager sets its static instance in Awake, which Unity runs while the component
            // is added, so the next lines can use StatsManager.instance and the others at once.
            _ = new GameObject("Managers", typeof(GameDirector), typeof(GameManager), typeof(StatsManager), typeof(PunManager),
                typeof(AssetManager), typeof(CursorManager), typeof(InputManager), typeof(MenuManager), typeof(LocalizationManager), typeof(Platforms.PlatformManager));
            Platforms.PlatformManager.instance.userId = LocalSteamId;
            StatsManager.instance.runStats["currency"] = 10;
            Truck = new GameObject("Truck", typeof(RoomVolume)).GetComponent<RoomVolume>();
            Truck.Truck = true;
            Hallway = new GameObject("Hallway", typeof(RoomVolume)).GetComponent<RoomVolume>();

            // The local avatar starts in the truck, owned by the local Photon player, so its view
            // id is 1000 while that player is actor 1.
            Local = AddAvatar(PhotonNetwork.LocalPlayer, "Rex", LocalSteamId, true);
            PlayerAvatar.instance = Local;

            // Slots run 1 to 5 in order, so Items[slot - 1] is that item and "hold 2" grabs the
            // Drone. Each item gets x = slot, view id 100 + slot and instance name "Name/slot",
            // e.g. "Cart/1".
            AddItem("Cart", 3, 1, Truck, false);
            AddItem("Drone", 7, 2, Truck, false);
            AddItem("Grenade", 1, 3, Truck, false);
            AddItem("Tracker", 2, 4, Hallway, false);
            AddItem("Orb", 4, 5, Truck, true);

            // The small surplus bag is registered with AssetManager and in the pool cache under
            // "Valuables/Valuable Surplus Small", the key that InstantiateRoomObject looks up
            // first.
            var bag = new GameObject("Valuable Surplus Small", typeof(ValuableObject), typeof(Rigidbody));
            Engine.MakeAsset(bag);
            AssetManager.instance.surplusValuableSmall = bag;
            ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache["Valuables/" + bag.name] = bag;
            _lastMoney = null;
            Wait(3.5f);
        }

        public static ItemAttributes AddItem(string name, int value, int slot, RoomVolume room, bool shop)
        {
            var go = new GameObject(name, typeof(ItemAttributes), typeof(PhysGrabObject), typeof(PhotonView), typeof(RoomVolumeCheck));
            go.transform.position = new Vector3(slot, 0f, 0f);
            // Item view ids 101-105 stay apart from avatar ids, which are actor numbers times
            // 1000.
            go.GetComponent<PhotonView>().ViewID = 100 + slot;
            go.GetComponent<RoomVolumeCheck>().CurrentRooms.Add(room);
            var attr = go.GetComponent<ItemAttributes>();
            attr.item = new Item { name = "Item " + name, itemName = name };
            attr.value = value;
            attr.shopItem = shop;
            attr.instanceName = name + "/" + slot;
            // Only bought items go on record: the instance name maps to the item name, and the
            // purchase count is recounted from keys starting with "Name/", so one Cart gives
            // itemsPurchased["Cart"] = 1. Shop items stay out of both.
            if (!shop)
            {
                StatsManager.instance.item[attr.instanceName] = name;
                StatsManager.instance.itemsPurchased[name] = SemiFunc.StatGetItemsPurchased(name);
            }
            Items.Add(attr);
            return attr;
        }

        /// <summary>A player's avatar, in or out of the truck.</summary>
        public static PlayerAvatar AddAvatar(Photon.Realtime.Player owner, string name, string steamId, bool inTruck)
        {
            var go = new GameObject("Player " + name, typeof(PlayerAvatar), typeof(PhotonView), typeof(RoomVolumeCheck), typeof(PhysGrabber));
            var avatar = go.GetComponent<PlayerAvatar>();
            avatar.steamID = steamId;
            avatar.playerName = name;
            avatar.photonView = go.GetComponent<PhotonView>();
            avatar.photonView.Owner = owner;
            // Actor 2 gives view id 2000; the grabber below shares this view.
            avatar.photonView.ViewID = owner.ActorNumber * 1000;
            go.GetComponent<PhysGrabber>().photonView = avatar.photonView;
            avatar.RoomVolumeCheck = go.GetComponent<RoomVolumeCheck>();
            if (inTruck) avatar.RoomVolumeCheck.CurrentRooms.Add(Truck);
            GameDirector.instance.PlayerList.Add(avatar);
            return avatar;
        }

        /// <summary>A few frames after each command: 0.4 s, long enough for the hint and the panel to refresh.</summary>
        public static void Frames(int count = 8)
        {
            for (int i = 0; i < count; i++) Engine.Frame(0.05f);
        }

        public static void Wait(float seconds)
        {
            // Steps until the summed time reaches seconds, so partial steps round up: Wait(0.12)
            // runs three frames, at t = 0, 0.05 and 0.1. Float rounding can add one frame to
            // longer waits.
            for (float t = 0f; t < seconds; t += 0.05f) Engine.Frame(0.05f);
        }

        /// <summary>Runs one command line, then a few frames; returns what it printed.</summary>
        public static List<string> Run(string line)
        {
            var output = new List<string>();
            // Words are split on spaces with blanks dropped; rest is the trimmed text after the
            // first word, e.g. "config RefundPercent 0.5" gives rest "RefundPercent 0.5".
            string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return output;
            string rest = line.Trim().Substring(parts[0].Length).Trim();
            switch (parts[0])
            {
                // Key names match case-insensitively ("key f1" presses F1); an unknown name makes
                // Enum.Parse throw.
                case "key": Input.Press(Enum.Parse<KeyCode>(rest, true)); break;
                // The two-character escapes \n and \b become a newline and a backspace, so a typed
                // line can submit or erase.
                case "type": Input.Type(rest.Replace("\\n", "\n").Replace("\\b", "\b")); break;
                case "click":
                    if (!Click(rest)) output.Add("no visible button: " + rest);
                    break;
                case "rclick": Input.Press(KeyCode.Mouse1); break;
                // The number is a 1-based index into Items; 0 or more than the item count throws.
                case "hold": Hold(Items[int.Parse(rest) - 1]); break;
                case "drop": Drop(); break;
                case "out": Local.RoomVolumeCheck.CurrentRooms.Remove(Truck); break;
                case "in": if (!Local.RoomVolumeCheck.CurrentRooms.Contains(Truck)) Local.RoomVolumeCheck.CurrentRooms.Add(Truck); break;
                case "config":
                    // The entry is found by key alone, ignoring its section, and the text after
                    // the key is parsed by SetSerializedValue; First throws if no key matches.
                    Plugin.Config.Entries.First(e => e.Definition.Key == parts[1]).SetSerializedValue(rest.Substring(parts[1].Length).Trim());
                    break;
                case "run": SemiFunc.runState = rest; break;
                // "locale none" clears the locale; any other word becomes the locale code.
                case "locale": LocalizationManager.instance.ActiveLocale = rest == "none" ? null : new LocalizationManager.Locale(rest); break;
                case "label":
                    if (_label == null) _label = new GameObject("ConfigMenuLabel", typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>();
                    _label.text = rest;
                    break;
                // "single" leaves any room and sets gameMode 0; "host" joins as actor 1 and
                // master; "client" joins as actor 2, with actor 1 as master.
                case "single": SetRole(0, 0); break;
                case "host": SetRole(1, 1); break;
                case "client": SetRole(2, 1); break;
                case "join":
                    // "join 3 Ann <steamId>" adds actor 3 and an avatar in the truck; a fifth word
                    // "out" leaves the avatar outside.
                    var player = PhotonServer.AddPlayer(int.Parse(parts[1]), parts[2]);
                    AddAvatar(player, parts[2], parts[3], parts.Length < 5 || parts[4] != "out");
                    break;
                // "recv 2 7 b:1 5 true x" hands this peer event code 7 from actor 2, with content
                // [(byte)1, 5, true, "x"].
                case "recv": PhotonServer.Deliver(int.Parse(parts[1]), byte.Parse(parts[2]), parts.Skip(3).Select(Value).ToArray()); break;
                // Prints and empties the outbox, so each "sent" shows only what came since the
                // last one.
                case "sent":
                    output.AddRange(PhotonServer.Outbox.Select(s => "sent: " + s));
                    if (PhotonServer.Outbox.Count == 0) output.Add("sent: nothing");
                    PhotonServer.Outbox.Clear();
                    break;
                case "master": PhotonServer.SwitchMaster(int.Parse(rest)); break;
                case "wait": Wait(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                // Returns at once: no frames run and no screen is read.
                default: output.Add("unknown command: " + parts[0]); return output;
            }
            Frames();
            if (_label) output.Add("label: " + _label.text);
            // Overlay texts, one "| " line each, with line breaks flattened to spaces.
            output.AddRange(Screen().Select(t => "| " + t.Replace("\n", " ")));
            // Currency plus every bag value; currency 10 and one bag of 1500 give "money: 10k
            // bag: $1500".
            string money = "money: " + SemiFunc.StatGetRunCurrency() + "k" + string.Concat(Bags().Select(v => "  bag: $" + v));
            if (money != _lastMoney) output.Add(_lastMoney = money);
            return output;
        }

        /// <summary>
        /// "b:" forces a byte, because a plain number becomes an int; then true or false become a
        /// bool, and anything else stays a string.
        /// </summary>
        static object Value(string text)
        {
            if (text.StartsWith("b:")) return byte.Parse(text.Substring(2));
            if (int.TryParse(text, out int i)) return i;
            if (text == "true" || text == "false") return text == "true";
            return text;
        }

        static void SetRole(int localActor, int masterActor)
        {
            // Leaving first raises OnLeftRoom before any new join. gameMode is 1 for either
            // non-zero actor.
            if (PhotonNetwork.InRoom) PhotonServer.Leave();
            GameManager.instance.gameMode = localActor == 0 ? 0 : 1;
            if (localActor != 0) PhotonServer.Join(localActor, "Rex", masterActor);
            // Join makes a new LocalPlayer object, so the local view's owner is pointed at it
            // again; in single play it keeps the last LocalPlayer.
            Local.photonView.Owner = PhotonNetwork.LocalPlayer;
        }

        public static void Hold(ItemAttributes item)
        {
            // Drops first, so the local avatar holds at most one item and the old object's
            // playerGrabbing loses this grabber.
            Drop();
            var grabber = Local.GetComponent<PhysGrabber>();
            grabber.grabbedPhysGrabObject = item.GetComponent<PhysGrabObject>();
            grabber.grabbedPhysGrabObject.playerGrabbing.Add(grabber);
        }

        public static void Drop()
        {
            var grabber = Local.GetComponent<PhysGrabber>();
            // With nothing held, ReleaseObject only leaves grabbedPhysGrabObject null.
            grabber.ReleaseObject(0);
        }

        /// <summary>Values of the money bags in the scene.</summary>
        public static IEnumerable<int> Bags() => UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Select(v => v.dollarValueOverride);

        /// <summary>Every active, non-empty text on the overlay, in hierarchy order.</summary>
        public static List<string> Screen()
        {
            var texts = new List<string>();
            // Canvas order is unspecified (FindObjectsSortMode.None); only the texts under each
            // canvas follow hierarchy order.
            foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)) Collect(canvas.transform, texts);
            return texts;
        }

        static void Collect(Transform t, List<string> texts)
        {
            // An inactive object hides its whole subtree, because the recursion stops here.
            if (!t.gameObject.activeSelf) return;
            var text = t.GetComponent<Text>();
            if (text != null && text.text.Length > 0) texts.Add(text.text);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), texts);
        }

        /// <summary>Left-clicks the middle of the first visible button whose label contains the text.</summary>
        public static bool Click(string label)
        {
            foreach (var text in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
            {
                var button = text.transform.parent;
                // FindObjectsByType skips inactive objects, so only shown labels count. The label
                // must be the first child of an object named Btn or Close and must contain the
                // text. The first match wins, so "click Sell" also hits "Sell all".
                if (button == null || (button.name != "Btn" && button.name != "Close") || button.GetChild(0) != text.transform || !text.text.Contains(label)) continue;
                var corners = new Vector3[4];
                ((RectTransform)button).GetWorldCorners(corners);
                // Finds the middle of the button from its bottom-left (corners[0]) and top-right
                // (corners[2]) corners; (10, 20) and (110, 60) give (60, 40).
                Input.mousePosition = new Vector3((corners[0].x + corners[2].x) / 2f, (corners[0].y + corners[2].y) / 2f, 0f);
                Input.Press(KeyCode.Mouse0);
                return true;
            }
            return false;
        }
    }
}
