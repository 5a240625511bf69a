/*
 * Turns character death, pass-out and revival events into on-screen notifications for real player
 * characters and throttles repeats. Each public Notify method goes through NotifyCharacterEvent.
 * That method checks the menu toggle, drops bots and characters with no networked owner, applies a
 * cooldown per character and per event, then pushes a title and a description. The description
 * names who acted on whom. It prefers an authoritative RPC sender over the local player. The
 * cooldown table is static state shared by all calls, and OnRoomChanged wipes it so entries do not
 * carry over between rooms.
 */
using System;
using System.Collections.Generic;
using TelvaRen.Runtime.Network;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TelvaRen.UI
{
    using Player = Photon.Realtime.Player;

    internal static class CharacterEventNotifications
    {
        /// <summary>
        /// Seconds during which a repeat of the same event for the same character is dropped. It is
        /// measured in unscaled time, so slowing or pausing the game does not stretch it.
        /// </summary>
        private const float Cooldown = 1.2f;
        /// <summary>
        /// Last accepted time for each pair of character instance ID and event key.
        /// </summary>
        private static readonly Dictionary<(int CharacterId, string EventName), float> LastEvents = new Dictionary<(int CharacterId, string EventName), float>();
        /// <summary>
        /// Scratch list reused while pruning, because entries cannot be removed from a dictionary
        /// while it is being enumerated.
        /// </summary>
        private static readonly List<(int CharacterId, string EventName)> ExpiredEvents = new List<(int CharacterId, string EventName)>();

        public static void OnRoomChanged()
        {
            LastEvents.Clear();
            ExpiredEvents.Clear();
        }

        public static void NotifyDied(Character character, RpcAttribution attribution)
        {
            // A death notice needs the character's own data to confirm it is dead, so a call for a
            // character that is still alive is ignored.
            if (!character || !character.data || !character.data.dead)
            {
                return;
            }

            NotifyCharacterEvent(character, "Player Died", NotificationKind.Error, "died", attribution, "killed", "died");
        }

        public static void NotifyPassedOut(Character character, RpcAttribution attribution)
        {
            NotifyCharacterEvent(character, "Player Passed Out", NotificationKind.Warning, "passed-out", attribution, "knocked out", "passed out");
        }

        public static void NotifyRevived(Character character, RpcAttribution attribution)
        {
            // The final true makes the local player the actor when no remote sender is attributed,
            // giving "You > revived > target".
            NotifyCharacterEvent(character, "Player Revived", NotificationKind.Success, "revived", attribution, "revived", "revived", true);
        }

        private static void NotifyCharacterEvent(Character character, string title, NotificationKind kind, string key, RpcAttribution attribution, string remoteAction, string selfAction, bool localIsActor = false)
        {
            if (!TelvaRen.Features.MenuFeatures.PlayerLifeNotifications)
            {
                return;
            }

            if (!IsPlayerCharacter(character)) return;
            // The cooldown check also records the event, so it must run after the player filter or
            // filtered characters would fill the table.
            if (IsCoolingDown((character.GetInstanceID(), key))) return;

            NotificationSystem.Push(title, BuildLifeEventDescription(character, attribution, remoteAction, selfAction, localIsActor), kind);
        }

        /// <summary>
        /// Returns true when the same key fired less than Cooldown ago; otherwise it records now
        /// and returns false. Example: an event at 10.0 s and a repeat at 10.5 s is suppressed,
        /// while a repeat at 11.3 s passes and moves the timestamp. A suppressed call leaves the
        /// old timestamp in place.
        /// </summary>
        private static bool IsCoolingDown((int CharacterId, string EventName) key)
        {
            float now = Time.unscaledTime;
            if (LastEvents.TryGetValue(key, out float last) && now - last < Cooldown) return true;

            // Pruning only starts at 128 entries and only drops entries older than Cooldown, so
            // the table can stay above 128 while many entries are recent.
            if (LastEvents.Count >= 128)
            {
                foreach (KeyValuePair<(int CharacterId, string EventName), float> entry in LastEvents)
                    if (now - entry.Value >= Cooldown) ExpiredEvents.Add(entry.Key);
                foreach ((int CharacterId, string EventName) expired in ExpiredEvents) LastEvents.Remove(expired);
                ExpiredEvents.Clear();
            }

            LastEvents[key] = now;
            return false;
        }

        private static bool IsPlayerCharacter(Character character)
        {
            if (!character)
            {
                return false;
            }

            // Bots, zombies and the scoutmaster are excluded even when they have a networked
            // owner.
            if (character.isBot || character.isZombie || character.isScoutmaster)
            {
                return false;
            }

            PhotonView view = GetPhotonView(character);
            // A character counts as a player only when its PhotonView has an owner.
            return view && view.Owner != null;
        }

        /// <summary>
        /// Returns "nickname #actor" when the owner has a non-blank nickname. With no owner or a
        /// blank name it returns "Player " plus the Unity instance ID. RpcEventNotifications also
        /// uses this label for targets.
        /// </summary>
        public static string GetCharacterNameForNotifications(Character character)
        {
            if (!character)
            {
                return "Unknown Player";
            }

            PhotonView view = GetPhotonView(character);
            if (!view || view.Owner == null)
            {
                return "Player " + character.GetInstanceID().ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            string name = view.Owner.NickName;
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name + " #" + view.Owner.ActorNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return "Player " + character.GetInstanceID().ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Picks one of three formats. With an authoritative sender who differs from the target:
        /// "actor &gt; remoteAction &gt; target". Otherwise, if the local player is not the actor:
        /// "target &gt; selfAction". Otherwise: "local &gt; selfAction &gt; target". Example: actor
        /// 3 kills actor 5 gives "A #3 &gt; killed &gt; B #5", while sender 5 on target 5 gives "B
        /// #5 &gt; died".
        /// </summary>
        private static string BuildLifeEventDescription(Character target, RpcAttribution attribution, string remoteAction, string selfAction, bool localIsActor)
        {
            string targetName = GetCharacterNameForNotifications(target);
            int targetActor = GetCharacterActorNumber(target);

            // The targetActor <= 0 clause keeps the sender attribution when the target's actor is
            // unknown (0), where comparing the numbers would say nothing.
            if (TryGetAuthoritativeActor(attribution, out Player remoteActor, out int remoteActorNumber) && (remoteActorNumber != targetActor || targetActor <= 0))
            {
                string actorName = GetPlayerNameForNotifications(remoteActor, remoteActorNumber, attribution.SenderName);

                return actorName + " > " + remoteAction + " > " + targetName;
            }

            if (!localIsActor)
            {
                return targetName + " > " + selfAction;
            }

            Player localPlayer = PhotonNetwork.LocalPlayer;
            return GetPlayerNameForNotifications(localPlayer, localPlayer?.ActorNumber ?? 0, null)
                   + " > " + selfAction + " > " + targetName;
        }

        /// <summary>
        /// Resolves a sender only when the attribution is marked authoritative. The player is
        /// looked up from the message info sender, then the attribution's stored player, then the
        /// room list by actor number. Success depends only on a positive actor number, so sender
        /// can still be null.
        /// </summary>
        private static bool TryGetAuthoritativeActor(RpcAttribution attribution, out Player sender, out int senderActor)
        {
            sender = null;
            senderActor = 0;
            if (attribution?.HasAuthoritativeSender != true) return false;

            senderActor = attribution.SenderActor;
            if (attribution.HasMessageInfo)
                sender = attribution.MessageInfo.Sender;
            sender ??= attribution.SenderPlayer;
            if (sender == null && senderActor > 0)
            {
                // A failed room lookup is ignored; the actor number alone is enough for a "Player
                // #n" label.
                try { sender = PhotonNetwork.CurrentRoom?.GetPlayer(senderActor, false); }
                catch { }
            }

            return senderActor > 0;
        }

        /// <summary>
        /// Falls back from a live player ("You" when local) to the trimmed fallback name, then to
        /// "Player #n", then to "Unknown".
        /// </summary>
        private static string GetPlayerNameForNotifications(Player sender, int senderActor, string fallbackName)
        {
            if (sender != null)
            {
                if (sender.IsLocal) return "You";
                return (string.IsNullOrWhiteSpace(sender.NickName) ? "Player" : sender.NickName.Trim())
                    + " #" + sender.ActorNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            if (!string.IsNullOrWhiteSpace(fallbackName))
                return fallbackName.Trim();

            return senderActor > 0
                ? "Player #" + senderActor.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "Unknown";
        }

        private static int GetCharacterActorNumber(Character character)
        {
            PhotonView view = GetPhotonView(character);
            // Uses the view's controller when it has no owner; 0 means no actor is known.
            Player owner = view ? view.Owner ?? view.Controller : null;
            return owner?.ActorNumber ?? 0;
        }

        private static PhotonView GetPhotonView(Component component)
        {
            // Also searches children, because the PhotonView may sit on a child object.
            return component ? component.GetComponent<PhotonView>() ?? component.GetComponentInChildren<PhotonView>() : null;
        }
    }
}
