using UnityEngine;

namespace TelvaRen.Runtime.Performance
{
    /// <summary>
    /// Caps the global skin weights at two bones and gives back the captured value on disable.
    /// </summary>
    internal static class CharacterSkinningRuntime
    {
        private static bool _captured;
        private static bool _ownsValue;
        private static SkinWeights _originalValue;

        public static void Enable()
        {
            if (!_captured)
            {
                _originalValue = QualitySettings.skinWeights;
                _captured = true;
            }

            const SkinWeights twoBoneValue = SkinWeights.TwoBones;
            // The value is already two bones or fewer, so ownership is not newly taken; one already
            // held is kept while the value is still TwoBones.
            if (QualitySettings.skinWeights <= twoBoneValue)
            {
                _ownsValue &= QualitySettings.skinWeights == twoBoneValue;
                return;
            }

            QualitySettings.skinWeights = twoBoneValue;
            _ownsValue = true;
        }

        public static void Disable()
        {
            // The value is restored only while it is still TwoBones, so a change made meanwhile is
            // kept.
            if (_captured && _ownsValue && QualitySettings.skinWeights == SkinWeights.TwoBones)
                QualitySettings.skinWeights = _originalValue;
            _captured = false;
            _ownsValue = false;
        }
    }
}
