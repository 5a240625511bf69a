/*
 * Harmony patches that make the game's player-sized UI collections cover every player and replace
 * parts of the pause menu roster rows. Before the stock UpdateSliders runs, the prefix grows the
 * row list, reorders it so players stay on their previous rows, and flags a layout refresh. Each
 * row's Init then binds its avatar, may skip stock setup for an unchanged player, and records the
 * binding afterwards. Other patches load avatars from the bound component, make kick button setup
 * repeatable, decide kick visibility, and refresh kick buttons and avatars every frame for active
 * rows.
 */
using System.Collections.Generic;
using HarmonyLib;
using Peak.Network.NetCode;
using Photon.Pun;
using Photon.Realtime;
using Portningsbolaget;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelvaRen.Patches.Misc;

// Grows the stock pause menu rows, player name tags, end screen slots and ending cutscene
// scouts so every player in the room gets one. The count is based on the Photon room,
// falling back to live non-bot characters, and new entries are cloned from the last stock one.
[HarmonyPatch]
internal static class HighScoutClientUiPatches
{
    [HarmonyPatch(typeof(AudioLevels), nameof(AudioLevels.UpdateSliders))]
    [HarmonyPrefix]
    private static void AudioLevelsUpdateSlidersPrefix(AudioLevels __instance)
    {
        // With no list to grow, the reorder and the layout refresh are skipped as well.
        if (__instance?.sliders == null)
            return;
        // Growing happens before the stock method runs, so the rows it walks already include the
        // clones.
        EnsureAudioSliders(__instance, GetNeededScoutCount());
        // Reordering before players are handed out lets a returning player land on the row that
        // already showed them.
        PauseMenuPlayerListRuntime.StabilizeAssignments(__instance);

        // Requesting on both sides of the stock method creates the state component up front and
        // flags the layout again after the stock code changes rows.
        PauseMenuPlayerListRuntime.RequestLayoutRefresh(__instance);
    }

    [HarmonyPatch(typeof(AudioLevels), nameof(AudioLevels.UpdateSliders))]
    [HarmonyPostfix]
    private static void AudioLevelsUpdateSlidersPostfix(AudioLevels __instance)
    {
        PauseMenuPlayerListRuntime.RequestLayoutRefresh(__instance);
    }

    [HarmonyPatch(typeof(AudioLevelSlider), nameof(AudioLevelSlider.Init))]
    [HarmonyPrefix]
    private static bool AudioLevelSliderInitPrefix(AudioLevelSlider __instance,
                                                   Photon.Realtime.Player newPlayer,
                                                   ref Peak.UI.SelectableSlider ____container)
    {
        // The private container field may be unset, so it is fetched from the row's own GameObject
        // before being initialised.
        if (!____container)
            ____container = __instance.GetComponent<Peak.UI.SelectableSlider>();
        if (____container)
            ____container.Init();

        // The avatar is bound on every call, including calls whose stock initialisation is skipped
        // below.
        PauseMenuPlayerAvatar.Bind(__instance, newPlayer);

        // Skip the stock initialisation when the row is already bound to this player.
        return !PauseMenuPlayerListRuntime.TryRefreshUnchangedRow(__instance, newPlayer);
    }

    [HarmonyPatch(typeof(AudioLevelSlider), nameof(AudioLevelSlider.Init))]
    [HarmonyPostfix]
    private static void AudioLevelSliderInitPostfix(AudioLevelSlider __instance, Photon.Realtime.Player newPlayer)
    {
        // Re-run the kick button binding once the row has been assigned its player.
        PauseMenuPlayerListRuntime.RefreshKickControl(__instance);
        // Harmony postfixes run even when the prefix skipped the original, so the binding is
        // recorded for both paths and the next Init can compare against it.
        PauseMenuPlayerListRuntime.RememberBinding(__instance, newPlayer);
    }

    [HarmonyPatch(typeof(UIPlayerNames), nameof(UIPlayerNames.Init))]
    [HarmonyPrefix]
    private static void UIPlayerNamesInitPrefix(UIPlayerNames __instance)
    {
        if (__instance?.playerNameText == null)
            return;
        // The private counter is read by reflection; needing at least counter + 1 guarantees an
        // entry at that index, e.g. 4 players and a counter of 6 gives 7 name slots.
        int indexCounter = Traverse.Create(__instance).Field<int>("indexCounter").Value;
        int needed = Mathf.Max(GetNeededScoutCount(), indexCounter + 1);
        // The array is returned unchanged when it is already long enough.
        __instance.playerNameText = EnsureComponentArray(__instance.playerNameText, needed);
    }

