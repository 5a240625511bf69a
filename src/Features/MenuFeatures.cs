/*
 * Static on/off flags, one per menu feature, shared between the menu rows that set them and the
 * runtimes and patches that read them. They are plain auto-properties with no change event, so
 * readers see a new value only the next time they read it.
 */
namespace TelvaRen.Features;

/// <summary>
/// Shared on/off state between the menu rows (which write it in OnEnable/OnDisable) and the
/// runtimes and patches that read it.
/// </summary>
public static class MenuFeatures
{
    /// <summary>
    /// Each flag starts false unless it has an initializer. Ten of these flags do and start true,
    /// so those features are on before their rows ever run.
    /// </summary>
    public static bool AltTabFpsRecovery { get; set; }
    public static bool ClampRemoteRagdollVelocity { get; set; }
    public static bool DeadScoutColliderOptimization { get; set; }
    public static bool DisableAirportMirror { get; set; }
    public static bool FilterRedundantPhysics { get; set; }
    public static bool NumericalHud { get; set; }
    public static bool NumericalHudAfflictions { get; set; }
    public static bool NumericalHudAltitude { get; set; }
    public static bool OptimizedCenterOfMass { get; set; }
    public static bool RuntimeStateSafeguards { get; set; }
    public static bool SkipExplosionPlume { get; set; }
    public static bool SkipItemWind { get; set; }
    public static bool SkipRemoteCharacterWind { get; set; }
    public static bool SleepDistantMobs { get; set; }
    public static bool ThrottleRemoteRagdolls { get; set; }
    public static bool HeldItemStats { get; set; }
    public static bool SkyColorOverride { get; set; }
    public static bool SunColorOverride { get; set; }
    public static bool HideSun { get; set; }
    public static bool MoonColorOverride { get; set; }
    public static bool HideMoon { get; set; }
    public static bool RainColorOverride { get; set; }
    public static bool RainIntensityOverride { get; set; }
    public static bool HideRain { get; set; }
    public static bool PingDistanceDisplay { get; set; }
    public static bool GhostPing { get; set; }
    public static bool Fov { get; set; }
    public static bool ZoomiesHoldZoom { get; set; }
    public static bool ThirdPersonCamera { get; set; }
    public static bool InfiniteEmote { get; set; }
    public static bool PeakKickDropMode { get; set; }
    /// <summary>
    /// Starts true, so this setting is on from startup until a row turns it off.
    /// </summary>
    public static bool ExcludeSelfFromAllActions { get; set; } = true;
    public static bool MoreScouts { get; set; }
    public static bool ExtraCampfireFood { get; set; }
    public static bool ReviveLateJoinPlayers { get; set; }
    public static bool LateJoinAntiFling { get; set; }
    public static bool HostOnlyKiosk { get; set; }
    public static bool CustomMap { get; set; }
    public static bool RawNicknameOverride { get; set; }
    /// <summary>
    /// Starts true, like the chat display and notification flags below with initializers.
    /// </summary>
    public static bool VoiceChatFixer { get; set; } = true;
    public static bool HearPassedOutPlayers { get; set; }
    public static bool TextChat { get; set; }
    /// <summary>
    /// This flag and ChatShowTimestamps start true. ChatAllowRichText has no initializer and starts
    /// false.
    /// </summary>
    public static bool ChatShowAvatars { get; set; } = true;
    public static bool ChatShowTimestamps { get; set; } = true;
    public static bool ChatAllowRichText { get; set; }
    public static bool SkipIntroOnStartup { get; set; }
    public static bool BypassLoginVersionCheck { get; set; }
    public static bool DisableClientSideTimeout { get; set; }
    /// <summary>
    /// The five notification flags from here through RpcNotifications all start true, so these
    /// notifications are shown by default.
    /// </summary>
    public static bool JoinLeaveNotifications { get; set; } = true;
    public static bool HostChangeNotifications { get; set; } = true;
    public static bool GameTextTagNotifications { get; set; } = true;
    public static bool PlayerLifeNotifications { get; set; } = true;
    public static bool RpcNotifications { get; set; } = true;
    public static bool StutterFix { get; set; }
    public static bool ProtectionLearnMode { get; set; }
    public static bool PlayerSpectate { get; set; }
    public static bool FreeCam { get; set; }
    /// <summary>
    /// Starts true. It is the last of the ten flags with a true initializer.
    /// </summary>
    public static bool PauseMenuPlayerList { get; set; } = true;
}
