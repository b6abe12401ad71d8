// Stand-in for the game's own assembly (Assembly-CSharp.dll): plain versions of the game types
// the plug-in touches, each working from its own state, which the host (example/) sets up. Only
// the members that the plug-in, the example and the tests call.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public int value;
    public bool shopItem;
    public string instanceName;
    public string cachedItemName;
}

public class ValuableObject : MonoBehaviour
{
    public int dollarValueOverride;
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string steamID;
    public string playerName;
    public PhotonView photonView;
    public RoomVolumeCheck RoomVolumeCheck;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    void Awake() => instance = this;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// <summary>0 single player, 1 multiplayer.</summary>
    public int gameMode;
    void Awake() => instance = this;
}

/// <summary>Purchased items by instance name ("Name/n"), the broadcast purchase counts, and run stats.</summary>
public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, string> item = new Dictionary<string, string>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> runStats = new Dictionary<string, int> { ["currency"] = 0 };
    void Awake() => instance = this;

    public void ItemRemove(string instanceName) => item.Remove(instanceName);
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    void Awake() => instance = this;

    /// <summary>Sets a stat for every peer; here, the stats of this one.</summary>
    public void UpdateStat(string dictionaryName, string key, int value)
    {
        if (dictionaryName == "itemsPurchased") StatsManager.instance.itemsPurchased[key] = value;
    }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject surplusValuableSmall;
    void Awake() => instance = this;
}

public class PhysGrabber : MonoBehaviour
{
    public PhotonView photonView;
    public PhysGrabObject grabbedPhysGrabObject;

    public void ReleaseObject(int viewID, float disableTimer = 0.1f)
    {
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbedPhysGrabObject = null;
    }

    public void ReleaseObjectRPC(bool physGrabEnded, float disableTimer, int releaseObjectViewID, int playerPhotonViewID) => ReleaseObject(releaseObjectViewID, disableTimer);
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    public void DestroyPhysGrabObject() => Destroy(gameObject);
}

public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    public float unlockTimer;
    void Awake() => instance = this;
    public void Unlock(float time) => unlockTimer = time;
}

public enum InputKey { Jump, Crouch, Sprint, Interact, Grab, Rotate, Inventory1, Inventory2, Inventory3, Map, Menu, Chat, View, Tumble }

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public readonly Dictionary<InputKey, float> disabledUntil = new Dictionary<InputKey, float>();
    void Awake() => instance = this;

    public void DisableControlsSpecific(float time, List<InputKey> keys)
    {
        foreach (var key in keys) disabledUntil[key] = Time.unscaledTime + time;
    }

    public bool KeyDisabled(InputKey key) => disabledUntil.TryGetValue(key, out var until) && Time.unscaledTime < until;
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MonoBehaviour currentMenuPage;
    void Awake() => instance = this;
}

public static class SemiFunc
{
    /// <summary>"level", "lobby", "shop" or "menu".</summary>
    public static string runState = "menu";
    public static bool textInputActive;

    public static bool RunIsLevel() => runState == "level";
    public static bool RunIsLobby() => runState == "lobby";
    public static bool RunIsShop() => runState == "shop";
    public static bool IsMultiplayer() => GameManager.instance != null && GameManager.instance.gameMode == 1;
    public static bool NoTextInputsActive() => !textInputActive;

    /// <summary>Purchased items of that name still on record.</summary>
    public static int StatGetItemsPurchased(string itemName)
    {
        int n = 0;
        foreach (var key in StatsManager.instance.item.Keys) if (key.StartsWith(itemName + "/")) n++;
        return n;
    }

    public static int StatGetRunCurrency() => StatsManager.instance.runStats["currency"];
    public static void StatSetRunCurrency(int value) => StatsManager.instance.runStats["currency"] = value;
}

/// <summary>The game's language: ActiveLocale.LocaleReference.Identifier.Code, or no locale.</summary>
public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public Locale ActiveLocale { get; set; }
    void Awake() => instance = this;

    public class Locale
    {
        public Locale(string code) { LocaleReference = new Reference { Identifier = new LocaleIdentifier { Code = code } }; }
        public Reference LocaleReference { get; }
    }

    public class Reference
    {
        public LocaleIdentifier Identifier { get; set; }
    }

    public class LocaleIdentifier
    {
        public string Code { get; set; }
    }
}

namespace Platforms
{
    public class PlatformManager : MonoBehaviour
    {
        public static PlatformManager instance;
        public string userId;
        void Awake() => instance = this;
        public string GetPlatformUserId() => userId;
    }
}
