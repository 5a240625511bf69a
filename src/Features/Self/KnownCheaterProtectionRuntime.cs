/*
 * Flags remote players that PlayerFlagDetector identifies as known mod clients and hands each to
 * ProtectionRuntime.Handle as confirmed abuse with an automatic host response. CheckKnownCheater
 * marks the player as detected and builds the detail from the flag text and source, with fallbacks
 * for blank values. CheckAll runs it over every other player in the room.
 */
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Network;
using Photon.Pun;

namespace TelvaRen.Features.Self;

internal static class KnownCheaterProtectionRuntime
{
    public static bool CheckKnownCheater(Photon.Realtime.Player? player, string source)
    {
        if (player is null || player.IsLocal || !PlayerFlagDetector.IsKnownModClient(player)) return false;

        PlayerFlagDetector.MarkDetectedModder(player, PlayerFlagDetector.GetModReason(player));

        string flags = PlayerFlagDetector.GetKnownModFlagText(player);
        // Blank flags become "Known mod client", and a source of " join " is trimmed to
        // "source=join".
        string displayFlags = string.IsNullOrWhiteSpace(flags) ? "Known mod client" : flags.Trim();
        string safeSource = string.IsNullOrWhiteSpace(source) ? "unknown" : source.Trim();
        string detail = $"flags={displayFlags} source={safeSource}";
        return ProtectionRuntime.Handle(
            "known_cheater_auto_blacklist", "Known Cheater Client", player, targetView: null,
            "PlayerFlagDetector.IsKnownModClient", detail, confirmedAbuse: true, automaticHostResponse: true);
    }

    public static void CheckAll(string source)
    {
        if (!PhotonNetwork.InRoom) return;
        Photon.Realtime.Player[]? players;
        // Any exception while reading the player list skips the whole pass.
        try { players = PhotonNetwork.PlayerListOthers; }
        catch { return; }
        if (players is null) return;
        foreach (var player in players) CheckKnownCheater(player, source);
    }
}
