using TMPro;
using UnityEngine;

namespace TelvaRen.Features.Game;

/// <summary>
/// The game's version as its own version label shows it (for example "v1.2.a"). Until a label
/// text has been captured, the label is looked up in the scene, at most once a second because
/// the HUD asks every frame.
/// </summary>
public static class GameVersionState
{
    private const float LabelLookupInterval = 1f;
    private static string _currentVersionText = string.Empty;
    private static float _nextLabelLookupAt;

    public static string CurrentVersionText
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_currentVersionText) && Time.unscaledTime >= _nextLabelLookupAt)
            {
                _nextLabelLookupAt = Time.unscaledTime + LabelLookupInterval;
                var versionString = Object.FindAnyObjectByType<VersionString>();
                var text = versionString ? versionString.GetComponentInChildren<TextMeshProUGUI>(true) : null;
                CaptureDisplayText(text ? text.text : null);
            }

            return _currentVersionText;
        }
    }

    /// <summary>
    /// Blank text is ignored, so a label that is not filled in yet keeps the last known version.
    /// </summary>
    public static void CaptureDisplayText(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
            _currentVersionText = text.Trim();
    }
}
