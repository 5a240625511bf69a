using System.Collections;
using Photon.Pun;
using TelvaRen.Features.Game;

namespace TelvaRen.Runtime.Network;

/// <summary>
/// After a blocked RPC that the other clients may still have applied, or after a statue revive,
/// the local client sends its own state again so the room sees what it sees. One frame later the
/// local inventory goes out through the game's sync RPC; a respawn also re-announces the living
/// local character at its position through the game's revive RPC (statue segment -1, so it is not
/// taken for a statue revive). Requests made while one waits are merged into it.
/// </summary>
public static class LocalNetworkStateResync
{
    private static bool _pending;
    private static bool _respawn;
    private static string _reason = string.Empty;

    public static void Schedule(string reason) => Queue(reason, false);

    public static void ScheduleRespawn(string reason) => Queue(reason, true);

    private static void Queue(string reason, bool respawn)
    {
        if (!PhotonNetwork.InRoom || !Plugin.Instance)
            return;
        _respawn |= respawn;
        if (_pending)
            return;
        _pending = true;
        _reason = string.IsNullOrWhiteSpace(reason) ? "unknown" : reason.Trim();
        Plugin.Instance.StartCoroutine(Run());
    }

    private static IEnumerator Run()
    {
        yield return null;
        bool respawn = _respawn;
        string reason = _reason;
        _pending = false;
        _respawn = false;
        if (!PhotonNetwork.InRoom)
            yield break;

        try
        {
            Character local = Character.localCharacter;
            if (respawn && local && local.data && !local.data.dead)
            {
                PhotonView view = local.refs?.view;
                if (view)
                    view.RPC("RPCA_ReviveAtPosition", RpcTarget.Others, local.Center, false, -1);
            }

            GameActions.SyncLocalInventory();
            PhotonNetwork.SendAllOutgoingCommands();
            Plugin.Log?.LogInfo("[Network] Local state re-synced after " + reason + (respawn ? " (respawn)." : "."));
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("[Network] Local state re-sync failed: " + ex.GetBaseException().Message);
        }
    }
}