    [HarmonyPatch(typeof(EndScreen), nameof(EndScreen.Initialize))]
    [HarmonyPrefix]
    private static void EndScreenInitializePrefix(EndScreen __instance)
    {
        EnsureEndScreenCapacity(__instance, GetNeededScoutCount());
    }

    [HarmonyPatch(typeof(PeakHandler), nameof(PeakHandler.SetCosmetics))]
    [HarmonyPrefix]
    private static void PeakHandlerSetCosmeticsPrefix(PeakHandler __instance, List<Character> characters)
    {
        // The character list size is applied after the clamp, so a list larger than the hard
        // maximum still gets a slot for each character; e.g. 3 in the room and 5 characters gives
        // 5.
        int needed = Mathf.Max(GetNeededScoutCount(), characters?.Count ?? 0);
        EnsureCutsceneScoutCapacity(__instance, needed);
    }

    private static void EnsureAudioSliders(AudioLevels levels, int needed)
    {
        // Walking backwards lets RemoveAt drop destroyed rows without skipping the entry that
        // shifts into the freed index.
        for (int i = levels.sliders.Count - 1; i >= 0; i--)
            if (!levels.sliders[i])
                levels.sliders.RemoveAt(i);
        // An empty list leaves nothing to clone from, so it is left as is.
        if (levels.sliders.Count >= needed || levels.sliders.Count == 0)
            return;
        var prefab = LastNonNull(levels.sliders);
        if (!prefab)
            return;
        // Any row scaling on the template is restored before cloning, so the clones start from its
        // restored state.
        prefab.GetComponent<PauseMenuPlayerRowScale>()?.Restore();
        while (levels.sliders.Count < needed)
        {
            var clone = Object.Instantiate(prefab.gameObject, prefab.transform.parent);
            // The suffix is the index the clone takes, e.g. with 4 rows the first clone ends in
            // _TelvaRen_4.
            clone.name = prefab.gameObject.name + "_TelvaRen_" + levels.sliders.Count;
            var row = clone.GetComponent<AudioLevelSlider>();
            // A clone without the row component ends the loop, leaving the list shorter than
            // needed.
            if (!row)
                break;
            levels.sliders.Add(row);
        }
    }

    private static void EnsureEndScreenCapacity(EndScreen screen, int needed)
    {
        if (!screen || needed <= 0)
            return;
        // Each array grows on its own, cloning from its own last live entry, so their lengths can
        // differ if one of them cannot grow.
        screen.scoutWindows = EnsureComponentArray(screen.scoutWindows, needed);
        screen.scoutLines = EnsureTransformArray(screen.scoutLines, needed);
        screen.scouts = EnsureComponentArray(screen.scouts, needed);
        screen.scoutsAtPeak = EnsureComponentArray(screen.scoutsAtPeak, needed);
        if (screen.WaitingForPlayersUI)
            screen.WaitingForPlayersUI.scoutImages = EnsureComponentArray(screen.WaitingForPlayersUI.scoutImages, needed);
    }

