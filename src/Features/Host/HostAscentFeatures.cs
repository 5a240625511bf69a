/*
 * Lets the room host pick an ascent and push it to every player through the game's own
 * `RPC_SyncAscent` on the `GameUtils` PhotonView. `HostAscentLevel` stores the pick through
 * `SetSelectedAscent` and shows it with `FormatAscent`, and `ApplyHostAscent` sends it with
 * `ApplySelectedAscent`. The selection is clamped twice, once when stored and again when applied,
 * between -1 and a maximum taken from the `AscentData` list. `ReassertAscentAfterBlockedChange`
 * re-sends the locally current ascent, at most once every two seconds. `RefreshAscentHud` rewrites
 * the text of live `AscentUI` elements from the current ascent.
 */
using System;
using TelvaRen.Core;
using TelvaRen.Features.Self;
using TelvaRen.Runtime.Network;
using TelvaRen.UI;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TelvaRen.Features.Host
{
    /// <summary>
    /// Applies the host-selected ascent immediately through PEAK's own sync RPC.
    /// </summary>
    public sealed class ApplyHostAscent : ButtonFeature
    {
        public ApplyHostAscent()
        {
            Name = "Apply Ascent";
            Description = "Uses PEAK's own ascent RPC to change difficulty mid-expedition for every connected scout.";
            ButtonLabel = "Apply";
        }

        public override void Execute()
        {
            HostAscentRuntime.ApplySelectedAscent();
        }
    }

    internal static class HostAscentRuntime
    {
        /// <summary>
        /// Ascent values map to `AscentData.ascents` indices by adding 2, so -1 is list index 1 and
        /// 9 is index 11; 9 is also the fallback maximum when the data cannot be read.
        /// </summary>
        public const int MinAscent = -1;
        public const int MaxAscent = 9;

        private const float ReassertCooldownSeconds = 2f;
        /// <summary>
        /// Starts at 0, so the first reassert call is never held back by the cooldown.
        /// </summary>
        private static float _nextReassertAt;

        /// <summary>
        /// Defaults to 0 (shown as "Normal") until `SetSelectedAscent` is called.
        /// </summary>
        public static int SelectedAscent { get; private set; }

        public static void ApplySelectedAscent()
        {
            if (!PhotonNetwork.InRoom || !HostAuthority.IsLocalMaster())
            {
                NotificationSystem.Push("Apply Ascent", "Only the host can change ascent while in a room.", NotificationKind.Warning);
                return;
            }

            if (!TryGetAscentSyncView(out PhotonView sync))
            {
                NotificationSystem.Push("Apply Ascent", "PEAK's ascent sync object was not found.", NotificationKind.Warning);
                return;
            }

            // Clamped again because the data-derived maximum can be lower than when the value was
            // stored; for example 8 list entries give a maximum of 5, so a stored 7 is sent as 5
            // and written back.
            int ascent = Mathf.Clamp(SelectedAscent, MinAscent, ResolveMaxAscent());
            SelectedAscent = ascent;

            // Read before the RPC so the notification can show the old value next to the new one;
            // `RpcTarget.All` also runs the RPC on this client.
            int previousAscent = Ascents.currentAscent;
            sync.RPC(nameof(GameUtils.RPC_SyncAscent), RpcTarget.All, ascent);

            // Falls back to 1 when there is no current room object, which keeps the message
            // singular.
            int targetCount = PhotonNetwork.CurrentRoom?.PlayerCount ?? 1;
            NotificationSystem.Push(
                "Ascent Applied",
                FormatAscent(previousAscent) + " → " + FormatAscent(ascent) +
                " | synced to " + targetCount + " scout" + (targetCount == 1 ? string.Empty : "s") + ".",
                NotificationKind.Success);
        }

        public static void SetSelectedAscent(int ascent)
        {
            SelectedAscent = Mathf.Clamp(ascent, MinAscent, ResolveMaxAscent());
        }

        public static void ReassertAscentAfterBlockedChange()
        {
            if (!PhotonNetwork.InRoom || !HostAuthority.IsLocalMaster())
                return;

            if (Time.unscaledTime < _nextReassertAt)
                return;

            // The cooldown is stamped before the sync view lookup, so a failed lookup still uses
            // up the two-second window.
            _nextReassertAt = Time.unscaledTime + ReassertCooldownSeconds;

            if (!TryGetAscentSyncView(out PhotonView sync))
                return;

            try
            {
                // Sends the ascent this client currently runs, not `SelectedAscent`, so a pending
                // unapplied pick is not pushed here.
                int ascent = Ascents.currentAscent;
                sync.RPC(nameof(GameUtils.RPC_SyncAscent), RpcTarget.All, ascent);
                Features.Self.ProtectionLog.Write(
                    "INFO",
                    "Ascent Change",
                    "Re-synced authoritative ascent " + FormatAscent(ascent) + " to all scouts after a blocked non-host change.");
            }
            catch (Exception e)
            {
                Features.Self.ProtectionLog.Write(
                    "WARNING",
                    "Ascent Change",
                    "Failed to re-sync ascent after blocked change: " + e.Message);
            }
        }

        private static bool TryGetAscentSyncView(out PhotonView view)
        {
            view = null;

            GameUtils game = GameUtils.instance;
            // Uses the cached singleton first and only searches the scene when it is missing or
            // destroyed.
            if (!game)
                game = UnityEngine.Object.FindFirstObjectByType<GameUtils>();

            // Returns false, with `view` left null, when neither lookup finds a `GameUtils` or it
            // has no PhotonView.
            return game && game.TryGetComponent(out view);
        }

        public static string FormatAscent(int ascent)
        {
            // Ascent 0 is named directly without consulting the asset.
            if (ascent == 0)
                return "Normal";

            try
            {
                AscentData data = SingletonAsset<AscentData>.Instance;
                // Example: ascent 3 reads list index 5 and ascent -1 reads index 1; indices
                // outside the list skip to the fallback.
                int listIndex = ascent + 2;
                if (data?.ascents != null && listIndex >= 0 && listIndex < data.ascents.Count)
                {
                    string title = data.ascents[listIndex]?.localizedTitle;
                    if (!string.IsNullOrWhiteSpace(title))
                        return title.Trim();
                }
            }
            catch
            {
                // Fall back below.
            }

            // Fallback names: any negative ascent becomes "Tenderfoot" and 5 becomes "Ascent 5".
            return ascent >= 0 ? "Ascent " + ascent : "Tenderfoot";
        }

        /// <summary>
        /// Rewrites the text of existing ascent HUD elements to match the current ascent.
        /// </summary>
        public static void RefreshAscentHud()
        {
            AscentUI[] components;
            // `FindObjectsOfTypeAll` also returns inactive objects and assets; any failure simply
            // leaves the HUD unchanged.
            try { components = Resources.FindObjectsOfTypeAll<AscentUI>(); }
            catch { return; }

            foreach (AscentUI ui in components)
            {
                // A scene that is not valid marks a prefab or asset rather than a live instance,
                // so only objects in loaded scenes are rewritten.
                if (!ui || !ui.text || !ui.gameObject.scene.IsValid())
                    continue;

                ui.text.text = GetHudText();
            }
        }

        private static string GetHudText()
        {
            try
            {
                AscentData data = SingletonAsset<AscentData>.Instance;
                // A custom run always shows list entry 0; otherwise the usual +2 offset applies.
                int index = RunSettings.IsCustomRun ? 0 : Ascents.currentAscent + 2;

                if (data?.ascents == null || index < 0 || index >= data.ascents.Count)
                    return FormatAscent(Ascents.currentAscent);

                // A normal, non-custom run at ascent 0 shows no label, but only after the bounds
                // check has passed.
                if (!RunSettings.IsCustomRun && Ascents.currentAscent == 0)
                    return string.Empty;

                // A null entry or title falls back to the generated name.
                return data.ascents[index]?.localizedTitle ?? FormatAscent(Ascents.currentAscent);
            }
            catch
            {
                return FormatAscent(Ascents.currentAscent);
            }
        }

        private static int ResolveMaxAscent()
        {
            try
            {
                AscentData data = SingletonAsset<AscentData>.Instance;
                if (data?.ascents != null)
                {
                    // The last index, `Count - 1`, belongs to ascent `Count - 3` because of the +2
                    // offset; for example 12 entries give a maximum of 9.
                    int dataMax = data.ascents.Count - 3;
                    // Clamping keeps the result in -1..9 even when the list is very short or
                    // longer than expected.
                    return Mathf.Clamp(dataMax, MinAscent, MaxAscent);
                }
            }
            catch
            {
                // Keep the fixed fallback.
            }

            return MaxAscent;
        }
    }

    public sealed class HostAscentLevel : NumberFeature
    {
        public HostAscentLevel()
        {
            Name = "Ascent";
            Description = "Ascent difficulty to apply immediately to every scout in the current expedition.";
            Min = HostAscentRuntime.MinAscent;
            // The slider uses the fixed maximum of 9; a smaller data-derived maximum is only
            // enforced when the value is stored.
            Max = HostAscentRuntime.MaxAscent;
            // Read once at construction, so the slider starts from whatever selection exists at
            // that moment.
            Value = HostAscentRuntime.SelectedAscent;
            Step = 1f;
            Decimals = 0;
        }

        public override string GetDisplayValue()
        {
            // Shows the stored, clamped selection rather than the raw slider value, so an
            // out-of-range slider position shows the value that will actually be applied.
            return HostAscentRuntime.FormatAscent(HostAscentRuntime.SelectedAscent);
        }

        protected override void OnValueChanged(float newValue)
        {
            // The cast truncates toward zero; with step 1 the value is normally already whole.
            HostAscentRuntime.SetSelectedAscent((int)newValue);
        }
    }
}
