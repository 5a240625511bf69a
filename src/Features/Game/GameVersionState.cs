using TMPro;

namespace TelvaRen.Features.Game;

/// <summary>
/// The game's version as its own version label shows it (for example "v1.2.a"). Until a label
/// text has been captured, the label is looked up in the scene.
/// </summary>
public static class GameVersionState
{
    private static string _currentVersionText = string.Empty;

    public static string CurrentVersionText
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_currentVersionText))
            {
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
