/*
 * Runs an in-game text chat drawn with Unity IMGUI and carried over Photon room events. A '/' key
 * press opens an input line, and Enter raises event 81 to every player in the room, the sender
 * included. Incoming event 81 and event 77 payloads are decoded, resolved to an identity and
 * appended to a bounded history, which OnGUI draws from the bottom up and fades out after a delay.
 * Outside a room, messages are only added locally. System announcements are remembered for a few
 * seconds so that their own network echo is shown as a system line. Layout rects and styles are
 * rebuilt only when the screen size, font size or scale changes, and a version counter invalidates
 * each message's cached measurements.
 */
using System;
using System.Collections.Generic;
using TelvaRen.Features;
using TelvaRen.UI;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelvaRen.Runtime.Misc
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Lives on the plugin's GameObject, where Ensure finds or adds it. It listens for Photon
    /// events only between EnableChat and DisableChat or OnDisable.
    /// </summary>
    internal sealed class TextChatRuntime : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Payload is object[] { nick, text, userId, dead }, as built in TrySendEvent81.
        /// </summary>
        private const byte ChatEventCode = 81;
        /// <summary>
        /// Payload is read as { nick, text }; the user id comes from the resolved sender and the
        /// dead flag is always false.
        /// </summary>
        private const byte LegacyCozyEventCode = 77;
        /// <summary>
        /// Seconds of unscaled time that a sent announcement waits for its own echo before
        /// PruneSystemSignatures drops it.
        /// </summary>
        private const float SelfSystemEchoWindow = 6f;
        /// <summary>
        /// ChatWidth and ChatPanelHeight are multiplied by the clamped scale in EnsureStyles; the
        /// remaining sizes are mostly used as plain pixel offsets.
        /// </summary>
        private const float ChatWidth = 470f;
        private const float ChatPanelHeight = 220f;
        private const float InputHeight = 28f;
        private const float InputGap = 6f;
        private const float BottomInset = 96f;
        private const float PanelPadding = 10f;
        private const float HeaderHeight = 20f;
        private const float LineSpacing = 3f;

        /// <summary>
        /// Set by Ensure, and cleared in OnDestroy only when it still refers to the component being
        /// destroyed.
        /// </summary>
        private static TextChatRuntime _instance;
        /// <summary>
        /// One shared content object whose text is overwritten for each chip before it is measured
        /// and drawn.
        /// </summary>
        private readonly GUIContent _chipContent = new GUIContent();
        /// <summary>
        /// Ordered oldest first; AddMessage trims from index 0 once the history limit is exceeded.
        /// </summary>
        private readonly List<ChatMessage> _messages = new List<ChatMessage>();
        /// <summary>
        /// Announcements raised over the network that have not yet been matched to their echo.
        /// </summary>
        private readonly List<PendingSelfSystem> _pendingSystem = new List<PendingSelfSystem>();
        private string _inputText = string.Empty;
        private bool _inputActive;
        /// <summary>
        /// True only when OpenInput closed an open menu; CloseInput then reopens it.
        /// </summary>
        private bool _restoreMenuAfterInput;
        /// <summary>
        /// Frame on which input opened; DrawInput empties the field on that frame so a character
        /// from the same key press doesn't land in it.
        /// </summary>
        private int _openedInputFrame = -1;
        /// <summary>
        /// Starts at negative infinity so the chat is fully faded until the first message arrives
        /// or input opens.
        /// </summary>
        private float _lastMessageTime = float.NegativeInfinity;
        /// <summary>
        /// -1 never equals a clamped font size (at least 8), so the first EnsureStyles call, and
        /// any call after ApplyConfig, rebuilds everything.
        /// </summary>
        private float _lastFontSize = -1f;
        private float _lastScale = -1f;
        private int _lastScreenWidth;
        private int _lastScreenHeight;
        /// <summary>
        /// Bumped on every style rebuild; a message whose LayoutVersion differs has its
        /// measurements recomputed in DrawChat.
        /// </summary>
        private int _layoutVersion;
        /// <summary>
        /// Screen-space rects, recomputed together in EnsureStyles.
        /// </summary>
        private Rect _chatRect;
        private Rect _headerRect;
        private Rect _messageRect;
        private Rect _inputRect;
        private Rect _inputPrefixRect;
        private Rect _inputTextRect;
        private GUIStyle _headerStyle;
        private GUIStyle _messageStyle;
        private GUIStyle _nameStyle;
        private GUIStyle _chipStyle;
        private GUIStyle _timestampStyle;
        private GUIStyle _inputStyle;
        private GUIStyle _inputPrefixStyle;
        private GUIStyle _inputHintStyle;
        /// <summary>
        /// 1x1 tint textures made by MakeTex on first use and destroyed in OnDestroy.
        /// </summary>
        private Texture2D _panelTexture;
        private Texture2D _headerTexture;
        private Texture2D _inputTexture;
        private Texture2D _borderTexture;
        private Texture2D _accentTexture;
        private Texture2D _clearTexture;
        private Texture2D _whiteTexture;
        /// <summary>
        /// Created once by EnableChat, kept across disable and enable, and disposed in OnDestroy.
        /// </summary>
        private ChatAvatarCache _avatars;

        /// <summary>
        /// Closing the input here ends the text-input capture and restores the menu if input had
        /// hidden it.
        /// </summary>
        private void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
            CloseInput();
        }

        private void OnDestroy()
        {
            // Leaves the static field alone if it refers to a different component.
            if (ReferenceEquals(_instance, this))
                _instance = null;
            _avatars?.Dispose();
            _avatars = null;
            DestroyTexture(ref _panelTexture);
            DestroyTexture(ref _headerTexture);
            DestroyTexture(ref _inputTexture);
            DestroyTexture(ref _borderTexture);
            DestroyTexture(ref _accentTexture);
            DestroyTexture(ref _clearTexture);
            DestroyTexture(ref _whiteTexture);
        }

        /// <summary>
        /// Input runs before drawing so Enter and Escape are marked used before the TextField in
        /// DrawInput can see them.
        /// </summary>
        private void OnGUI()
        {
            if (!MenuFeatures.TextChat)
                return;

            HandleInputEvents();
            DrawChat();
        }

        /// <summary>
        /// Photon calls this for every room event while the component is registered. Codes other
        /// than 81 and 77 are ignored, and any exception from a malformed payload is swallowed.
        /// </summary>
        public void OnEvent(EventData photonEvent)
        {
            try
            {
                switch (photonEvent.Code)
                {
                    case LegacyCozyEventCode:
                        HandleLegacy(photonEvent);
                        break;
                    case ChatEventCode:
                        HandleModern(photonEvent);
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores the flag first, so if no plugin instance exists only the flag changes and no
        /// callback target is registered.
        /// </summary>
        public static void SetEnabled(bool enabled)
        {
            MenuFeatures.TextChat = enabled;
            Ensure();
            if (enabled)
                _instance?.EnableChat();
            else
                _instance?.DisableChat();
        }

        /// <summary>
        /// Returns true only when the event was raised. Empty text or a missing instance gives
        /// false, and not being in a room gives false after showing the text locally.
        /// </summary>
        public static bool AnnounceSystem(string message)
        {
            string text = Clamp(message, ChatConfig.MaxMessageLength);
            if (string.IsNullOrWhiteSpace(text))
                return false;
            Ensure();
            return _instance && _instance.SendSystem(text);
        }

        public static void ApplyConfig()
        {
            // Forces the next EnsureStyles call to rebuild layout and styles with the new
            // configuration.
            if (_instance)
                _instance._lastFontSize = -1f;
        }

        /// <summary>
        /// Reuses a component already on the plugin object before adding a new one, so repeated
        /// calls never add duplicates.
        /// </summary>
        private static void Ensure()
        {
            if (_instance || !Plugin.Instance)
                return;

            _instance = Plugin.Instance.gameObject.GetComponent<TextChatRuntime>()
                        ?? Plugin.Instance.gameObject.AddComponent<TextChatRuntime>();
        }

        private void EnableChat()
        {
            PhotonNetwork.AddCallbackTarget(this);
            // The cache is created only once, however many times chat is enabled.
            _avatars ??= new ChatAvatarCache();
        }

        private void DisableChat()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
            CloseInput();
        }

        /// <summary>
        /// Only KeyDown events are handled. While closed, '/' opens input unless menu input capture
        /// blocks player input. While open, Enter copies and clears the text, closes input and then
        /// sends, and Escape discards the text.
        /// </summary>
        private void HandleInputEvents()
        {
            Event current = Event.current;
            if (current == null || current.type != EventType.KeyDown)
                return;

            if (!_inputActive)
            {
                if (!IsOpenChatKey(current) || MenuInputCapture.BlocksPlayerInput)
                    return;
                OpenInput();
                current.Use();
                return;
            }

            if (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)
            {
                string text = _inputText;
                _inputText = string.Empty;
                CloseInput();
                SendChatMessage(text);
                current.Use();
            }
            else if (current.keyCode == KeyCode.Escape)
            {
                _inputText = string.Empty;
                CloseInput();
                current.Use();
            }
        }

        /// <summary>
        /// Calling it again while already open does nothing.
        /// </summary>
        private void OpenInput()
        {
            if (_inputActive)
                return;

            // Hides an open menu while typing; the remembered flag lets CloseInput put it back.
            MenuUI menu = Plugin.MenuUi;
            _restoreMenuAfterInput = menu && menu.IsOpen;
            if (_restoreMenuAfterInput)
                menu.IsOpen = false;

            _inputActive = true;
            _openedInputFrame = Time.frameCount;
            // Resets the fade timer so the panel is fully visible while typing.
            _lastMessageTime = Time.time;
            // Starts text-input capture and releases game inputs held at that moment.
            MenuInputCapture.Begin(MenuInputCaptureReason.TextInput);
            MenuInputCapture.ReleaseGameInputs();
        }

        /// <summary>
        /// Does nothing when input is already closed, so OnDisable, DisableChat and
        /// HandleInputEvents can all call it.
        /// </summary>
        private void CloseInput()
        {
            if (!_inputActive)
                return;

            _inputActive = false;
            _openedInputFrame = -1;
            MenuInputCapture.End(MenuInputCaptureReason.TextInput);
            // Clears keyboard focus from the text field that DrawInput keeps focusing.
            GUI.FocusControl(null);

            if (!_restoreMenuAfterInput)
                return;

            _restoreMenuAfterInput = false;
            MenuUI menu = Plugin.MenuUi;
            if (menu)
                menu.IsOpen = true;
        }

        /// <summary>
        /// Either the key code or the typed character counts, since a single press can arrive as
        /// separate key and character events.
        /// </summary>
        private static bool IsOpenChatKey(Event current)
        {
            return current != null && (current.keyCode == KeyCode.Slash || current.character == '/');
        }

        /// <summary>
        /// When the event is raised, the local copy arrives back through OnEvent because receivers
        /// are All. When it can't be raised (not in a room, or RaiseEvent fails or throws), the
        /// text is shown locally as a player line.
        /// </summary>
        private void SendChatMessage(string text)
        {
            string message = Clamp(text, ChatConfig.MaxMessageLength);
            if (string.IsNullOrWhiteSpace(message))
                return;

            // The dead flag is read defensively, and any exception leaves it false.
            bool dead = false;
            try
            {
                dead = Character.localCharacter?.data?.dead == true;
            }
            catch
            {
            }

            if (!TrySendEvent81(message, dead))
                AddLocal(message, dead, ChatMessageKind.Player);
        }

        /// <summary>
        /// On success the text is remembered until now + 6 s, so HandleModern can label the
        /// matching echo from the local player as System. On failure it is shown locally as a
        /// system line and false is returned.
        /// </summary>
        private bool SendSystem(string message)
        {
            if (!TrySendEvent81(message, false))
            {
                AddLocal(message, false, ChatMessageKind.System);
                return false;
            }

            PruneSystemSignatures();
            _pendingSystem.Add(new PendingSelfSystem(message, Time.unscaledTime + SelfSystemEchoWindow));
            return true;
        }

        /// <summary>
        /// Returns false outside a room or when RaiseEvent fails or throws. The event is sent
        /// reliably and encrypted to all players, and it isn't cached, so players who join later
        /// don't receive it.
        /// </summary>
        private static bool TrySendEvent81(string message, bool dead)
        {
            if (!PhotonNetwork.InRoom)
                return false;

            // A missing nickname is sent as "???" and a missing user id as an empty string.
            object[] args = { PhotonNetwork.LocalPlayer?.NickName ?? "???", Clamp(message, ChatConfig.MaxMessageLength), PhotonNetwork.LocalPlayer?.UserId ?? string.Empty, dead };
            var options = new RaiseEventOptions { Receivers = ReceiverGroup.All, CachingOption = EventCaching.DoNotCache };
            var send = new SendOptions { Reliability = true, Encrypt = true };
            try
            {
                return PhotonNetwork.RaiseEvent(ChatEventCode, args, options, send);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Needs at least two elements. The user id and dead flag are read only when present, and
        /// the text is clamped again on receipt. For example, after AnnounceSystem("Hi"), a local
        /// echo of "Hi" within 6 s is shown as System, while the same text from a remote player
        /// stays a player line because its sender isn't local.
        /// </summary>
        private void HandleModern(EventData photonEvent)
        {
            if (photonEvent.CustomData is not object[] data || data.Length < 2)
                return;

            string message = Clamp(SafeString(data[1]), ChatConfig.MaxMessageLength);
            if (string.IsNullOrWhiteSpace(message))
                return;

            string senderName = SafeString(data[0]);
            string senderUserId = data.Length >= 3 ? SafeString(data[2]) : string.Empty;
            bool dead = data.Length >= 4 && SafeBool(data[3]);
            Player sender = ResolveSender(photonEvent.Sender);

            ChatMessageKind kind = ChatMessageKind.Player;
            if (sender != null && sender.IsLocal && MatchPendingSystem(message))
                kind = ChatMessageKind.System;

            Deliver(sender, senderName, senderUserId, message, dead, kind);
        }

        /// <summary>
        /// Same decoding as HandleModern, but without the optional fields or the system-echo match.
        /// </summary>
        private void HandleLegacy(EventData photonEvent)
        {
            if (photonEvent.CustomData is not object[] data || data.Length < 2)
                return;

            string message = Clamp(SafeString(data[1]), ChatConfig.MaxMessageLength);
            if (string.IsNullOrWhiteSpace(message))
                return;

            string senderName = SafeString(data[0]);
            Player sender = ResolveSender(photonEvent.Sender);
            Deliver(sender, senderName, sender?.UserId ?? string.Empty, message, false, ChatMessageKind.Player);
        }

        /// <summary>
        /// The timestamp is the local receive time as HH:mm. ChatIdentity.Resolve fills in the
        /// identity from the player or from the fallback values, and system lines then get their
        /// display name overwritten.
        /// </summary>
        private void Deliver(Player sender, string fallbackNick, string fallbackUserId, string message, bool deadHint, ChatMessageKind kind)
        {
            var resolved = new ChatMessage
            {
                Kind = kind,
                Text = message,
                Timestamp = DateTime.Now.ToString("HH:mm")
            };
            ChatIdentity.Resolve(resolved, sender, ClampName(fallbackNick), fallbackUserId, deadHint);
            if (kind == ChatMessageKind.System)
                resolved.DisplayName = "TelvaRen";
            AddMessage(resolved);
        }

        /// <summary>
        /// Like Deliver, but the identity comes from the local player because the message never
        /// went through the network.
        /// </summary>
        private void AddLocal(string message, bool dead, ChatMessageKind kind)
        {
            var resolved = new ChatMessage
            {
                Kind = kind,
                Text = message,
                Timestamp = DateTime.Now.ToString("HH:mm")
            };
            ChatIdentity.Resolve(
                resolved,
                PhotonNetwork.LocalPlayer,
                ClampName(GetLocalNick()),
                GetLocalUserId(),
                dead);
            if (kind == ChatMessageKind.System)
                resolved.DisplayName = "TelvaRen";
            AddMessage(resolved);
        }

        /// <summary>
        /// Builds the name, timestamp and body content once. It records which rich-text setting the
        /// body was built with so DrawChat can rebuild it if the setting changes. The limit goes
        /// through ClampHistory on every add, so lowering it drops the oldest entries at the next
        /// message.
        /// </summary>
        private void AddMessage(ChatMessage message)
        {
            message.NameContent = new GUIContent(BuildNameMarkup(message));
            message.TimestampContent = new GUIContent(message.Timestamp);
            message.BodyAllowsRichText = MenuFeatures.ChatAllowRichText;
            message.BodyContent = new GUIContent(BuildBodyMarkup(message));
            _messages.Add(message);
            int maxHistory = ChatConfig.ClampHistory(ChatConfig.MaxHistory);
            while (_messages.Count > maxHistory)
                _messages.RemoveAt(0);
            _lastMessageTime = Time.time;
        }

        /// <summary>
        /// Draws nothing when faded out and input is closed. Otherwise messages are laid out from
        /// the newest at the bottom of the message rect upward, and drawing stops at the first one
        /// that would cross its top, so older messages are hidden rather than clipped.
        /// </summary>
        private void DrawChat()
        {
            float alpha = GetChatAlpha();
            if (alpha <= 0.01f && !_inputActive)
                return;

            EnsureStyles();
            Color oldColor = GUI.color;
            float renderAlpha = _inputActive ? 1f : alpha;
            DrawChatPanel(renderAlpha);

            GUI.color = new Color(1f, 1f, 1f, renderAlpha);
            GUI.Label(_headerRect, "Text Chat", _headerStyle);

            bool showAvatars = MenuFeatures.ChatShowAvatars;
            float scale = Mathf.Clamp(ChatConfig.Scale, 0.6f, 2f);
            // For example, a font size of 14 at scale 1 gives (14 + 20) * 1 = 34 px avatars. With
            // the 8 px gap, the body starts 42 px right of the message rect.
            float avatarSize = showAvatars ? Mathf.Round((ChatConfig.FontSize + HeaderHeight) * scale) : 0f;
            float avatarGap = showAvatars ? 8f : 0f;
            float bodyX = _messageRect.x + avatarSize + avatarGap;
            // At scale 1 on a wide screen the message rect is 470 - 20 = 450 px wide, which leaves
            // 408 px for the body. The width never drops below 60 px.
            float bodyWidth = Mathf.Max(60f, _messageRect.width - avatarSize - avatarGap);
            float rowHeight = Mathf.Max(_nameStyle.lineHeight, 18f * scale) + 2f;
            float y = _messageRect.yMax;

            for (int i = _messages.Count - 1; i >= 0; i--)
            {
                ChatMessage message = _messages[i];
                GUIContent name = message.NameContent;
                // The rich-text option was toggled after this message was built, so the body is
                // rebuilt and its layout marked stale.
                if (message.BodyAllowsRichText != MenuFeatures.ChatAllowRichText)
                {
                    message.BodyContent.text = BuildBodyMarkup(message);
                    message.BodyAllowsRichText = MenuFeatures.ChatAllowRichText;
                    message.LayoutVersion = -1;
                }
                GUIContent body = message.BodyContent;
                // Measurements are cached per message and redone only after a style rebuild or
                // when the body width changes.
                if (message.LayoutVersion != _layoutVersion || !Mathf.Approximately(message.LayoutTextWidth, bodyWidth))
                {
                    message.BodyHeight = _messageStyle.CalcHeight(body, bodyWidth);
                    message.NameWidth = Mathf.Min(_nameStyle.CalcSize(name).x, bodyWidth);
                    message.TimestampWidth = string.IsNullOrEmpty(message.Timestamp)
                        ? 0f
                        : _timestampStyle.CalcSize(message.TimestampContent).x + 4f;
                    message.LayoutVersion = _layoutVersion;
                    message.LayoutTextWidth = bodyWidth;
                }
                float bodyHeight = message.BodyHeight;
                // A block is at least as tall as the avatar, and each block is separated from the
                // one below by 3 px.
                float blockHeight = Mathf.Max(avatarSize, rowHeight + bodyHeight + 2f);
                y -= blockHeight + 3f;
                if (y < _messageRect.yMin)
                    break;

                if (showAvatars)
                {
                    Texture2D avatar = message.Kind == ChatMessageKind.System
                        ? _avatars?.Fallback()
                        : _avatars?.GetTexture(message.SteamId);
                    if (avatar)
                    {
                        GUI.color = new Color(1f, 1f, 1f, renderAlpha);
                        GUI.DrawTexture(new Rect(_messageRect.x, y, avatarSize, avatarSize), avatar, ScaleMode.StretchToFill);
                    }
                }

                GUI.color = new Color(1f, 1f, 1f, renderAlpha);
                float nameWidth = message.NameWidth;
                GUI.Label(new Rect(bodyX, y, nameWidth, rowHeight), name, _nameStyle);

                // Timestamp goes on the right edge while the tag chips sit
                // directly after the name, so the two never collide.
                float timestampWidth = 0f;
                if (MenuFeatures.ChatShowTimestamps && !string.IsNullOrEmpty(message.Timestamp))
                {
                    GUIContent timestampContent = message.TimestampContent;
                    timestampWidth = message.TimestampWidth;
                    GUI.color = new Color(1f, 1f, 1f, renderAlpha);
                    GUI.Label(new Rect(bodyX + bodyWidth - timestampWidth, y, timestampWidth, rowHeight), timestampContent, _timestampStyle);
                }

                // Chips start 6 px after the name and must end 4 px before the timestamp. When
                // timestamps are hidden, the limit is 4 px before the right edge of the body.
                DrawTagChips(message, bodyX + nameWidth + 6f, y, rowHeight, bodyX + bodyWidth - timestampWidth - 4f, renderAlpha, scale);

                GUI.color = new Color(1f, 1f, 1f, renderAlpha);
                GUI.Label(new Rect(bodyX, y + rowHeight, bodyWidth, bodyHeight), body, _messageStyle);
            }

            if (_inputActive)
                DrawInput();

            GUI.color = oldColor;
        }

        /// <summary>
        /// Chips are laid out left to right. Empty tags are skipped, and drawing stops at the first
        /// chip that would pass maxX. Chip height is the row height minus 4, capped at 18 * scale,
        /// and the chip is centred vertically in the row.
        /// </summary>
        private void DrawTagChips(ChatMessage message, float startX, float blockY, float headerHeight, float maxX, float alpha, float scale)
        {
            if (message.Tags.Count == 0)
                return;
            float chipHeight = Mathf.Min(headerHeight - 4f, 18f * scale);
            float chipY = blockY + (headerHeight - chipHeight) * 0.5f;
            float x = startX;
            foreach (ChatTag tag in message.Tags)
            {
                if (string.IsNullOrEmpty(tag.Text))
                    continue;
                _chipContent.text = tag.Text;
                // The width is the measured text plus 12 px of horizontal room. Chips are
                // separated by 4 px.
                float width = _chipStyle.CalcSize(_chipContent).x + 12f;
                if (x + width > maxX)
                    return;
                Rect rect = new Rect(x, chipY, width, chipHeight);
                Color fill = tag.Color;
                // The fill is the tag colour at 85% of the current fade alpha, and the 1 px
                // outline uses white at 22%.
                fill.a = 0.85f * alpha;
                GUI.color = fill;
                GUI.DrawTexture(rect, _whiteTexture);
                GUI.color = new Color(1f, 1f, 1f, 0.22f * alpha);
                GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1f), _whiteTexture);
                GUI.DrawTexture(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), _whiteTexture);
                GUI.DrawTexture(new Rect(rect.x, rect.y, 1f, rect.height), _whiteTexture);
                GUI.DrawTexture(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), _whiteTexture);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.Label(rect, _chipContent, _chipStyle);
                x += width + 4f;
            }
        }

        /// <summary>
        /// The hint is drawn under the field only while the text is empty. The field is capped at
        /// MaxMessageLength and refocused on every call so keystrokes keep going to it.
        /// </summary>
        private void DrawInput()
        {
            DrawInputPanel();
            GUI.color = Color.white;
            GUI.Label(_inputPrefixRect, "/", _inputPrefixStyle);
            if (string.IsNullOrEmpty(_inputText))
                GUI.Label(_inputTextRect, "Type a message...", _inputHintStyle);

            GUI.SetNextControlName("TelvaRen_TextChatInput");
            _inputText = GUI.TextField(_inputTextRect, _inputText, ChatConfig.MaxMessageLength, _inputStyle);
            // Empties the field on the frame input opened, dropping any character that arrived
            // with the opening key.
            if (_openedInputFrame == Time.frameCount)
                _inputText = string.Empty;
            GUI.FocusControl("TelvaRen_TextChatInput");
        }

        /// <summary>
        /// System lines always show the fixed name. Player names are inserted inside a colour tag
        /// that the rich-text name style renders.
        /// </summary>
        private static string BuildNameMarkup(ChatMessage message)
        {
            if (message.Kind == ChatMessageKind.System)
                return "<b><color=#5ED0A0>TelvaRen</color></b>";

            return "<b><color=#F5D38A>" + message.DisplayName + "</color></b>";
        }

        /// <summary>
        /// When rich text is disabled, markup is stripped from the text before it is wrapped. Dead
        /// players' lines use a dimmer tint.
        /// </summary>
        private static string BuildBodyMarkup(ChatMessage message)
        {
            string text = MenuFeatures.ChatAllowRichText ? message.Text : ChatIdentity.StripRichText(message.Text);
            if (message.Kind == ChatMessageKind.System)
                return "<i><color=#D8C98A>" + text + "</color></i>";

            string color = message.IsDead ? "#C9B7B7" : "#E4DED0";
            return "<color=" + color + ">" + text + "</color>";
        }

        /// <summary>
        /// Alpha stays 1 while input is open or for FadeDelay seconds (at least 1), then falls
        /// linearly to 0 over 3 s. For example, with FadeDelay 5, age 6 gives 1 - 1/3 ≈ 0.67 and
        /// age 8 gives 0.
        /// </summary>
        private float GetChatAlpha()
        {
            if (_inputActive)
                return 1f;

            float visibleFor = Mathf.Max(1f, ChatConfig.FadeDelay);
            float age = Time.time - _lastMessageTime;
            if (age < visibleFor)
                return 1f;
            return Mathf.Clamp01(1f - (age - visibleFor) / 3f);
        }

        /// <summary>
        /// Font size is clamped to 8..28 and scale to 0.6..2. When the screen size and both values
        /// are unchanged, nothing is rebuilt. Otherwise all rects and styles are recreated and
        /// _layoutVersion is bumped so cached message sizes are remeasured.
        /// </summary>
        private void EnsureStyles()
        {
            float fontSize = Mathf.Clamp(ChatConfig.FontSize, 8f, InputHeight);
            float scale = Mathf.Clamp(ChatConfig.Scale, 0.6f, 2f);
            if (_messageStyle != null && Screen.width == _lastScreenWidth && Screen.height == _lastScreenHeight
                && Mathf.Approximately(_lastFontSize, fontSize) && Mathf.Approximately(_lastScale, scale))
                return;

            _lastScreenWidth = Screen.width;
            _lastScreenHeight = Screen.height;
            _lastFontSize = fontSize;
            _lastScale = scale;
            _layoutVersion++;

            // The panel always sits above the chat input line: the input
            // anchors to the bottom safe area and the panel grows upward from
            // just above it when resized.
            float chatWidth = Mathf.Min(ChatWidth * scale, Mathf.Max(300f, Screen.width - 24f));
            // For example, on a 1920x1080 screen at scale 1: chatWidth = 470, x = (1920 - 470) / 2
            // = 725, inputY = 1080 - 96 - 28 = 956, and the panel top is 956 - 6 - 220 = 730.
            float chatHeight = ChatPanelHeight * scale;
            float x = Mathf.Max(12f, (Screen.width - chatWidth) * 0.5f);
            float inputY = Mathf.Max(12f, Screen.height - BottomInset - InputHeight);
            float y = Mathf.Max(12f, inputY - InputGap - chatHeight);

            _chatRect = new Rect(x, y, chatWidth, chatHeight);
            // The header and message rects are inset by PanelPadding on the left and are 20 px
            // narrower than the panel. The message area sits 7 px below the header band.
            _headerRect = new Rect(x + PanelPadding, y + 4f, chatWidth - HeaderHeight, HeaderHeight);
            _messageRect = new Rect(x + PanelPadding, y + HeaderHeight + 7f, chatWidth - HeaderHeight, chatHeight - HeaderHeight - 14f);
            _inputRect = new Rect(x, inputY, chatWidth, InputHeight);
            _inputPrefixRect = new Rect(x + PanelPadding, inputY + 4f, 18f, HeaderHeight);
            _inputTextRect = new Rect(x + 30f, inputY + 4f, chatWidth - 40f, HeaderHeight);

            // Textures are created only once; later rebuilds reuse them and only recreate the
            // styles.
            if (_panelTexture == null)
                _panelTexture = MakeTex(new Color(0.025f, 0.025f, 0.028f, 0.72f));
            if (_headerTexture == null)
                _headerTexture = MakeTex(new Color(1f, 1f, 1f, 0.055f));
            if (_inputTexture == null)
                _inputTexture = MakeTex(new Color(0.025f, 0.025f, 0.03f, 0.86f));
            if (_borderTexture == null)
                _borderTexture = MakeTex(new Color(1f, 1f, 1f, 0.18f));
            if (_accentTexture == null)
                _accentTexture = MakeTex(new Color(0.35f, 0.78f, 0.62f, 0.88f));
            if (_clearTexture == null)
                _clearTexture = MakeTex(new Color(0f, 0f, 0f, 0f));
            if (_whiteTexture == null)
                _whiteTexture = MakeTex(Color.white);

            // The body font is the clamped size times scale, rounded; for example, 14 at scale 1.5
            // gives 21.
            int bodyFont = Mathf.RoundToInt(fontSize * scale);
            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(12f * scale),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(0.86f, 0.94f, 0.88f, 0.96f) }
            };
            _messageStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = bodyFont,
                wordWrap = true,
                richText = true,
                padding = new RectOffset(0, 0, 1, 1),
                normal = { textColor = new Color(0.88f, 0.86f, 0.77f, 1f) }
            };
            _nameStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = bodyFont,
                fontStyle = FontStyle.Bold,
                richText = true,
                wordWrap = false,
                clipping = TextClipping.Clip,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = Color.white }
            };
            _chipStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(9, Mathf.RoundToInt(PanelPadding * scale)),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Color.white }
            };
            _timestampStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(9, Mathf.RoundToInt(PanelPadding * scale)),
                alignment = TextAnchor.MiddleRight,
                normal = { textColor = new Color(0.55f, 0.55f, 0.58f, 1f) }
            };
            // Clear backgrounds in every state let the input panel drawn underneath by
            // DrawInputPanel show through.
            _inputStyle = new GUIStyle(GUI.skin.textField)
            {
                fontSize = bodyFont,
                richText = false,
                clipping = TextClipping.Clip,
                padding = new RectOffset(0, 0, 2, 0),
                normal = { background = _clearTexture, textColor = Color.white },
                focused = { background = _clearTexture, textColor = Color.white },
                hover = { background = _clearTexture, textColor = Color.white },
                active = { background = _clearTexture, textColor = Color.white }
            };
            _inputPrefixStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(15f * scale),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.44f, 0.9f, 0.7f, 1f) }
            };
            _inputHintStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = bodyFont,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(0.78f, 0.76f, 0.68f, 0.55f) }
            };
        }

        /// <summary>
        /// The background alpha is the fade alpha times PanelOpacity + 0.15, clamped to 0..1; for
        /// example, opacity 0.6 at full fade gives 0.75. The borders, the 3 px left accent and the
        /// header band use the plain fade alpha.
        /// </summary>
        private void DrawChatPanel(float alpha)
        {
            Color oldColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha * Mathf.Clamp01(ChatConfig.PanelOpacity + 0.15f));
            GUI.DrawTexture(_chatRect, _panelTexture);

            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(new Rect(_chatRect.x, _chatRect.y, _chatRect.width, 1f), _borderTexture);
            GUI.DrawTexture(new Rect(_chatRect.x, _chatRect.yMax - 1f, _chatRect.width, 1f), _borderTexture);
            GUI.DrawTexture(new Rect(_chatRect.x, _chatRect.y, 1f, _chatRect.height), _borderTexture);
            GUI.DrawTexture(new Rect(_chatRect.xMax - 1f, _chatRect.y, 1f, _chatRect.height), _borderTexture);
            GUI.DrawTexture(new Rect(_chatRect.x, _chatRect.y, 3f, _chatRect.height), _accentTexture);
            GUI.DrawTexture(new Rect(_chatRect.x + 3f, _chatRect.y, _chatRect.width - 3f, HeaderHeight + 7f), _headerTexture);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Always drawn at full opacity, because it is drawn only while input is open and the chat
        /// alpha is 1 then.
        /// </summary>
        private void DrawInputPanel()
        {
            Color oldColor = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(_inputRect, _inputTexture);
            GUI.DrawTexture(new Rect(_inputRect.x, _inputRect.y, _inputRect.width, 1f), _borderTexture);
            GUI.DrawTexture(new Rect(_inputRect.x, _inputRect.yMax - 1f, _inputRect.width, 1f), _borderTexture);
            GUI.DrawTexture(new Rect(_inputRect.x, _inputRect.y, 1f, _inputRect.height), _borderTexture);
            GUI.DrawTexture(new Rect(_inputRect.xMax - 1f, _inputRect.y, 1f, _inputRect.height), _borderTexture);
            GUI.DrawTexture(new Rect(_inputRect.x, _inputRect.y, 3f, _inputRect.height), _accentTexture);
            GUI.color = oldColor;
        }

        /// <summary>
        /// HideAndDontSave keeps the texture out of the scene and out of scene unloads, so it must
        /// be destroyed explicitly, as OnDestroy does.
        /// </summary>
        private static Texture2D MakeTex(Color color)
        {
            var texture = new Texture2D(1, 1)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Also nulls the field so EnsureStyles would recreate the texture if it ran again.
        /// </summary>
        private static void DestroyTexture(ref Texture2D texture)
        {
            if (texture)
                Destroy(texture);
            texture = null;
        }

        /// <summary>
        /// Returns null for actor numbers of 0 or below, outside a room, or when the lookup throws.
        /// Callers then fall back to the nickname and id from the payload.
        /// </summary>
        private static Player ResolveSender(int senderActor)
        {
            if (senderActor <= 0 || PhotonNetwork.CurrentRoom == null)
                return null;
            try
            {
                return PhotonNetwork.CurrentRoom.GetPlayer(senderActor, false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prunes expired entries first, then removes only the first exact ordinal match, so two
        /// identical announcements need two echoes.
        /// </summary>
        private bool MatchPendingSystem(string message)
        {
            PruneSystemSignatures();
            for (int i = 0; i < _pendingSystem.Count; i++)
            {
                if (!string.Equals(_pendingSystem[i].Text, message, StringComparison.Ordinal))
                    continue;
                _pendingSystem.RemoveAt(i);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Iterates backward so removing an entry doesn't skip the next one.
        /// </summary>
        private void PruneSystemSignatures()
        {
            float now = Time.unscaledTime;
            for (int i = _pendingSystem.Count - 1; i >= 0; i--)
            {
                if (now >= _pendingSystem[i].ExpiresAt)
                    _pendingSystem.RemoveAt(i);
            }
        }

        /// <summary>
        /// Null, empty or whitespace nicknames become "???".
        /// </summary>
        private static string GetLocalNick()
        {
            string nick = PhotonNetwork.LocalPlayer?.NickName;
            if (!string.IsNullOrWhiteSpace(nick))
                return nick;
            return "???";
        }

        private static string GetLocalUserId()
        {
            return PhotonNetwork.LocalPlayer?.UserId ?? string.Empty;
        }

        /// <summary>
        /// Guards against ToString throwing on payload objects; null becomes an empty string.
        /// </summary>
        private static string SafeString(object value)
        {
            try
            {
                return value?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Accepts a real bool or any value whose string form parses as a bool, such as "True".
        /// Anything else is false.
        /// </summary>
        private static bool SafeBool(object value)
        {
            if (value is bool boolValue)
                return boolValue;
            return bool.TryParse(SafeString(value), out bool parsed) && parsed;
        }

        /// <summary>
        /// Null or whitespace gives an empty string. Otherwise the text is trimmed and then cut;
        /// for example, "  hello  " with a limit of 3 becomes "hel".
        /// </summary>
        private static string Clamp(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            string trimmed = value.Trim();
            return trimmed.Length <= maxLength ? trimmed : trimmed.Substring(0, maxLength);
        }

        /// <summary>
        /// Uses the sender length limit, and substitutes "???" when nothing is left.
        /// </summary>
        private static string ClampName(string value)
        {
            string trimmed = Clamp(value, ChatConfig.MaxSenderLength);
            return string.IsNullOrEmpty(trimmed) ? "???" : trimmed;
        }

        /// <summary>
        /// A sent announcement text and the unscaled time after which it no longer counts as
        /// awaiting its echo.
        /// </summary>
        private readonly struct PendingSelfSystem
        {
            public PendingSelfSystem(string text, float expiresAt)
            {
                Text = text;
                ExpiresAt = expiresAt;
            }

            public string Text { get; }
            public float ExpiresAt { get; }
        }
    }
}
