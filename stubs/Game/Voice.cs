// Stand-in for the game's own assembly (Assembly-CSharp): a character's voice playback (CharacterVoiceHandler, with
// the private fields the Voice Chat patch reads by name) and the game's occlusion filter on voice sources; the host
// gives each character these voice parts as the game's character carries them.
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;

public partial class CharacterVoiceHandler : MonoBehaviour
{
    private Character m_character;
    private AudioSource m_source;
    private float audioLevel = 1f;
    private float _lastMeasuredFalloff = 1f;

    /// <summary>The game's playback: the falloff is measured from the distance to the local character (the source's
    /// 3-D rolloff from its minimum distance); the volume is the player's volume times that falloff.</summary>
    private void Update()
    {
        if (!m_source) return;
        if (m_character && Character.localCharacter)
            _lastMeasuredFalloff = Mathf.Clamp01(m_source.minDistance / Vector3.Distance(m_character.Center, Character.localCharacter.Center));
        m_source.volume = audioLevel * _lastMeasuredFalloff;
    }

    /// <summary>Host hook: the character, source, player volume and measured falloff of this voice.</summary>
    public void SetForStandIn(Character character, AudioSource source, float level, float falloff)
    {
        m_character = character;
        m_source = source;
        audioLevel = level;
        _lastMeasuredFalloff = falloff;
    }

    /// <summary>Host hook: the falloff the game last measured, as the patch leaves it.</summary>
    public float MeasuredFalloffForStandIn => _lastMeasuredFalloff;
}

public static partial class StandInGame
{
    /// <summary>The character's voice parts, as the game's character carries them: a 3-D voice source with the
    /// occlusion filter and its filters, the voice view (the local one records, a remote one plays through its
    /// speaker) and the voice handler at full player volume.</summary>
    public static Character AddVoice(Character character)
    {
        var go = character.gameObject;
        var source = go.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        var filter = go.AddComponent<VoiceObscuranceFilter>();
        filter.lowPass = go.AddComponent<AudioLowPassFilter>();
        filter.highPass = go.AddComponent<AudioHighPassFilter>();
        filter.reverb = go.AddComponent<AudioReverbFilter>();
        filter.echo = go.AddComponent<AudioEchoFilter>();
        var view = go.AddComponent<PhotonVoiceView>();
        if (character.IsLocal) view.RecorderInUse = go.AddComponent<Recorder>();
        else view.SpeakerInUse = go.AddComponent<Speaker>();
        go.AddComponent<CharacterVoiceHandler>().SetForStandIn(character, source, 1f, 1f);
        LinkSpeakers();
        return character;
    }

    /// <summary>While the voice client is in the voice room, each remote player's voice is linked to their speaker.</summary>
    public static void LinkSpeakers()
    {
        var joined = UnityEngine.Object.FindFirstObjectByType<PunVoiceClient>() is { ClientState: ClientState.Joined };
        foreach (var view in UnityEngine.Object.FindObjectsByType<PhotonVoiceView>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            if (view.SpeakerInUse) view.SpeakerInUse.IsLinked = joined;
    }
}

public partial class VoiceObscuranceFilter : MonoBehaviour
{
    public AudioLowPassFilter lowPass;
    public AudioHighPassFilter highPass;
    public AudioReverbFilter reverb;
    public AudioEchoFilter echo;
}

public partial class CharacterData
{
    public bool passedOut;
    public bool fullyPassedOut;
}
