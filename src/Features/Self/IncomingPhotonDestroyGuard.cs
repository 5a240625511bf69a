/*
 * Decides whether an incoming Photon destroy or ownership event should be dropped, and after
 * dropping one works to restore the local player's networked state. ShouldBlock is the entry
 * point. Ownership codes go first to a check that protects the local player's identity view, then
 * to a check that protects other players' character views. Destroy codes go first to a
 * local-target check and, when that finds no local target, to a remote-character check. Every
 * blocking path resolves an attribution through RpcSenderContext, may flag the sender through
 * PlayerFlagDetector, and leaves the final decision to ProtectionRuntime.Handle. Blocks aimed at
 * the local player schedule a respawn and/or a resync coroutine, and all of them share the single
 * _resyncRoutine field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Network;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TelvaRen.Features.Self;

/// <summary>
/// All members are static. Most helpers wrap Photon and Unity calls in try/catch and fall back to
/// false, null or 0, so unreadable payloads mostly end in "don't block" rather than an exception.
/// </summary>
internal static class IncomingPhotonDestroyGuard
{
    /// <summary>
    /// Only these five codes are examined. Any other event code makes ShouldBlock return false.
    /// </summary>
    private const byte DestroyEventCode = 204;
    private const byte DestroyPlayerEventCode = 207;
    private const byte OwnershipRequestEventCode = 209;
    private const byte OwnershipTransferEventCode = 210;
    private const byte OwnershipUpdateEventCode = 212;
    /// <summary>
    /// These are the keys tried, in this order, when CustomData is a dictionary. TryGetInt also
    /// tries each one as an int key.
    /// </summary>
    private const byte DataKey = 0;
    private const byte AlternateDataKey = 1;
    /// <summary>
    /// Holds the running resync coroutine. While it is non-null, new resync requests are ignored.
    /// The routine sets it back to null only when it runs to its end.
    /// </summary>
    private static Coroutine? _resyncRoutine;

    /// <summary>
    /// Returns true when the event should be dropped. For ownership codes, a hit in the local-view
    /// check short-circuits the scan of other players' views.
    /// </summary>
    public static bool ShouldBlock(EventData? photonEvent)
    {
        if (photonEvent == null)
        {
            return false;
        }

        if (photonEvent.Code is OwnershipRequestEventCode or OwnershipTransferEventCode or OwnershipUpdateEventCode)
        {
            return ShouldBlockLocalOwnershipEvent(photonEvent) ||
                   ShouldBlockRemoteCharacterOwnershipTheft(photonEvent);
        }

        if (photonEvent.Code != DestroyEventCode && photonEvent.Code != DestroyPlayerEventCode)
        {
            return false;
        }

        // A sender of 0 or below, or the local actor itself, never has a destroy blocked.
        if (!IsRemoteSender(photonEvent.Sender))
        {
            return false;
        }

        // A destroy that does not target the local player or a local-owned view may still be aimed
        // at another player's character, so it goes to the remote check.
        if (!TryGetLocalDestroyTarget(photonEvent, out var targetView, out var eventName, out var detail))
        {
            return ShouldBlockRemoteCharacterDestroyEvent(photonEvent);
        }

        var senderPlayer = GetSender(photonEvent.Sender);
        // The attribution is built before the authorization test, so both the allowed and the
        // blocked outcomes are recorded against it.
        var attribution = RpcSenderContext.ResolvePhotonEvent(
            photonEvent,
            targetView,
            "PhotonEvent " + photonEvent.Code.ToString(CultureInfo.InvariantCulture),
            GetLocalActorNumber(),
            targetView);
        // The local actor number is passed as the target actor. For DestroyPlayer, this means only
        // a master or host actor, or the local actor itself, is authorized. For a view destroy,
        // the sender must own or control the target view.
        if (IsAuthorizedDestroySender(photonEvent, targetView, GetLocalActorNumber()))
        {
            RpcSenderContext.RecordProtectionDecision(
                attribution,
                RpcValidationOutcome.Allowed,
                "allowed destroy sender-role=" + RpcSenderContext.DescribeAuthorization(attribution, targetView),
                blocked: false);
            return false;
        }

        // Flagging happens before Handle and regardless of its result. It needs a sender still
        // present in the room and an attribution that CanPunish accepts.
        if (senderPlayer != null && RpcSenderContext.CanPunish(attribution))
        {
            PlayerFlagDetector.MarkDetectedModder(senderPlayer, "Remote " + eventName + detail);
        }

        // A false result from Handle lets the event through, and no resync is scheduled.
        if (!ProtectionRuntime.Handle(
                "photon_destroy",
                eventName,
                senderPlayer,
                targetView,
                "PhotonEvent " + photonEvent.Code.ToString(CultureInfo.InvariantCulture),
                detail,
                confirmedAbuse: true,
                attribution: attribution,
                validationResult: "blocked sender-not-target/master"))
        {
            return false;
        }

        // A DestroyPlayer, or a destroy of the local identity view, triggers a respawn plus a
        // resync. Destroying any other local-owned view only triggers the room resync.
        if (photonEvent.Code == DestroyPlayerEventCode || IsLocalIdentityView(targetView))
        {
            ScheduleLocalCharacterRespawn("blocked remote destroy");
        }
        else
        {
            ScheduleLocalRoomResync("blocked remote destroy");
        }

        return true;
    }

    /// <summary>
    /// Protects the local identity view from ownership events sent by other actors. Unlike the
    /// destroy path, every block here schedules a respawn.
    /// </summary>
    private static bool ShouldBlockLocalOwnershipEvent(EventData photonEvent)
    {
        if (!IsRemoteSender(photonEvent.Sender))
        {
            return false;
        }

        if (!TryGetLocalOwnershipTarget(photonEvent, out var targetView, out var eventName, out var detail))
        {
            return false;
        }

        var senderPlayer = GetSender(photonEvent.Sender);
        var attribution = RpcSenderContext.ResolvePhotonEvent(
            photonEvent,
            targetView,
            "PhotonEvent " + photonEvent.Code.ToString(),
            GetLocalActorNumber(),
            targetView);
        // An ownership update is never authorized unless it comes from a master or host actor.
        // Requests and transfers are also authorized when the sender owns or controls the view.
        if (IsAuthorizedOwnershipSender(photonEvent, targetView))
        {
            RpcSenderContext.RecordProtectionDecision(
                attribution,
                RpcValidationOutcome.Allowed,
                "allowed ownership sender-role=" + RpcSenderContext.DescribeAuthorization(attribution, targetView),
                blocked: false);
            return false;
        }

        if (senderPlayer != null && RpcSenderContext.CanPunish(attribution))
        {
            PlayerFlagDetector.MarkDetectedModder(senderPlayer, "Remote " + eventName + detail);
        }

        if (!ProtectionRuntime.Handle(
                "photon_destroy",
                eventName,
                senderPlayer,
                targetView,
                "PhotonEvent " + photonEvent.Code.ToString(CultureInfo.InvariantCulture),
                detail,
                confirmedAbuse: true,
                attribution: attribution,
                validationResult: "blocked ownership target=local sender-role=" + RpcSenderContext.DescribeAuthorization(attribution, targetView)))
        {
            return false;
        }

        ScheduleLocalCharacterRespawn("blocked remote ownership event");
        return true;
    }

    /// <summary>
    /// Scans the view/owner pairs of a request or transfer, and blocks when a non-authority sender
    /// moves another player's character view. Update events are not handled here. It returns true
    /// at the first pair that Handle blocks, and the remaining pairs are not inspected.
    /// </summary>
    private static bool ShouldBlockRemoteCharacterOwnershipTheft(EventData photonEvent)
    {
        if (photonEvent.Code != OwnershipTransferEventCode && photonEvent.Code != OwnershipRequestEventCode)
        {
            return false;
        }

        if (!IsRemoteSender(photonEvent.Sender))
        {
            return false;
        }

        var senderPlayer = GetSender(photonEvent.Sender);
        // Master or host actors may move any view, so their events are not scanned.
        if (IsMasterOrHostAuthorityActor(photonEvent.Sender))
        {
            return false;
        }

        if (!TryGetOwnershipPairs(photonEvent.CustomData, out var pairs) || pairs.Length < 2)
        {
            return false;
        }

        // Walks the array in steps of two: [2001, 3, 3001, 5] yields the pairs (2001, 3) and
        // (3001, 5). A trailing odd element is ignored.
        for (var i = 0; i + 1 < pairs.Length; i += 2)
        {
            var viewId = pairs[i];
            var requestedOwner = pairs[i + 1];
            // The second element is reported as the current owner for a request and as the new
            // owner for a transfer. The actor credited as the taker is therefore the sender for a
            // request, and that element for a transfer.
            var inferredActorNumber = photonEvent.Code == OwnershipRequestEventCode
                ? photonEvent.Sender
                : requestedOwner;
            // Views in the local actor's id range are skipped here, whether or not they resolve
            // locally.
            if (ViewIdBelongsToLocalActor(viewId))
            {
                continue;
            }

            var view = FindPhotonView(viewId);
            // Views that don't resolve locally are skipped. So is the local identity view, which
            // ShouldBlockLocalOwnershipEvent examines instead.
            if (!view || TargetsLocalIdentityView(viewId, view))
            {
                continue;
            }

            // Only views that carry a Character component are protected by this path.
            if (!IsRemoteCharacterView(view))
            {
                continue;
            }

            // A sender that already owns or controls the view is only moving its own object.
            if (IsCurrentOwnerOrController(view, photonEvent.Sender))
            {
                continue;
            }

            if (photonEvent.Code == OwnershipTransferEventCode && view!.OwnerActorNr == photonEvent.Sender)
            {
                continue;
            }

            // A request for a view inside the sender's own id range passes. For example, with 1000
            // ids per actor, actor 3 asking for view 3005 gives 3005 / 1000 = 3.
            if (photonEvent.Code == OwnershipRequestEventCode &&
                ViewIdBelongsToActor(viewId, photonEvent.Sender))
            {
                continue;
            }

            var eventName = GetOwnershipEventName(photonEvent.Code);
            var detail = " targeting remote player PhotonView " + viewId.ToString(CultureInfo.InvariantCulture);
            if (photonEvent.Code == OwnershipTransferEventCode)
            {
                detail += " -> actor " + inferredActorNumber.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                detail += " from owner " + requestedOwner.ToString(CultureInfo.InvariantCulture);
            }

            var attribution = RpcSenderContext.ResolvePhotonEvent(
                photonEvent,
                view,
                "PhotonEvent " + photonEvent.Code.ToString(CultureInfo.InvariantCulture),
                inferredActorNumber,
                view);
            if (senderPlayer != null && RpcSenderContext.CanPunish(attribution))
            {
                PlayerFlagDetector.MarkDetectedModder(senderPlayer, "Remote " + eventName + detail);
            }

            // Unlike the local-target paths, this path asks for the automatic host response as
            // well.
            if (ProtectionRuntime.Handle(
                    "photon_destroy",
                    eventName,
                    senderPlayer,
                    view,
                    "PhotonEvent " + photonEvent.Code.ToString(CultureInfo.InvariantCulture),
                    detail,
                    confirmedAbuse: true,
                    automaticHostResponse: true,
                    attribution: attribution,
                    validationResult: "blocked ownership-take sender-role=" + RpcSenderContext.DescribeAuthorization(attribution, view)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Handles destroys aimed at other players once no local target was found. Master and host
    /// actors are exempt, and each destroy code has its own check.
    /// </summary>
    private static bool ShouldBlockRemoteCharacterDestroyEvent(EventData photonEvent)
    {
        var senderPlayer = GetSender(photonEvent.Sender);
        if (IsMasterOrHostAuthorityActor(photonEvent.Sender))
        {
            return false;
        }

        return photonEvent.Code switch
        {
            DestroyEventCode => ShouldBlockRemoteDestroyCharacterViewEvent(photonEvent, senderPlayer),
            DestroyPlayerEventCode => ShouldBlockRemoteDestroyPlayerEvent(photonEvent, senderPlayer),
            _ => false
        };
    }

    /// <summary>
    /// Blocks a DestroyPlayer that targets another actor who is still in the room. The event passes
    /// when the target can't be read or is 0 or below, is the local actor, is the sender itself, or
    /// is not found in the room.
    /// </summary>
    private static bool ShouldBlockRemoteDestroyPlayerEvent(EventData photonEvent, Photon.Realtime.Player? senderPlayer)
    {
        // A missing or non-positive target is already treated as targeting the local actor by
        // TryGetLocalDestroyTarget, so only positive actor numbers normally reach this path.
        if (!TryGetEventTarget(photonEvent.CustomData, out var targetActor) || targetActor <= 0)
        {
            return false;
        }

        if (TargetsLocalActor(targetActor))
        {
            return false;
        }

        if (targetActor == photonEvent.Sender)
        {
            return false;
        }

        if (GetSender(targetActor) == null)
        {
            return false;
        }

        var eventName = "Photon DestroyPlayer";
        var detail = " targeting actor " + targetActor.ToString(CultureInfo.InvariantCulture);
        // No view is attached, because the target is a whole actor. The actor number is passed in
        // its place.
        var attribution = RpcSenderContext.ResolvePhotonEvent(
            photonEvent,
            null,
            "PhotonEvent " + DestroyPlayerEventCode.ToString(CultureInfo.InvariantCulture),
            targetActor);
        if (senderPlayer != null && RpcSenderContext.CanPunish(attribution))
        {
            PlayerFlagDetector.MarkDetectedModder(senderPlayer, "Remote " + eventName + detail);
        }

        return ProtectionRuntime.Handle(
            "remote_player_destroy",
            eventName,
            senderPlayer,
            null,
            "PhotonEvent " + DestroyPlayerEventCode.ToString(CultureInfo.InvariantCulture),
            detail,
            confirmedAbuse: true,
            automaticHostResponse: true,
            attribution: attribution,
            validationResult: "blocked destroy-others targetActor=" + targetActor.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Blocks a Destroy of a view that carries a Character and is not local, when that view is
    /// neither owned nor controlled by the sender. Each failed precondition lets the event pass.
    /// </summary>
    private static bool ShouldBlockRemoteDestroyCharacterViewEvent(EventData photonEvent, Photon.Realtime.Player? senderPlayer)
    {
        if (!TryGetEventTarget(photonEvent.CustomData, out var targetViewId) || targetViewId <= 0)
        {
            return false;
        }

        if (ViewIdBelongsToLocalActor(targetViewId))
        {
            return false;
        }

        var view = FindPhotonView(targetViewId);
        if (!view)
        {
            return false;
        }

        if (TargetsLocalIdentityView(targetViewId, view))
        {
            return false;
        }

        if (TargetsLocalOwnedView(targetViewId, view))
        {
            return false;
        }

        if (!IsRemoteCharacterView(view))
        {
            return false;
        }

        if (IsCurrentOwnerOrController(view, photonEvent.Sender))
        {
            return false;
        }

        var eventName = "Photon Destroy";
        var detail = " targeting remote player PhotonView " + targetViewId.ToString(CultureInfo.InvariantCulture);
        var attribution = RpcSenderContext.ResolvePhotonEvent(
            photonEvent,
            view,
            "PhotonEvent " + DestroyEventCode.ToString(CultureInfo.InvariantCulture),
            0,
            view);
        if (senderPlayer != null && RpcSenderContext.CanPunish(attribution))
        {
            PlayerFlagDetector.MarkDetectedModder(senderPlayer, "Remote " + eventName + detail);
        }

        return ProtectionRuntime.Handle(
            "remote_player_destroy",
            eventName,
            senderPlayer,
            view,
            "PhotonEvent " + DestroyEventCode.ToString(CultureInfo.InvariantCulture),
            detail,
            confirmedAbuse: true,
            automaticHostResponse: true,
            attribution: attribution,
            validationResult: "blocked destroy-others sender-role=" + RpcSenderContext.DescribeAuthorization(attribution, view));
    }

    /// <summary>
    /// Only tests for a Character component. The callers rule out local views before calling this,
    /// and any exception counts as "not a character".
    /// </summary>
    private static bool IsRemoteCharacterView(PhotonView? view)
    {
        if (!view)
        {
            return false;
        }

        try
        {
            return view!.GetComponent<Character>();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Decides whether a destroy targets the local player. A DestroyPlayer does so when its actor
    /// number equals the local actor or is 0 or below; an unreadable payload leaves 0, so it also
    /// counts. A Destroy does so when its view id is the identity view or a local-owned view.
    /// </summary>
    private static bool TryGetLocalDestroyTarget(
        EventData photonEvent,
        out PhotonView? targetView,
        out string eventName,
        out string detail)
    {
        targetView = null;
        eventName = "Photon Destroy";
        detail = string.Empty;
        var hasTarget = TryGetEventTarget(photonEvent.CustomData, out var targetViewId);
        if (!hasTarget && photonEvent.Code != DestroyPlayerEventCode)
        {
            return false;
        }

        if (photonEvent.Code == DestroyPlayerEventCode)
        {
            // An actor target of 0 or below is labelled DestroyAll. targetView is set before the
            // actor test, so it may be filled even when the method returns false.
            eventName = targetViewId <= 0 ? "Photon DestroyAll" : "Photon DestroyPlayer";
            targetView = GetLocalIdentityView();
            if (!TargetsLocalActor(targetViewId))
            {
                return false;
            }

            detail = " targeting local actor " + GetLocalActorNumber().ToString(CultureInfo.InvariantCulture);
            return true;
        }

        var foundView = FindPhotonView(targetViewId);
        // Without a readable view id, a Destroy has already returned false above. So targetViewId
        // here comes from the payload.
        if (!TryGetProtectedLocalView(targetViewId, foundView, out targetView))
        {
            return false;
        }

        detail = " targeting local-owned PhotonView " + targetViewId.ToString(CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Returns the first pair that targets the local identity view and does not move it to the
    /// local actor. For a request, the second element is read as the owner being asked, so the
    /// "moves to me" exemption never applies to requests.
    /// </summary>
    private static bool TryGetLocalOwnershipTarget(
        EventData photonEvent,
        out PhotonView? targetView,
        out string eventName,
        out string detail)
    {
        targetView = null;
        eventName = GetOwnershipEventName(photonEvent.Code);
        detail = string.Empty;
        if (!TryGetOwnershipPairs(photonEvent.CustomData, out var pairs) || pairs.Length < 2)
        {
            return false;
        }

        var localActor = GetLocalActorNumber();
        for (var i = 0; i + 1 < pairs.Length; i += 2)
        {
            var viewId = pairs[i];
            var ownerActor = pairs[i + 1];
            var foundView = FindPhotonView(viewId);
            if (!TargetsLocalIdentityView(viewId, foundView))
            {
                continue;
            }

            // The exemption needs a known local actor. With local actor 7, the transfer pair
            // (7005, 7) is skipped, while (7005, 9) is reported.
            if (photonEvent.Code != OwnershipRequestEventCode && localActor > 0 && ownerActor == localActor)
            {
                continue;
            }

            // When the id matched the identity view but the resolved view is not itself recognised
            // as local, the identity view is reported instead.
            targetView = foundView && IsLocalIdentityView(foundView) ? foundView : GetLocalIdentityView();
            detail = " targeting local player PhotonView " + viewId.ToString(CultureInfo.InvariantCulture);
            if (photonEvent.Code == OwnershipRequestEventCode)
            {
                detail += " from owner " + ownerActor.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                detail += " -> actor " + ownerActor.ToString(CultureInfo.InvariantCulture);
            }

            return true;
        }

        return false;
    }

    private static string GetOwnershipEventName(byte eventCode)
    {
        return eventCode switch
        {
            OwnershipRequestEventCode => "Photon Ownership Request",
            OwnershipTransferEventCode => "Photon Ownership Transfer",
            OwnershipUpdateEventCode => "Photon Ownership Update",
            _ => "Photon Ownership Event"
        };
    }

    /// <summary>
    /// An actor number of 0 or below is treated as aimed at everyone, and so at the local actor.
    /// Otherwise the local actor number must be known and equal to the target.
    /// </summary>
    private static bool TargetsLocalActor(int targetActor)
    {
        if (targetActor <= 0)
        {
            return true;
        }

        var localActor = GetLocalActorNumber();
        return localActor > 0 && targetActor == localActor;
    }

    /// <summary>
    /// Identity-view matches are checked before plain local ownership. When an owned id doesn't
    /// resolve to a view, the identity view is reported as the target.
    /// </summary>
    private static bool TryGetProtectedLocalView(int targetViewId, PhotonView? foundView, out PhotonView? targetView)
    {
        targetView = null;
        if (TargetsLocalIdentityView(targetViewId, foundView))
        {
            targetView = foundView && IsLocalIdentityView(foundView) ? foundView : GetLocalIdentityView();
            return true;
        }

        if (!TargetsLocalOwnedView(targetViewId, foundView))
        {
            return false;
        }

        targetView = foundView ? foundView : GetLocalIdentityView();
        return true;
    }

    /// <summary>
    /// Matches the id against the identity view's ViewID or InstantiationId, or accepts a resolved
    /// view that is itself local. An id of 0 never matches.
    /// </summary>
    private static bool TargetsLocalIdentityView(int targetViewId, PhotonView? foundView)
    {
        if (targetViewId == 0)
        {
            return false;
        }

        var localIdentityView = GetLocalIdentityView();
        if (localIdentityView && MatchesViewId(localIdentityView!, targetViewId))
        {
            return true;
        }

        return foundView && IsLocalIdentityView(foundView);
    }

    /// <summary>
    /// A resolved view counts when it is local-owned. Otherwise the raw id counts when it lies in
    /// the local actor's id range.
    /// </summary>
    private static bool TargetsLocalOwnedView(int targetViewId, PhotonView? foundView)
    {
        if (foundView && IsLocalOwnedView(foundView))
        {
            return true;
        }

        return ViewIdBelongsToLocalActor(targetViewId);
    }

    /// <summary>
    /// An id of 0 returns null without calling PhotonView.Find. Exceptions from Find also yield
    /// null.
    /// </summary>
    private static PhotonView? FindPhotonView(int viewId)
    {
        if (viewId == 0)
        {
            return null;
        }

        try { return PhotonView.Find(viewId); } catch { return null; }
    }

    /// <summary>
    /// Tries three sources in order: the local character's refs.view, then a PhotonView on the
    /// character or its children, then one on Player.localPlayer or its children. Nothing is
    /// cached, so each call reflects the current character.
    /// </summary>
    private static PhotonView? GetLocalIdentityView()
    {
        var character = FindLocalCharacter();
        var view = character?.refs?.view;
        if (view)
        {
            return view;
        }

        if (character)
        {
            view = character!.GetComponent<PhotonView>() ?? character!.GetComponentInChildren<PhotonView>();
            if (view)
            {
                return view;
            }
        }

        var player = global::Player.localPlayer;
        if (!player)
        {
            return null;
        }

        return player!.GetComponent<PhotonView>() ?? player!.GetComponentInChildren<PhotonView>();
    }

    /// <summary>
    /// Prefers Character.localCharacter. Otherwise it scans AllCharacters for one that is local or
    /// owns a local view. Exceptions during the scan are swallowed and yield null.
    /// </summary>
    private static Character? FindLocalCharacter()
    {
        var character = Character.localCharacter;
        if (character)
        {
            return character;
        }

        try
        {
            if (Character.AllCharacters != null)
            {
                foreach (var candidate in Character.AllCharacters)
                {
                    if (candidate && (SelfPatchHelpers.IsLocal(candidate) || IsLocalOwnedView(candidate.refs?.view)))
                    {
                        return candidate;
                    }
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// A view is the local identity when it has the identity view's ViewID, sits on a local
    /// Character, or sits on Player.localPlayer.
    /// </summary>
    private static bool IsLocalIdentityView(PhotonView? view)
    {
        if (!view)
        {
            return false;
        }

        var localIdentityView = GetLocalIdentityView();
        if (localIdentityView && view!.ViewID == localIdentityView!.ViewID)
        {
            return true;
        }

        if (SelfPatchHelpers.IsLocal(view!.GetComponent<Character>()))
        {
            return true;
        }

        var player = view.GetComponent<global::Player>();
        return player && global::Player.localPlayer && player == global::Player.localPlayer;
    }

    /// <summary>
    /// Ownership is accepted through IsMine, owner or controller numbers, or owner or controller
    /// objects. Failing those, it is accepted when the ViewID or InstantiationId falls in the local
    /// id range. Without a local actor number, nothing is local-owned.
    /// </summary>
    private static bool IsLocalOwnedView(PhotonView? view)
    {
        if (!view)
        {
            return false;
        }

        var localActor = GetLocalActorNumber();
        if (localActor <= 0)
        {
            return false;
        }

        try
        {
            if (view!.IsMine || view.OwnerActorNr == localActor || view.ControllerActorNr == localActor ||
                view.Owner?.ActorNumber == localActor || view.Controller?.ActorNumber == localActor)
            {
                return true;
            }
        }
        catch
        {
        }

        return ViewIdBelongsToLocalActor(view!.ViewID) ||
               ViewIdBelongsToLocalActor(view.InstantiationId);
    }

    private static bool MatchesViewId(PhotonView view, int targetViewId) =>
        view && (view.ViewID == targetViewId || view.InstantiationId == targetViewId);

    private static bool ViewIdBelongsToLocalActor(int viewId)
    {
        return ViewIdBelongsToActor(viewId, GetLocalActorNumber());
    }

    /// <summary>
    /// View ids are grouped in blocks of MAX_VIEW_IDS per actor, so integer division gives the
    /// actor. With 1000, view 3005 maps to actor 3. View 999 maps to 0, which never matches because
    /// the actor must be positive.
    /// </summary>
    private static bool ViewIdBelongsToActor(int viewId, int actorNumber)
    {
        if (viewId <= 0 || actorNumber <= 0)
        {
            return false;
        }

        int maxViewIds;
        // Mathf.Max keeps the divisor at 1 or above, and a read failure falls back to 1000.
        try { maxViewIds = Mathf.Max(1, PhotonNetwork.MAX_VIEW_IDS); } catch { maxViewIds = 1000; }
        return viewId / maxViewIds == actorNumber;
    }

    /// <summary>
    /// Master or host actors are always authorized. A DestroyPlayer is also authorized when the
    /// sender is the target actor, and a view destroy when the sender owns or controls the view.
    /// </summary>
    private static bool IsAuthorizedDestroySender(EventData photonEvent, PhotonView? targetView, int targetActor)
    {
        var sender = photonEvent?.Sender ?? 0;
        if (sender <= 0)
        {
            return false;
        }

        if (IsMasterOrHostAuthorityActor(sender))
        {
            return true;
        }

        if (photonEvent!.Code == DestroyPlayerEventCode)
        {
            return targetActor > 0 && sender == targetActor;
        }

        return IsCurrentOwnerOrController(targetView, sender);
    }

    /// <summary>
    /// Update events from non-authority senders are refused outright. Requests and transfers pass
    /// for the view's current owner or controller.
    /// </summary>
    private static bool IsAuthorizedOwnershipSender(EventData photonEvent, PhotonView? targetView)
    {
        var sender = photonEvent?.Sender ?? 0;
        if (sender <= 0)
        {
            return false;
        }

        if (IsMasterOrHostAuthorityActor(sender))
        {
            return true;
        }

        // An ownership update is a pure view-owner announcement. Do not let it elevate an actor that
        // is not already the registered owner/controller.
        if (photonEvent!.Code == OwnershipUpdateEventCode)
        {
            return false;
        }

        return IsCurrentOwnerOrController(targetView, sender);
    }

    /// <summary>
    /// Checks both the cached actor numbers and the Player objects. A null view, an actor of 0 or
    /// below, or any exception gives false.
    /// </summary>
    private static bool IsCurrentOwnerOrController(PhotonView? view, int actorNumber)
    {
        if (!view || actorNumber <= 0)
        {
            return false;
        }

        try
        {
            return view!.OwnerActorNr == actorNumber ||
                   view.ControllerActorNr == actorNumber ||
                   view.Owner?.ActorNumber == actorNumber ||
                   view.Controller?.ActorNumber == actorNumber;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Defers to HostAuthority, which accepts current, recent or host actors. Non-positive numbers
    /// are never authority.
    /// </summary>
    private static bool IsMasterOrHostAuthorityActor(int actorNumber)
    {
        return actorNumber > 0 &&
               (HostAuthority.IsCurrentOrRecentMasterActor(actorNumber) ||
                HostAuthority.IsHostActor(actorNumber));
    }

    private static int GetLocalActorNumber()
    {
        // Yields 0 when there is no local player or reading it throws. Many checks treat 0 as
        // "local actor unknown".
        try { return PhotonNetwork.LocalPlayer?.ActorNumber ?? 0; } catch { return 0; }
    }

    /// <summary>
    /// When the local actor is unknown (0), every positive sender counts as remote.
    /// </summary>
    private static bool IsRemoteSender(int senderActor)
    {
        if (senderActor <= 0)
        {
            return false;
        }

        var localActor = GetLocalActorNumber();
        return localActor == 0 || senderActor != localActor;
    }

    /// <summary>
    /// Returns null outside a room, for non-positive numbers, or when lookup throws. A null result
    /// suppresses flagging.
    /// </summary>
    private static Photon.Realtime.Player? GetSender(int senderActor)
    {
        if (senderActor <= 0 || PhotonNetwork.CurrentRoom == null)
        {
            return null;
        }

        try { return PhotonNetwork.CurrentRoom.GetPlayer(senderActor); } catch { return null; }
    }

    /// <summary>
    /// Accepts an int[] as-is, or an object array whose every element converts to int. One
    /// unconvertible element rejects the whole payload. Arrays with fewer than two elements are
    /// rejected.
    /// </summary>
    private static bool TryGetOwnershipPairs(object? customData, out int[] pairs)
    {
        pairs = Array.Empty<int>();
        switch (customData)
        {
            case null:
                return false;
            case int[] ints:
                pairs = ints;
                return pairs.Length >= 2;
            case object?[] objectPairs when objectPairs.Length >= 2:
                var converted = new int[objectPairs.Length];
                for (var i = 0; i < objectPairs.Length; i++)
                {
                    if (!TryConvertToInt(objectPairs[i], out converted[i]))
                    {
                        return false;
                    }
                }

                pairs = converted;
                return true;
        }

        return false;
    }

    /// <summary>
    /// Dictionary payloads are read at key 0, then key 1. Any other non-null object is converted
    /// directly, so a boxed number is its own target.
    /// </summary>
    private static bool TryGetEventTarget(object? customData, out int target)
    {
        target = 0;
        switch (customData)
        {
            case null:
                return false;
            case Hashtable hashtable:
                return TryGetInt(hashtable, DataKey, out target) || TryGetInt(hashtable, AlternateDataKey, out target);
            case IDictionary dictionary:
                return TryGetInt(dictionary, DataKey, out target) || TryGetInt(dictionary, AlternateDataKey, out target);
            case object boxed:
                return TryConvertToInt(boxed, out target);
        }
    }

    /// <summary>
    /// Tries the byte key first, then the same value as an int key, because a boxed byte 0 and a
    /// boxed int 0 are distinct Hashtable keys.
    /// </summary>
    private static bool TryGetInt(IDictionary data, byte key, out int result)
    {
        result = 0;
        if (data == null)
        {
            return false;
        }

        var raw = data.Contains(key) ? data[key] : null;
        if (raw != null)
        {
            return TryConvertToInt(raw, out result);
        }

        raw = data.Contains((int)key) ? data[(int)key] : null;
        return TryConvertToInt(raw, out result);
    }

    /// <summary>
    /// Convert.ToInt32 throws on values it can't convert or that overflow. For example, a long of
    /// 3000000000 gives false here rather than wrapping.
    /// </summary>
    private static bool TryConvertToInt(object? raw, out int value)
    {
        value = 0;
        if (raw == null)
        {
            return false;
        }

        try
        {
            value = Convert.ToInt32(raw);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Needs the plugin instance to host the coroutine and an active room. While a resync is still
    /// pending, further requests are dropped.
    /// </summary>
    private static void ScheduleLocalRoomResync(string reason)
    {
        if (!Plugin.Instance || !PhotonNetwork.InRoom)
        {
            return;
        }

        if (_resyncRoutine != null)
        {
            return;
        }

        _resyncRoutine = Plugin.Instance.StartCoroutine(LocalRoomResyncRoutine(reason));
    }

    /// <summary>
    /// The respawn request goes to LocalNetworkStateResync on every call. The room resync after it
    /// is skipped if one is already pending.
    /// </summary>
    private static void ScheduleLocalCharacterRespawn(string reason)
    {
        LocalNetworkStateResync.ScheduleRespawn(reason);
        ScheduleLocalRoomResync(reason);
    }

    /// <summary>
    /// Reasserts state on the next frame, about 0.25 s later, and about 1 s after the start, then
    /// validates. Real-time waits keep this timing independent of Time.timeScale.
    /// </summary>
    private static IEnumerator LocalRoomResyncRoutine(string reason)
    {
        yield return null;
        ReassertLocalRoomState();
        yield return new WaitForSecondsRealtime(0.25f);
        ReassertLocalRoomState();
        yield return new WaitForSecondsRealtime(0.75f);
        ReassertLocalRoomState();
        ValidateLocalRoomStateAfterDestroy(reason);
        _resyncRoutine = null;
    }

    /// <summary>
    /// Repairs ownership of the identity view, re-syncs the inventory, re-sends the local player's
    /// custom properties as a fresh copy, and flushes outgoing commands. Each step's failure is
    /// logged as a warning, and the later steps still run.
    /// </summary>
    private static void ReassertLocalRoomState()
    {
        if (!PhotonNetwork.InRoom)
        {
            return;
        }

        RepairLocalOwnership(GetLocalIdentityView());

        try
        {
            Game.GameActions.SyncLocalInventory();
        }
        catch (Exception e)
        {
            ProtectionRuntime.Warning("photon_destroy", "Local inventory re-sync failed: " + e.Message);
        }

        try
        {
            var localPlayer = PhotonNetwork.LocalPlayer;
            if (localPlayer?.CustomProperties is { Count: > 0 })
            {
                localPlayer.SetCustomProperties(CopyHashtable(localPlayer.CustomProperties));
            }
        }
        catch (Exception e)
        {
            ProtectionRuntime.Warning("photon_destroy", "Local actor property re-sync failed: " + e.Message);
        }

        try
        {
            PhotonNetwork.SendAllOutgoingCommands();
        }
        catch (Exception e)
        {
            ProtectionRuntime.Warning("photon_destroy", "Photon command flush failed: " + e.Message);
        }
    }

    /// <summary>
    /// Writes one log line covering five checks. Any failing check turns it into a warning. While
    /// the local actor is still in the room, state is reasserted once more.
    /// </summary>
    private static void ValidateLocalRoomStateAfterDestroy(string reason)
    {
        if (!PhotonNetwork.InRoom)
        {
            return;
        }

        var localActor = GetLocalActorNumber();
        var roomActor = CurrentRoomHasPlayer(localActor);
        var playerHandler = TryGetPlayerHandlerLocal(localActor, out var handlerPlayer);
        var character = FindLocalCharacter();
        var view = GetLocalIdentityView();
        var viewRegistered = IsPhotonViewRegistered(view);
        var detail =
            "roomActor=" + roomActor +
            ", playerHandler=" + playerHandler +
            ", handlerPlayer=" + (handlerPlayer ? "valid" : "missing") +
            ", character=" + (character ? "valid" : "missing") +
            ", view=" + (view ? view!.ViewID.ToString(CultureInfo.InvariantCulture) : "missing") +
            ", viewRegistered=" + viewRegistered;
        if (!roomActor || !playerHandler || !character || !view || !viewRegistered)
        {
            ProtectionRuntime.Warning("photon_destroy", "1s local player validation after " + reason + ": " + detail);
        }
        else
        {
            ProtectionRuntime.Info("photon_destroy", "1s local player validation after " + reason + ": " + detail);
        }

        if (roomActor)
        {
            ReassertLocalRoomState();
        }
    }

    private static bool CurrentRoomHasPlayer(int actorNumber)
    {
        if (actorNumber <= 0 || PhotonNetwork.CurrentRoom == null)
        {
            return false;
        }

        try { return PhotonNetwork.CurrentRoom.GetPlayer(actorNumber) != null; } catch { return false; }
    }

    /// <summary>
    /// Exceptions from PlayerHandler are logged and count as a missing handler entry.
    /// </summary>
    private static bool TryGetPlayerHandlerLocal(int actorNumber, out global::Player? player)
    {
        player = null;
        if (actorNumber <= 0)
        {
            return false;
        }

        try
        {
            return PlayerHandler.TryGetPlayer(actorNumber, out player);
        }
        catch (Exception e)
        {
            ProtectionRuntime.Warning("photon_destroy", "PlayerHandler validation failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// A view counts as registered only when PhotonView.Find returns this exact instance. Another
    /// view holding the same id counts as unregistered.
    /// </summary>
    private static bool IsPhotonViewRegistered(PhotonView? view)
    {
        if (!view || view!.ViewID == 0)
        {
            return false;
        }

        try
        {
            return ReferenceEquals(PhotonView.Find(view.ViewID), view);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Acts only on views that are not already local-owned. Takeover views are transferred straight
    /// to the local player, Request views ask their owner, and views with any other ownership
    /// option are left unchanged.
    /// </summary>
    private static void RepairLocalOwnership(PhotonView? view)
    {
        if (!view || PhotonNetwork.LocalPlayer == null)
        {
            return;
        }

        if (IsLocalOwnedView(view))
        {
            return;
        }

        try
        {
            if (view!.OwnershipTransfer == OwnershipOption.Takeover)
            {
                view.TransferOwnership(PhotonNetwork.LocalPlayer);
                return;
            }

            if (view.OwnershipTransfer == OwnershipOption.Request)
            {
                view.RequestOwnership();
            }
        }
        catch (Exception e)
        {
            ProtectionRuntime.Warning("photon_destroy", "Local ownership repair failed: " + e.Message);
        }
    }

    /// <summary>
    /// Makes a shallow copy: keys and values are reused, and a null source gives an empty table.
    /// </summary>
    private static Hashtable CopyHashtable(Hashtable? source)
    {
        var copy = new Hashtable();
        if (source == null)
        {
            return copy;
        }

        foreach (DictionaryEntry entry in source)
        {
            copy[entry.Key] = entry.Value;
        }

        return copy;
    }
}