    private static void EnsureCutsceneScoutCapacity(PeakHandler handler, int needed)
    {
        if (!handler || needed <= 0)
            return;
        // Work is skipped only when both arrays exist and already reach the needed length.
        if (handler.cutsceneScoutRefs != null && handler.cutsceneScoutRefs.Length >= needed &&
            handler.cutsceneScoutAnims != null && handler.cutsceneScoutAnims.Length >= needed)
            return;

        // Null arrays become empty lists, so the template lookups below simply return null.
        var refs = new List<CustomizationRefs>(handler.cutsceneScoutRefs ?? System.Array.Empty<CustomizationRefs>());
        var anims = new List<EndCutsceneScoutHelper>(handler.cutsceneScoutAnims ?? System.Array.Empty<EndCutsceneScoutHelper>());
        var refPrefab = LastNonNull(refs);
        var animPrefab = LastNonNull(anims);
        if (!refPrefab && !animPrefab)
            return;

        while (refs.Count < needed || anims.Count < needed)
        {
            // Index is the larger count, used for the name and the seat offset; e.g. 4 refs and 3
            // anims gives index 4.
            int index = Mathf.Max(refs.Count, anims.Count);
            // The ref template is preferred, since one clone of it may carry both components.
            var prefab = refPrefab ? refPrefab.gameObject : animPrefab.gameObject;
            var clone = Object.Instantiate(prefab, prefab.transform.parent);
            clone.name = prefab.name + "_TelvaRen_" + index;
            OffsetLapSeat(clone.transform, index);
            var newRef = clone.GetComponent<CustomizationRefs>() ?? clone.GetComponentInChildren<CustomizationRefs>();
            var newAnim = clone.GetComponent<EndCutsceneScoutHelper>() ?? clone.GetComponentInChildren<EndCutsceneScoutHelper>();

            // Cross-copy if a prefab only exposes one of the two helper components.
            if (!newRef && refPrefab)
            {
                var refClone = Object.Instantiate(refPrefab.gameObject, refPrefab.transform.parent);
                refClone.name = refPrefab.gameObject.name + "_TelvaRen_" + index;
                OffsetLapSeat(refClone.transform, index);
                newRef = refClone.GetComponent<CustomizationRefs>() ?? refClone.GetComponentInChildren<CustomizationRefs>();
            }
            if (!newAnim && animPrefab)
            {
                var animClone = Object.Instantiate(animPrefab.gameObject, animPrefab.transform.parent);
                animClone.name = animPrefab.gameObject.name + "_TelvaRen_" + index;
                OffsetLapSeat(animClone.transform, index);
                newAnim = animClone.GetComponent<EndCutsceneScoutHelper>() ?? animClone.GetComponentInChildren<EndCutsceneScoutHelper>();
            }

            // A list is only topped up while short; a missing component is filled with its
            // template, so an array may hold the same object more than once.
            if (refs.Count < needed)
                refs.Add(newRef ? newRef : refPrefab);
            if (anims.Count < needed)
                anims.Add(newAnim ? newAnim : animPrefab);
            // Each pass adds to every short list, so the loop ends; this stops further cloning
            // once a clone gave neither component.
            if (!newRef && !newAnim)
                break;
        }

        handler.cutsceneScoutRefs = refs.ToArray();
        handler.cutsceneScoutAnims = anims.ToArray();
    }

    private static T[] EnsureComponentArray<T>(T[] source, int needed) where T : Component
    {
        // Null, empty or long-enough arrays are returned as the same reference.
        if (source == null || source.Length == 0 || source.Length >= needed)
            return source;
        var prefab = LastNonNull(source);
        if (!prefab)
            return source;

        var items = new List<T>(source);
        while (items.Count < needed)
        {
            var clone = Object.Instantiate(prefab.gameObject, prefab.transform.parent);
            clone.name = prefab.gameObject.name + "_TelvaRen_" + items.Count;
            // The component may sit on the clone root or on a child.
            var item = clone.GetComponent<T>() ?? clone.GetComponentInChildren<T>();
            if (!item)
                break;
            items.Add(item);
        }
        return items.ToArray();
    }

    private static Transform[] EnsureTransformArray(Transform[] source, int needed)
    {
        return EnsureComponentArray(source, needed);
    }

    private static int GetNeededScoutCount()
    {
        // Starting at 1 keeps the count positive when every source below is missing or throws.
        int result = 1;
        // Any exception leaves the result gathered so far.
        try
        {
            if (PhotonNetwork.PlayerList != null)
                result = Mathf.Max(result, PhotonNetwork.PlayerList.Length);
            if (PhotonNetwork.CurrentRoom != null)
                result = Mathf.Max(result, PhotonNetwork.CurrentRoom.PlayerCount);
        }
        catch { }
        try
        {
            // Bots are not counted, and destroyed characters fail the Unity truth test.
            int live = 0;
            if (Character.AllCharacters != null)
                foreach (var c in Character.AllCharacters)
                    if (c && !c.isBot)
                        live++;
            result = Mathf.Max(result, live);
        }
        catch { }
        // The largest source wins before clamping; e.g. 5 in PlayerList, 6 in the room and 4 live
        // characters gives 6.
        return Mathf.Clamp(result, Features.Host.MoreScoutsRuntime.MinMaxScouts, Features.Host.MoreScoutsRuntime.HardMaxScouts);
    }

