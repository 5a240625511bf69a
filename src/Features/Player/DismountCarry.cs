/*
 * Gives the player a way to end a piggyback carry, either from a menu button or a runtime keybind,
 * and both paths share the same static Dismount routine. The runtime's status text is always
 * shown, and its tone depends on whether the dismount was accepted.
 */
using TelvaRen.UI;
using TelvaRen.Features.Settings;
using UnityEngine;

namespace TelvaRen.Features.Player
{
    public class DismountCarry : Core.ButtonFeature
    {
        private const string BindId = "TelvaRen.Carry.Dismount";

        public DismountCarry()
        {
            Name = "Dismount Carry";
            Description = "Dismount your carrier or drop the player you are carrying. Carried players can jump or crouch to dismount.";
            ButtonLabel = "Dismount";
        }

        public override string KeybindId => BindId;

        public override void Execute()
        {
            Dismount();
        }

        public static void RegisterKeybindAction()
        {
            // Binds the keybind id to the same static Dismount method that Execute uses, so a key
            // press and a button click behave the same way.
            RuntimeKeybinds.RegisterFeatureAction(BindId, "Dismount Carry", Dismount);
        }

        private static void Dismount()
        {
            // Whatever the outcome, status holds a message, and it is shown as a success if
            // accepted and as a warning if not.
            var accepted = PiggybackCarryRuntime.TryManualDismount(out var status);
            NotificationSystem.Push("Carry", status, accepted ? NotificationKind.Success : NotificationKind.Warning);
        }
    }
}
