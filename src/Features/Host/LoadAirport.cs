/*
 * Host button that finds the scene's GameOverHandler, calls its LoadAirportMaster, and posts a
 * notification for each outcome.
 */
using UnityEngine;
using Photon.Pun;
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Host
{
    public class LoadAirport : ButtonFeature
    {
        public LoadAirport()
        {
            Name = "Load Airport";
            Description = "Host-only action that returns the lobby to the airport using the game's airport load flow.";
            ButtonLabel = "Load";
        }

        public override void Execute()
        {
            // Only IsMasterClient is checked, not InRoom; non-hosts get a warning and nothing is
            // called.
            if (!PhotonNetwork.IsMasterClient)
            {
                NotificationSystem.Push("Load Airport", "Only the host can load the airport.", NotificationKind.Warning);
                return;
            }

            var gameOver = Object.FindFirstObjectByType<GameOverHandler>();
            // The bool test uses Unity's object check, so a destroyed handler counts as missing
            // just like a null one.
            if (!gameOver)
            {
                NotificationSystem.Push("Load Airport", "Game over handler was not found.", NotificationKind.Warning);
                return;
            }

            gameOver.LoadAirportMaster();
            NotificationSystem.Push("Load Airport", "Airport load request sent.", NotificationKind.Info);
        }
    }
}
