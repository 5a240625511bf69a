/*
 * Spawns short-lived colored disc marks on the ground behind each living real player and destroys
 * them when they expire. FootstepRuntime.Update is throttled to run every 0.05 seconds. Each run
 * prunes expired marks, then walks the character list and raycasts down from each tracked player
 * to find the ground. Once a player has moved 0.85 units horizontally since the last mark, a new
 * mark is spawned, alternating between the left and right side. All marks share one lazily built
 * mesh and material and get their per-player color through a property block. The feature classes
 * only write FootstepSettings and call Update, and turning AllPlayers off makes Update tear
 * everything down.
 */
using System.Collections.Generic;
using BepInEx;
using TelvaRen.Core;
using TelvaRen.Features.Game;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelvaRen.Features.Visuals;

internal static class FootstepRuntime
{
    /// <summary>
    /// Minimum horizontal travel between marks; it is compared squared, so the test is sqrMagnitude
    /// against 0.7225.
    /// </summary>
    private const float SpawnDistance = 0.85f;
    /// <summary>
    /// Hard cap on live marks; the oldest in the queue are destroyed first once it is exceeded.
    /// </summary>
    private const int MaxFootprints = 512;
    /// <summary>
    /// Lifts the ray origin above the probe point so the downward cast starts above the floor it
    /// should hit.
    /// </summary>
    private const float GroundRayHeight = 0.85f;
    private const float GroundRayDistance = 4f;
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int TintColorId = Shader.PropertyToID("_TintColor");

    /// <summary>
    /// Per character: where the last mark was placed and which side comes next, keyed by instance
    /// ID.
    /// </summary>
    private static readonly Dictionary<int, PlayerFootState> PlayerStates = new();
    /// <summary>
    /// Rebuilt on every update; characters missing from it lose their entry in
    /// RemoveUnwantedStates.
    /// </summary>
    private static readonly HashSet<int> Wanted = new();
    private static readonly Queue<FootprintInstance> Footprints = new();
    /// <summary>
    /// Fixed hit buffer; RaycastNonAlloc reports at most 24 hits.
    /// </summary>
    private static readonly RaycastHit[] GroundHits = new RaycastHit[24];
    private static MaterialPropertyBlock _propertyBlock;
    private static Material _material;
    private static Mesh _mesh;
    private static float _nextUpdateAt;

    public static void Update()
    {
        // This runs on every call while off, so marks, state and shared assets are released as
        // soon as the setting drops.
        if (!FootstepSettings.AllPlayers)
        {
            ClearAll();
            return;
        }

        var now = Time.unscaledTime;

        if (now < _nextUpdateAt) return;
        // Throttle: unscaled time means it keeps ticking when the time scale is zero, and the 0.05
        // s gap gives at most about 20 updates a second.
        _nextUpdateAt = now + 0.05f;

        Prune(now);

        Wanted.Clear();
        var localCharacter = Character.localCharacter;

        foreach (var character in GameActions.GetCharacters())
        {
            if (!character || !character.gameObject.activeInHierarchy || !VisualPlayerText.IsRealPlayer(character) || IsDead(character)) continue;
            if (FootstepSettings.ExcludeSelf && localCharacter && character == localCharacter) continue;

            var id = character.GetInstanceID();
            Wanted.Add(id);
            Track(character, id, now);
        }

        RemoveUnwantedStates();
    }

    private static void Track(Character character, int id, float now)
    {
        if (!TryGetGround(character, out var groundPoint, out var groundNormal)) return;

        // First sighting only records the position, so a player who appears does not get a mark at
        // that spot.
        if (!PlayerStates.TryGetValue(id, out var state))
        {
            PlayerStates[id] = new PlayerFootState(groundPoint, false);
            return;
        }

        var delta = groundPoint - state.LastPosition;
        // Vertical motion is ignored, so climbing or falling straight down never lays marks.
        delta.y = 0f;
        if (delta.sqrMagnitude < SpawnDistance * SpawnDistance) return;

        SpawnFootprint(character, groundPoint, groundNormal, delta.normalized, state.LeftNext, now);
        // The state struct is immutable, so it is replaced with the new position and the opposite
        // side.
        PlayerStates[id] = new PlayerFootState(groundPoint, !state.LeftNext);
    }

