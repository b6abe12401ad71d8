/*
 * Decides each frame whether the game runs alone, as Photon master, or as a client whose host does
 * or does not run the same mod, and carries sell requests from clients to the master. Clients send
 * HELLO to the master every two seconds. The master answers with STATE, a protocol byte plus the
 * sender's permission. A client sends SELL, and the master checks permission, sells, and replies
 * with RESULT. Permission changes on the host are pushed as AUTH to the actors recorded from their
 * HELLO messages, and that record is cleared whenever the room or master changes.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BriraRex;

/// <summary>
/// 联机同步。权威在主机（photon master）：
///   客户端 → HELLO 申报自己有 mod；主机回 STATE（协议 + 是否授权）。
///   客户端 → SELL(instanceName, requestId)；主机校验授权后出售并回 RESULT。
///   AUTH：主机改动授权后把新权限推给对应客户端。
/// 所有线序数据均为基础类型，避免跨程序集类型依赖。
/// 模式判定：无房间/OfflineMode→Single；IsMasterClient→Host；否则
/// 收到 STATE→ClientModded，超时或版本不符→ClientVanilla。
/// </summary>
internal class SellNet : MonoBehaviourPunCallbacks, IOnEventCallback
{
    /// <summary>
    /// Compared with the first STATE field; any other value makes the client treat the host as
    /// unmodded.
    /// </summary>
    internal const byte ProtocolVersion = 1;

    /// <summary>
    /// Photon reserves event codes from 200 up, so these custom codes sit just below that range.
    /// </summary>
    private const byte EvHello  = 190;
    private const byte EvState  = 191;
    private const byte EvSell   = 192;
    private const byte EvResult = 193;
    private const byte EvAuth   = 194;

    internal NetMode Mode;
    internal bool Authorized;
    internal bool HostHasMod;
    internal string HostVersion = string.Empty;
    internal string LastResult = string.Empty;
    internal float LastResultAt;

    /// <summary>
    /// Actor number to Steam id, filled only by HandleHello, so only actors that sent HELLO receive
    /// AUTH pushes.
    /// </summary>
    private readonly Dictionary<int, string> _actorSteam = new Dictionary<int, string>();
    /// <summary>
    /// Starts far in the past so a client with no STATE yet counts as stale.
    /// </summary>
    private float _lastStateAt = -999f;
    private float _nextHello;
    private float _inRoomSince;

    /// <summary>
    /// Both single player and the master sell locally instead of sending requests.
    /// </summary>
    internal bool IsLocalHostLike => Mode == NetMode.Single || Mode == NetMode.Host;
    /// <summary>
    /// True for Unavailable too, so the client stays usable while it waits for the first STATE.
    /// </summary>
    internal bool Active => Mode != NetMode.ClientVanilla;

    void Update()
    {
        bool inRoom = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
        bool mp = false;
        // The game's multiplayer check is guarded, so a throw there counts as not multiplayer.
        try { mp = GameManager.instance != null && SemiFunc.IsMultiplayer(); } catch { }
        if (!inRoom && !mp) { Mode = NetMode.Single; HostHasMod = true; Authorized = true; return; }

        if (PhotonNetwork.IsMasterClient) { Mode = NetMode.Host; HostHasMod = true; Authorized = true; return; }

        // 客户端：房间内
        if (!PhotonNetwork.InRoom) { Mode = NetMode.Unavailable; Authorized = false; _inRoomSince = 0; return; }
        // Starts the 3.5 s wait for a first STATE the first time a frame sees the client in a
        // room.
        if (_inRoomSince <= 0f) _inRoomSince = Time.unscaledTime;

        if (Time.unscaledTime >= _nextHello)
        {
            // HELLO keeps going out every 2 s in every client mode, so a host reply after a
            // vanilla verdict still flips the client back to ClientModded.
            _nextHello = Time.unscaledTime + 2f;
            SendHello();
        }

        // Each HELLO draws a STATE that refreshes _lastStateAt, so 6.5 s without one, for example
        // a STATE at t=20 and none by t=26.5, means the host stopped answering.
        if (Mode == NetMode.ClientModded && Time.unscaledTime - _lastStateAt > 6.5f)
        {
            Mode = NetMode.ClientVanilla;
            Authorized = false;
            HostHasMod = false;
            Plugin.Dbg("主机状态超时，判定为主机未装模组");
        }
        // Joining at t=10 sends HELLO at 10 and 12; with no STATE by t=13.5 the host is judged
        // vanilla.
        if (Mode == NetMode.Unavailable && Time.unscaledTime - _inRoomSince > 3.5f)
        {
            Mode = NetMode.ClientVanilla;
            HostHasMod = false;
            Plugin.Dbg("未收到主机 STATE，判定为主机未装模组");
        }
    }

    public override void OnJoinedRoom()
    {
        _inRoomSince = Time.unscaledTime;
        // Zero makes the next Update send HELLO at once.
        _nextHello = 0f;
        _actorSteam.Clear();
        Mode = PhotonNetwork.IsMasterClient ? NetMode.Host : NetMode.Unavailable;
        Authorized = PhotonNetwork.IsMasterClient;
        Plugin.Dbg("进入房间，master=" + PhotonNetwork.MasterClient);
    }

    public override void OnLeftRoom()
    {
        Mode = NetMode.Unavailable;
        Authorized = false;
        HostHasMod = false;
        _inRoomSince = 0f;
        _actorSteam.Clear();
    }

    public override void OnMasterClientSwitched(Player newMasterClient)
    {
        _actorSteam.Clear();
        // Forces the next host to prove itself with a fresh STATE.
        _lastStateAt = -999f;
        if (PhotonNetwork.IsMasterClient) { Mode = NetMode.Host; HostHasMod = true; Authorized = true; }
        else { Mode = NetMode.Unavailable; Authorized = false; _inRoomSince = Time.unscaledTime; _nextHello = 0f; }
    }

    public void OnEvent(EventData photonEvent)
    {
        // Payloads that are not an object array are ignored, including events from other code
        // using the same channel.
        object[] d = photonEvent.CustomData as object[];
        if (d == null) return;
        switch (photonEvent.Code)
        {
            case EvHello:
                if (PhotonNetwork.IsMasterClient) HandleHello(photonEvent.Sender, d);
                break;
            case EvSell:
                if (PhotonNetwork.IsMasterClient) HandleSellRequest(photonEvent.Sender, d);
                break;
            case EvState:
            case EvResult:
            case EvAuth:
                // Reply-type events are accepted only from the current master.
                if (!FromMaster(photonEvent.Sender)) break;
                try
                {
                    if (photonEvent.Code == EvState) HandleState(d);
                    else if (photonEvent.Code == EvResult) HandleResult(d);
                    else HandleAuth(d);
                }
                catch (System.Exception ex) { Plugin.Warn("处理事件 " + photonEvent.Code + " 失败: " + ex.Message); }
                break;
        }
    }

    private static bool FromMaster(int sender)
    {
        Player master = PhotonNetwork.MasterClient;
        // With no known master any sender passes.
        return master == null || sender == master.ActorNumber;
    }

    private static int SafeInt(object value)
    {
        // Unconvertible or null values become 0 rather than throwing.
        try { return System.Convert.ToInt32(value); }
        catch { return 0; }
    }

    internal void SendSell(string instanceName, int requestId)
    {
        // An empty name never reaches the host.
        if (string.IsNullOrEmpty(instanceName)) return;
        RaiseToMaster(EvSell, instanceName, requestId);
    }

    private void SendHello()
    {
        RaiseToMaster(EvHello, ProtocolVersion, "0.2.0");
    }

    private void HandleState(object[] payload)
    {
        // A missing or non-byte first field reads as protocol 0, which never matches.
        byte proto = payload.Length >= 1 && payload[0] is byte ? (byte)payload[0] : (byte)0;
        if (proto != ProtocolVersion)
        {
            // Logs the mismatch once; repeated STATEs while already vanilla stay silent.
            if (Mode != NetMode.ClientVanilla)
            {
                Mode = NetMode.ClientVanilla;
                HostHasMod = false;
                Authorized = false;
                Plugin.Warn("主机 BriraRex 协议版本 v" + proto + " 与本机 v" + ProtocolVersion + " 不一致，按未装处理");
            }
            return;
        }
        _lastStateAt = Time.unscaledTime;
        Mode = NetMode.ClientModded;
        HostHasMod = true;
        // Field 1 is the permission flag; index 3 is the version string HandleHello sends after
        // it.
        Authorized = payload.Length > 1 && payload[1] is bool b && b;
        HostVersion = payload.Length > 3 ? payload[3] as string ?? string.Empty : string.Empty;
        Plugin.Dbg("主机已装模组 v" + HostVersion + "，授权=" + Authorized);
    }

    private void HandleAuth(object[] payload)
    {
        // AUTH also counts as host activity for the timeout.
        _lastStateAt = Time.unscaledTime;
        Authorized = payload.Length >= 1 && payload[0] is bool a && a;
    }

    private void HandleResult(object[] payload)
    {
        // Short payloads default to request 0, 0 dollars and no error, which reads as success.
        int requestId = payload.Length >= 1 ? SafeInt(payload[0]) : 0;
        int dollars   = payload.Length >= 2 ? SafeInt(payload[1]) : 0;
        string err    = payload.Length >= 3 ? payload[2] as string : null;
        // A null error marks success, giving for example "OK:150" for 150 dollars.
        if (err == null) LastResult = "OK:" + dollars;
        else LastResult = "ERR:" + err;
        LastResultAt = Time.unscaledTime;
        if (Plugin.Panel != null) Plugin.Panel.OnSellResult(requestId, dollars, err);
        Plugin.Dbg("出售结果 request=" + requestId + " dollars=" + dollars + " err=" + err);
    }

    // ---- 主机侧 ----

    private void HandleHello(int actor, object[] payload)
    {
        // An actor whose Steam id resolves empty is not recorded, but still gets a STATE with the
        // permission computed for that id.
        string steamId = GameRefs.SteamId(GameRefs.AvatarByActor(actor));
        if (!string.IsNullOrEmpty(steamId)) _actorSteam[actor] = steamId;

        bool authorized = Permissions.CanSell(steamId);
        bool isAuthor = Permissions.IsAuthorSteam(steamId);
        SendTo(actor, EvState, ProtocolVersion, authorized, isAuthor, "0.2.0");
        Plugin.Dbg("HELLO from actor " + actor + " steam=" + (steamId ?? "?") + " authorized=" + authorized);
    }

    private void HandleSellRequest(int actor, object[] payload)
    {
        string instance = payload.Length >= 1 ? payload[0] as string : null;
        int requestId = payload.Length >= 2 ? System.Convert.ToInt32(payload[1]) : 0;

        // Identity comes from the sending actor, never from the payload, so a client can only sell
        // as itself.
        PlayerAvatar seller = GameRefs.AvatarByActor(actor);
        string steamId = GameRefs.SteamId(seller);
        // Every rejection still answers with the client's request id so the client can match the
        // reply.
        if (seller == null || string.IsNullOrEmpty(steamId))
        {
            SendTo(actor, EvResult, requestId, 0, "no_seller");
            return;
        }
        if (!Permissions.CanSell(steamId))
        {
            SendTo(actor, EvResult, requestId, 0, "not_authorized");
            return;
        }

        try
        {
            ItemAttributes att = SellService.FindByInstance(instance);
            if (att == null)
            {
                SendTo(actor, EvResult, requestId, 0, "not_found");
                return;
            }

            // Success sends a null error, which the client reads as OK; a failure without a reason
            // becomes "failed".
            if (SellService.TrySell(att, seller, out int dollars, out string err))
                SendTo(actor, EvResult, requestId, dollars, null);
            else
                SendTo(actor, EvResult, requestId, 0, err ?? "failed");
        }
        catch (System.Exception ex)
        {
            Plugin.Warn("处理回收请求失败: " + ex.Message);
            SendTo(actor, EvResult, requestId, 0, "sell_failed");
        }
    }

    internal void ToggleWhitelist(string steamId)
    {
        // The author's id is never changed by toggles.
        if (string.IsNullOrEmpty(steamId) || Permissions.IsAuthorSteam(steamId)) return;
        // This flips the effective permission from CanSell, not whitelist membership, and pushes
        // CanSell recomputed after the change (a blacklisted player stays denied).
        bool want = !Permissions.CanSell(steamId);
        // Whitelisting a blacklisted id leaves CanSell false, so the pushed value can stay false.
        Permissions.SetWhitelisted(steamId, want);
        NotifyAuth(steamId, Permissions.CanSell(steamId));
    }

    internal void ToggleBlacklist(string steamId)
    {
        if (string.IsNullOrEmpty(steamId) || Permissions.IsAuthorSteam(steamId)) return;
        bool want = !Permissions.IsBlacklisted(steamId);
        Permissions.SetBlacklisted(steamId, want);
        // Blacklisting also drops the whitelist entry, and unblocking does not restore it.
        if (want) Permissions.SetWhitelisted(steamId, false);
        NotifyAuth(steamId, Permissions.CanSell(steamId));
    }

    /// <summary>把新权限推给该 SteamID 当前在线的每个成员。</summary>
    private void NotifyAuth(string steamId, bool allowed)
    {
        // One Steam id can map to several actors; each one gets its own AUTH.
        foreach (KeyValuePair<int, string> kv in _actorSteam)
            if (kv.Value == steamId) SendTo(kv.Key, EvAuth, allowed);
    }

    /// <summary>主机面板用的当前房间成员列表。</summary>
    internal List<PlayerEntry> HostPlayerEntries()
    {
        List<PlayerEntry> list = new List<PlayerEntry>();
        foreach (PlayerAvatar player in GameRefs.Players())
        {
            string steamId = GameRefs.SteamId(player);
            // 作者本人键恒真：不进黑名单、面板显示作者标记。
            bool isAuthor = Permissions.IsAuthorSteam(steamId);
            list.Add(new PlayerEntry
            {
                Name = GameRefs.PlayerName(player) ?? "?",
                SteamId = steamId,
                Authorized = isAuthor || Permissions.CanSell(steamId),
                IsAuthor = isAuthor,
                Online = true,
                Blocked = !isAuthor && Permissions.IsBlacklisted(steamId)
            });
        }
        return list;
    }

    /// <summary>面板用的权限列表：成员 + 名单中的离线条目。</summary>
    internal List<PlayerEntry> HostPermissionEntries()
    {
        List<PlayerEntry> list = HostPlayerEntries();
        // HashSet.Add returns false for ids already listed, so online members win over offline
        // entries.
        HashSet<string> known = new HashSet<string>();
        foreach (PlayerEntry e in list) known.Add(e.SteamId);

        // 跳过作者本人（恒真、不进黑名单）
        foreach (string id in Permissions.BlacklistIds())
        {
            if (!known.Add(id) || Permissions.IsAuthorSteam(id)) continue;
            list.Add(new PlayerEntry { Name = Loc.T("离线 ", "offline ") + Tail(id), SteamId = id, Authorized = false, IsAuthor = false, Online = false, Blocked = true });
        }
        foreach (string id in Permissions.WhitelistIds())
        {
            if (!known.Add(id) || Permissions.IsAuthorSteam(id)) continue;
            list.Add(new PlayerEntry { Name = Loc.T("离线 ", "offline ") + Tail(id), SteamId = id, Authorized = true, IsAuthor = false, Online = false, Blocked = false });
        }
        return list;
    }

    /// <summary>手动录入 SteamID：加入白名单或黑名单，并通知在线成员。</summary>
    internal void AddPermission(string steamId, bool whitelist)
    {
        if (string.IsNullOrEmpty(steamId)) return;
        // Writing the second list after the first keeps an id on only one list.
        if (Permissions.IsAuthorSteam(steamId)) return;   // 作者恒真，名单里加无意义
        if (whitelist)
        {
            Permissions.SetWhitelisted(steamId, true);
            Permissions.SetBlacklisted(steamId, false);
        }
        else
        {
            Permissions.SetBlacklisted(steamId, true);
            Permissions.SetWhitelisted(steamId, false);
        }
        NotifyAuth(steamId, Permissions.CanSell(steamId));
    }

    private static string Tail(string steamId)
    {
        if (string.IsNullOrEmpty(steamId)) return "?";
        // Ids longer than 6 characters show as "…" plus their last 6; shorter ones appear
        // unchanged.
        return steamId.Length > 6 ? "…" + steamId.Substring(steamId.Length - 6) : steamId;
    }

    // ---- 发送 ----

    private void SendTo(int actor, byte code, params object[] content)
    {
        try
        {
            // Targets a single actor number; delivery is reliable and failures are only logged.
            RaiseEventOptions opts = new RaiseEventOptions { TargetActors = new[] { actor } };
            PhotonNetwork.RaiseEvent(code, content, opts, SendOptions.SendReliable);
        }
        catch (System.Exception ex) { Plugin.Warn("RaiseEvent 失败: " + ex.Message); }
    }

    private void RaiseToMaster(byte code, params object[] content)
    {
        try
        {
            // Goes to whichever client is master when sent, so requests follow a master switch.
            RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
            PhotonNetwork.RaiseEvent(code, content, opts, SendOptions.SendReliable);
        }
        catch (System.Exception ex) { Plugin.Warn("RaiseEvent(master) 失败: " + ex.Message); }
    }
}
