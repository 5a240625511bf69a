/*
 * Defines the menu features for chat, notifications and voice. Most of them are toggles that write
 * one boolean into MenuFeatures or NotificationSettings when enabled or disabled. The chat toggles
 * and sliders also write ChatConfig or MenuFeatures and then call TextChatRuntime.ApplyConfig so
 * the overlay picks up the change. NoMoreAudioFilters is the stateful part. While it is active, it
 * keeps a snapshot of each AudioSource it has touched, keyed by instance ID. When OnTick runs, at
 * most once per four seconds of unscaled time, it finds active Speakers and strips spatial, mixer
 * and filter processing from their sources. Disabling it writes every snapshot back.
 */
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Misc;
using TelvaRen.UI;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.Audio;

namespace TelvaRen.Features.Misc;

/// <summary>
/// Only toggles MenuFeatures.BypassLoginVersionCheck and keeps no state of its own.
/// </summary>
public class BypassLoginVersionCheck : Feature
{
    public BypassLoginVersionCheck()
    {
        Name = "Bypass Login Version Check";
        Description = "Bypasses PEAK's login version check. Does not make different game versions compatible.";
    }

    public override string KeybindId => "TelvaRen.Features.Misc.VersionCheckCompatibility";

    protected override void OnEnable() => MenuFeatures.BypassLoginVersionCheck = true;
    protected override void OnDisable() => MenuFeatures.BypassLoginVersionCheck = false;
}

/// <summary>
/// The class name, the menu name and the flag it writes differ. Go by the flag: enabling sets
/// MenuFeatures.DisableClientSideTimeout and nothing else.
/// </summary>
public class DisableClientSideTimeout : Feature
{
    public DisableClientSideTimeout()
    {
        Name = "Use WSS Transport";
        Description =
            "Uses secure WebSockets for future Photon gameplay and voice connections. "
            + "May help on networks with UDP issues; reconnect to apply. Does not disable timeouts.";
    }

    protected override void OnEnable() => MenuFeatures.DisableClientSideTimeout = true;

    /// <summary>
    /// Disabling does more than enabling. The flag is cleared first, and then
    /// DisableClientSideTimeoutPatch.RestoreSettings is called.
    /// </summary>
    protected override void OnDisable()
    {
        MenuFeatures.DisableClientSideTimeout = false;
        TelvaRen.Patches.Misc.DisableClientSideTimeoutPatch.RestoreSettings();
    }
}

public class HostChangeNotifications : Feature
{
    public HostChangeNotifications()
    {
        Name = "Notify Host Change";
        Description = "Show a notification when the lobby host migrates to another player.";
        // The menu toggle starts from the flag's current value, through Enabled rather than
        // SetEnabledSilently, which the chat toggles below use.
        Enabled = MenuFeatures.HostChangeNotifications;
    }

    protected override void OnEnable() => MenuFeatures.HostChangeNotifications = true;
    protected override void OnDisable() => MenuFeatures.HostChangeNotifications = false;
}

public class PlayerLifeNotifications : Feature
{
    public PlayerLifeNotifications()
    {
        Name = "Notify In Game Events";
        Description = "Show who died, passed out, revived whom, or sent a remote life-state action.";
        Enabled = MenuFeatures.PlayerLifeNotifications;
    }

    /// <summary>
    /// OnTick writes true, so each tick sets the flag again even if other code cleared it. OnEnable
    /// reuses OnTick for the first write.
    /// </summary>
    protected override void OnEnable() => OnTick();
    protected override void OnDisable() => MenuFeatures.PlayerLifeNotifications = false;
    public override void OnTick() => MenuFeatures.PlayerLifeNotifications = true;
}

public class KeybindToggleNotifications : Feature
{
    public KeybindToggleNotifications()
    {
        Name = "Notify Keybind Toggles";
        Description = "Show notifications when a feature keybind runs or toggles a feature.";
        Enabled = NotificationSettings.KeybindToggles;
    }

    protected override void OnEnable() => NotificationSettings.KeybindToggles = true;
    protected override void OnDisable() => NotificationSettings.KeybindToggles = false;
}

public class RpcNotifications : Feature
{
    public RpcNotifications()
    {
        Name = "Notify Modder Detections & Protections";
        Description = "Show notifications for tracked Photon RPCs and blocked modded RPCs.";
        Enabled = MenuFeatures.RpcNotifications;
    }

