/*
 * Inspects a fixed set of incoming item and character RPCs from remote senders and returns true
 * when one should be blocked, reporting each denial through NetworkProtectionDecision.Deny. The
 * sender is first resolved to an authoritative actor number, and most rules exempt the master
 * client or the view's owner. Two per-actor tables carry state between calls. Kicks stores when an
 * actor last kicked, which briefly shields the local character from that actor's fall and force
 * RPCs. Builds keeps a sliding window of build times for a 20-per-60-seconds limit. Both are
 * capped at 256 actors, cleared by Reset and trimmed per actor by PlayerLeft.
 */
using TelvaRen.Runtime.Network;
using ExitGames.Client.Photon;
using Photon.Pun;
using Zorro.Core;

namespace TelvaRen.Features.Self;

internal static class ItemInteractionProtection
{
    private static readonly Dictionary<int, Queue<float>> Builds = new();
    private static readonly Dictionary<int, float> Kicks = new();

    /// <summary>
    /// ShouldBlock only acts on these names; any other method falls through the switch and is
    /// allowed.
    /// </summary>
    public static bool Watches(string method) => method is
        "RPC_Clone" or
        "RPCA_Kick" or
        "RPCA_Fall" or
        "CreatePrefabRPC" or
        "RPCA_StartCarry" or
        "RPC_Init" or
        "RPCA_AddForceAtPosition";

    public static void Reset()
    {
        Builds.Clear();
        Kicks.Clear();
    }

    public static void PlayerLeft(int actor)
    {
        Builds.Remove(actor);
        Kicks.Remove(actor);
    }