    private static void SpawnFootprint(
        Character character,
        Vector3 groundPoint,
        Vector3 groundNormal,
        Vector3 forward,
        bool left,
        float now)
    {
        // Direction falls back from the travel direction to the character's facing to world
        // forward, each projected onto the ground plane.
        var projected = Vector3.ProjectOnPlane(forward, groundNormal);
        if (projected.sqrMagnitude < 0.01f) projected = Vector3.ProjectOnPlane(character.transform.forward, groundNormal);
        if (projected.sqrMagnitude < 0.01f) projected = Vector3.forward;
        projected.Normalize();

        // Right is perpendicular to both the surface normal and the forward direction, so the side
        // offset follows slopes.
        var right = Vector3.Cross(groundNormal, projected).normalized;
        if (right.sqrMagnitude < 0.01f) right = character.transform.right;

        var size = Mathf.Clamp(FootstepSettings.Size, 0.45f, 2.5f);
        var lateral = left ? -1f : 1f;
        // With size 1 a left mark sits 0.115 units left of the ground point, and every mark is
        // lifted 0.025 along the normal so it rests just above the surface.
        var position = groundPoint + right * (0.115f * lateral * size) + groundNormal * 0.025f;
        var rotation = Quaternion.LookRotation(projected, groundNormal);
        var lifetime = Mathf.Clamp(FootstepSettings.Lifetime, 5f, 300f);

        var holder = new GameObject("TelvaRen_Footstep");
        // HideAndDontSave objects stay out of the hierarchy and survive scene loads, so only
        // Prune, DestroyOldest and ClearAll remove them.
        holder.hideFlags = HideFlags.HideAndDontSave;
        holder.transform.SetPositionAndRotation(position, rotation);
        // The disc mesh is one unit across; at size 1 the mark is 0.16 wide and 0.34 long, and the
        // long side follows the walking direction because LookRotation points local Z along it.
        holder.transform.localScale = new Vector3(0.16f * size, 1f, 0.34f * size);

        var filter = holder.AddComponent<MeshFilter>();
        filter.sharedMesh = GetMesh();

        var renderer = holder.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = GetMaterial();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.allowOcclusionWhenDynamic = false;
        SetRendererColor(renderer, GetPlayerColor(character));

        // Marks are queued in spawn order; DestroyOldest relies on that order when the cap is hit.
        Footprints.Enqueue(new FootprintInstance(holder, now + lifetime));
        while (Footprints.Count > MaxFootprints) DestroyOldest();
    }

    private static bool TryGetGround(Character character, out Vector3 point, out Vector3 normal)
    {
        point = default;
        normal = Vector3.up;

        var origin = GetGroundProbeOrigin(character);
        // All layers are tested and trigger colliders are ignored.
        var count = Physics.RaycastNonAlloc(
            origin,
            Vector3.down,
            GroundHits,
            GroundRayDistance,
            ~0,
            QueryTriggerInteraction.Ignore);

        if (count <= 0) return false;

        var nearest = float.MaxValue;
        var nearestIndex = -1;
        for (var i = 0; i < count; i++)
        {
            var hit = GroundHits[i];
            // Hits on any Character, including the player's own body, are skipped; of the rest the
            // closest wins.
            if (!hit.collider || hit.collider.GetComponentInParent<Character>() || hit.distance >= nearest) continue;

            nearest = hit.distance;
            nearestIndex = i;
        }

        if (nearestIndex < 0) return false;

        var groundHit = GroundHits[nearestIndex];
        point = groundHit.point;
        // A degenerate normal is replaced with world up so the later cross product and rotation
        // stay valid.
        normal = groundHit.normal.sqrMagnitude > 0.01f ? groundHit.normal : Vector3.up;
        return true;
    }

