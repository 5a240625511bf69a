/*
 * Provides display names, real-player checks and world anchor points for a Character. A name comes
 * from the Photon controller's or owner's nickname, then from reflected name members on the
 * character or its data, then from the actor number, then from the instance ID. Positions of dead
 * characters come from the ghost, the last living position or the virtual center. Callers fall
 * back to Center, Head or transform offsets when that fails or the character is alive. Reflection
 * lookups are cached per type and case-insensitive member name, and game property reads sit in
 * try/catch, so exceptions turn into fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TelvaRen.Features.Visuals;

using Player = Photon.Realtime.Player;

internal static class VisualPlayerText
{
    /// <summary>
    /// IgnoreCase lets the name probes match members whatever their casing.
    /// </summary>
    private const BindingFlags ReflectionFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.IgnoreCase;

    public static string GetName(Character character)
    {
        PhotonView? photonView = GetPhotonView(character);
        // Controller is preferred over Owner; a nickname that is only whitespace is ignored.
        Player? player = photonView ? photonView.Controller ?? photonView.Owner : null;
        if (player != null && !string.IsNullOrWhiteSpace(player.NickName))
            return player.NickName.Trim();

        // Probes are tried in order and the first non-null string wins; a non-string member value
        // becomes null through the `as` cast.
        string? characterName = GetString(character, "characterName")
                                ?? GetString(character, "playerName")
                                ?? GetString(character?.data, "characterName")
                                ?? GetString(character?.data, "playerName")
                                ?? GetString(character?.data, "playerNameString");
        if (!string.IsNullOrWhiteSpace(characterName))
            return characterName.Trim();

        // Example: no nickname, no name members, and actor number 3 gives "Player 3".
        int actorNumber = player?.ActorNumber ?? -1;
        if (actorNumber > 0)
            return "Player " + actorNumber.ToString(CultureInfo.InvariantCulture);

        // Instance IDs tell characters apart when nothing else names them; "Player" is returned
        // for a destroyed character.
        return character ? "Player " + character.GetInstanceID().ToString(CultureInfo.InvariantCulture) : "Player";
    }

    /// <summary>
    /// Bots, the scoutmaster and zombies are excluded. If reading IsRegisteredToPlayer throws,
    /// having a PhotonView alone decides the result.
    /// </summary>
    public static bool IsRealPlayer(Character? character)
    {
        if (!character || character.isBot || character.isScoutmaster || character.isZombie)
            return false;

        try { return character.IsRegisteredToPlayer || GetPhotonView(character); }
        catch { return GetPhotonView(character); }
    }

    public static PhotonView? GetPhotonView(Component? component)
    {
        if (!component) return null;
        // Searches the object itself, then its parents, then its children.
        return component.GetComponent<PhotonView>()
               ?? component.GetComponentInParent<PhotonView>()
               ?? component.GetComponentInChildren<PhotonView>();
    }

    /// <summary>
    /// Returns true only for dead characters with a usable position, so living characters always
    /// get false. Zero and non-finite vectors count as missing.
    /// </summary>
    public static bool TryGetVisualPosition(Character character, out Vector3 position)
    {
        position = Vector3.zero;
        if (!character) return false;

        if (IsDead(character))
        {
            if (TryGetGhostPosition(character, out position))
                return true;

            try
            {
                Vector3 last = character.LastLivingPosition;
                if (IsFinite(last) && last != Vector3.zero) { position = last; return true; }
            }
            catch { }

            try
            {
                Vector3 virtualCenter = character.VirtualCenter;
                if (IsFinite(virtualCenter) && virtualCenter != Vector3.zero) { position = virtualCenter; return true; }
            }
            catch { }
        }

        return false;
    }

    public static Vector3 GetVisualCenter(Character character)
    {
        // Example: a ghost at y=10 gives a center at y=10.9; GetVisualHead would give y=11.75.
        if (TryGetVisualPosition(character, out Vector3 position))
            return position + Vector3.up * 0.9f;

        try
        {
            Vector3 center = character.Center;
            if (IsFinite(center)) return center;
        }
        catch { }

        // The last fallback is one unit above the transform, or Vector3.zero for a destroyed
        // character.
        return character ? character.transform.position + Vector3.up : Vector3.zero;
    }

    public static Vector3 GetVisualHead(Character character)
    {
        if (TryGetVisualPosition(character, out Vector3 position))
            return position + Vector3.up * 1.75f;

        try
        {
            Vector3 head = character.Head;
            if (IsFinite(head) && head != Vector3.zero) return head;
        }
        catch { }

        return character ? character.transform.position + Vector3.up * 2f : Vector3.zero;
    }

    public static Vector3 GetVisualFeet(Character character)
    {
        if (TryGetVisualPosition(character, out Vector3 position))
            return position;

        return character ? character.transform.position : Vector3.zero;
    }

    public static bool IsFinite(Vector3 value) =>
        !float.IsNaN(value.x) && !float.IsInfinity(value.x)
        && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
        && !float.IsNaN(value.z) && !float.IsInfinity(value.z);

    private static bool TryGetGhostPosition(Character character, out Vector3 position)
    {
        position = Vector3.zero;
        try
        {
            PlayerGhost? ghost = character.Ghost;
            if (ghost && ghost.transform)
            {
                position = ghost.transform.position;
                return IsFinite(position) && position != Vector3.zero;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// A read that throws counts as not dead.
    /// </summary>
    private static bool IsDead(Character character)
    {
        try { return character && character.data && character.data.dead; }
        catch { return false; }
    }

    private static string? GetString(object? target, string name) => GetMemberValue(target, name) as string;

    /// <summary>
    /// Null results are cached too, so a type without the member is not searched again.
    /// </summary>
    private static readonly Dictionary<MemberKey, MemberInfo?> MemberInfoCache = new Dictionary<MemberKey, MemberInfo?>();

    private readonly struct MemberKey : IEquatable<MemberKey>
    {
        private readonly Type? Type;
        private readonly string? Name;
        public MemberKey(Type? type, string? name) { Type = type; Name = name; }
        /// <summary>
        /// Equality and hashing both ignore case, which matches the IgnoreCase lookup, so keys that
        /// compare equal also hash equal.
        /// </summary>
        public bool Equals(MemberKey other) => Type == other.Type && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object? obj) => obj is MemberKey other && Equals(other);
        public override int GetHashCode() => ((Type != null ? Type.GetHashCode() : 0) * 397) ^ (Name != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(Name) : 0);
    }

    private static object? GetMemberValue(object? target, string name)
    {
        if (target == null || string.IsNullOrEmpty(name))
            return null;
        try
        {
            Type type = target.GetType();
            MemberKey key = new MemberKey(type, name);
            MemberInfo? member;
            if (!MemberInfoCache.TryGetValue(key, out member))
            {
                // Fields win over properties. If the lookup throws, the catch returns null and
                // nothing is cached.
                member = (MemberInfo?)type.GetField(name, ReflectionFlags) ?? type.GetProperty(name, ReflectionFlags);
                MemberInfoCache[key] = member;
            }
            if (member is FieldInfo field)
                return field.GetValue(target);
            // Indexed properties are skipped because they cannot be read without arguments.
            if (member is PropertyInfo property && property.GetIndexParameters().Length == 0)
                return property.GetValue(target, null);
            return null;
        }
        catch
        {
            return null;
        }
    }

}
