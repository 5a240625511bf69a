/*
 * Answers whether a character, component or view id belongs to the local player, so self-option
 * guards act only on the local character.
 */
using TelvaRen.Features.Player;
using TelvaRen.Features.World;
using HarmonyLib;
using UnityEngine;

namespace TelvaRen.Features.Self;

/// <summary>Local Character patch primitives shared by TelvaRen's self option guards.</summary>
internal static class SelfPatchHelpers
{
    public static bool IsLocal(Character? character) => character && character.IsLocal;

    public static bool IsLocalComponent(Component? component)
    {
        if (!component)
            return false;

        // A component under a local Character counts. Otherwise it counts only when its parent
        // Player is the same object as Player.localPlayer.
        if (IsLocal(component.GetComponentInParent<Character>()))
            return true;

        var player = component.GetComponentInParent<global::Player>();
        return player && global::Player.localPlayer && ReferenceEquals(player, global::Player.localPlayer);
    }

    private static bool IsLocalView(int viewId)
    {
        var local = Character.localCharacter;
        // False when there is no local character or view; otherwise a plain view-id comparison.
        return local && local.refs?.view is { } view && view && view.ViewID == viewId;
    }

    public static bool ShouldBlockLocalCharacterEffect(Character? character, bool protectionEnabled)
        => protectionEnabled && IsLocal(character);

    public static bool ShouldBlockLocalViewEffect(int viewId, bool protectionEnabled)
        => protectionEnabled && IsLocalView(viewId);
}