    private static Vector3 GetGroundProbeOrigin(Character character)
    {
        // The probe origin comes from the first source that works: visual position, then averaged
        // feet, then Center, then Head, then the transform.
        if (VisualPlayerText.TryGetVisualPosition(character, out var visualPosition))
            return visualPosition + Vector3.up * GroundRayHeight;

        if (TryGetAverageFootPosition(character, out var footCenter))
            return footCenter + Vector3.up * GroundRayHeight;

        try
        {
            var center = character.Center;
            if (IsFinite(center)) return center + Vector3.up * GroundRayHeight;
        }
        catch
        {
        }

        try
        {
            var head = character.Head;
            // The body centre is estimated 1.4 units below the head before the usual lift is
            // added.
            if (IsFinite(head)) return head + Vector3.down * 1.4f + Vector3.up * GroundRayHeight;
        }
        catch
        {
        }

        return character.transform.position + Vector3.up * GroundRayHeight;
    }

    private static bool IsDead(Character character)
    {
        try
        {
            // Any exception counts as alive, so a character that fails to report is still tracked.
            return character && character.data != null && character.data.dead;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryGetAverageFootPosition(Character character, out Vector3 position)
    {
        position = default;

        var sum = Vector3.zero;
        var count = 0;
        AddFootPosition(character, BodypartType.Foot_L, ref sum, ref count);
        AddFootPosition(character, BodypartType.Foot_R, ref sum, ref count);
        AddFootPosition(character, BodypartType.Lower_Leg_L, ref sum, ref count);
        AddFootPosition(character, BodypartType.Lower_Leg_R, ref sum, ref count);

        if (count <= 0) return false;

        // Averages only the parts that were found, so with just both feet present the sum is
        // divided by 2.
        position = sum / count;
        return IsFinite(position);
    }

    private static void AddFootPosition(
        Character character,
        BodypartType partType,
        ref Vector3 sum,
        ref int count)
    {
        if (!TryGetBodypartPosition(character, partType, out var position)) return;

        sum += position;
        count++;
    }

    private static bool TryGetBodypartPosition(Character character, BodypartType partType, out Vector3 position)
    {
        position = default;
        if (!character) return false;

        try
        {
            var ragdoll = character.refs?.ragdoll;
            if (!ragdoll || ragdoll.partDict == null) return false;
            if (!ragdoll.partDict.TryGetValue(partType, out var part) || !part) return false;

            position = part.transform.position;
            return IsFinite(position);
        }
        catch
        {
            return false;
        }
    }

    private static Material GetMaterial()
    {
        if (_material) return _material;

        var shader = Shader.Find("Hidden/Internal-Colored") ??
                     Shader.Find("Sprites/Default") ??
                     Shader.Find("Unlit/Color");
        _material = new Material(shader);
        _material.hideFlags = HideFlags.HideAndDontSave;
        _material.name = "TelvaRen_FootstepMaterial";
        // Geometry plus 1000 is the transparent queue value, so marks draw after opaque geometry.
        _material.renderQueue = (int)RenderQueue.Geometry + 1000;

        // Each render state is set only if the chosen shader exposes it: no depth writes, both
        // faces drawn, standard alpha blending.
        if (_material.HasProperty("_ZWrite")) _material.SetInt("_ZWrite", 0);
        if (_material.HasProperty("_ZTest")) _material.SetInt("_ZTest", (int)CompareFunction.LessEqual);
        if (_material.HasProperty("_Cull")) _material.SetInt("_Cull", (int)CullMode.Off);
        if (_material.HasProperty("_SrcBlend")) _material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        if (_material.HasProperty("_DstBlend")) _material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);

        return _material;
    }

    private static Mesh GetMesh()
    {
        if (_mesh) return _mesh;

        // The disc is a triangle fan of 18 slices with radius 0.5 on the XZ plane, centred on
        // vertex 0.
        const int segments = 18;
        var vertices = new Vector3[segments + 1];
        var uv = new Vector2[segments + 1];
        var triangles = new int[segments * 3];

        vertices[0] = Vector3.zero;
        uv[0] = new Vector2(0.5f, 0.5f);
        for (var i = 0; i < segments; i++)
        {
            var angle = i / (float)segments * Mathf.PI * 2f;
            var x = Mathf.Cos(angle) * 0.5f;
            var z = Mathf.Sin(angle) * 0.5f;
            vertices[i + 1] = new Vector3(x, 0f, z);
            uv[i + 1] = new Vector2(x + 0.5f, z + 0.5f);
        }

        for (var i = 0; i < segments; i++)
        {
            // The last slice wraps back to vertex 1 to close the fan.
            var next = i + 1 == segments ? 1 : i + 2;
            var index = i * 3;
            triangles[index] = 0;
            triangles[index + 1] = next;
            triangles[index + 2] = i + 1;
        }

        _mesh = new Mesh
        {
            name = "TelvaRen_FootstepMesh",
            hideFlags = HideFlags.HideAndDontSave,
            vertices = vertices,
            uv = uv,
            triangles = triangles
        };
        _mesh.RecalculateNormals();
        // Bounds are set explicitly so the flat disc has a small nonzero height for culling.
        _mesh.bounds = new Bounds(Vector3.zero, new Vector3(1f, 0.05f, 1f));
        return _mesh;
    }

    private static void SetRendererColor(Renderer renderer, Color color)
    {
        if (!renderer) return;

        _propertyBlock ??= new MaterialPropertyBlock();
        // One block is shared by every mark, so it is cleared before each use to drop values from
        // the previous mark.
        _propertyBlock.Clear();
        _propertyBlock.SetColor(ColorId, color);
        // Both property names are set because the fallback shaders read different color
        // properties.
        _propertyBlock.SetColor(TintColorId, color);
        renderer.SetPropertyBlock(_propertyBlock);
    }

    private static Color GetPlayerColor(Character character)
    {
        // This cyan is used when the character has no customization or reading it fails.
        var color = new Color(0.25f, 0.85f, 1f, 1f);

        try
        {
            if (character && character.refs?.customization)
                color = character.refs.customization.PlayerColor;
        }
        catch
        {
        }

        const float luminanceThreshold = 0.25f;
        const float liftAmount = 0.35f;

        // Rec. 709 luma weights; pure blue gives 0.0722, which is below 0.25, so it is lerped 35%
        // toward white to (0.35, 0.35, 1).
        var luminance = color.r * 0.2126f + color.g * 0.7152f + color.b * 0.0722f;
        if (luminance < luminanceThreshold)
            color = Color.Lerp(color, Color.white, liftAmount);

        // Every mark uses the same alpha of 0.68, whatever alpha the player color had.
        return new Color(color.r, color.g, color.b, 0.68f);
    }

    private static void Prune(float now)
    {
        // Dequeues exactly the starting count, so each mark is checked once and survivors keep
        // their order; entries whose object is already gone are dropped.
        var count = Footprints.Count;
        for (var i = 0; i < count; i++)
        {
            var footprint = Footprints.Dequeue();
            if (footprint.ExpiresAt > now && footprint.Holder)
                Footprints.Enqueue(footprint);
            else if (footprint.Holder)
                UnityEngine.Object.Destroy(footprint.Holder);
        }
    }

    private static void DestroyOldest()
    {
        if (Footprints.Count == 0) return;
        var footprint = Footprints.Dequeue();
        if (footprint.Holder) UnityEngine.Object.Destroy(footprint.Holder);
    }

    private static void RemoveUnwantedStates()
    {
        // Keys are collected first because a dictionary cannot be changed while it is being
        // enumerated.
        List<int> removed = null;
        foreach (var pair in PlayerStates)
        {
            if (Wanted.Contains(pair.Key)) continue;
            removed ??= new List<int>();
            removed.Add(pair.Key);
        }

        if (removed == null) return;

        for (var i = 0; i < removed.Count; i++)
            PlayerStates.Remove(removed[i]);
    }

    private static void ClearAll()
    {
        while (Footprints.Count > 0) DestroyOldest();
        PlayerStates.Clear();
        Wanted.Clear();
        // Resetting the throttle lets the next enabled Update run at once.
        _nextUpdateAt = 0f;

        // The mesh, material and block are rebuilt lazily by the next spawn.
        if (_material) UnityEngine.Object.Destroy(_material);
        if (_mesh) UnityEngine.Object.Destroy(_mesh);
        _material = null;
        _mesh = null;
        _propertyBlock = null;
    }

    private static bool IsFinite(Vector3 value)
    {
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
               !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
               !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }

    private readonly struct PlayerFootState
    {
        public PlayerFootState(Vector3 lastPosition, bool leftNext)
        {
            LastPosition = lastPosition;
            LeftNext = leftNext;
        }

        public Vector3 LastPosition { get; }
        public bool LeftNext { get; }
    }

    private readonly struct FootprintInstance
    {
        public FootprintInstance(GameObject holder, float expiresAt)
        {
            Holder = holder;
            ExpiresAt = expiresAt;
        }

        public GameObject Holder { get; }
        public float ExpiresAt { get; }
    }
}

/// <summary>
/// Each toggle writes the setting and calls Update at once, so switching off clears every mark
/// without waiting for a tick.
/// </summary>
public class FootSteps : Feature
{
    public FootSteps()
    {
        Name = "Footsteps: All Players";
        Description = "Leaves lightweight colored footprints behind every real player.";
    }
    protected override void OnEnable()
    {
        FootstepSettings.AllPlayers = true;
        FootstepRuntime.Update();
    }

