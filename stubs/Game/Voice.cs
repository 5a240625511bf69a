// Stand-in for the game's own assembly (Assembly-CSharp): a character's voice playback (CharacterVoiceHandler, with
// the private fields the Voice Chat patch reads by name) and the game's occlusion filter on voice sources.
using UnityEngine;

public partial class CharacterVoiceHandler : MonoBehaviour
{
    private Character m_character;
    private AudioSource m_source;
    private float audioLevel = 1f;
    private float _lastMeasuredFalloff = 1f;

    /// <summary>The game's playback: the player's volume times the distance falloff it measured.</summary>
    private void Update()
    {
        if (m_source) m_source.volume = audioLevel * _lastMeasuredFalloff;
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