    /// <summary>
    /// Same pattern as PlayerLifeNotifications: OnTick sets the flag again on every tick and
    /// OnEnable calls it once.
    /// </summary>
    protected override void OnEnable() => OnTick();
    protected override void OnDisable() => MenuFeatures.RpcNotifications = false;
    public override void OnTick() => MenuFeatures.RpcNotifications = true;
}

public class JoinLeaveNotifications : Feature
{
    public JoinLeaveNotifications()
    {
        Name = "Notify Player Lifecycle";
        Description = "Show notifications when players enter or leave the lobby.";
        Enabled = MenuFeatures.JoinLeaveNotifications;
    }

    /// <summary>
    /// Same pattern again: the flag is written on enable and on every tick, and cleared only on
    /// disable.
    /// </summary>
    protected override void OnEnable() => OnTick();
    protected override void OnDisable() => MenuFeatures.JoinLeaveNotifications = false;
    public override void OnTick() => MenuFeatures.JoinLeaveNotifications = true;
}

public class GameTextTagNotifications : Feature
{
    public GameTextTagNotifications()
    {
        Name = "Tag In Game Notifications";
        Description = "Rewrite PEAK's own join, leave, and host lines to include player tags like [FRIEND] or [MODDER].";
        Enabled = MenuFeatures.GameTextTagNotifications;
    }

    protected override void OnEnable() => MenuFeatures.GameTextTagNotifications = true;
    protected override void OnDisable() => MenuFeatures.GameTextTagNotifications = false;
}

public class ChatShowAvatars : Feature
{
    public ChatShowAvatars()
    {
        Name = "Chat Avatars";
        Description = "Show Steam profile pictures next to chat messages.";
        // The stored flag is copied into the toggle with SetEnabledSilently instead of assigning
        // Enabled.
        SetEnabledSilently(MenuFeatures.ChatShowAvatars);
    }

    protected override void OnEnable()
    {
        MenuFeatures.ChatShowAvatars = true;
        // The flag is written before ApplyConfig, so the overlay is refreshed after the setting
        // has changed.
        TextChatRuntime.ApplyConfig();
    }

    protected override void OnDisable()
    {
        MenuFeatures.ChatShowAvatars = false;
        TextChatRuntime.ApplyConfig();
    }
}

/// <summary>
/// Seconds from 2 to 60 in whole steps. Unlike the other chat sliders, a change here only stores
/// the value and does not call ApplyConfig.
/// </summary>
public class ChatFadeDelay : NumberFeature
{
    public ChatFadeDelay()
    {
        Name = "Chat Fade Delay";
        Description = "Seconds of inactivity before the chat fades out.";
        Min = 2f;
        Max = 60f;
        Value = ChatConfig.FadeDelay;
        Step = 1f;
        Decimals = 0;
        Unit = "s";
    }

    /// <summary>
    /// The slider value is stored as-is, with no clamping or rounding here.
    /// </summary>
    protected override void OnValueChanged(float newValue) => ChatConfig.FadeDelay = newValue;
}

public class ChatFontSize : NumberFeature
{
    public ChatFontSize()
    {
        Name = "Chat Font Size";
        Description = "Font size of chat messages.";
        Min = 8f;
        Max = 28f;
        Value = ChatConfig.FontSize;
        Step = 1f;
        Decimals = 0;
    }

    protected override void OnValueChanged(float newValue)
    {
        ChatConfig.FontSize = newValue;
        TextChatRuntime.ApplyConfig();
    }
}

/// <summary>
/// The slider moves in steps of 10 between 10 and 500, but the stored value is always an integer.
/// </summary>
public class ChatMaxHistory : NumberFeature
{
    public ChatMaxHistory()
    {
        Name = "Chat History";
        Description = "Maximum number of chat messages kept in the overlay.";
        Min = 10f;
        Max = 500f;
        Value = ChatConfig.MaxHistory;
        Step = 10f;
        Decimals = 0;
    }

    protected override void OnValueChanged(float newValue)
    {
        // The float is rounded to a whole message count before ClampHistory bounds it. For
        // example, 137.6 becomes 138.
        ChatConfig.MaxHistory = ChatConfig.ClampHistory(Mathf.RoundToInt(newValue));
        TextChatRuntime.ApplyConfig();
    }
}

