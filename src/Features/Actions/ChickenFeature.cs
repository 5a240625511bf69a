using System.Collections.Generic;
using Photon.Pun;

namespace TelvaRen.Features.Actions
{
    /// <summary>
    /// Keeps, per room, which players have published the "TelvaRen.Chicken" player property as on.
    /// GameEventNotifier refreshes a player when they enter or change that property, and resets the
    /// state on every join, leave and disconnect.
    /// </summary>
    public static class ChickenFeature
    {
        private const string PropertyKey = "TelvaRen.Chicken";
        private static readonly HashSet<int> PublishedActors = new();

        public static void RefreshPublishedState(Photon.Realtime.Player player)
        {
            if (player == null || player.ActorNumber <= 0)
                return;

            // Only a published true counts; a removed or false value clears the player.
            if (player.CustomProperties?[PropertyKey] is bool on && on)
                PublishedActors.Add(player.ActorNumber);
            else
                PublishedActors.Remove(player.ActorNumber);
        }

        /// <summary>
        /// A fresh room: everyone already in it is read again.
        /// </summary>
        public static void OnRoomJoined()
        {
            ResetRoomState();
            foreach (var player in PhotonNetwork.PlayerList ?? System.Array.Empty<Photon.Realtime.Player>())
                RefreshPublishedState(player);
        }

        public static void ResetRoomState() => PublishedActors.Clear();
    }
}