    public static bool ShouldBlock(string method, object?[]? args, Photon.Realtime.Player? sender, PhotonView view, Hashtable rpc)
    {
        if (!view || sender is null || sender.IsLocal) return false;
        // Owner and master comparisons below use this resolved actor; the deny reports still name
        // the original sender.
        int actor = RpcSenderContext.ResolveAuthoritativeActor(sender);
        bool fromMaster = PhotonNetwork.MasterClient?.ActorNumber == actor;

        switch (method)
        {
            case "RPCA_StartCarry":
                Character? carrier = view.GetComponent<Character>();
                if (carrier is not null && args is { Length: 1 } && args[0] is { } carrierArg)
                {
                    // The target may arrive as a PhotonView or as a view id that is looked up.
                    PhotonView? targetView = carrierArg as PhotonView ?? (carrierArg is int id ? PhotonView.Find(id) : null);
                    Character? target = targetView ? targetView!.GetComponent<Character>() : null;
                    // A non-master sender is blocked if it does not own the carrier's view or the
                    // two centres are more than 8 units apart (64 squared). Only the
                    // foreign-carrier case is reported as confirmed.
                    if (target && !fromMaster &&
                        (view.OwnerActorNr != actor || (carrier.Center - target!.Center).sqrMagnitude > 64f))
                    {
                        return NetworkProtectionDecision.Deny(
                            "unwanted_carry", "Unwanted Carry", sender, targetView, method,
                            "foreign carrier or target outside carry reach", view.OwnerActorNr != actor);
                    }
                }
                break;

            case "RPCA_Kick":
                if (view.GetComponent<Character>())
                {
                    // A kick is never blocked here. It only records the time when the sender owns
                    // the kicking character, and once 256 actors are stored not even existing
                    // entries are updated.
                    if (view.OwnerActorNr == actor && Kicks.Count < 256) Kicks[actor] = UnityEngine.Time.unscaledTime;
                    return false;
                }
                break;

            case "RPCA_Fall":
            case "RPCA_AddForceAtPosition":
                Character? local = view.GetComponent<Character>();
                // Falls or forces on the local character within 0.5 s of that actor's kick are
                // dropped without a host response. A kick at 10.0 blocks a fall at 10.3 but not
                // one at 10.6.
                if (local is not null
                    && local.IsLocal
                    && Kicks.TryGetValue(actor, out float at)
                    && UnityEngine.Time.unscaledTime - at < 0.5f)
                {
                    return NetworkProtectionDecision.Deny(
                        "kick_shield", "Player Kick", sender, view, method,
                        "local kick effect ignored by preference", confirmed: false, hostResponse: false);
                }
                break;

            case "RPC_Clone":
                // Checked only on the master. The sender must hold an item with
                // Action_CloneSelectedItem, the target must lack both tags, and it must lie within
                // range + 2; range 3 allows a squared distance up to 25.
                if (view.GetComponent<Item>() is { } item && PhotonNetwork.IsMasterClient)
                {
                    Character? actorCharacter = PlayerHandler.GetPlayerCharacter(sender);
                    Item? heldItem = actorCharacter ? actorCharacter!.data.currentItem : null;
                    Peak.Action_CloneSelectedItem? cloner = heldItem
                        ? heldItem!.GetComponent<Peak.Action_CloneSelectedItem>()
                        : null;
                    if (cloner
                        && !item.itemTags.HasFlag(Item.ItemTags.Cargo_Mimic)
                        && !item.itemTags.HasFlag(Item.ItemTags.VacuumcubeTrowel)
                        && (item.transform.position - actorCharacter!.Center).sqrMagnitude
                            <= (cloner!.range + 2f) * (cloner.range + 2f))
                        return false;
                    return NetworkProtectionDecision.Deny(
                        "item_clone_abuse", "Illegal Clone", sender, view, method,
                        "no eligible item and cloning amulet within reach", confirmed: true);
                }
                break;

            case "CreatePrefabRPC":
                if (view.GetComponent<Constructable>())
                {
                    // Placement needs exactly two arguments, a finite position within 20000 units
                    // of the origin and a finite rotation.
                    bool placementOk = args is { Length: 2 }
                        && args[0] is UnityEngine.Vector3 p
                        && args[1] is UnityEngine.Quaternion r
                        && Finite(p) && p.sqrMagnitude <= 20000f * 20000f
                        && Finite(r.x) && Finite(r.y) && Finite(r.z) && Finite(r.w);
                    bool self = view.OwnerActorNr == actor;
                    // The int under key 2 is compared with PhotonNetwork.ServerTimestamp; more
                    // than 10000 older counts as buffered and skips the rate limit.
                    bool buffered = rpc[(byte)2] is int sent
                        && PhotonNetwork.ServerTimestamp - sent > 10000;
                    bool deferMissingCharacter = IncomingRpcGuard.ShouldDeferMissingCharacterAttribution(actor);
                    // Only live self-owned builds from a non-master, non-deferred actor are
                    // rate-limited. OverBuildLimit records a build time only when short-circuiting
                    // reaches it.
                    bool overbuilt = self && !fromMaster && !buffered && !deferMissingCharacter
                        && OverBuildLimit(actor);
                    // Allowed only with valid placement from the owner or the master and no rate
                    // breach; a rate breach is reported as unconfirmed.
                    if (placementOk && (self || fromMaster) && !overbuilt) return false;
                    return NetworkProtectionDecision.Deny(
                        "buildable_abuse", "Buildable Abuse", sender, view, method,
                        overbuilt ? "more than 20 builds in 60 seconds" : "invalid placement or foreign item", confirmed: !overbuilt);
                }
                break;

            case "RPC_Init":
                if (view.GetComponent<TiedBalloon>())
                {
                    if (args is not { Length: 3 }
                        || args[0] is not int scout
                        || args[1] is not float size
                        || args[2] is not int color
                        || !Finite(size))
                        return DenyBalloon(sender, view, method, "invalid balloon arguments");
                    var balloonColors = Character.localCharacter ? Character.localCharacter!.refs?.balloons?.balloonColors : null;
                    // Without the local balloon colour list, only negative colours are rejected.
                    if (color < 0 || (balloonColors is not null && color >= balloonColors.Length))
                        return DenyBalloon(sender, view, method, "invalid balloon colour");
                    PhotonView? scoutView = PhotonView.Find(scout);
                    // An unknown scout id, or a view without a Character, is allowed.
                    if (scoutView && scoutView!.GetComponent<Character>() && scoutView.OwnerActorNr != actor && !fromMaster)
                        return DenyBalloon(sender, scoutView, method, "balloon attached to someone else's scout");
                }
                break;
        }

        return false;
    }

    private static bool DenyBalloon(Photon.Realtime.Player sender, PhotonView view, string method, string detail)
        => NetworkProtectionDecision.Deny(
            "balloon_abuse", "Balloon Abuse", sender, view, method, detail, confirmed: true);

    /// <summary>
    /// Sliding window: times 60 s or older are dropped, and with 20 still inside the limit is hit
    /// without recording a new time. Twenty builds in 30 s block the 21st until the oldest ages
    /// out. A new actor arriving when 256 are tracked is never limited.
    /// </summary>
    private static bool OverBuildLimit(int actor)
    {
        if (!Builds.TryGetValue(actor, out Queue<float>? times))
        {
            if (Builds.Count >= 256) return false;
            Builds[actor] = times = new Queue<float>();
        }

        float now = UnityEngine.Time.unscaledTime;
        while (times.Count > 0 && now - times.Peek() >= 60f) times.Dequeue();
        if (times.Count >= 20) return true;
        times.Enqueue(now);
        return false;
    }

    private static bool Finite(float value) => SyncPayloadValidation.IsFinite(value);

    private static bool Finite(UnityEngine.Vector3 value)
        => Finite(value.x) && Finite(value.y) && Finite(value.z);
}