    protected override void OnDisable()
    {
        FootstepSettings.AllPlayers = false;
        FootstepRuntime.Update();
    }

    public override void OnTick()
    {
        FootstepRuntime.Update();
    }
}

/// <summary>
/// Only SpawnFootprint reads the size, so existing marks keep the scale they were created with.
/// </summary>
public class FootstepSize : NumberFeature
{
    public FootstepSize()
    {
        Name = "Footstep Size";
        Description = "Scales footprint width and length.";
        Min = 0.45f;
        Max = 2.5f;
        Value = FootstepSettings.Size;
        Step = 0.05f;
        Decimals = 2;
        Unit = "x";
    }

    protected override void OnValueChanged(float newValue)
    {
        FootstepSettings.Size = Mathf.Clamp(newValue, Min, Max);
        FootstepRuntime.Update();
    }
}

/// <summary>
/// Expiry is stamped at spawn, so a new lifetime only affects marks created afterwards.
/// </summary>
public class FootstepLifetime : NumberFeature
{
    public FootstepLifetime()
    {
        Name = "Footstep Lifetime";
        Description = "How long footprints remain visible, up to five minutes.";
        Min = 5f;
        Max = 300f;
        Value = FootstepSettings.Lifetime;
        Step = 1f;
        Decimals = 0;
        Unit = "s";
    }

    protected override void OnValueChanged(float newValue)
    {
        FootstepSettings.Lifetime = Mathf.Clamp(newValue, Min, Max);
        FootstepRuntime.Update();
    }
}

/// <summary>
/// While ExcludeSelf is set the local player is left out of Wanted, so their state is dropped; when
/// they are included again, the first sighting lays no mark.
/// </summary>
public class FootStepsSelectedPlayer : Feature
{
    public FootStepsSelectedPlayer()
    {
        Name = "Exclude Self";
        Description = "Hides your local player footsteps while Footsteps is enabled.";
        Enabled = true;
    }

    protected override void OnEnable()
    {
        FootstepSettings.ExcludeSelf = true;
        FootstepRuntime.Update();
    }

    protected override void OnDisable()
    {
        FootstepSettings.ExcludeSelf = false;
        FootstepRuntime.Update();
    }
}