public class ChatPanelOpacity : NumberFeature
{
    public ChatPanelOpacity()
    {
        Name = "Chat Opacity";
        Description = "Background opacity of the chat panel.";
        Min = 0.1f;
        Max = 1f;
        Value = ChatConfig.PanelOpacity;
        Step = 0.05f;
        Decimals = 2;
    }

    protected override void OnValueChanged(float newValue)
    {
        // Clamp01 caps the value at 1, so 1.2 is stored as 1. The lower bound it applies is 0, not
        // the slider's minimum of 0.1.
        ChatConfig.PanelOpacity = Mathf.Clamp01(newValue);
        TextChatRuntime.ApplyConfig();
    }
}

public class ChatAllowRichText : Feature
{
    public ChatAllowRichText()
    {
        Name = "Chat Rich Text";
        Description =
            "Allow incoming messages to use rich-text tags. Off by default so remote markup cannot be injected.";
        // Starts from the stored flag without a change callback, like the other chat toggles.
        SetEnabledSilently(MenuFeatures.ChatAllowRichText);
    }

    protected override void OnEnable()
    {
        MenuFeatures.ChatAllowRichText = true;
        TextChatRuntime.ApplyConfig();
    }

    protected override void OnDisable()
    {
        MenuFeatures.ChatAllowRichText = false;
        TextChatRuntime.ApplyConfig();
    }
}

public class ChatScale : NumberFeature
{
    public ChatScale()
    {
        Name = "Chat Scale";
        Description = "Overall scale of chat text and rows.";
        Min = 0.6f;
        Max = 2f;
        Value = ChatConfig.Scale;
        Step = 0.05f;
        Decimals = 2;
    }

    protected override void OnValueChanged(float newValue)
    {
        // Stored without clamping in the range 0.6 to 2, then the overlay is refreshed.
        ChatConfig.Scale = newValue;
        TextChatRuntime.ApplyConfig();
    }
}

public class ChatShowTimestamps : Feature
{
    public ChatShowTimestamps()
    {
        Name = "Chat Timestamps";
        Description = "Show a timestamp on each chat message.";
        SetEnabledSilently(MenuFeatures.ChatShowTimestamps);
    }

    protected override void OnEnable()
    {
        MenuFeatures.ChatShowTimestamps = true;
        TextChatRuntime.ApplyConfig();
    }

    protected override void OnDisable()
    {
        MenuFeatures.ChatShowTimestamps = false;
        TextChatRuntime.ApplyConfig();
    }
}

/// <summary>
/// Does not sync its initial state from anywhere; both directions go straight to
/// TextChatRuntime.SetEnabled.
/// </summary>
public class TextChat : Feature
{
    public TextChat()
    {
        Name = "Text Chat";
        Description = "In-game text chat overlay. (Compatible with PeakTextChat)";
    }

    protected override void OnEnable() => TextChatRuntime.SetEnabled(true);

    protected override void OnDisable() => TextChatRuntime.SetEnabled(false);
}

public class NoMoreAudioFilters : Feature
{
    /// <summary>
    /// Points at the enabled instance, and is null while the feature is off. IsActive, ApplyVoice
    /// and OnTick all read it, and if two instances were enabled, the last one wins.
    /// </summary>
    private static NoMoreAudioFilters _active;
    /// <summary>
    /// Seconds of Time.unscaledTime between two Speaker scans.
    /// </summary>
    private const float ScanInterval = 4f;
    /// <summary>
    /// A filter component paired with its enabled flag as it was when the filter was first
    /// recorded.
    /// </summary>
    private readonly struct BehaviourState
    {
        public BehaviourState(Behaviour behaviour, bool enabled)
        {
            Behaviour = behaviour;
            Enabled = enabled;
        }
        internal Behaviour Behaviour { get; }
        internal bool Enabled { get; }
    }

    /// <summary>
    /// A snapshot of one AudioSource's settings, taken when the entry is created, before this
    /// feature changes anything. Restore writes the snapshot back. Volume is the only part that
    /// changes later, through RememberVolume.
    /// </summary>
    private sealed class AudioSourceState
    {
        private readonly System.Collections.Generic.List<BehaviourState> _filters = new System.Collections.Generic.List<BehaviourState>();
        private readonly AudioMixerGroup _mixer;
        private readonly AudioSource _source;
        private readonly float _spatialBlend;
        private readonly float _dopplerLevel;
        private readonly float _reverbZoneMix;
        private readonly bool _bypassEffects;
        private readonly bool _bypassReverbZones;
        private readonly bool _bypassListenerEffects;
        private readonly bool _spatialize;
        private float _volume;

