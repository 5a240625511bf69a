using System.Collections.Generic;

namespace TelvaRen.Runtime.Network;

/// <summary>
/// Remembers which Steam lobby a room code belonged to, in both directions, for this session. A
/// lobby or a code remembered again replaces its old pair; the oldest pairs go first past the limit.
/// </summary>
public static class RoomCodeLobbyDirectory
{
    private const int MaximumEntries = 256;

    private static readonly Dictionary<string, ulong> LobbiesByCode = new(System.StringComparer.Ordinal);
    private static readonly Dictionary<ulong, string> CodesByLobby = new();
    private static readonly List<ulong> Order = new();

    public static void Remember(ulong lobbyId, string roomCode)
    {
        // Codes are stored normalized, so a lookup by any spelling of the code finds them.
        if (lobbyId == 0ul || !RoomCodeJoinRuntime.TryNormalize(roomCode, out string code))
            return;

        Forget(lobbyId);
        if (LobbiesByCode.TryGetValue(code, out ulong previousLobby))
            Forget(previousLobby);

        LobbiesByCode[code] = lobbyId;
        CodesByLobby[lobbyId] = code;
        Order.Add(lobbyId);
        if (Order.Count > MaximumEntries)
            Forget(Order[0]);
    }

    public static bool TryGetCode(ulong lobbyId, out string roomCode)
    {
        roomCode = string.Empty;
        return lobbyId != 0ul && CodesByLobby.TryGetValue(lobbyId, out roomCode!);
    }

    public static bool TryGetLobby(string roomCode, out ulong lobbyId)
    {
        lobbyId = 0ul;
        return RoomCodeJoinRuntime.TryNormalize(roomCode, out string code) && LobbiesByCode.TryGetValue(code, out lobbyId);
    }

    private static void Forget(ulong lobbyId)
    {
        if (!CodesByLobby.TryGetValue(lobbyId, out string? code))
            return;
        CodesByLobby.Remove(lobbyId);
        LobbiesByCode.Remove(code);
        Order.Remove(lobbyId);
    }
}
