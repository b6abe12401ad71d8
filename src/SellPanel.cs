/*
 * Runs an in-truck panel and HUD for selling purchased items back, all driven from Update once per
 * frame. Update tracks the network mode and reads the panel and sell keys. While the panel is open
 * it keeps the cursor free, blocks three game inputs, hit-tests its own buttons and refreshes
 * every 0.35 seconds. Refresh gathers either truck items or permission entries, then
 * RebuildButtons destroys and recreates every row, tab, pager and action button. Sales go through
 * RequestSell: host-like sessions settle locally through SellService, while clients send a request
 * through Plugin.Net and get the answer in OnSellResult. EnsureUi builds the whole canvas lazily,
 * once, before any Text field is touched.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace BriraRex
{
    // HUD + 桌面面板。所有鼠标/键盘控制权只在面板打开时临时借用。
    internal class SellPanel : MonoBehaviour
    {
        /// <summary>
        /// A hand-drawn button record used instead of Unity's Button component. HandleButtons
        /// hit-tests Go's rectangle against the mouse and restores Base when the pointer leaves. Bg
        /// is the image that gets recoloured.
        /// </summary>
        private sealed class UiButton
        {
            internal GameObject Go;
            internal Image Bg;
            internal Text Label;
            internal Color Base;
            internal Action OnClick;
            /// <summary>
            /// When false, HandleButtons gives neither hover highlight nor click. List rows set it
            /// false so they act only as containers for their inner buttons.
            /// </summary>
            internal bool Enabled = true;

            internal void SetColor(Color color)
            {
                if (Bg != null) Bg.color = color;
            }
        }

        /// <summary>
        /// With RowHeight 44 and RowGap 4, seven rows span 7 * 48 - 4 = 332 units, which fits
        /// inside the 336-unit-tall list root built in EnsureUi.
        /// </summary>
        private const int PageSize = 7;
        private const float RowHeight = 44f;
        private const float RowGap = 4f;

        // 与游戏键位并行监听，绝不调用 Input.GetKey 以外的副作用
        private KeyCode _panelKey = KeyCode.BackQuote;
        /// <summary>
        /// Defaults only; RebindKeys replaces both keys from config in Awake and again whenever
        /// either setting changes.
        /// </summary>
        private KeyCode _sellKey = KeyCode.X;

        /// <summary>
        /// Set at the start of EnsureUi, so the canvas is built at most once even if a later step
        /// throws.
        /// </summary>
        private bool _uiReady;
        private bool _open;
        private GameObject _panelRoot;
        private Text _title;
        private Text _subtitle;
        private Text _status;
        private Text _status2;
        private Text _footer;
        private Text _pageLabel;
        private Text _summary;
        private Text _empty;
        private Text _notice;
        private UiButton _close;
        private Text _toast;
        private Text _hud;
        private Text _hint;
        /// <summary>
        /// Unscaled time before which UpdateSellHint keeps the cached hint text instead of
        /// rebuilding it.
        /// </summary>
        private float _nextHintAt;
        private RectTransform _listRoot;
        private Image _inputBox;
        private Text _inputText;
        /// <summary>
        /// While true, Update sends keystrokes to HandleTyping, and Escape only ends typing instead
        /// of also closing the panel.
        /// </summary>
        private bool _inputActive;
        /// <summary>
        /// Zero means no toast is pending; otherwise it is the unscaled time after which
        /// UpdateToast hides the toast.
        /// </summary>
        private float _toastUntil;
        private float _nextRefresh;
        /// <summary>
        /// 0 is the items tab and 1 is the players tab. Refresh and RebuildButtons branch on this
        /// value.
        /// </summary>
        private int _tab;
        private int _page;
        /// <summary>
        /// Incremented before every sell request a client sends and passed along as that request's
        /// id.
        /// </summary>
        private int _pendingId;
        /// <summary>
        /// Holds only digits, capped at 17 characters by HandleTyping. It is cleared after a
        /// successful CommitPermission.
        /// </summary>
        private string _input = string.Empty;
        private string _hintText = string.Empty;
        /// <summary>
        /// Starts at the enum default; TrackModeSwitch compares it with the live mode each frame.
        /// </summary>
        private NetMode _lastMode;
        /// <summary>
        /// Every UiButton made by AddButton. ClearButtons destroys and empties it on each rebuild.
        /// The close button is kept outside this list so it survives rebuilds.
        /// </summary>
        private readonly List<UiButton> _buttons = new List<UiButton>();
        private readonly List<ItemAttributes> _items = new List<ItemAttributes>();
        private readonly List<PlayerEntry> _players = new List<PlayerEntry>();
        /// <summary>
        /// The SteamID box and its two buttons. BuildPermissionInput refills this list; Refresh
        /// shows or hides the three objects together.
        /// </summary>
        private readonly List<GameObject> _inputRow = new List<GameObject>();

        // 采用更接近朴素 FRS Shop 的中性石墨配色
        private static readonly Color BgDeep = new Color(0.055f, 0.055f, 0.06f, 0.98f);
        private static readonly Color BgPanel = new Color(0.09f, 0.09f, 0.10f, 0.98f);
        private static readonly Color BgCard = new Color(0.13f, 0.13f, 0.145f, 0.98f);
        private static readonly Color BgCardHover = new Color(0.17f, 0.17f, 0.185f, 0.98f);
        private static readonly Color BgInput = new Color(0.11f, 0.11f, 0.12f, 0.98f);

        /// <summary>
        /// White at low alpha, so these lines lighten whatever colour lies beneath them instead of
        /// painting a fixed grey.
        /// </summary>
        private static readonly Color Border = new Color(1f, 1f, 1f, 0.06f);
        private static readonly Color BorderLight = new Color(1f, 1f, 1f, 0.10f);

        private static readonly Color TextPrimary = new Color(0.95f, 0.95f, 0.96f);
        private static readonly Color TextSecondary = new Color(0.62f, 0.62f, 0.65f);
        private static readonly Color TextMuted = new Color(0.40f, 0.40f, 0.44f);

        /// <summary>
        /// Accent marks sellable rows, the selected tab and allowed states. The Dim variants are
        /// used for secondary buttons in player rows and the permission input.
        /// </summary>
        private static readonly Color Accent = new Color(0.30f, 0.72f, 0.62f);
        private static readonly Color AccentDim = new Color(0.20f, 0.48f, 0.42f);
        private static readonly Color Danger = new Color(0.82f, 0.36f, 0.34f);
        private static readonly Color DangerDim = new Color(0.55f, 0.24f, 0.23f);
        private static readonly Color Warning = new Color(0.85f, 0.65f, 0.30f);

        // 面板打开期间只屏蔽这几项游戏输入。
        // 不阻塞 OpenMenu / MouseOrPad / UI 层，否则按键面板会遮罩鼠标。
        private static readonly List<InputKey> BlockedWhileOpen = new List<InputKey>
        {
            InputKey.View,       // 视角
            InputKey.Interact,   // 交互/装备物品
            InputKey.Grab        // 抓取
        };

        /// <summary>
        /// Binds the keys once, then rebinds whenever either config entry changes. Each
        /// subscription is wrapped so that a failure leaves the keys from the first bind in place.
        /// </summary>
        private void Awake()
        {
            RebindKeys();
            try { Plugin.PanelKey.SettingChanged += (_, __) => RebindKeys(); } catch { }
            try { Plugin.SellKey.SettingChanged += (_, __) => RebindKeys(); } catch { }
        }

        /// <summary>
        /// Keys.Parse receives a fallback key; when it reports failure through ok, a warning names
        /// the fallback the panel falls back to.
        /// </summary>
        private void RebindKeys()
        {
            bool ok;
            _panelKey = Keys.Parse(Plugin.PanelKey.Value, KeyCode.BackQuote, out ok);
            if (!ok) Plugin.Warn("PanelKey 无法解析：" + Plugin.PanelKey.Value + "，回退到 `");
            _sellKey = Keys.Parse(Plugin.SellKey.Value, KeyCode.X, out ok);
            if (!ok) Plugin.Warn("SellKey 无法解析：" + Plugin.SellKey.Value + "，回退到 X");
        }

        /// <summary>
        /// Step order matters here. The mode check runs first, then a forced close when the mod is
        /// inactive, then typing, then hotkeys. The open-panel upkeep follows, and the HUD and
        /// toast update last. When Plugin.Net is null the frame does nothing, the HUD included.
        /// </summary>
        private void Update()
        {
            if (Plugin.Net == null) return;
            TrackModeSwitch();

            // 只要 Net 不再 Active，面板必须立刻自行关闭。
            if (_open && !Plugin.Net.Active) TogglePanel();

            // Captured before HandleTyping can clear _inputActive. An Escape that ends typing
            // therefore does not also close the panel in the same frame, because the Escape branch
            // below still sees typing as true.
            bool typing = _open && _inputActive;
            if (typing) HandleTyping();

            if (InputAllowed())
            {
                bool openPressed = Input.GetKeyDown(_panelKey);
                // The character fallback is tried only when the panel is closed and no typing is
                // active, so characters typed into the SteamID box never toggle the panel.
                if (!openPressed && !_open && !_inputActive)
                    openPressed = TypedPanelChar();
                if (openPressed) TogglePanel();
                else if (_open && !typing && Input.GetKeyDown(KeyCode.Escape)) TogglePanel();

                // Quick sell works only while the panel is closed. This check runs after a toggle,
                // so a frame that opens the panel skips it.
                if (!_open && Input.GetKeyDown(_sellKey)) QuickSell();
            }

            // 场景变化、离开卡车或游戏强制光标恢复时自动收面板
            if (_open && !CanStayOpen()) TogglePanel();

            if (_open)
            {
                // 持续抵消 CursorManager 的 hideCursor 计时，并每帧强制显示。
                UnlockCursor(0.2f);
                // UnlockCursor(0.2f) just above re-arms a short unlock every frame. Closing calls
                // Unlock(0) so the game's own cursor handling takes over again.
                ShowCursor();
                BlockGameplayMouse();
                HandleButtons();
                // Right-click closes, but only after HandleButtons has already processed this
                // frame's left-click.
                if (Input.GetMouseButtonDown(1)) TogglePanel(); // 右键关闭
                // Throttles Refresh to once every 0.35 s. Each Refresh destroys and rebuilds every
                // list button, so calling it per frame would recreate the UI constantly.
                if (Time.unscaledTime >= _nextRefresh)
                {
                    _nextRefresh = Time.unscaledTime + 0.35f;
                    Refresh();
                }
            }

            UpdateHud();
            UpdateToast();
        }

        /// <summary>
        /// Returns whatever the game reports about active text inputs. If that call throws, hotkeys
        /// stay allowed rather than locking the panel out.
        /// </summary>
        private static bool InputAllowed()
        {
            try { return SemiFunc.NoTextInputsActive(); } catch { return true; }
        }

        // 兼容部分国际键盘：无法 Parse 的物理键仍能通过字符打开。
        private static bool TypedPanelChar()
        {
            string s;
            try { s = Input.inputString; }
            catch { return false; }
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                // Accepts backquote, tilde and the middle dot. Any one of them anywhere in this
                // frame's typed string counts as a press.
                char c = s[i];
                if (c == '·' || c == '~' || c == '`') return true;
            }
            return false;
        }

        // 模式变化时提示房主是否安装了 BriraRex。
        private void TrackModeSwitch()
        {
            // Only two transitions raise a toast: entering ClientVanilla from any other mode, and
            // moving from ClientVanilla to ClientModded. Every other change just updates _lastMode
            // silently.
            var cur = Plugin.Net.Mode;
            if (cur == _lastMode) return;
            var previous = _lastMode;
            _lastMode = cur;
            if (cur == NetMode.ClientVanilla && previous != NetMode.ClientVanilla)
                Toast(Loc.T("房主没有安装 BriraRex，已自动禁用", "Host has no BriraRex — disabled"));
            else if (previous == NetMode.ClientVanilla && cur == NetMode.ClientModded)
                Toast(Loc.T("已连接房主的 BriraRex，已自动启用", "Host BriraRex found — enabled"));
        }

        private void TogglePanel()
        {
            // Closing hides the root and drops the cursor unlock at once. Closing does not need
            // EnsureUi, because _open can only be true after the UI was built.
            if (_open)
            {
                _open = false;
                if (_panelRoot != null) _panelRoot.SetActive(false);
                UnlockCursor(0f);
                return;
            }

            // Opening is refused with a toast when the mod is inactive or the local avatar is
            // missing or outside the truck. A successful open always starts on the items tab at
            // page 0.
            if (!Plugin.Net.Active)
            {
                Toast(Loc.T("房主没有安装 BriraRex，本模组已自动禁用",
                            "Host has no BriraRex — the mod is disabled"));
                return;
            }

            var avatar = GameRefs.LocalAvatar;
            if (avatar == null || !GameRefs.InTruck(avatar))
            {
                Toast(Loc.T("只能在卡车里打开回收面板", "The recycle panel only opens inside the truck"));
                return;
            }

            EnsureUi();
            _open = true;
            _tab = 0;
            _page = 0;
            _panelRoot.SetActive(true);
            Refresh();
        }

        private void QuickSell()
        {
            // Checks run in this order: avatar present (silent return), in truck, local
            // permission, then an item in hand. Only after all four does the request go to
            // RequestSell.
            var avatar = GameRefs.LocalAvatar;
            if (avatar == null) return;
            if (!GameRefs.InTruck(avatar)) { Toast(Loc.T("只能在卡车里出售", "You can only sell inside the truck")); return; }
            // 快捷键同样要先确认本地权限：否则会出现
            // HUD 说“按 X 回收”，但请求进入服务器后才得到 not_authorized。
            if (!CanLocalSell()) { Toast(SellBlockedText()); return; }
            var item = SellService.HeldItem(avatar);
            if (item == null) { Toast(Loc.T("手里没有拿着物品", "You are not holding an item")); return; }
            RequestSell(item);
        }

        private void UnlockCursor(float seconds)
        {
            try { if (CursorManager.instance != null) CursorManager.instance.Unlock(seconds); }
            catch { }
        }

        private static bool CanStayOpen()
        {
            // The panel may stay open only in a game level with a local avatar inside the truck.
            // Update closes it as soon as this turns false.
            if (!GameRefs.InGameLevel()) return false;
            var avatar = GameRefs.LocalAvatar;
            return avatar != null && GameRefs.InTruck(avatar);
        }

        private static void ShowCursor()
        {
            try
            {
                // Forced every frame while open, because the game may hide or relock the cursor
                // between frames.
                Cursor.visible = true;
                // 关闭时用 Unlock(0)；这里只接管打开期间的锁定状态。
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            }
            catch { }
        }

        private void BlockGameplayMouse()
        {
            try
            {
                // Called every frame with a 0.2 s window, so only View, Interact and Grab stay
                // disabled while the panel is open.
                if (InputManager.instance != null)
                    InputManager.instance.DisableControlsSpecific(0.2f, BlockedWhileOpen);
            }
            catch { }
        }

        private void HandleButtons()
        {
            // Nothing to test until RebuildButtons has populated the list. The close button is
            // also skipped in that case, but its key and right-click paths still work.
            if (_buttons.Count == 0) return;
            var mouse = Input.mousePosition;
            bool click = Input.GetMouseButtonDown(0);
            foreach (var button in _buttons)
            {
                // Skips destroyed objects and buttons whose hierarchy is hidden, such as input-row
                // buttons outside the players tab.
                if (button == null || button.Go == null || !button.Go.activeInHierarchy) continue;
                bool hovering = button.Enabled && Contains(button, mouse);
                // A hovered base colour is lightened by 0.08 per channel; for example BgCard 0.13
                // becomes 0.21. Disabled buttons keep their base colour.
                button.SetColor(hovering ? Lighten(button.Base, 0.08f) : button.Base);
                if (hovering && click && button.OnClick != null)
                {
                    // Handlers usually call Refresh, which clears _buttons; continuing this
                    // foreach over the modified list would throw, hence the immediate return.
                    button.OnClick();
                    return; // Action 会重建按钮列表，本帧不再继续访问旧数据
                }
            }
            // The close button is tested separately because it lives outside _buttons, and it
            // ignores Enabled. A click already handled above returns before reaching this point.
            if (_close != null && _close.Go != null)
            {
                bool hover = Contains(_close, mouse);
                _close.SetColor(hover ? Lighten(_close.Base, 0.08f) : _close.Base);
                if (hover && click) _close.OnClick();
            }
        }

        private static bool Contains(UiButton button, Vector2 screen)
        {
            // A null camera is the form RectangleContainsScreenPoint expects for a
            // ScreenSpaceOverlay canvas, which is the canvas EnsureUi creates.
            var rt = button.Go.transform as RectTransform;
            return rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, screen, null);
        }

        private static Color Lighten(Color color, float amount)
        {
            // Adds the amount to each colour channel, clamped to 0..1, and leaves alpha unchanged.
            return new Color(Mathf.Clamp01(color.r + amount), Mathf.Clamp01(color.g + amount),
                             Mathf.Clamp01(color.b + amount), color.a);
        }

        private static Color Darken(Color color, float amount)
        {
            // Subtracts and clamps each channel, keeping alpha; for example 0.055 minus 0.1 clamps
            // to 0.
            return new Color(Mathf.Clamp01(color.r - amount), Mathf.Clamp01(color.g - amount),
                             Mathf.Clamp01(color.b - amount), color.a);
        }

        // -------- 动作 --------

        private void RequestSell(ItemAttributes attr)
        {
            // An empty instance name is reported as a non-purchased item before permission is
            // checked, so that case never reaches the network.
            if (attr == null) return;
            string instance = GameRefs.InstanceName(attr);
            if (string.IsNullOrEmpty(instance))
            {
                // 零值展示件用同一种失败原因提示，避免用户误以为是网络问题
                Toast(Loc.T("这不是已购物品", "This is not a purchased item"));
                return;
            }
            if (!CanLocalSell())
            {
                Toast(SellBlockedText());
                return;
            }
            // Host-like sessions sell immediately through SellService and refresh in the same
            // call. Clients instead send the instance name with a fresh id and wait for
            // OnSellResult.
            if (Plugin.Net.IsLocalHostLike)
            {
                // 房主即服务端，本地结算
                int dollars; string err;
                if (SellService.TrySell(attr, GameRefs.LocalAvatar, out dollars, out err))
                    Toast(Loc.T("已回收：$", "Sold for $") + dollars);
                else
                    Toast(ErrorText(err));
                Refresh();
                return;
            }
            _pendingId++;
            Plugin.Net.SendSell(instance, _pendingId);
            Toast(Loc.T("已向房主发送回收请求…", "Sell request sent to the host..."));
        }

        // 服务端结果回报（房主端 RPC 在主线程回调）
        internal void OnSellResult(int requestId, int dollars, string error)
        {
            // A null error means success. Either way the list is refreshed, which only redraws
            // while the panel is open.
            if (error == null) Toast(Loc.T("房主已回收：$", "Host sold it for $") + dollars);
            else Toast(ErrorText(error));
            Refresh();
        }

        // -------- 权限（黑白名单）--------

        private void ToggleWhitelist(PlayerEntry entry)
        {
            // Guards run in order: only host-like sessions may edit permissions, and an entry
            // without a SteamID cannot be toggled.
            if (!Plugin.Net.IsLocalHostLike) { Toast(Loc.T("只有房主可以管理权限", "Only the host manages permissions")); return; }
            if (string.IsNullOrEmpty(entry.SteamId)) { Toast(Loc.T("无法读取该玩家的 SteamID", "Cannot read that player's SteamID")); return; }
            Plugin.Net.ToggleWhitelist(entry.SteamId);
            // entry.Authorized holds the state before the toggle, so the toast names the new
            // state: an authorized player is reported as revoked. A blacklisted player is only
            // added to the whitelist and stays denied.
            Toast(entry.Authorized
                ? Loc.T("已收回 " + entry.Name + " 的出售权限", "Revoked permission from " + entry.Name)
                : Permissions.IsBlacklisted(entry.SteamId) ? Loc.T("已加入白名单：" + entry.Name, "Added to whitelist: " + entry.Name)
                : Loc.T("已授权 " + entry.Name + " 出售（即时生效）", "Authorized " + entry.Name + " (instant)"));
            Refresh();
        }

        /// <summary>
        /// Reads the blacklist state before toggling so the toast names the new state. Refuses to
        /// ban the local SteamID, so the host cannot lock itself out.
        /// </summary>
        private void ToggleBlacklist(PlayerEntry entry)
        {
            if (!Plugin.Net.IsLocalHostLike) { Toast(Loc.T("只有房主可以管理权限", "Only the host manages permissions")); return; }
            if (string.IsNullOrEmpty(entry.SteamId)) { Toast(Loc.T("无法读取该玩家的 SteamID", "Cannot read that player's SteamID")); return; }
            if (entry.SteamId == GameRefs.LocalSteamId())
            {
                Toast(Loc.T("不能拉黑自己", "You cannot ban yourself")); return;
            }
            bool wasBlocked = Permissions.IsBlacklisted(entry.SteamId);
            Plugin.Net.ToggleBlacklist(entry.SteamId);
            Toast(wasBlocked
                ? Loc.T("已解除拉黑 " + entry.Name, "Unblocked " + entry.Name)
                : Loc.T("已拉黑 " + entry.Name + "（即时生效）", "Blocked " + entry.Name + " (instant)"));
            Refresh();
        }

        // -------- 手动输入 SteamID（不能永远只靠“已加入的玩家行”里的按钮）--------

        private void HandleTyping()
        {
            // 读取 Input.inputString：退格删除，回车提交，只接受数字。
            string typed = Input.inputString;
            // Each character typed this frame is handled in order: backspace trims one character,
            // Enter or Return commits, and digits append. Every other character is ignored.
            if (!string.IsNullOrEmpty(typed))
            {
                for (int i = 0; i < typed.Length; i++)
                {
                    char c = typed[i];
                    if (c == '\b')
                    {
                        if (_input.Length > 0) _input = _input.Substring(0, _input.Length - 1);
                    }
                    else if (c == '\n' || c == '\r')
                    {
                        // Enter always commits to the whitelist; blacklisting a typed ID needs the
                        // button. Returning here drops any characters that came after Enter in the
                        // same frame.
                        CommitPermission(true);
                        return;
                    }
                    else if (c >= '0' && c <= '9')
                    {
                        // 17 is the digit length of a SteamID64, so extra digits are dropped
                        // rather than appended.
                        if (_input.Length < 17) _input += c;
                    }
                }
                UpdateInputText();
            }

            // Escape ends typing but keeps the digits typed so far, and clicking the box resumes
            // where it left off.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _inputActive = false;
                // 不 Refresh()：输入框已是本次查看的快照，刷新会清空正在输入的 ID
            }
        }

        // 白/黑名单共用的提交逻辑。
        // 黑名单只影响出售权限，SteamID 身份、作者和房主识别仍独立有效。
        private void CommitPermission(bool whitelist)
        {
            // Repeats the host check because the whitelist and blacklist buttons call here
            // directly, not only Enter.
            if (!Plugin.Net.IsLocalHostLike)
            {
                Toast(Loc.T("只有房主可以管理权限", "Only the host manages permissions"));
                return;
            }
            string raw = (_input ?? string.Empty).Trim();
            // Only a minimum length is enforced: "12345" is rejected and "123456" is accepted as
            // is.
            if (raw.Length < 6)
            {
                Toast(Loc.T("先输入完整的 SteamID64", "Enter a full SteamID64 first"));
                return;
            }
            // The self check applies only to blacklisting; whitelisting one's own ID is allowed.
            if (!whitelist && raw == GameRefs.LocalSteamId())
            {
                Toast(Loc.T("不能把自己加进黑名单", "You cannot blacklist your own SteamID"));
                return;
            }

            Plugin.Net.AddPermission(raw, whitelist);
            Toast(whitelist
                ? Loc.T("已加入白名单：" + raw, "Added to whitelist: " + raw)
                : Loc.T("已加入黑名单：" + raw, "Added to blacklist: " + raw));
            _input = string.Empty;
            _inputActive = false;
            Refresh();
        }

        // 点击输入框开始打字
        private void FocusInput()
        {
            // Clients cannot start typing. The box is also hidden for them, because Refresh shows
            // the input row only to host-like sessions.
            if (!Plugin.Net.IsLocalHostLike) return;
            _inputActive = true;
            UpdateInputText();
        }

        private void UpdateInputText()
        {
            // Shows a placeholder when the input is empty and a trailing "|" caret while typing.
            // While active, the box background is lightened by 0.06.
            if (_inputText == null) return;
            string caret = _inputActive ? "|" : string.Empty;
            _inputText.text = string.IsNullOrEmpty(_input) ? (Loc.T("输入 SteamID64", "Enter SteamID64") + caret) : (_input + caret);
            if (_inputBox != null) _inputBox.color = _inputActive ? Lighten(BgInput, 0.06f) : BgInput;
        }

        // -------- 刷新 --------

        // 本地模组客机在授权握手完成前不能把面板键/出售键当成已经可用。
        // 同一个函数供 UI、Refresh() 和兜底逻辑复用。
        private bool CanLocalSell()
        {
            // Host-like sessions can always sell. Clients can sell only in ClientModded mode, and
            // only as the local author or after Plugin.Net reports authorization.
            if (Plugin.Net == null) return false;
            if (Plugin.Net.IsLocalHostLike) return true;
            if (Plugin.Net.Mode != NetMode.ClientModded) return false;
            return Permissions.IsLocalAuthor() || Plugin.Net.Authorized;
        }

        private string SellBlockedText()
        {
            // A null Net is treated like Unavailable. Every other mode, including an unauthorized
            // ClientModded, falls to the default "not authorized" text.
            var mode = Plugin.Net != null ? Plugin.Net.Mode : NetMode.Unavailable;
            switch (mode)
            {
                case NetMode.ClientVanilla:
                    return Loc.T("房主没有安装 BriraRex，无法出售",
                                 "The host does not run BriraRex; selling is unavailable");
                case NetMode.Unavailable:
                    return Loc.T("正在等待房主响应，请稍后再试",
                                 "Waiting for the host to respond; try again shortly");
                default:
                    return Loc.T("你没有出售权限，请联系房主授权",
                                 "Not authorized. Ask the host for permission.");
            }
        }

        private string ModeText()
        {
            // Any mode not listed, Unavailable included, is shown as still connecting.
            switch (Plugin.Net.Mode)
            {
                case NetMode.Single: return Loc.T("主机模式 · 单人", "HOST · SINGLEPLAYER");
                case NetMode.Host: return Loc.T("主机模式", "HOST MODE");
                case NetMode.ClientModded: return Plugin.Net.Authorized
                    ? Loc.T("客机模式 · 已授权", "CLIENT MODE · AUTHORIZED")
                    : Loc.T("客机模式 · 待授权", "CLIENT MODE · NOT AUTHORIZED");
                case NetMode.ClientVanilla: return Loc.T("客机模式 · 主机未装模组", "CLIENT MODE · HOST HAS NO MOD");
                default: return Loc.T("客机模式 · 连接中", "CLIENT MODE · CONNECTING");
            }
        }

        private void Refresh()
        {
            // Does nothing while closed or before the UI exists, so result callbacks and timers
            // can call it freely.
            if (!_open || _panelRoot == null) return;
            // The refund share is clamped to 0..1 and shown as a whole percent: 0.8 gives 80, and
            // 1.5 gives 100. A missing config entry shows 80.
            int pct = Mathf.RoundToInt((Plugin.RefundPercent != null
                ? Mathf.Clamp01(Plugin.RefundPercent.Value) : 0.8f) * 100f);

            _title.text = "BriraRex";
            if (_subtitle != null) _subtitle.text = "v0.2.0"; // 版本号留英文，便于 bug 反馈
            _status.text = ModeText();
            if (_status2 != null)
                _status2.text = Loc.T("退款 ", "Refund ") + pct + "%  ·  "
                    + (Plugin.Net.IsLocalHostLike ? Loc.T("本机结算", "Local") : Loc.T("房主结算", "Host"));
            // 面板键由配置决定，这里使用同一份显示名。
            _footer.text = Loc.T("点击操作    右键关闭    面板键 ", "Click to act    right-click to close    panel key ") + KeyName(_panelKey);

            // Only the active tab's list is recollected; the other list keeps its last contents.
            if (_tab == 0) CollectItems(); else CollectPlayers();

            // 输入框行只在“玩家”标签且是主机时出现
            bool showInput = _tab == 1 && Plugin.Net.IsLocalHostLike;
            // Leaving the players tab, or being a client, also ends typing so stray keys stop
            // feeding the box.
            foreach (var row in _inputRow) if (row != null) row.SetActive(showInput);
            if (!showInput) _inputActive = false;
            UpdateInputText();

            RebuildButtons();
        }

        private void CollectItems()
        {
            // Scans every ItemAttributes in the loaded scenes on each refresh, which happens every
            // 0.35 s while the panel is open.
            _items.Clear();
            // 排除商店展示件，只保留带购买实例名、在卡车里的物品。
            var allItems = UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None);
            for (int i = 0; i < allItems.Length; i++)
            {
                var attr = allItems[i];
                if (attr == null || attr.gameObject == null || GameRefs.IsShopItem(attr)) continue;
                string instance = GameRefs.InstanceName(attr);
                // Keeps only items with an instance name containing '/' and an item asset, and
                // only those that are in the truck for the local avatar.
                if (string.IsNullOrEmpty(instance) || instance.IndexOf('/') < 0 || attr.item == null)
                    continue;
                if (GameRefs.ItemInTruck(attr, GameRefs.LocalAvatar)) _items.Add(attr);
            }
            // 未授权客机仍能预览物品和价格，但置灰禁用。
            bool allowed = CanLocalSell();
            // 房主或作者不受物品黑名单限制。
            bool privileged = Plugin.Net != null && Plugin.Net.IsLocalHostLike || Permissions.IsLocalAuthor();
            // Sorts by rank first, so rank 0 comes before rank 1, then by refund in descending
            // order; an item refunding 3000 lists before one refunding 1200.
            _items.Sort((a, b) =>
            {
                int rank = ItemRank(a, allowed, privileged).CompareTo(ItemRank(b, allowed, privileged));
                if (rank != 0) return rank;
                return SellService.RefundDollars(GameRefs.GetValue(b))
                    .CompareTo(SellService.RefundDollars(GameRefs.GetValue(a)));
            });
        }

        /// <summary>
        /// With no local permission every item ranks 1, so the sort falls back to refund order
        /// alone.
        /// </summary>
        private static int ItemRank(ItemAttributes attr, bool allowed, bool privileged)
        {
            // 权限不足的行排在最底部并且显示为禁用状态。
            if (!allowed) return 1;
            // A blacklisted item ranks last unless the local player is host-like or the author.
            return Permissions.IsItemBlacklisted(attr.item) && !privileged ? 1 : 0;
        }

        private void CollectPlayers()
        {
            // Clients always end up with an empty list, and BuildPlayerRows shows a host-only
            // message for them.
            _players.Clear();
            // 只有房主能看到权限名单；客机这里什么都不会列出来
            if (Plugin.Net.IsLocalHostLike) _players.AddRange(Plugin.Net.HostPermissionEntries());
        }

        private void RebuildButtons()
        {
            // Everything from the previous build is destroyed first, and the empty and notice
            // texts are hidden, so each rebuild starts from a clean list.
            ClearButtons();
            BuildTabs();

            // For example, 15 entries give pages = ceil(15 / 7) = 3. Page index 2 then starts at
            // 14 and shows min(7, 15 - 14) = 1 row. Zero entries still give one page with 0 rows.
            int total = _tab == 0 ? _items.Count : _players.Count;
            int pages = Mathf.Max(1, Mathf.CeilToInt(total / (float)PageSize));
            // Clamping keeps the page valid when the list shrinks, for example after the last item
            // on the final page is sold.
            _page = Mathf.Clamp(_page, 0, pages - 1);
            int start = _page * PageSize;
            int shown = Mathf.Min(PageSize, Mathf.Max(0, total - start));

            if (_tab == 0) BuildItemRows(start, shown);
            else BuildPlayerRows(start, shown);

            if (_tab == 1 && Plugin.Net.IsLocalHostLike) BuildPermissionInput();

            BuildPager(pages, total);
            BuildSellAll(total);
        }

        private void BuildTabs()
        {
            // Counts come from the last collection of each list, and only the active tab's list is
            // refreshed per Refresh, so the other tab's count may be stale.
            string[] labels = { Loc.T("物品", "Items") + " " + _items.Count, Loc.T("玩家", "Players") + " " + _players.Count };
            for (int i = 0; i < labels.Length; i++)
            {
                // The loop variable is copied so each tab's click handler keeps its own index; a
                // for loop's i is shared by every closure.
                int index = i;
                bool selected = _tab == i;
                var btn = AddButton(_listRoot.parent, labels[i], new Vector2(120f, 34f),
                    new Vector2(28f + i * 128f, -112f),
                    selected ? BgCard : Color.clear,
                    selected ? TextPrimary : TextMuted,
                    () => { _tab = index; _page = 0; _inputActive = false; Refresh(); });
                // Draws a 2-unit accent bar along the bottom of the 34-unit-tall selected tab.
                if (selected)
                    CreateFrame(btn.Go.transform, new Vector2(0f, -32f), new Vector2(120f, 2f), Accent).raycastTarget = false;
            }
        }

        private void BuildItemRows(int start, int shown)
        {
            bool allowed = CanLocalSell();
            bool host = Plugin.Net != null && Plugin.Net.IsLocalHostLike;
            bool privileged = host || Permissions.IsLocalAuthor();
            // The summary total covers every collected item across all pages, blacklisted ones
            // included, not just the visible page.
            int totalRefund = 0;
            for (int i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                if (item != null && item.gameObject != null)
                    totalRefund += SellService.RefundDollars(GameRefs.GetValue(item));
            }

            if (_summary != null)
                _summary.text = Loc.T("可回收 ", "") + _items.Count + Loc.T(" 件   合计 $", " sellable   total $") + totalRefund;

            for (int i = 0; i < shown; i++)
            {
                var attr = _items[start + i];
                string name = Fit(GameRefs.DisplayName(attr), 26);
                string price = "$" + SellService.RefundDollars(GameRefs.GetValue(attr));

                // 每行做成一张卡：名称左、价格与操作右
                bool blocked = Permissions.IsItemBlacklisted(attr.item);
                // A row is usable only with local permission, and then only if the item is not
                // blacklisted or the player is privileged. A blacklisted item seen by an
                // authorized client is shown greyed out and cannot be sold.
                bool rowEnabled = allowed && (!blocked || privileged);
                var row = AddButton(_listRoot, string.Empty, new Vector2(880f, RowHeight),
                    new Vector2(0f, -i * (RowHeight + RowGap)),
                    rowEnabled ? BgCard : BgPanel, TextPrimary, null);
                // The row card is a container; only the sell and block buttons inside it react to
                // the mouse.
                row.Enabled = false;
                var nameText = CreateText(row.Go.transform, 19, TextAnchor.MiddleLeft,
                    new Vector2(14f, 0f), new Vector2(380f, RowHeight),
                    rowEnabled ? TextPrimary : TextMuted);
                nameText.text = name;
                if (blocked) nameText.text += "  " + Loc.T("（黑名单）", " (blocked)");

                CreateText(row.Go.transform, 19, TextAnchor.MiddleRight,
                    new Vector2(396f, 0f), new Vector2(140f, RowHeight),
                    rowEnabled ? TextSecondary : TextMuted).text = price;

                var sellButton = AddButton(row.Go.transform, Loc.T("回收 ", "Sell ") + price,
                    new Vector2(150f, 32f), new Vector2(548f, -6f),
                    rowEnabled ? Accent : BgCardHover,
                    rowEnabled ? BgDeep : TextMuted,
                    () => RequestSell(attr));
                // A disabled sell button is still drawn with its price but ignores hover and
                // clicks.
                sellButton.Enabled = rowEnabled;
                sellButton.Label.fontSize = 17;

                // 只有房主才显示管理黑名单的内联操作
                if (host)
                {
                    // Hosts get an inline toggle that flips this item's blacklist flag through
                    // Permissions and then redraws.
                    var toggle = AddButton(row.Go.transform, blocked ? Loc.T("解除", "Unblock") : Loc.T("拉黑", "Block"),
                        new Vector2(80f, 32f), new Vector2(710f, -6f),
                        blocked ? Warning : BgCardHover,
                        blocked ? BgDeep : TextSecondary,
                        () => { Permissions.SetItemBlacklisted(attr.item, !Permissions.IsItemBlacklisted(attr.item)); Refresh(); });
                    toggle.Label.fontSize = 16;
                }
            }

            // No rows shown means the list is empty, because page clamping prevents an empty page
            // over a non-empty list. The message explains the missing permission when that is the
            // reason.
            if (shown == 0)
            {
                ShowEmpty(allowed
                    ? Loc.T("卡车里没有可回收的已购物品", "No sellable purchased items in the truck")
                    : SellBlockedText());
                return;
            }
            // With rows present but no permission, rows stay visible as a read-only preview with a
            // notice underneath.
            if (!allowed)
                ShowNotice(Loc.T("面板只读 · ", "Read-only · ") + SellBlockedText());
        }

        private void BuildPlayerRows(int start, int shown)
        {
            if (_summary != null)
                _summary.text = Loc.T("白名单 ", "Whitelist ") + Permissions.WhitelistIds().Count + Loc.T(" 人   黑名单 ", "   Blacklist ") + Permissions.BlacklistIds().Count + Loc.T(" 人", "");

            // Non-hosts see only the summary and this message; CollectPlayers left their list
            // empty anyway.
            if (!Plugin.Net.IsLocalHostLike)
            {
                ShowEmpty(Loc.T("只有房主可以管理出售权限", "Only the host manages sell permissions"));
                return;
            }
            if (shown == 0)
            {
                ShowEmpty(Loc.T("还没有权限记录。点下方输入框加 SteamID，或等玩家进房后直接点行操作。", "No permissions yet. Add a SteamID below, or wait for players to join."));
                return;
            }

            for (int i = 0; i < shown; i++)
            {
                var entry = _players[start + i];
                bool blocked = Permissions.IsBlacklisted(entry.SteamId); // 黑名单控制是否可以卖
                // A blacklist entry overrides authorization: an authorized but blacklisted player
                // is shown as blocked.
                bool allowed = entry.Authorized && !blocked;
                bool author = Permissions.IsAuthorSteam(entry.SteamId);
                bool self = !string.IsNullOrEmpty(entry.SteamId) && entry.SteamId == GameRefs.LocalSteamId();
                // Labels take precedence in this order: the local player, then the author, then
                // blacklisted, allowed or denied.
                string state = self ? Loc.T("房主", "Host")
                    : author ? Loc.T("作者 · 允许出售", "Author · Allowed")
                    : blocked ? Loc.T("黑名单", "Blocked")
                    : allowed ? Loc.T("允许出售", "Allowed") : Loc.T("禁止出售", "Denied");

                string name = Fit(entry.Name, 16);
                // The name is trimmed before the colour tag is wrapped around it, so Fit never
                // cuts the rich-text markup; CreateText enables rich text.
                if (author) name = "<color=#FFD700>" + name + "</color>";
                string display = name + (author ? Loc.T(" [作者]", " [author]") : string.Empty) + "  " + (entry.Online ? string.Empty : Loc.T("[离线] ", "[offline] ")) + state;

                var row = AddButton(_listRoot, string.Empty, new Vector2(880f, RowHeight),
                    new Vector2(0f, -i * (RowHeight + RowGap)), BgCard, TextPrimary, null);
                row.Enabled = false;
                CreateText(row.Go.transform, 19, TextAnchor.MiddleLeft,
                    new Vector2(14f, 0f), new Vector2(480f, RowHeight),
                    blocked ? TextMuted : TextPrimary).text = display;

                // 权限状态点
                CreateFrame(row.Go.transform, new Vector2(470f, -18f), new Vector2(8f, 8f),
                    (self || author) ? Accent : (blocked ? Danger : (allowed ? Accent : TextMuted))).raycastTarget = false;

                // 内联操作：白名单开关 + 黑名单开关；作者和房主身份不可删除
                if (!(self || author))
                {
                    // The allow button shows the effective state, blacklist included, while
                    // ToggleWhitelist reasons from entry.Authorized. A blacklisted but authorized
                    // player therefore sees "Allow" here and gets a "revoked" toast.
                    var allowButton = AddButton(row.Go.transform, allowed ? Loc.T("收回", "Revoke") : Loc.T("允许", "Allow"), new Vector2(88f, 32f),
                        new Vector2(560f, -6f), allowed ? DangerDim : AccentDim, TextPrimary,
                        () => ToggleWhitelist(entry));
                    allowButton.Label.fontSize = 16;

                    var blockButton = AddButton(row.Go.transform, blocked ? Loc.T("解黑", "Unban") : Loc.T("拉黑", "Ban"), new Vector2(88f, 32f),
                        new Vector2(656f, -6f), blocked ? Danger : DangerDim, TextPrimary,
                        () => ToggleBlacklist(entry));
                    blockButton.Label.fontSize = 16;
                }
            }
        }

        private void BuildPermissionInput()
        {
            // The input box is a UiButton so that a click focuses typing. It lives in _buttons, so
            // each rebuild recreates it and repoints _inputBox and _inputText at the new objects.
            var box = AddButton(_listRoot.parent, string.Empty, new Vector2(300f, 34f),
                new Vector2(28f, -492f), BgInput, TextPrimary,
                () => FocusInput()); // 点击开始打字
            box.Bg.raycastTarget = false;
            _inputBox = box.Bg;
            _inputText = box.Label;
            _inputText.fontSize = 17;
            _inputText.color = TextMuted;
            UpdateInputText();

            var whitelist = AddButton(_listRoot.parent, Loc.T("加白名单", "Whitelist"), new Vector2(110f, 34f),
                new Vector2(336f, -492f), AccentDim, TextPrimary,
                () => CommitPermission(true));
            whitelist.Label.fontSize = 16;

            var blacklist = AddButton(_listRoot.parent, Loc.T("加黑名单", "Blacklist"), new Vector2(110f, 34f),
                new Vector2(454f, -492f), DangerDim, TextPrimary,
                () => CommitPermission(false));
            blacklist.Label.fontSize = 16;

            // Refilled on every build so that Refresh toggles the current objects, not destroyed
            // ones.
            _inputRow.Clear();
            _inputRow.Add(box.Go);
            _inputRow.Add(whitelist.Go);
            _inputRow.Add(blacklist.Go);
        }

        private void BuildPager(int pages, int count)
        {
            // A single page shows the total entry count; more pages show a position such as "2 /
            // 3". Prev and Next exist only when there is more than one page.
            _pageLabel.text = pages <= 1 ? (Loc.T("共 ", "") + count + Loc.T(" 条", " total")) : ((_page + 1) + " / " + pages);
            if (pages <= 1) return;
            var prev = AddButton(_listRoot.parent, Loc.T("上一页", "Prev"), new Vector2(88f, 32f),
                new Vector2(28f, -534f), BgCard, TextSecondary,
                () => { if (_page > 0) { _page--; Refresh(); } });
            prev.Enabled = _page > 0;
            prev.Label.fontSize = 16;
            var next = AddButton(_listRoot.parent, Loc.T("下一页", "Next"), new Vector2(88f, 32f),
                new Vector2(124f, -534f), BgCard, TextSecondary,
                () => { if (_page < pages - 1) { _page++; Refresh(); } });
            next.Enabled = _page < pages - 1;
            next.Label.fontSize = 16;
        }

        // 全部回收：客机为逐件顺序 RPC，房主本地即时结算
        private void BuildSellAll(int count)
        {
            // The button appears only on the items tab, only with local permission and only when
            // there is at least one item.
            if (_tab == 1) return;
            if (!CanLocalSell()) return;
            if (count == 0) return;
            var all = AddButton(_listRoot.parent, Loc.T("全部回收", "Sell All"), new Vector2(140f, 34f),
                new Vector2(768f, -492f), Accent, BgDeep,
                () => {
                    // Permission is checked again at click time because it can change between
                    // builds. The loop walks a copy of the list taken when the button is clicked.
                    if (!CanLocalSell()) return;
                    var snapshot = new List<ItemAttributes>(_items);
                    bool privileged = Plugin.Net.IsLocalHostLike || Permissions.IsLocalAuthor();
                    int requested = 0;
                    for (int i = 0; i < snapshot.Count; i++)
                    {
                        var item = snapshot[i];
                        if (item == null || item.gameObject == null) continue;
                        // Unprivileged sellers skip blacklisted items, matching the per-row rule
                        // in BuildItemRows.
                        if (Permissions.IsItemBlacklisted(item.item) && !privileged) continue;
                        if (Plugin.Net.IsLocalHostLike)
                        {
                            int dollars; string err;
                            // Hosts count only successful local sales. Clients count every request
                            // sent, since results arrive later through OnSellResult.
                            if (SellService.TrySell(item, GameRefs.LocalAvatar, out dollars, out err)) requested++;
                        }
                        else
                        {
                            _pendingId++;
                            Plugin.Net.SendSell(GameRefs.InstanceName(item), _pendingId);
                            requested++;
                        }
                    }
                    // No toast appears when nothing was submitted, for example when every item was
                    // blacklisted.
                    if (requested > 0) Toast(Loc.T("已提交回收：", "Submitted: ") + requested + Loc.T(" 件", " item(s)"));
                    Refresh();
                });
            all.Label.fontSize = 17;
        }

        private void ShowEmpty(string message)
        {
            if (_empty == null) return;
            _empty.text = message;
            _empty.gameObject.SetActive(true);
        }

        private void ShowNotice(string message)
        {
            if (_notice == null) return;
            _notice.text = message;
            _notice.gameObject.SetActive(true);
        }

        private void ClearButtons()
        {
            // Destroy removes the objects at the end of the frame, and the list is emptied right
            // away so no stale entries remain for later passes.
            foreach (var button in _buttons)
                if (button != null && button.Go != null) Destroy(button.Go);
            _buttons.Clear();
            if (_empty != null) _empty.gameObject.SetActive(false);
            if (_notice != null) _notice.gameObject.SetActive(false);
        }

        // -------- UI 基建 --------

        private UiButton AddButton(Transform parent, string label, Vector2 size, Vector2 position,
            Color baseColor, Color textColor, Action onClick)
        {
            // Buttons are anchored and pivoted at the top-left of their parent, so position is an
            // offset right and downward, with y negative going down. The label fills the whole
            // button.
            var go = new GameObject("Btn", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            var img = go.GetComponent<Image>();
            img.color = baseColor;
            // Raycasts are off because HandleButtons does its own rectangle test, so Unity's event
            // system never sees these images.
            img.raycastTarget = false; // 点击由 HandleButtons 自己做矩形判断（最稳）
            var text = CreateText(go.transform, 18, TextAnchor.MiddleCenter,
                Vector2.zero, size, textColor);
            text.text = label;
            text.fontStyle = FontStyle.Normal;
            var button = new UiButton { Go = go, Bg = img, Label = text, Base = baseColor, OnClick = onClick };
            _buttons.Add(button);
            return button;
        }

        private void UpdateHud()
        {
            // Counts as in the truck only inside a game level with a local avatar that is in the
            // truck.
            bool inTruck = GameRefs.InGameLevel() && GameRefs.LocalAvatar != null
                           && GameRefs.InTruck(GameRefs.LocalAvatar);
            // The status line is shown only when the config allows it and the network state is one
            // worth reporting.
            bool show = Plugin.ShowStatusHud.Value && inTruck && Plugin.Net != null
                        && (Plugin.Net.IsLocalHostLike || Plugin.Net.HostHasMod
                            || Plugin.Net.Mode == NetMode.ClientVanilla
                            || Plugin.Net.Mode == NetMode.Unavailable);
            // The UI is not built until it is needed, at the latest once the player stands in the
            // truck with Net present; before that, nothing is created.
            bool ready = show || (inTruck && Plugin.Net != null);

            if (!_uiReady && !ready) return;
            EnsureUi();
            if (_hud == null) return;
            _hud.gameObject.SetActive(show);
            if (show)
            {
                // The panel key hint is left out while the panel is open, since the footer already
                // shows it.
                string hint = _open ? string.Empty : "  [" + KeyName(_panelKey) + "] " + Loc.T("面板", "panel");
                _hud.text = "BriraRex  " + ModeText() + hint;
            }
            // The sell hint is handled separately from the status HUD, so it appears even when
            // ShowStatusHud is off.
            UpdateSellHint(inTruck);
        }

        // 卡车内提示“手持这件物品按 X 可回收多少”——和 HUD 状态面板分开控制
        private void UpdateSellHint(bool inTruck)
        {
            // The hint is cleared and hidden whenever the mod is inactive.
            if (_hint == null) return;
            if (!Plugin.Net.Active)
            {
                _hintText = string.Empty;
                _hint.gameObject.SetActive(false);
                return;
            }
            // Rebuilds the hint at most every 0.2 s while in the truck. Leaving the truck clears
            // the cached text so stale hints do not reappear.
            if (inTruck && Time.unscaledTime >= _nextHintAt)
            {
                _nextHintAt = Time.unscaledTime + 0.2f; // 每帧找手持物品没有必要
                bool sellable;
                _hintText = BuildSellHint(out sellable);
                _hint.color = sellable ? Accent : Warning;
            }
            if (!inTruck) _hintText = string.Empty;

            // The hint is hidden while the panel is open and shown only when there is text.
            bool active = !_open && !string.IsNullOrEmpty(_hintText);
            _hint.gameObject.SetActive(active);
            if (active) _hint.text = _hintText;
        }

        private string BuildSellHint(out bool sellable)
        {
            // Every early return leaves sellable false, so the hint is coloured as a warning.
            sellable = false;
            var avatar = GameRefs.LocalAvatar;
            if (avatar == null) return string.Empty;

            ItemAttributes held;
            try { held = SellService.HeldItem(avatar); }
            catch (Exception ex) { Plugin.Dbg("取手持物品失败: " + ex.Message); return string.Empty; }
            if (held == null) return string.Empty;

            string key = KeyName(_sellKey);
            if (!CanLocalSell())
                return Loc.T("手持物品 · 按 " + key + " 无效：", "Holding an item · " + key + " does nothing: ") + SellBlockedText();

            // Validate returns an error code, or null when the item may be sold; the code is
            // turned into text through ErrorText.
            string err = SellService.Validate(held, avatar);
            if (err != null)
                return Loc.T("手持物品 · 不能回收：", "Holding an item · cannot sell: ") + ErrorText(err);

            int value = GameRefs.GetValue(held);
            int refund = SellService.RefundDollars(value);
            // The original price shown is the item value times 1000, so a value of 5 reads as
            // $5000. Negative values show as $0.
            int original = Mathf.Max(0, value) * 1000;
            int pct = Mathf.RoundToInt(Mathf.Clamp01(Plugin.RefundPercent.Value) * 100f);
            sellable = true;
            return Loc.T("按 " + key + " 回收 · $" + refund + "  （原价 $" + original + " × " + pct + "%，取整到百位）",
                         "Press " + key + " to sell · $" + refund + "  ($" + original + " × " + pct + "%, rounded down to 100)");
        }

        // -------- 通知与 HUD --------

        private void Toast(string message)
        {
            // EnsureUi lets toasts appear before the panel was ever opened. A new toast replaces
            // the current one and resets its 3-second timer.
            if (message == null) return;
            EnsureUi();
            _toast.text = message;
            _toastUntil = Time.unscaledTime + 3f;
            if (_toast.gameObject != null) _toast.gameObject.SetActive(true);
        }

        private void UpdateToast()
        {
            if (_toast == null) return;
            // Hides the toast once its time has passed and resets the timer to zero, so later
            // frames skip this branch.
            if (_toastUntil > 0f && Time.unscaledTime > _toastUntil)
            {
                _toastUntil = 0f;
                _toast.text = string.Empty;
                _toast.gameObject.SetActive(false);
            }
        }

        private static string KeyName(KeyCode key)
        {
            // Backquote is shown as "` / ~" because TypedPanelChar also accepts a tilde. Other
            // keys use their enum name.
            if (key == KeyCode.BackQuote) return "` / ~";
            if (key == KeyCode.Return) return "Enter";
            return key.ToString();
        }

        private static string Fit(string value, int max)
        {
            // Null or empty input shows "?". Longer text is cut to max - 1 characters plus an
            // ellipsis: "ABCDEFGHIJ" with max 5 becomes "ABCD…".
            if (string.IsNullOrEmpty(value)) return "?";
            if (value.Length > max) return value.Substring(0, Mathf.Max(1, max - 1)) + "…";
            return value;
        }

        private static string ErrorText(string code)
        {
            // Known codes map to localized text; any unknown code is shown raw after a generic
            // failure prefix.
            switch (code)
            {
                case "no_item": return Loc.T("物品不存在", "Item not found");
                case "shop_item": return Loc.T("商店展示品不能出售", "Shop display items cannot be sold");
                case "no_item_asset": return Loc.T("物品数据缺失", "Item asset missing");
                case "not_purchased": return Loc.T("这不是已购物品", "This is not a purchased item");
                case "not_registered": return Loc.T("存档里没有这件物品的记录", "No purchase record for this item");
                case "not_in_level": return Loc.T("只能在正常关卡出售（商店/大厅/教程不可）", "Only in normal levels (not shop/lobby/tutorial)");
                case "item_not_in_truck": return Loc.T("物品必须放在卡车里", "The item must be inside the truck");
                case "player_not_in_truck": return Loc.T("你必须站在卡车里", "You must stand inside the truck");
                case "item_blacklisted": return Loc.T("这件物品被房主拉黑了，不能回收", "The host blocked this item from being sold back");
                case "grabbed_by_other": return Loc.T("别人正拿着这件物品", "Another player is holding it");
                case "equipped": return Loc.T("物品正在装备中，先卸下", "The item is equipped - unequip it first");
                case "remove_failed": return Loc.T("删除存档记录失败", "Failed to remove the purchase record");
                case "not_authorized": return Loc.T("没有出售权限，请联系房主授权", "Not authorized - ask the host");
                case "not_found": return Loc.T("物品已经不在了", "The item no longer exists");
                case "no_seller": return Loc.T("无法识别请求玩家", "Could not identify the requesting player");
                default: return Loc.T("出售失败：", "Sell failed: ") + code;
            }
        }

        // -------- 界面构建 --------

        private void EnsureUi()
        {
            // Marked ready before building, so it never runs twice, even if building fails
            // partway.
            if (_uiReady) return;
            _uiReady = true;

            var canvasGo = new GameObject("BriraRexCanvas");
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            // An overlay canvas with sortingOrder 32000 draws above overlay canvases with a lower
            // order.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32000;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            // Scales from a 1920x1080 reference with a 0.5 width/height match, so every position
            // and size in this class is in reference units.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            // 常驻 HUD
            _hud = CreateText(canvasGo.transform, 17, TextAnchor.UpperLeft,
                new Vector2(24f, -20f), new Vector2(760f, 28f), new Color(0.95f, 0.95f, 0.96f, 0.85f));
            // Starts hidden; UpdateHud decides visibility every frame.
            _hud.gameObject.SetActive(false);

            // 持物提示：屏幕中央偏上，游戏原生交互提示位置之上
            _hint = CreateText(canvasGo.transform, 21, TextAnchor.MiddleCenter,
                Vector2.zero, new Vector2(1100f, 30f), Accent);
            var hintRt = (RectTransform)_hint.transform;
            // The hint is anchored at screen centre and raised 118 units. Overflow lets a long
            // hint extend past the 1100-unit box instead of wrapping.
            hintRt.anchorMin = new Vector2(0.5f, 0.5f);
            hintRt.anchorMax = new Vector2(0.5f, 0.5f);
            hintRt.pivot = new Vector2(0.5f, 0.5f);
            hintRt.anchoredPosition = new Vector2(0f, 118f); // 游戏交互提示一般在屏幕正中及下方
            _hint.horizontalOverflow = HorizontalWrapMode.Overflow;
            _hint.gameObject.SetActive(false);

            // 主面板：中央安静矩形卡片，品牌信息区 / 标签页 / 列表 / 底栏
            _panelRoot = new GameObject("BriraRexPanel", typeof(RectTransform), typeof(Image));
            _panelRoot.transform.SetParent(canvasGo.transform, false);
            var panelRt = (RectTransform)_panelRoot.transform;
            panelRt.anchorMin = new Vector2(0.5f, 0.5f);
            panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.pivot = new Vector2(0.5f, 0.5f);
            panelRt.anchoredPosition = Vector2.zero;
            // The panel is a 920x600 card centred on screen. The content offsets used in the build
            // methods assume this size.
            panelRt.sizeDelta = new Vector2(920f, 600f);
            var panelBg = _panelRoot.GetComponent<Image>();
            panelBg.color = BgPanel;
            // The background ignores raycasts, consistent with all clicks being handled in
            // HandleButtons.
            panelBg.raycastTarget = false;

            CreateFrame(_panelRoot.transform, new Vector2(0f, -72f), new Vector2(920f, 1f), Border).raycastTarget = false; // header 分隔

            _title = CreateText(_panelRoot.transform, 26, TextAnchor.UpperLeft,
                new Vector2(28f, -22f), new Vector2(300f, 36f), TextPrimary);
            _title.fontStyle = FontStyle.Bold;

            _subtitle = CreateRightText(_panelRoot.transform, 15, new Vector2(-28f, -26f),
                new Vector2(200f, 24f), TextMuted);
            _subtitle.alignment = TextAnchor.UpperRight;

            _status = CreateText(_panelRoot.transform, 17, TextAnchor.UpperLeft,
                new Vector2(28f, -52f), new Vector2(400f, 24f), Accent);
            _status.fontStyle = FontStyle.Normal;

            _status2 = CreateRightText(_panelRoot.transform, 15, new Vector2(-28f, -52f),
                new Vector2(320f, 24f), TextMuted);
            _status2.alignment = TextAnchor.UpperRight;

            var list = new GameObject("List", typeof(RectTransform));
            list.transform.SetParent(_panelRoot.transform, false);
            _listRoot = (RectTransform)list.transform;
            _listRoot.anchorMin = new Vector2(0f, 1f);
            _listRoot.anchorMax = new Vector2(0f, 1f);
            _listRoot.pivot = new Vector2(0f, 1f);
            // The list root sits 148 units below the panel top and is 336 units tall. Rows are
            // placed at multiples of -(RowHeight + RowGap) inside it.
            _listRoot.anchoredPosition = new Vector2(20f, -148f);
            _listRoot.sizeDelta = new Vector2(880f, 336f);

            // The empty message overlaps the list area and is shown only by ShowEmpty when a tab
            // has no rows.
            _empty = CreateText(_panelRoot.transform, 19, TextAnchor.MiddleCenter,
                new Vector2(0f, -300f), new Vector2(880f, 80f), TextMuted);
            _empty.gameObject.SetActive(false);

            _summary = CreateText(_panelRoot.transform, 15, TextAnchor.UpperLeft,
                new Vector2(28f, -440f), new Vector2(600f, 22f), TextMuted);

            // Bottom-based once re-anchored below: 42 = 600 - 534 - 24, level with Prev/Next.
            _pageLabel = CreateText(_panelRoot.transform, 15, TextAnchor.MiddleCenter,
                new Vector2(0f, 42f), new Vector2(920f, 24f), TextMuted);
            var pageRt = (RectTransform)_pageLabel.transform;
            pageRt.anchorMin = new Vector2(0.5f, 0f);
            pageRt.anchorMax = new Vector2(0.5f, 0f);
            pageRt.pivot = new Vector2(0.5f, 0f);

            _footer = CreateText(_panelRoot.transform, 14, TextAnchor.LowerCenter,
                new Vector2(0f, 12f), new Vector2(920f, 22f), TextMuted);
            var footerRt = (RectTransform)_footer.transform;
            footerRt.anchorMin = new Vector2(0.5f, 0f);
            footerRt.anchorMax = new Vector2(0.5f, 0f);
            footerRt.pivot = new Vector2(0.5f, 0f);
            _footer.alignment = TextAnchor.LowerCenter;

            // 右上角关闭：无背景的 "×" 字符按钮
            var closeGo = new GameObject("Close", typeof(RectTransform), typeof(Image));
            closeGo.transform.SetParent(_panelRoot.transform, false);
            var closeRt = (RectTransform)closeGo.transform;
            closeRt.anchorMin = new Vector2(1f, 1f);
            closeRt.anchorMax = new Vector2(1f, 1f);
            closeRt.pivot = new Vector2(1f, 1f);
            closeRt.anchoredPosition = new Vector2(-16f, -16f);
            closeRt.sizeDelta = new Vector2(32f, 32f);
            var closeImg = closeGo.GetComponent<Image>();
            closeImg.color = Color.clear;
            closeImg.raycastTarget = false;
            var closeLabel = CreateText(closeGo.transform, 20, TextAnchor.MiddleCenter,
                Vector2.zero, new Vector2(32f, 32f), TextMuted);
            closeLabel.text = "×";
            closeLabel.fontStyle = FontStyle.Normal;
            // Its handler is TogglePanel, and since it is only reachable while the panel is open,
            // a click always closes.
            _close = new UiButton { Go = closeGo, Bg = closeImg, Label = closeLabel, Base = Color.clear,
                                    OnClick = TogglePanel };

            // The notice line sits under the pager row near the panel bottom and stays hidden
            // until ShowNotice.
            _notice = CreateText(_panelRoot.transform, 16, TextAnchor.UpperLeft,
                new Vector2(28f, -564f), new Vector2(860f, 24f), Warning);

            // The toast is placed on the canvas, not the panel, so it shows while the panel is
            // closed; it sits 100 units above the screen bottom.
            _toast = CreateText(canvasGo.transform, 20, TextAnchor.LowerCenter,
                new Vector2(0f, 100f), new Vector2(800f, 36f), TextPrimary);
            var toastRt = (RectTransform)_toast.transform;
            toastRt.anchorMin = new Vector2(0.5f, 0f);
            toastRt.anchorMax = new Vector2(0.5f, 0f);
            toastRt.pivot = new Vector2(0.5f, 0f);
            _toast.alignment = TextAnchor.LowerCenter;
            _toast.gameObject.SetActive(false);

            // The panel stays hidden until TogglePanel opens it.
            _panelRoot.SetActive(false);
        }

        // 自绘描边条/色块：面板/卡片的统一线材
        private static Image CreateFrame(Transform parent, Vector2 position, Vector2 size, Color color)
        {
            // Like buttons, frames are anchored top-left and never take raycasts; they draw
            // separators, the tab underline and status dots.
            var go = new GameObject("Frame", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            var img = go.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        private static Text CreateRightText(Transform parent, int size, Vector2 position,
            Vector2 sizeDelta, Color color)
        {
            // Anchored and pivoted at the parent's top-right, so position.x is a negative offset
            // from the right edge; overflow lets text run past the box.
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = position;
            rt.sizeDelta = sizeDelta;
            var text = go.GetComponent<Text>();
            text.font = UiFont.Get();
            text.fontSize = size;
            text.color = color;
            text.alignment = TextAnchor.MiddleRight;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return text;
        }

        private static Text CreateText(Transform parent, int size, TextAnchor anchor,
            Vector2 position, Vector2 sizeDelta, Color color)
        {
            // Anchored at the parent's top-left. Text wraps horizontally and grows downward
            // without clipping. Rich text is on so that colour tags such as the author highlight
            // render.
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = position;
            rt.sizeDelta = sizeDelta;
            var text = go.GetComponent<Text>();
            text.font = UiFont.Get();
            text.fontSize = size;
            text.color = color;
            text.alignment = anchor;
            text.supportRichText = true;
            text.raycastTarget = false;

            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.text = string.Empty;
            return text;
        }
    }
}