        internal AudioSourceState(AudioSource source)
        {
            _source = source;
            _bypassEffects = source.bypassEffects;
            _bypassReverbZones = source.bypassReverbZones;
            _bypassListenerEffects = source.bypassListenerEffects;
            _spatialize = source.spatialize;
            _spatialBlend = source.spatialBlend;
            _dopplerLevel = source.dopplerLevel;
            _reverbZoneMix = source.reverbZoneMix;
            _mixer = source.outputAudioMixerGroup;
            _volume = source.volume;
            // Records only filters on the source's own GameObject. These are the six built-in
            // filter types plus VoiceObscuranceFilter. For a VoiceObscuranceFilter, the four
            // filters it references are recorded as well.
            Behaviour[] behaviours = source.GetComponents<Behaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                var behaviour = behaviours[i];
                if (behaviour is AudioReverbFilter or AudioEchoFilter or AudioDistortionFilter
                    or AudioLowPassFilter or AudioHighPassFilter or AudioChorusFilter)
                {
                    RememberFilter(behaviour);
                }
                else if (behaviour is VoiceObscuranceFilter voiceFilter)
                {
                    RememberFilter(voiceFilter);
                    RememberFilter(voiceFilter.lowPass);
                    RememberFilter(voiceFilter.highPass);
                    RememberFilter(voiceFilter.reverb);
                    RememberFilter(voiceFilter.echo);
                }
            }
        }

        /// <summary>
        /// Uses Unity's Object-to-bool conversion, so it turns false once the source is destroyed.
        /// </summary>
        internal bool IsAlive => _source;

        internal void RememberVolume() => _volume = _source.volume;

        /// <summary>
        /// Skips destroyed or null filters and ignores duplicates by reference. This matters
        /// because a filter referenced by the voice filter can also turn up in the GetComponents
        /// list. Only the enabled state seen the first time is kept.
        /// </summary>
        private void RememberFilter(Behaviour filter)
        {
            if (!filter)
                return;
            for (int i = 0; i < _filters.Count; i++)
            {
                if (_filters[i].Behaviour == filter)
                    return;
            }
            _filters.Add(new BehaviourState(filter, filter.enabled));
        }

        /// <summary>
        /// Forces the source to 2D output with no mixer group, bypasses all effects, sets doppler
        /// and reverb mix to zero, and disables each recorded filter that still exists. It does not
        /// touch volume.
        /// </summary>
        internal void Apply()
        {
            _source.spatialBlend = 0f;
            _source.spatialize = false;
            _source.outputAudioMixerGroup = null;
            _source.bypassEffects = true;
            _source.bypassReverbZones = true;
            _source.bypassListenerEffects = true;
            _source.dopplerLevel = 0f;
            _source.reverbZoneMix = 0f;
            for (int i = 0; i < _filters.Count; i++)
            {
                var filter = _filters[i].Behaviour;
                if (filter)
                    filter.enabled = false;
            }
        }

