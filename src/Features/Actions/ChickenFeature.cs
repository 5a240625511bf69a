namespace TelvaRen.Features.Actions
{
    /// <summary>
    /// The "TelvaRen.Chicken" player property. GameEventNotifier refreshes a player when they enter
    /// or change that property, and resets the room state on every join, leave and disconnect;
    /// nothing in the plug-in reads the property yet, so no state is kept.
    /// </summary>
    public static class ChickenFeature
    {
        public static void RefreshPublishedState(Photon.Realtime.Player player)
        {
        }

        public static void OnRoomJoined()
        {
        }

        public static void ResetRoomState()
        {
        }
    }
}