    private static T LastNonNull<T>(IList<T> items) where T : Object
    {
        if (items == null)
            return null;
        // Unity's overloaded truth test skips destroyed objects as well as null references,
        // searching from the end.
        for (int i = items.Count - 1; i >= 0; i--)
            if (items[i])
                return items[i];
        return null;
    }

    private static void OffsetLapSeat(Transform transform, int index)
    {
        if (!transform)
            return;
        // Indexes up to 4 share r = 0; clone positions shift from the template copied into them.
        int r = Mathf.Max(0, index - 4);
        // x alternates by parity, y rises every two steps and z cycles; index 5 gives (0.16, 0.06,
        // 0), index 6 gives (-0.16, 0.12, 0.1).
        var offset = new Vector3(((r % 2) == 0) ? -0.16f : 0.16f, 0.06f * (1 + r / 2), 0.1f * ((r % 3) - 1));
        transform.localPosition += offset;
    }
}

[HarmonyPatch(typeof(PlayerUI), nameof(PlayerUI.LoadPlayerSprite))]
internal static class PauseMenuPlayerAvatarPatch
{
    /// <summary>
    /// Rows without the avatar component fall through to the stock loader; otherwise the stock load
    /// is skipped and the loaded flag follows whether a portrait exists.
    /// </summary>
    private static bool Prefix(PlayerUI __instance, ref bool ___loadedSprite, ref bool ___loadingSprite)
    {
        var avatar = __instance.GetComponent<PauseMenuPlayerAvatar>();
        if (!avatar)
            return true;
        avatar.Refresh();
        ___loadedSprite = avatar.HasPortrait;
        ___loadingSprite = false;
        return false;
    }
}

[HarmonyPatch(typeof(Peak.UI.KickButton), nameof(Peak.UI.KickButton.Init))]
internal static class PauseMenuKickButtonInitPatch
{
    /// <summary>
    /// Skipping when already initialised keeps the per-frame Init calls from RefreshKickControl
    /// from repeating setup.
    /// </summary>
    private static bool Prefix(bool ____init) => !____init;

    private static void Postfix(Peak.UI.KickButton __instance, ref bool ____init)
    {
        // Only count the button as initialised once it has found its Button component.
        ____init = __instance.MyButton;
    }
}

[HarmonyPatch(typeof(Peak.UI.KickButton), nameof(Peak.UI.KickButton.SetInteractable))]
internal static class PauseMenuKickButtonVisibilityPatch
{
    private static bool Prefix(AudioLevelSlider ____slider, Button ____button)
    {
        // Visibility and interactability follow host status and the row player's presence.
        PauseMenuPlayerListRuntime.RefreshKickVisibility(____slider, ____button);
        // The stock SetInteractable never runs.
        return false;
    }
}

[HarmonyPatch(typeof(Peak.UI.SelectableSlider), nameof(Peak.UI.SelectableSlider.Init))]
internal static class PauseMenuPlayerLayoutReadyPatch
{
    private static void Postfix(Peak.UI.SelectableSlider __instance)
    {
        // Lay the roster out again once the row's selectable has been initialised.
        var binding = __instance.GetComponent<PauseMenuPlayerRowBinding>();
        // Only rows that have been given a binding trigger a refresh.
        if (binding && PauseMenuPlayerListRuntime.IsEnabled)
            binding.LayoutOwner?.RequestRefresh();
    }
}

[HarmonyPatch(typeof(AudioLevels), nameof(AudioLevels.Update))]
internal static class PauseMenuPlayerAvatarTickPatch
{
    /// <summary>
    /// Runs every frame after the stock Update, so kick state and avatars follow host and presence
    /// changes between UpdateSliders calls.
    /// </summary>
    private static void Postfix(AudioLevels __instance)
    {
        var sliders = __instance.sliders;
        if (sliders == null)
            return;
        // Rows inactive in the hierarchy are skipped.
        foreach (var slider in sliders)
            if (slider && slider.gameObject.activeInHierarchy)
            {
                PauseMenuPlayerListRuntime.RefreshKickControl(slider);
                if (slider.m_PlayerUI)
                    slider.m_PlayerUI.GetComponent<PauseMenuPlayerAvatar>()?.Refresh();
            }
    }
}