        /// <summary>
        /// Source settings are written back only if the source still exists. Filters are restored
        /// on their own, each skipped if it has been destroyed.
        /// </summary>
        internal void Restore()
        {
            if (_source)
            {
                _source.spatialBlend = _spatialBlend;
                _source.spatialize = _spatialize;
                _source.outputAudioMixerGroup = _mixer;
                _source.bypassEffects = _bypassEffects;
                _source.bypassReverbZones = _bypassReverbZones;
                _source.bypassListenerEffects = _bypassListenerEffects;
                _source.dopplerLevel = _dopplerLevel;
                _source.reverbZoneMix = _reverbZoneMix;
                _source.volume = _volume;
            }

            for (int i = 0; i < _filters.Count; i++)
            {
                var state = _filters[i];
                if (state.Behaviour)
                    state.Behaviour.enabled = state.Enabled;
            }
        }
    }

    /// <summary>
    /// The unscaled time before which OnTick skips the scan. Setting it to 0 makes the next tick
    /// scan at once.
    /// </summary>
    private float _nextScanAt;
    /// <summary>
    /// Keyed by AudioSource.GetInstanceID. An entry whose source has died is replaced in GetState
    /// or pruned in OnTick.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, AudioSourceState> _sourceStates =
        new System.Collections.Generic.Dictionary<int, AudioSourceState>();
    /// <summary>
    /// A reusable buffer for dead IDs, because the dictionary cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private readonly System.Collections.Generic.List<int> _staleStateIds = new System.Collections.Generic.List<int>();

    public NoMoreAudioFilters()
    {
        Name = "Disable Voice Chat Filter";
        Description = "Hear remote voice clearly at any distance, keeping player volume and mute settings.";
    }

    internal static bool IsActive => _active != null;

    /// <summary>
    /// _active must be set before OnTick runs, because OnTick returns early while IsActive is
    /// false. Resetting _nextScanAt to 0 makes this first call scan immediately.
    /// </summary>
    protected override void OnEnable()
    {
        _active = this;
        _nextScanAt = 0f;
        OnTick();
    }

    /// <summary>
    /// Restores every snapshot and then drops all of them, so a later enable takes fresh snapshots
    /// of the current settings.
    /// </summary>
    protected override void OnDisable()
    {
        _active = null;
        foreach (var state in _sourceStates.Values)
            state.Restore();
        _sourceStates.Clear();
        _staleStateIds.Clear();
    }

    /// <summary>
    /// Does nothing unless the feature is active and the source exists. The order of the steps
    /// matters. The source's current volume is remembered, processing is stripped, and only then is
    /// the volume set to audioLevel. Restore therefore writes back the volume seen just before the
    /// latest call. For example, with volume 0.8, calling with 0.5 remembers 0.8 and sets 0.5, and
    /// a second call remembers 0.5.
    /// </summary>
    internal static void ApplyVoice(AudioSource source, float audioLevel)
    {
        if (_active == null || !source)
            return;

        var state = _active.GetState(source);
        state.RememberVolume();
        state.Apply();
        source.volume = audioLevel;
    }

    /// <summary>
    /// Runs a scan only while active and at most once per ScanInterval. It first prunes snapshots
    /// of destroyed sources, then applies to the AudioSource of each active Speaker. A Speaker
    /// without an AudioSource on the same GameObject is skipped.
    /// </summary>
    public override void OnTick()
    {
        if (!IsActive || Time.unscaledTime < _nextScanAt)
            return;
        _nextScanAt = Time.unscaledTime + ScanInterval;

        _staleStateIds.Clear();
        foreach (var pair in _sourceStates)
        {
            if (!pair.Value.IsAlive)
                _staleStateIds.Add(pair.Key);
        }
        foreach (var id in _staleStateIds)
            _sourceStates.Remove(id);

        // Inactive objects are excluded and the result is unsorted.
        var speakers = Object.FindObjectsByType<Speaker>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < speakers.Length; i++)
        {
            var speaker = speakers[i];
            if (!speaker)
                continue;
            var source = speaker.GetComponent<AudioSource>();
            if (source)
                GetState(source).Apply();
        }
    }

    /// <summary>
    /// Creates a new snapshot from the source's current values when there is no entry, or when the
    /// stored entry's source has died. A live entry is reused, so its original snapshot survives
    /// repeated Apply calls.
    /// </summary>
    private AudioSourceState GetState(AudioSource source)
    {
        int id = source.GetInstanceID();
        if (!_sourceStates.TryGetValue(id, out var state) || !state.IsAlive)
            _sourceStates[id] = state = new AudioSourceState(source);
        return state;
    }
}

/// <summary>
/// Only toggles MenuFeatures.HearPassedOutPlayers.
/// </summary>
public class HearPassedOutPlayers : Feature
{
    public HearPassedOutPlayers()
    {
        Name = "Hear Passed Out Players";
        Description = "Lets you hear the voice of players who are passed out or fully unconscious.";
    }

    protected override void OnEnable() => MenuFeatures.HearPassedOutPlayers = true;
    protected override void OnDisable() => MenuFeatures.HearPassedOutPlayers = false;
}

public class ReconnectVoiceChat : TelvaRen.Core.ButtonFeature
{
    public ReconnectVoiceChat()
    {
        Name = "Reconnect Voice Chat";
        Description = "Manually disconnects and reconnects Photon Voice.";
        ButtonLabel = "Reconnect";
    }

    public override void Execute()
    {
        // Hands off to VoiceChatFixRuntime.CleanAndReconnect and reports nothing itself.
        VoiceChatFixRuntime.CleanAndReconnect();
    }
}
