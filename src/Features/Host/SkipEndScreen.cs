/*
 * Host button that finds the GameOverHandler in the scene, calls ForceEveryPlayerDoneWithEndScreen
 * on it, and posts a notification for each outcome.
 */
using UnityEngine;
using Photon.Pun;
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Host
{
    public class SkipEndScreen : ButtonFeature
    {
        public SkipEndScreen()
        {
            Name = "Skip End Screen";
            Description = "Host-only action that marks every scout as done with the end screen.";
            ButtonLabel = "Skip";
        }

        public override void Execute()
        {
            // Only the master-client check gates the call; other clients are warned and return
            // without touching the handler.
            if (!PhotonNetwork.IsMasterClient)
            {
                NotificationSystem.Push("Skip End Screen", "Only the host can skip the end screen.", NotificationKind.Warning);
                return;
            }

            var gameOver = Object.FindFirstObjectByType<GameOverHandler>();
            // Unity's implicit bool conversion treats both null and destroyed handlers as not
            // found.
            if (!gameOver)
            {
                NotificationSystem.Push("Skip End Screen", "End screen handler was not found.", NotificationKind.Warning);
                return;
            }

            gameOver.ForceEveryPlayerDoneWithEndScreen();
            NotificationSystem.Push("Skip End Screen", "End screen skipped.", NotificationKind.Info);
        }
    }
}
