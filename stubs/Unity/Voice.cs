// Stand-in for UnityEngine (audio module): the AudioSource settings and the built-in audio filters that the Voice
// Chat rows strip from voice sources and put back, and the mixer group a source routes to. Plain values only.
namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public sealed partial class AudioSource
    {
        public bool bypassEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool spatialize { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
    }

    public sealed partial class AudioReverbFilter : Behaviour { }
    public sealed partial class AudioEchoFilter : Behaviour { }
    public sealed partial class AudioDistortionFilter : Behaviour { }
    public sealed partial class AudioLowPassFilter : Behaviour { }
    public sealed partial class AudioHighPassFilter : Behaviour { }
    public sealed partial class AudioChorusFilter : Behaviour { }
}

namespace UnityEngine
{
    public partial class Component
    {
        public T[] GetComponents<T>() => gameObject.components.Where(c => c).OfType<T>().ToArray();
    }
}
