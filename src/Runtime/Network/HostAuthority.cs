using Photon.Pun;
using UnityEngine;

namespace TelvaRen.Runtime.Network;

/// <summary>
/// Who holds authority in the room. The master is Photon's current master client; the host is the
/// player who created the room (actor 1) while that player is still in it. Masters seen shortly
/// before a switch stay trusted for a few seconds, since their events can still be in flight.
/// </summary>
public static class HostAuthority
{
    private const float RecentMasterSeconds = 10f;
    private static readonly Dictionary<int, float> FormerMasters = new();
    private static int _lastMaster;

    public static bool IsLocalMaster()
    {
        return PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
    }

    public static bool IsMasterActor(int actorNumber)
    {
        return actorNumber > 0 && actorNumber == ResolveMasterActorNumber();
    }

    public static bool IsHostActor(int actorNumber)
    {
        return actorNumber > 0 && actorNumber == ResolveHostActorNumber();
    }

    public static bool IsCurrentOrRecentMasterActor(int actorNumber)
    {
        if (IsMasterActor(actorNumber))
            return true;

        return FormerMasters.TryGetValue(actorNumber, out float until) && Time.realtimeSinceStartup <= until;
    }

    /// <summary>
    /// Forgets former masters; with keepCurrent the current master is still the one a later switch
    /// is measured from.
    /// </summary>
    public static void ResetMasterHistory(bool keepCurrent)
    {
        FormerMasters.Clear();
        _lastMaster = keepCurrent ? CurrentMaster() : 0;
    }

    /// <summary>
    /// The creator of the room (actor 1) while present, otherwise 0.
    /// </summary>
    public static int ResolveHostActorNumber()
    {
        var creator = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.GetPlayer(1) : null;
        return creator != null && !creator.IsInactive ? creator.ActorNumber : 0;
    }

    public static int ResolveMasterActorNumber()
    {
        int master = CurrentMaster();
        if (master != _lastMaster)
        {
            if (_lastMaster > 0)
                FormerMasters[_lastMaster] = Time.realtimeSinceStartup + RecentMasterSeconds;
            _lastMaster = master;
        }

        return master;
    }

    private static int CurrentMaster()
    {
        return PhotonNetwork.InRoom ? PhotonNetwork.MasterClient?.ActorNumber ?? 0 : 0;
    }
}
