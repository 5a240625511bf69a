// Stand-in for the game's own assembly (Assembly-CSharp): the pause menu's player list (AudioLevels and its
// AudioLevelSlider rows with their PlayerUI avatar), the session's host flag and the screens the list patches name.
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace Peak.Network.NetCode
{
    public static partial class Session
    {
        public static bool IsHost => Photon.Pun.PhotonNetwork.IsMasterClient;
    }
}
