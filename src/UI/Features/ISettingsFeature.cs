namespace TelvaRen.UI.Features;

/// <summary>
/// A row that mirrors a MenuConfig value. It is not saved per feature; it re-syncs from the
/// config instead.
/// </summary>
public interface ISettingsFeature
{
    void SyncFromConfig();
}
