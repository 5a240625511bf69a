/*
 * Keeps one Unity TrailRenderer attached to each living real player, optionally leaving out the
 * local player. Update is the single entry point: it rebuilds the Wanted set from the current
 * character list and creates or reconfigures a trail for each wanted character through
 * EnsureTrail. RemoveUnwanted then destroys bindings that are no longer wanted or whose objects
 * are gone. Trails is shared static state keyed by character instance id, and each TrailBinding
 * records the character, a hidden holder object parented to the character's anchor, its
 * TrailRenderer and the settings last applied. When MenuFeatures.PeakTrailsAllPlayers is off,
 * Update destroys every trail. All trails share one lazily created material.
 */
using System.Collections.Generic;
using TelvaRen.Core;
using TelvaRen.Features.Game;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelvaRen.Features.Visuals.Trails
{

    // Hand-rolled TrailRenderer runtime for PEAK Trails.
    // Driven manually from the trail features' OnTick and always honors the global menu toggle.
    internal static class PeakTrailRuntime
    {
        // Keyed by Character instance id (not player index) so that late-arriving characters are
        // picked up cleanly.
        private static readonly Dictionary<int, TrailBinding> Trails = new Dictionary<int, TrailBinding>();

        // Reused scratch buffers to avoid GC pressure on the per-frame update.
        private static readonly HashSet<int> Wanted = new HashSet<int>();
        /// <summary>
        /// Ids to delete are collected here first because Trails cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<int> RemoveBuffer = new List<int>();

        /// <summary>
        /// Shared by every trail; GetMaterial creates it once and creates it again if Unity reports
        /// it destroyed.
        /// </summary>
        private static Material _material;

        public static void Update()
        {
            // Cleared first, including on the disabled path, so no id carries over from an earlier
            // call.
            Wanted.Clear();

            if (!MenuFeatures.PeakTrailsAllPlayers)
            {
                ClearAll();
                return;
            }

            Character self = Character.localCharacter;
            IReadOnlyList<Character> characters = GameActions.GetCharacters();
            for (int i = 0; i < characters.Count; i++)
            {
                Character character = characters[i];
                if (!character || !VisualPlayerText.IsRealPlayer(character) || IsDead(character))
                    continue;
                // ReferenceEquals compares the objects directly. When the local character is
                // missing, self is false and nobody is excluded.
                if (MenuFeatures.PeakTrailsExcludeSelf && self && ReferenceEquals(character, self))
                    continue;

                int id = character.GetInstanceID();
                Wanted.Add(id);
                EnsureTrail(character, id);
            }

            RemoveUnwanted();
        }

        private static void ClearAll()
        {
            foreach (TrailBinding binding in Trails.Values)
            {
                binding.Destroy();
            }
            Trails.Clear();
        }

        private static void EnsureTrail(Character character, int id)
        {
            Transform anchor = GetTrailAnchor(character);
            if (!anchor)
                return;

            // The settings include the player's color, so a color change counts as a settings
            // change and reconfigures the trail.
            TrailSettings settings = TrailSettings.Current(GetPlayerColor(character));
            if (Trails.TryGetValue(id, out TrailBinding binding))
            {
                // An existing binding is kept only if it is alive, belongs to this same character
                // object and its holder is still parented to the current anchor. Then only changed
                // settings are reapplied, and the read-only struct is replaced with an updated
                // copy.
                if (binding.IsValidFor(character, anchor))
                {
                    if (!binding.Settings.Equals(settings))
                    {
                        Configure(binding.Trail, settings);
                        Trails[id] = binding.WithSettings(settings);
                    }
                    return;
                }

                // A stale binding is destroyed here, and the new one below overwrites it under the
                // same id.
                if (binding.Trail) binding.Destroy();
            }

            GameObject holder = new GameObject("TelvaRen_Trail_" + id);
            // HideAndDontSave keeps the holder out of the hierarchy view and out of saved scenes.
            holder.hideFlags = HideFlags.HideAndDontSave;
            // worldPositionStays set to false, together with the zeroed local transform, places
            // the emitter exactly at the anchor's origin so it moves with the anchor.
            holder.transform.SetParent(anchor, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one;

            TrailRenderer trail = holder.AddComponent<TrailRenderer>();
            Trails[id] = new TrailBinding(character, holder, trail, settings);
            Configure(trail, settings);
        }

        private static Transform GetTrailAnchor(Character character)
        {
            if (!character) return null;
            // Prefer the visual root so the trail follows the rendered mesh, not the simulation pivot.
            try
            {
                // The ?. guards against a null refs, and the try catches anything else thrown
                // while reading it; either way the character's own transform is used.
                if (character.refs?.animationPositionTransform)
                    return character.refs.animationPositionTransform;
            }
            catch
            {
                // ignored
            }
            return character.transform;
        }

        private static bool IsDead(Character character)
        {
            try
            {
                // An exception while reading death state counts as alive, so the character keeps
                // its trail.
                return character && character.data && character.data.dead;
            }
            catch
            {
                return false;
            }
        }

        private static void Configure(TrailRenderer trail, TrailSettings settings)
        {
            if (!trail)
                return;

            trail.enabled = true;
            trail.emitting = true;
            // Autodestruct stays off so the holder survives an empty trail, since the binding
            // still points to it.
            trail.autodestruct = false;

            // Time is how long each point stays in the trail, so about Lifetime seconds of path
            // stay visible.
            trail.time = settings.Lifetime;
            // With a multiplier of 1, the start and end widths are the width in world units, which
            // gives a constant-width ribbon.
            trail.widthMultiplier = 1.0f;
            trail.startWidth = settings.Width;
            trail.endWidth = settings.Width;
            // Low geometry keeps repeated updates inexpensive in the Unity runtime.
            trail.minVertexDistance = 0.035f;
            trail.numCornerVertices = 3;
            trail.numCapVertices = 2;
            // View alignment turns the ribbon to face the camera, so it looks the same from any
            // angle.
            trail.alignment = LineAlignment.View;
            trail.textureMode = LineTextureMode.Stretch;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.material = GetMaterial();

            // The color is solid along the whole trail, while alpha fades from 0.78 at the newest
            // point to 0 at the oldest.
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(settings.Color, 0.0f),
                    new GradientColorKey(settings.Color, 1.0f),
                },
                new[]
                {
                    new GradientAlphaKey(0.78f, 0.0f),
                    new GradientAlphaKey(0.0f, 1.0f),
                });
            trail.colorGradient = gradient;
        }

        private static Material GetMaterial()
        {
            if (_material) return _material;

            // Falls back to Unlit/Color when Sprites/Default is not found.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            _material = new Material(shader);
            _material.hideFlags = HideFlags.HideAndDontSave;
            _material.name = "TelvaRen_TrailMaterial";
            return _material;
        }

        private static Color GetPlayerColor(Character character)
        {
            try
            {
                if (character)
                {
                    var custom = character.refs?.customization;
                    if (custom) return custom.PlayerColor;
                }
            }
            catch
            {
                // ignored
            }
            // Used when the character has no customization or reading it throws.
            return new Color(0.25f, 0.85f, 1.0f, 1.0f);
        }

        private static void RemoveUnwanted()
        {
            foreach (KeyValuePair<int, TrailBinding> kv in Trails)
            {
                // A binding survives only if its id was wanted in this call and its character,
                // holder and trail all still exist.
                if (Wanted.Contains(kv.Key) && kv.Value.IsAlive)
                    continue;

                RemoveBuffer.Add(kv.Key);
            }

            if (RemoveBuffer.Count == 0)
                return;

            for (int i = 0; i < RemoveBuffer.Count; i++)
            {
                int id = RemoveBuffer[i];
                if (Trails.TryGetValue(id, out TrailBinding binding))
                    binding.Destroy();
                // The id is removed even if the lookup failed, so Trails never keeps an entry that
                // was marked for removal.
                Trails.Remove(id);
            }
            RemoveBuffer.Clear();
        }

        /// <summary>
        /// Immutable record of one trail. Changing settings goes through WithSettings, and the
        /// result must be stored back into Trails.
        /// </summary>
        private readonly struct TrailBinding
        {
            public TrailBinding(Character character, GameObject holder, TrailRenderer trail, TrailSettings settings)
            {
                Character = character;
                Holder = holder;
                Trail = trail;
                Settings = settings;
            }

            private Character Character { get; }
            private GameObject Holder { get; }
            public TrailRenderer Trail { get; }
            public TrailSettings Settings { get; }

            /// <summary>
            /// Unity's overloaded bool conversion makes this false once any of the three objects is
            /// destroyed.
            /// </summary>
            public bool IsAlive => Character && Holder && Trail;

            public bool IsValidFor(Character character, Transform anchor)
            {
                return IsAlive && ReferenceEquals(Character, character) && Holder.transform.parent == anchor;
            }

            public void Destroy()
            {
                // Destroying the holder also removes its TrailRenderer, which lives on it.
                if (Holder) Object.Destroy(Holder);
            }

            public TrailBinding WithSettings(TrailSettings settings)
            {
                return new TrailBinding(Character, Holder, Trail, settings);
            }
        }

        private readonly struct TrailSettings
        {
            /// <summary>
            /// Per-channel tolerance, so tiny float differences in color do not cause a reconfigure
            /// on every update.
            /// </summary>
            private const float ColorEpsilon = 0.001f;

            public TrailSettings(float width, float lifetime, Color color)
            {
                Width = width;
                Lifetime = lifetime;
                Color = color;
            }

            public float Width { get; }
            public float Lifetime { get; }
            public Color Color { get; }

            public static TrailSettings Current(Color color)
            {
                // Width is clamped to 0.01–0.35 and lifetime to 0.15–300 seconds before use,
                // whatever PeakTrailSettings holds.
                float width = Mathf.Clamp(PeakTrailSettings.Width, 0.01f, 0.35f);
                float lifetime = Mathf.Clamp(PeakTrailSettings.Lifetime, 0.15f, 300f);
                return new TrailSettings(width, lifetime, color);
            }

            /// <summary>
            /// Width and lifetime are compared with Mathf.Approximately, and each color channel
            /// must differ by less than 0.001 to count as equal.
            /// </summary>
            public bool Equals(TrailSettings other)
            {
                return Mathf.Approximately(Width, other.Width)
                    && Mathf.Approximately(Lifetime, other.Lifetime)
                    && Mathf.Abs(Color.r - other.Color.r) < ColorEpsilon
                    && Mathf.Abs(Color.g - other.Color.g) < ColorEpsilon
                    && Mathf.Abs(Color.b - other.Color.b) < ColorEpsilon
                    && Mathf.Abs(Color.a - other.Color.a) < ColorEpsilon;
            }
        }
    }
}
