/*
 * String identifiers for the individual protection entries, plus the numbered actions a protection
 * can take when it triggers. The strings are the identifiers, and the constant names do not always
 * match them: SenderTimeout, for example, holds "sender_spam_timeout".
 */
namespace TelvaRen.Features.Self;

internal static class ProtectionEntryIds
{
    public const string KillEvent = "kill_event";
    public const string PhotonDestroy = "photon_destroy";
    public const string RemotePlayerDestroy = "remote_player_destroy";
    public const string RemotePlayerAttack = "remote_player_attack";
    public const string CrashEventSpam = "crash_event_spam";
    public const string PacketOverload = "packet_overload";
    public const string SenderTimeout = "sender_spam_timeout";
    public const string ItemSpawnBlock = "item_spawn_block";
    public const string AscentChangeAbuse = "ascent_change_abuse";
    public const string DynamiteSpawnSpam = "dynamite_spawn_spam";
    public const string BlowdartHitSpam = "blowdart_hit_spam";
    public const string SunscreenPtfxSpam = "sunscreen_ptfx_spam";
    public const string BeeSwarmRpcSpam = "bee_swarm_rpc_spam";
    public const string SuspiciousPrefabSpawn = "suspicious_prefab_spawn";
    public const string ForceActionRpc = "force_action_rpc";
    public const string InventoryRpcBlock = "inventory_rpc_block";
    public const string RpcSpamBlock = "rpc_spam_block";
    public const string UnwantedCarry = "unwanted_carry";
    public const string CrabAffliction = "crab_affliction";
    public const string HostControlAbuse = "host_control_abuse";
    public const string KnownCheaterAutoBlacklist = "known_cheater_auto_blacklist";
    public const string NameSpoofDetection = "name_spoof_detection";
    public const string MalformedSyncData = "malformed_sync_data";
    public const string InvalidBodySync = "invalid_body_sync";
    public const string HiddenBodySync = "hidden_body_sync";
    public const string ItemCloneAbuse = "item_clone_abuse";
    public const string BuildableAbuse = "buildable_abuse";
    public const string BalloonAbuse = "balloon_abuse";
    public const string HostTakeover = "host_takeover";
    public const string KickShield = "kick_shield";
    public const string ItemSourceValidation = "item_source_validation";
    public const string ForcedPickup = "forced_pickup";
    /// <summary>
    /// This holds the same string as UnwantedCarry, so both constant names identify one entry.
    /// </summary>
    public const string CarryAbuse = "unwanted_carry";
    public const string InventoryAuthority = "inventory_authority";
}

/// <summary>
/// Responses numbered 0 to 5. The numbers are fixed explicitly, so reordering the members does not
/// change any value.
/// </summary>
internal enum ProtectionOption
{
    ShowNotification = 0,
    BlockEvent = 1,
    WriteLog = 2,
    AnnounceChat = 3,
    AddToBlacklist = 4,
    KickHost = 5,
}
