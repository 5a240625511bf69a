namespace TelvaRen.Features.Self;

/// <summary>
/// Interim (issue 6): the one member of ProtectionSettings (Features/Self/ProtectionSettings.cs) that
/// PlayerFlagDetector names, until the protections part (issue 12) brings that file into the build;
/// then this file leaves the build. It answers as a protection entry that was never changed:
/// notification, blocking and logging on, the rest off (ProtectionEntryState's defaults); it does
/// not read Protections.json.
/// </summary>
internal static class ProtectionSettings
{
    public static bool GetOption(string entryId, ProtectionOption option)
        => option is ProtectionOption.ShowNotification or ProtectionOption.BlockEvent or ProtectionOption.WriteLog;
}
