/*
 * Lets the local player take over a freshly spawned Scoutmaster or player-zombie character. The
 * spawn is created over the network when in a room, with a local Resources copy as fallback. The
 * real character is hidden, frozen and parked 30 units below its start, and
 * Character.localCharacter is pointed at the spawn. Public Try/Exit/Tick/Render entry points drive
 * one ScoutmasterSession or ZombieSession held in static fields: entering one mode exits the
 * other, neither starts while BigGhostRuntime is active, and a Tick that finds a session's objects
 * destroyed ends it. Zombie entry waits in a coroutine until the spawn's components exist, and
 * both sessions compute a first-person camera pose from renderer bounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using TelvaRen.Features.Visuals;
using TelvaRen.UI;
using TelvaRen.Runtime.Self;

namespace TelvaRen.Runtime.Self
{
    /// <summary>
    /// Runtime control for spawned host entities: the Scoutmaster and
    /// the mushroom zombie. The source character is hidden while the spawned
    /// character is used as the local player so the normal pawn-control feature
    /// path still applies.
    /// </summary>
    internal static class EntityControlRuntime
    {
        /// <summary>
        /// The same name is passed to PhotonNetwork.Instantiate and, as the fallback, to
        /// Resources.Load.
        /// </summary>
        private const string ScoutmasterPrefab = "Character_Scoutmaster";
        private const string ZombiePrefab = "MushroomZombie_Player";
        /// <summary>
        /// The hidden source body is moved this far straight down from its start Center. For
        /// example, a start at y = 100 is stashed at y = 70.
        /// </summary>
        private const float SourceStashDistance = 30f;
        /// <summary>
        /// Seconds the zombie entry coroutine keeps polling for the spawn's Character,
        /// MushroomZombie and character data before it destroys the spawn and gives up.
        /// </summary>
        private const float SpawnSetupTimeout = 3f;
        /// <summary>
        /// Extra wait after the first skipped frame before the zombie coroutine starts polling.
        /// </summary>
        private const float ZombieSetupDelay = 0.15f;

        // Scoutmaster head stabilization
        private const float HeadAngularVelocityLimit = 1.5f;
        /// <summary>
        /// Exponential smoothing rate for the head. Each frame the head moves 1 - e^(-28·dt) of the
        /// way to its target, which is about 37% at 60 fps (28 × 0.0167 ≈ 0.47, e^-0.47 ≈ 0.63).
        /// </summary>
        private const float HeadRotationSharpness = 28f;
        /// <summary>
        /// When the head is more than this many degrees from its target, it is set straight to the
        /// target instead of being slerped.
        /// </summary>
        private const float HeadRotationSnapAngle = 55f;

        // First-person camera pose for spawned entities
        private const float CameraUpMargin = 0.15f;
        /// <summary>
        /// Added to the distance at which the look ray leaves the combined renderer bounds, so the
        /// camera sits just outside the mesh.
        /// </summary>
        private const float CameraForwardMargin = 0.12f;
        /// <summary>
        /// Clamp range for the camera's forward offset. For example, an exit distance of 1.5 plus
        /// the 0.12 margin is clamped down to 1.4.
        /// </summary>
        private const float CameraMinForwardOffset = 0.18f;
        private const float CameraMaxForwardOffset = 1.4f;
        /// <summary>
        /// If the head bone is farther than this from the combined bounds center, the top of the
        /// bounds is used as the camera origin instead.
        /// </summary>
        private const float MaxHeadBoundsDistance = 2.5f;
        /// <summary>
        /// A computed camera position farther than this from the character Center is rejected, and
        /// no override is given.
        /// </summary>
        private const float AbsoluteMaxAnchorDistance = 4f;
        /// <summary>
        /// Limits used by HideLikelyHeadRenderers. A renderer is hidden only if its extents
        /// magnitude, the distance from its center to the head, and how far its bottom lies below
        /// the head are all within these limits.
        /// </summary>
        private const float HeadRendererMaxRadius = 0.9f;
        private const float HeadRendererMaxCenterDistance = 0.6f;
        private const float HeadRendererMaxBelowHead = 0.5f;

        // Scoutmaster grab/throw
        private const float GrabCandidateRange = 4f;
        /// <summary>
        /// Half-angle in degrees around the look direction. Together with the 4-unit range, it
        /// bounds which characters can be grab candidates.
        /// </summary>
        private const float GrabCandidateConeAngle = 60f;
        /// <summary>
        /// ThrowGrabbedPlayer multiplies the biased unit direction by this value. SendThrowForce
        /// then passes a quarter of the result and the full result to the body-part force call.
        /// </summary>
        private const float GrabThrowForce = 1500f;
        /// <summary>
        /// Seconds passed to the fall RPC, which is sent just before the throw force.
        /// </summary>
        private const float GrabThrowFallSeconds = 1f;
        /// <summary>
        /// Added to the y of the normalized look direction before it is normalized again. A level
        /// look of (0,0,1) becomes about (0,0.29,0.96), roughly 17 degrees upward.
        /// </summary>
        private const float GrabThrowUpwardBias = 0.30f;
        /// <summary>
        /// Reach acceleration used when the Scoutmaster component gives a reachForce of zero or
        /// less.
        /// </summary>
        private const float FallbackReachAssistForce = 30f;
        /// <summary>
        /// A WorldToScreenPoint depth at or below this is treated as behind or too close to the
        /// camera, and the overlay is skipped.
        /// </summary>
        private const float GrabOverlayNearPlanePadding = 0.05f;
        /// <summary>
        /// Width of the label rect, which is centered over the ring.
        /// </summary>
        private const float GrabOverlayLabelWidth = 260f;
        /// <summary>
        /// Label rect height. It is also the smallest pulse radius of the inner ring, which grows
        /// from 24 to 31.
        /// </summary>
        private const float GrabOverlayLabelHeight = 24f;

        /// <summary>
        /// Matches both public and non-public instance members, so the lookups below find the
        /// fields whatever their access level.
        /// </summary>
        private const BindingFlags InstanceFieldFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Cached reflection handles into game types. Any of them is null if its field is not
        /// found, and every use goes through a null-conditional call or a null check.
        /// </summary>
        private static readonly FieldInfo BodypartTargetRotationField =
            typeof(Bodypart).GetField("targetRotation", InstanceFieldFlags);
        private static readonly FieldInfo BodypartLastTargetRotationField =
            typeof(Bodypart).GetField("lastTargetRotation", InstanceFieldFlags);
        private static readonly FieldInfo BodypartPrevRotField =
            typeof(Bodypart).GetField("prevRot", InstanceFieldFlags);

        private static readonly FieldInfo MushroomZombieSpawnedFromCharacterField =
            typeof(MushroomZombie).GetField("spawnedFromCharacter", InstanceFieldFlags);
        private static readonly FieldInfo MushroomZombieCharacterField =
            typeof(MushroomZombie).GetField("character", InstanceFieldFlags);
        private static readonly FieldInfo MushroomZombieViewField =
            typeof(MushroomZombie).GetField("view", InstanceFieldFlags);

        /// <summary>
        /// Private field on CharacterData holding the player this character is grabbing. It is read
        /// by GetGrabbedPlayer.
        /// </summary>
        private static readonly FieldInfo CharacterDataGrabbedPlayerField =
            typeof(CharacterData).GetField("grabbedPlayer", InstanceFieldFlags);

        /// <summary>
        /// The active sessions. Entering one mode exits the other first, so normally at most one of
        /// these is set.
        /// </summary>
        private static ScoutmasterSession _scoutmasterSession;
        private static ZombieSession _zombieSession;
        /// <summary>
        /// Non-null while the zombie entry coroutine is still waiting for its spawn. The pending
        /// object is the spawn that ExitZombie destroys if setup is cancelled.
        /// </summary>
        private static Coroutine _zombieEnterRoutine;
        private static GameObject _pendingZombieObject;

        // Overlay styles for grab label
        private static GUIStyle _grabLabelStyle;
        /// <summary>
        /// Built lazily on the first overlay draw, since GUI.skin can only be read inside an OnGUI
        /// pass.
        /// </summary>
        private static GUIStyle _grabLabelShadowStyle;

        /// <summary>
        /// Checks the local character, spawns a Scoutmaster at its Center, verifies the spawn's
        /// Character, Scoutmaster and data, then starts a session. Returns true without doing
        /// anything if a session already exists. Sets the error text on each failure, and destroys
        /// a spawn that fails its checks before returning.
        /// </summary>
        public static bool TryEnterScoutmaster(out string error)
        {
            error = null;
            if (BigGhostRuntime.Active)
            {
                error = "Disable Big Ghost before entering Scoutmaster control.";
                return false;
            }

            if (_scoutmasterSession != null)
                return true;

            // Entering Scoutmaster mode first cancels a running zombie session or a zombie setup
            // that is still pending.
            if (_zombieSession != null || _zombieEnterRoutine != null)
                ExitZombie();

            Character source = Character.localCharacter;
            if (!source)
            {
                error = "Local character was not found.";
                return false;
            }

            if (!source.data)
            {
                error = "Local character data was not found.";
                return false;
            }

            // A dead or fully passed-out local character is refused before anything is spawned.
            if (source.data.dead || source.data.fullyPassedOut)
            {
                error = "Cannot become Scoutmaster while dead or fully passed out.";
                return false;
            }

            GameObject scoutmasterObject = CreateScoutmasterObject(source);
            if (!scoutmasterObject)
            {
                error = "Could not instantiate Character_Scoutmaster.";
                return false;
            }

            Character scoutmasterCharacter = scoutmasterObject.GetComponent<Character>();
            Scoutmaster scoutmaster = scoutmasterObject.GetComponent<Scoutmaster>();
            if (!scoutmasterCharacter || !scoutmaster)
            {
                DestroyScoutmaster(scoutmasterObject);
                error = "Spawned Scoutmaster is missing required Character or Scoutmaster components.";
                return false;
            }

            if (!scoutmasterCharacter.data)
            {
                DestroyScoutmaster(scoutmasterObject);
                error = "Spawned Scoutmaster is missing Character data.";
                return false;
            }

            // The session's Enter hides the source and makes the spawn the local character, so it
            // must follow the component checks above.
            _scoutmasterSession = new ScoutmasterSession(source, scoutmasterObject, scoutmaster, scoutmasterCharacter);
            _scoutmasterSession.Enter();
            return true;
        }

        /// <summary>
        /// The static field is cleared before Exit runs, so HasActiveControl and TickScoutmaster
        /// already see no session while Exit is restoring the source.
        /// </summary>
        public static void ExitScoutmaster()
        {
            ScoutmasterSession session = _scoutmasterSession;
            _scoutmasterSession = null;
            session?.Exit();
        }

        /// <summary>
        /// Called every frame by the host. It ends the session once any of its Unity objects has
        /// been destroyed, and otherwise reasserts control.
        /// </summary>
        public static void TickScoutmaster()
        {
            ScoutmasterSession session = _scoutmasterSession;
            if (session == null)
                return;

            if (!session.IsActive)
            {
                ExitScoutmaster();
                return;
            }

            session.Tick();
        }

        /// <summary>
        /// Draws with IMGUI calls, so it must be called from within an OnGUI pass.
        /// </summary>
        public static void RenderScoutmasterOverlay()
        {
            ScoutmasterSession session = _scoutmasterSession;
            if (session == null || !session.IsActive)
                return;

            session.RenderGrabOverlay();
        }

        /// <summary>
        /// Reads the private grabbedPlayer field. The truthiness test turns a destroyed Unity
        /// object into a real null, so callers can test the result directly.
        /// </summary>
        private static Character GetGrabbedPlayer(Character character)
        {
            if (!character || !character.data || CharacterDataGrabbedPlayerField == null)
                return null;

            Character grabbed = CharacterDataGrabbedPlayerField.GetValue(character.data) as Character;
            return grabbed ? grabbed : null;
        }

        /// <summary>
        /// Picks the living character, other than the scout and the ignored one, that lies within 4
        /// units and 60 degrees of the look direction and has the lowest score of angle × 2.5 +
        /// distance. For example, a character at 20° and 3 units scores 53, and one at 5° and 3.9
        /// units scores 16.4, so the second one wins.
        /// </summary>
        private static bool TryGetScoutmasterGrabTarget(Character scout, Character ignored, out Character target, out float distance)
        {
            target = null;
            distance = 0f;
            if (!scout || !scout.data)
                return false;

            IEnumerable<Character> characters = Character.AllCharacters;
            if (characters == null)
                return false;

            Vector3 origin;
            // Reading Center can throw for a character whose parts are not set up. In that case
            // the scout yields no target.
            try
            {
                origin = scout.Center;
            }
            catch
            {
                return false;
            }

            Vector3 lookDir = scout.data.lookDirection;
            // Falls back to the transform's forward vector, then to world forward, when the look
            // direction is zero or not finite.
            if (!IsUsableDirection(lookDir))
                lookDir = scout.transform ? scout.transform.forward : Vector3.forward;
            lookDir.Normalize();

            float bestScore = float.MaxValue;

            foreach (Character other in characters)
            {
                if (!other || other == scout || other == ignored)
                    continue;
                if (!other.data || other.data.dead)
                    continue;

                Vector3 toOther;
                // Candidates whose Center throws are skipped rather than ending the search.
                try
                {
                    toOther = other.Center - origin;
                }
                catch
                {
                    continue;
                }

                float dist = toOther.magnitude;
                if (dist > GrabCandidateRange)
                    continue;

                float angle = Vector3.Angle(lookDir, toOther);
                if (angle > GrabCandidateConeAngle)
                    continue;

                // prefer facing and closeness
                float score = angle * 2.5f + dist;
                // Strict less-than, so on a tied score the character that comes earlier in
                // AllCharacters is kept.
                if (score < bestScore)
                {
                    bestScore = score;
                    target = other;
                    distance = dist;
                }
            }

            return target != null;
        }

        /// <summary>
        /// In a room the prefab is instantiated over the network so other clients see it. If that
        /// throws, or outside a room, a local copy loaded from Resources is used, and the result is
        /// null when that prefab is absent.
        /// </summary>
        private static GameObject CreateScoutmasterObject(Character source)
        {
            Vector3 position = source.Center;
            Quaternion rotation = source.transform.rotation;

            if (PhotonNetwork.InRoom)
            {
                try
                {
                    return PhotonNetwork.Instantiate(ScoutmasterPrefab, position, rotation);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("[BecomeScoutmaster] Photon instantiate failed: " + ex.Message);
                }
            }

            try
            {
                GameObject prefab = Resources.Load<GameObject>(ScoutmasterPrefab);
                return prefab ? UnityEngine.Object.Instantiate(prefab, position, rotation) : null;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[BecomeScoutmaster] Local instantiate failed: " + ex.Message);
                return null;
            }
        }

        private static void DestroyScoutmaster(GameObject scoutmasterObject)
        {
            DestroyNetworkObject(scoutmasterObject);
        }

        /// <summary>
        /// Reuses an existing stabilizer component instead of adding a second one, and
        /// re-initializes it with the character in either case.
        /// </summary>
        private static ScoutmasterHeadStabilizer EnsureScoutmasterHeadStabilizer(GameObject scoutmasterObject, Character character)
        {
            if (!scoutmasterObject || !character)
                return null;

            ScoutmasterHeadStabilizer stabilizer = scoutmasterObject.GetComponent<ScoutmasterHeadStabilizer>();
            if (!stabilizer)
                stabilizer = scoutmasterObject.AddComponent<ScoutmasterHeadStabilizer>();

            stabilizer.Initialize(character);
            return stabilizer;
        }

        /// <summary>
        /// Uses the same get-or-add pattern. The ignored character is the hidden source, so the
        /// assist never reaches for it, and the reach force is taken from the Scoutmaster
        /// component.
        /// </summary>
        private static void EnsureScoutmasterGrabAssist(
            GameObject scoutmasterObject,
            Scoutmaster scoutmaster,
            Character character,
            Character ignored)
        {
            if (!scoutmasterObject || !character)
                return;

            ScoutmasterGrabAssist assist = scoutmasterObject.GetComponent<ScoutmasterGrabAssist>();
            if (!assist)
                assist = scoutmasterObject.AddComponent<ScoutmasterGrabAssist>();

            assist.Initialize(character, ignored, scoutmaster ? scoutmaster.reachForce : 0f);
        }

        private static void EnsureGrabOverlayStyles()
        {
            if (_grabLabelStyle != null && _grabLabelShadowStyle != null)
                return;

            // The shadow style is copied from this style, so they differ only in text color.
            _grabLabelStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                fontSize = 13,
                clipping = TextClipping.Overflow,
                normal = { textColor = Color.white }
            };

            _grabLabelShadowStyle = new GUIStyle(_grabLabelStyle);
            _grabLabelShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
        }

        /// <summary>
        /// Converts a world point to IMGUI coordinates. It fails when the point is behind the
        /// camera or more than 80 pixels past any screen edge. For example, at a screen height of
        /// 1080, a screen y of 300 becomes a GUI y of 780.
        /// </summary>
        private static bool TryWorldToGui(Camera camera, Vector3 world, out Vector2 point)
        {
            point = default;
            Vector3 sp = camera.WorldToScreenPoint(world);
            if (sp.z <= GrabOverlayNearPlanePadding)
                return false;

            // IMGUI origin is top-left; screen point is bottom-left.
            point = new Vector2(sp.x, Screen.height - sp.y);
            return point.x >= -80 && point.x <= Screen.width + 80
                && point.y >= -80 && point.y <= Screen.height + 80;
        }

        private static void DrawOverlayRing(Vector2 center, float radius, Color color, float thickness)
        {
            const int minSegments = 40;
            // The segment count grows by 1.6 per pixel of radius and is clamped to 40–80. Radii up
            // to 25 all use 40 segments, and radii of 50 or more use 80; the outer ring, at 31 to
            // 38, uses 50 to 61.
            int segments = Mathf.Clamp(Mathf.RoundToInt(radius * 1.6f), minSegments, 80);
            Vector2 prev = center + new Vector2(radius, 0f);

            // Runs from the first step up to exactly 2π, so the last segment ends where the first
            // one began and the ring is closed.
            for (int i = 1; i <= segments; i++)
            {
                float t = (float)i / segments * Mathf.PI * 2f;
                Vector2 next = center + new Vector2(Mathf.Cos(t) * radius, Mathf.Sin(t) * radius);
                DrawOverlayLine(prev, next, color, thickness);
                prev = next;
            }
        }

        /// <summary>
        /// Draws a line as a white texture stretched to the segment length and rotated about its
        /// start point. Segments of 0.5 pixels or less are skipped.
        /// </summary>
        private static void DrawOverlayLine(Vector2 start, Vector2 end, Color color, float thickness)
        {
            Vector2 delta = end - start;
            float width = delta.magnitude;
            if (width <= 0.5f)
                return;

            // GUI.matrix and GUI.color are saved and restored, so the rotation and tint do not
            // carry over into later GUI drawing.
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            GUI.color = color;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, start);
            GUI.DrawTexture(new Rect(start.x, start.y - thickness * 0.5f, width, thickness), Texture2D.whiteTexture);
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
        }

        /// <summary>
        /// Unlike the Scoutmaster path, no session is built here. The spawn is handed to a
        /// coroutine on the plugin, so a true result means only that setup has started. Returns
        /// true at once if a session or a pending setup already exists.
        /// </summary>
        public static bool TryEnterZombie(out string error)
        {
            error = null;
            if (BigGhostRuntime.Active)
            {
                error = "Disable Big Ghost before entering Zombie control.";
                return false;
            }

            if (_zombieSession != null || _zombieEnterRoutine != null)
                return true;

            // Entering zombie mode first ends any Scoutmaster session.
            if (_scoutmasterSession != null)
                ExitScoutmaster();

            Character source = Character.localCharacter;
            if (!source)
            {
                error = "Local character was not found.";
                return false;
            }

            if (!source.data)
            {
                error = "Local character data was not found.";
                return false;
            }

            if (source.data.dead || source.data.fullyPassedOut)
            {
                error = "Cannot become Zombie while dead or fully passed out.";
                return false;
            }

            GameObject zombieObject = CreateZombieObject(source);
            if (!zombieObject)
            {
                error = "Could not instantiate MushroomZombie_Player.";
                return false;
            }

            // The coroutine needs a MonoBehaviour host. Without the plugin instance, the fresh
            // spawn is destroyed and entry fails.
            if (!Plugin.Instance)
            {
                DestroyZombie(zombieObject);
                error = "TelvaRen plugin instance was not found.";
                return false;
            }

            // Recorded so that ExitZombie can destroy the spawn if setup is cancelled before a
            // session exists.
            _pendingZombieObject = zombieObject;
            _zombieEnterRoutine = Plugin.Instance.StartCoroutine(EnterZombieRoutine(source, zombieObject));
            return true;
        }

        /// <summary>
        /// Alternate entry point with the same behavior and error text as TryEnterZombie.
        /// </summary>
        public static bool TryBecomeZombie(out string error)
        {
            return TryEnterZombie(out error);
        }

        /// <summary>
        /// Stops the setup coroutine first so it cannot build a session after exit. It then
        /// destroys any spawn still pending and finally exits an existing session.
        /// </summary>
        public static void ExitZombie()
        {
            // The coroutine is stopped and its field cleared only while the plugin instance
            // exists.
            if (_zombieEnterRoutine != null && Plugin.Instance)
            {
                Plugin.Instance.StopCoroutine(_zombieEnterRoutine);
                _zombieEnterRoutine = null;
            }

            GameObject pending = _pendingZombieObject;
            _pendingZombieObject = null;
            if (pending)
                DestroyZombie(pending);

            // As in ExitScoutmaster, the field is cleared before Exit so the session is no longer
            // visible while it tears down.
            ZombieSession session = _zombieSession;
            _zombieSession = null;
            session?.Exit();
        }

        /// <summary>
        /// Per-frame driver for zombie mode. It does nothing during setup, because the session only
        /// exists once the coroutine has finished.
        /// </summary>
        public static void TickZombie()
        {
            ZombieSession session = _zombieSession;
            if (session == null)
                return;

            if (!session.IsActive)
            {
                ExitZombie();
                return;
            }

            session.Tick();
        }

        /// <summary>
        /// Uses the same network-first, Resources-fallback spawn as CreateScoutmasterObject, with
        /// zombie-specific log tags.
        /// </summary>
        private static GameObject CreateZombieObject(Character source)
        {
            Vector3 position = source.Center;
            Quaternion rotation = source.transform.rotation;

            if (PhotonNetwork.InRoom)
            {
                try
                {
                    return PhotonNetwork.Instantiate(ZombiePrefab, position, rotation);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("[BecomeZombie] Photon instantiate failed: " + ex.Message);
                }
            }

            try
            {
                GameObject prefab = Resources.Load<GameObject>(ZombiePrefab);
                return prefab ? UnityEngine.Object.Instantiate(prefab, position, rotation) : null;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[BecomeZombie] Local instantiate failed: " + ex.Message);
                return null;
            }
        }

        private static void DestroyZombie(GameObject zombieObject)
        {
            DestroyNetworkObject(zombieObject);
        }

        /// <summary>
        /// Waits one frame plus ZombieSetupDelay, then checks once per frame for up to
        /// SpawnSetupTimeout seconds until the spawn has a Character, a MushroomZombie and
        /// character data. On success it fills in the refs and zombie fields and enters the
        /// session. Otherwise it destroys the spawn and logs a warning.
        /// </summary>
        private static IEnumerator EnterZombieRoutine(Character source, GameObject zombieObject)
        {
            yield return null;
            yield return new WaitForSeconds(ZombieSetupDelay);

            float deadline = Time.time + SpawnSetupTimeout;
            while (Time.time < deadline)
            {
                // If either the source or the spawn has been destroyed, polling stops early and
                // control falls through to the cleanup below.
                if (!source || !zombieObject)
                    break;

                Character zombieCharacter = zombieObject.GetComponent<Character>();
                MushroomZombie zombie = zombieObject.GetComponent<MushroomZombie>();
                if (zombieCharacter && zombie && zombieCharacter.data)
                {
                    EnsureCharacterRefs(zombieCharacter);
                    PrepareMushroomZombieFields(zombie, zombieCharacter, source);
                    // Cleared before the session is built, so a later ExitZombie tears down
                    // through the session instead of destroying the object directly.
                    _pendingZombieObject = null;
                    _zombieSession = new ZombieSession(source, zombieObject, zombie, zombieCharacter);
                    _zombieSession.Enter();
                    // Cleared only after Enter, so HasActiveControl stays true throughout the
                    // handover.
                    _zombieEnterRoutine = null;
                    yield break;
                }

                yield return null;
            }

            // The pending reference is cleared only if it still points at this spawn.
            if (_pendingZombieObject == zombieObject)
                _pendingZombieObject = null;

            DestroyZombie(zombieObject);
            _zombieEnterRoutine = null;
            Plugin.Log?.LogWarning("[BecomeZombie] Spawned zombie did not initialize before timeout.");
        }

        /// <summary>
        /// Sets the spawn up as a player-driven zombie. It clears the NPC flag, sets an infinite
        /// lifetime and the Charging state, and points the private character, spawnedFromCharacter
        /// and view fields at the spawn, the source and the spawn's PhotonView. Exceptions are
        /// logged, and assignments made before the throw stay in place.
        /// </summary>
        private static void PrepareMushroomZombieFields(MushroomZombie zombie, Character zombieCharacter, Character source)
        {
            if (!zombie)
                return;

            try
            {
                zombie.isNPCZombie = false;
                zombie.lifetime = float.PositiveInfinity;
                zombie.currentState = MushroomZombie.State.Charging;

                MushroomZombieCharacterField?.SetValue(zombie, zombieCharacter);
                MushroomZombieSpawnedFromCharacterField?.SetValue(zombie, source);
                MushroomZombieViewField?.SetValue(zombie, zombie.GetComponent<PhotonView>());

                // The spawn's customization override is set to the owner of the source's
                // PhotonView. The step is skipped if either object is missing.
                var customization = zombieCharacter ? zombieCharacter.refs?.customization : null;
                PhotonView sourceView = source ? source.photonView : null;
                if (customization && sourceView)
                    customization.overridePhotonPlayer = sourceView.Owner;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[BecomeZombie] Failed to prepare zombie fields: " + ex.Message);
            }
        }

        /// <summary>
        /// True during zombie setup as well as while either session exists.
        /// </summary>
        internal static bool HasActiveControl => _scoutmasterSession != null || _zombieSession != null || _zombieEnterRoutine != null;

        /// <summary>
        /// Big Ghost's camera override takes precedence, then an active Scoutmaster session, then
        /// an active zombie session. With none of these there is no override, and the outputs are
        /// set to their defaults.
        /// </summary>
        public static bool TryGetCameraOverride(out Vector3 position, out Quaternion rotation)
        {
            if (BigGhostRuntime.TryGetCameraOverride(out position, out rotation))
                return true;

            ScoutmasterSession scout = _scoutmasterSession;
            if (scout != null && scout.IsActive)
                return _scoutmasterSession.TryGetCameraOverride(out position, out rotation);

            ZombieSession zombie = _zombieSession;
            if (zombie != null && zombie.IsActive)
                return _zombieSession.TryGetCameraOverride(out position, out rotation);

            position = default;
            rotation = default;
            return false;
        }

        /// <summary>
        /// The camera origin is the head, or the top of the bounds. It is then pushed along the
        /// look direction to just past the renderers' combined bounds, clamped to 0.18–1.4.
        /// Example: with the head at the bounds center, looking along +z, and a bounds half-depth
        /// of 0.5, the exit distance is 0.5, plus 0.12, so the camera sits 0.62 ahead. Fails when
        /// no renderer counts or the result is more than 4 units from Center.
        /// </summary>
        private static bool TryComputeFirstPersonCameraPose(
            Character character,
            Renderer[] renderers,
            out Vector3 position,
            out Quaternion rotation)
        {
            position = default;
            rotation = default;
            if (!character || !character.data)
                return false;

            if (!TryGetCombinedBounds(renderers, out Bounds bounds))
                return false;

            Vector3 lookDir = character.data.lookDirection;
            if (!IsUsableDirection(lookDir))
                lookDir = character.transform ? character.transform.forward : Vector3.forward;
            lookDir.Normalize();

            // The up vector for LookRotation comes from the character's look basis, with world up
            // as the fallback.
            Vector3 lookUp = character.data.lookDirection_Up;
            if (!IsUsableDirection(lookUp))
                lookUp = Vector3.up;

            Vector3 origin = GetHeadWorldPosition(character, bounds);

            float forward = GetBoundsExitDistance(bounds, origin, lookDir) + CameraForwardMargin;
            forward = Mathf.Clamp(forward, CameraMinForwardOffset, CameraMaxForwardOffset);

            position = origin + lookDir * forward;
            rotation = Quaternion.LookRotation(lookDir, lookUp);

            if (Vector3.Distance(position, character.Center) > AbsoluteMaxAnchorDistance)
                return false;

            return true;
        }

        /// <summary>
        /// Prefers the cached head ref, then a ragdoll lookup. Without a head, or with a head more
        /// than 2.5 units from the bounds center, it returns a point 0.15 below the top of the
        /// bounds, directly above the bounds center.
        /// </summary>
        private static Vector3 GetHeadWorldPosition(Character character, Bounds bounds)
        {
            Bodypart headBodypart = character.refs?.head ?? ResolveBodypart(character, BodypartType.Head);
            if (!headBodypart || !headBodypart.transform)
                return new Vector3(bounds.center.x, bounds.max.y - CameraUpMargin, bounds.center.z);

            Vector3 head = headBodypart.transform.position;
            if (Vector3.Distance(head, bounds.center) > MaxHeadBoundsDistance)
                return new Vector3(bounds.center.x, bounds.max.y - CameraUpMargin, bounds.center.z);

            return head;
        }

        /// <summary>
        /// Disables enabled renderers that are small and lie at the head, and records each one in
        /// hiddenOut so RestoreHiddenRenderers re-enables exactly those. Renderers that were
        /// already disabled are not touched, so they stay off after a restore.
        /// </summary>
        private static void HideLikelyHeadRenderers(
            Character character,
            Renderer[] renderers,
            List<Renderer> hiddenOut)
        {
            // The list is cleared first, so any earlier entries are dropped without being
            // re-enabled.
            hiddenOut.Clear();
            if (!character || renderers == null)
                return;

            Bodypart headBodypart = character.refs?.head ?? ResolveBodypart(character, BodypartType.Head);
            if (!headBodypart || !headBodypart.transform)
                return;

            Vector3 head = headBodypart.transform.position;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (!renderer || !renderer.enabled)
                    continue;

                Bounds bounds = renderer.bounds;
                if (!IsFinite(bounds.center) || !IsFinite(bounds.size))
                    continue;
                // Rejects large meshes: extents magnitude is half the bounds diagonal, so only
                // renderers whose diagonal is under 1.8 units pass.
                if (bounds.extents.magnitude > HeadRendererMaxRadius)
                    continue;
                if (Vector3.Distance(bounds.center, head) > HeadRendererMaxCenterDistance)
                    continue;
                // Rejects renderers whose bottom lies more than 0.5 below the head, such as a body
                // mesh that reaches down to the feet.
                if (bounds.min.y < head.y - HeadRendererMaxBelowHead)
                    continue;

                renderer.enabled = false;
                hiddenOut.Add(renderer);
            }
        }

        /// <summary>
        /// Re-enables only the renderers that still exist, then empties the list so a second call
        /// does nothing.
        /// </summary>
        private static void RestoreHiddenRenderers(List<Renderer> hidden)
        {
            for (int i = 0; i < hidden.Count; i++)
            {
                Renderer renderer = hidden[i];
                if (renderer)
                    renderer.enabled = true;
            }
            hidden.Clear();
        }

        /// <summary>
        /// Takes the union of the bounds of renderers that have active GameObjects and finite
        /// bounds. The test is on the GameObject, not on Renderer.enabled. Returns false when no
        /// renderer qualifies, and in that case the camera pose fails.
        /// </summary>
        private static bool TryGetCombinedBounds(Renderer[] renderers, out Bounds bounds)
        {
            bounds = new Bounds();
            bool hasBounds = false;
            if (renderers == null)
                return false;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (!renderer || !renderer.gameObject.activeInHierarchy)
                    continue;

                Bounds rendererBounds = renderer.bounds;
                if (!IsFinite(rendererBounds.center) || !IsFinite(rendererBounds.size))
                    continue;

                if (hasBounds)
                    bounds.Encapsulate(rendererBounds);
                else
                    bounds = rendererBounds;

                hasBounds = true;
            }

            return hasBounds;
        }

        /// <summary>
        /// Uses the slab method. For each axis with a non-negligible direction component, the ray
        /// leaves that slab at the larger of its two plane hits, and it leaves the box at the
        /// smallest of those. Example: origin (0,0,0), direction (0,0,1) and z from -0.5 to 0.5
        /// give t values of -0.5 and 0.5, so the exit is 0.5. A negative result is clamped to 0,
        /// and a zero direction returns 0.
        /// </summary>
        private static float GetBoundsExitDistance(Bounds bounds, Vector3 origin, Vector3 direction)
        {
            const float directionEpsilon = 0.0001f;
            float minDistance = 0f;
            bool found = false;

            for (int axis = 0; axis < 3; axis++)
            {
                float dir = axis == 0 ? direction.x : axis == 1 ? direction.y : direction.z;
                if (Mathf.Abs(dir) < directionEpsilon)
                    continue;

                float startValue = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                float minValue = axis == 0 ? bounds.min.x : axis == 1 ? bounds.min.y : bounds.min.z;
                float maxValue = axis == 0 ? bounds.max.x : axis == 1 ? bounds.max.y : bounds.max.z;

                float t0 = (minValue - startValue) / dir;
                float t1 = (maxValue - startValue) / dir;
                float exit = Mathf.Max(t0, t1);
                if (!found || exit < minDistance)
                {
                    minDistance = exit;
                    found = true;
                }
            }

            if (!found)
                return 0f;

            return Mathf.Max(minDistance, 0f);
        }

        /// <summary>
        /// Uses PhotonNetwork.Destroy only for a view that this client owns inside a room.
        /// Otherwise, or if that call throws, the object is destroyed locally.
        /// </summary>
        private static void DestroyNetworkObject(GameObject target)
        {
            if (!target)
                return;

            PhotonView view = target.GetComponent<PhotonView>();
            try
            {
                if (PhotonNetwork.InRoom && view && view.IsMine)
                    PhotonNetwork.Destroy(view);
                else
                    UnityEngine.Object.Destroy(target);
            }
            catch
            {
                UnityEngine.Object.Destroy(target);
            }
        }

        /// <summary>
        /// Exceptions from InitializeRefs are ignored. The hip and head refs are then overwritten
        /// from the ragdoll when found, and left as they were when not found.
        /// </summary>
        private static void EnsureCharacterRefs(Character character)
        {
            if (!character)
                return;

            try
            {
                character.InitializeRefs();
            }
            catch
            {
            }

            if (character.refs == null)
                return;

            Bodypart hip = ResolveBodypart(character, BodypartType.Hip);
            if (hip)
                character.refs.hip = hip;

            Bodypart head = ResolveBodypart(character, BodypartType.Head);
            if (head)
                character.refs.head = head;
        }

        /// <summary>
        /// Tries ragdoll.partDict first, then scans partList for the first part of the requested
        /// type. Returns null when there is no ragdoll or nothing matches.
        /// </summary>
        private static Bodypart ResolveBodypart(Character character, BodypartType type)
        {
            if (!character || character.refs?.ragdoll == null)
                return null;

            try
            {
                if (character.refs.ragdoll.partDict != null
                    && character.refs.ragdoll.partDict.TryGetValue(type, out Bodypart part)
                    && part)
                {
                    return part;
                }
            }
            catch
            {
                // Fall through to partList.
            }

            if (character.refs.ragdoll.partList == null)
                return null;

            foreach (Bodypart candidate in character.refs.ragdoll.partList)
            {
                if (candidate && candidate.partType == type)
                    return candidate;
            }

            return null;
        }

        /// <summary>
        /// Requires finite components and a squared length above 0.0001, which means a length above
        /// 0.01.
        /// </summary>
        private static bool IsUsableDirection(Vector3 value)
        {
            return IsFinite(value) && value.sqrMagnitude > 0.0001f;
        }

        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(Quaternion value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z) && IsFinite(value.w);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
        /// <summary>
        /// Runs every LateUpdate and also on demand from the session's Tick. It rebuilds the look
        /// basis from the look direction, forces the head rigidbody and transform toward that
        /// basis, and remembers the last usable look direction as a fallback.
        /// </summary>
        private sealed class ScoutmasterHeadStabilizer : MonoBehaviour
        {
            private Character _character;
            private Vector3 _lastStableLookDirection = Vector3.forward;

            private void LateUpdate()
            {
                StabilizeNow();
            }

            public void Initialize(Character character)
            {
                _character = character;
                // Seeds the fallback direction from the character's current look, when that look
                // is usable.
                if (character && character.data && IsUsableDirection(character.data.lookDirection))
                    _lastStableLookDirection = character.data.lookDirection.normalized;
            }

            public void StabilizeNow()
            {
                if (!_character || !_character.data)
                    return;

                // Refs are refreshed on every call, before the head is looked up.
                EnsureCharacterRefs(_character);

                // The flat direction is the look direction with y set to zero. If that is
                // unusable, the stored direction is flattened instead, and world forward is the
                // last fallback.
                Vector3 look = ResolveLookDirection();
                Vector3 flat = look;
                flat.y = 0f;
                if (!IsUsableDirection(flat))
                    flat = _lastStableLookDirection;

                flat.y = 0f;
                flat = IsUsableDirection(flat) ? flat.normalized : Vector3.forward;

                // Right is up × look. For a straight-vertical look this is zero, so the
                // transform's right vector is used, then world right.
                Vector3 right = Vector3.Cross(Vector3.up, look);
                if (!IsUsableDirection(right))
                    right = _character.transform ? _character.transform.right : Vector3.right;
                right = IsUsableDirection(right) ? right.normalized : Vector3.right;

                // Up is look × right, which completes the basis. For example, a look of (0,0,1)
                // gives right (1,0,0) and up (0,1,0).
                Vector3 up = Vector3.Cross(look, right);
                if (!IsUsableDirection(up))
                    up = Vector3.up;
                up.Normalize();

                // All four look vectors on the character data are overwritten with the rebuilt
                // basis each call.
                _character.data.lookDirection = look;
                _character.data.lookDirection_Flat = flat;
                _character.data.lookDirection_Right = right;
                _character.data.lookDirection_Up = up;

                Bodypart head = _character.refs?.head;
                // A missing head ref is resolved from the ragdoll and written back into refs for
                // later calls.
                if (!head)
                {
                    head = ResolveBodypart(_character, BodypartType.Head);
                    if (head && _character.refs != null)
                        _character.refs.head = head;
                }

                Transform headTransform = head ? head.transform : null;
                Rigidbody headRigidbody = head ? head.Rig : null;
                if (!headTransform && !headRigidbody)
                    return;

                Quaternion target = Quaternion.LookRotation(look, up);
                if (!IsFinite(target))
                    return;

                Quaternion current = headRigidbody ? headRigidbody.rotation : headTransform.rotation;
                float targetAngle = Quaternion.Angle(current, target);
                // Large errors are set directly to the target, and smaller ones are slerped at a
                // rate that does not depend on frame rate.
                Quaternion desired = targetAngle > HeadRotationSnapAngle
                    ? target
                    : Quaternion.Slerp(current, target, 1f - Mathf.Exp(-HeadRotationSharpness * Time.deltaTime));
                if (!IsFinite(desired))
                    desired = target;

                // The rigidbody is given the new rotation with zero angular velocity and a low
                // angular speed cap, then woken. The transform is also set, so it matches even
                // when there is no rigidbody.
                if (headRigidbody)
                {
                    headRigidbody.maxAngularVelocity = HeadAngularVelocityLimit;
                    headRigidbody.angularVelocity = Vector3.zero;
                    headRigidbody.rotation = desired;
                    headRigidbody.WakeUp();
                }

                if (headTransform)
                    headTransform.rotation = desired;

                // The head's targetRotation and lastTargetRotation fields receive the resulting
                // local rotation, and prevRot receives the world rotation. Missing fields are
                // skipped.
                SyncHeadAnimationRotation(head, desired);
            }

            /// <summary>
            /// Fallback chain: lookDirection, then lookDirection_Flat, then transform forward, then
            /// the last stable direction, then world forward. The result is normalized and stored
            /// as the new stable direction.
            /// </summary>
            private Vector3 ResolveLookDirection()
            {
                Vector3 look = _character.data.lookDirection;
                if (!IsUsableDirection(look))
                    look = _character.data.lookDirection_Flat;
                if (!IsUsableDirection(look) && _character.transform)
                    look = _character.transform.forward;
                if (!IsUsableDirection(look))
                    look = _lastStableLookDirection;
                if (!IsUsableDirection(look))
                    look = Vector3.forward;

                look.Normalize();
                _lastStableLookDirection = look;
                return look;
            }

            private static void SyncHeadAnimationRotation(Bodypart head, Quaternion worldRotation)
            {
                if (!head)
                    return;

                Transform t = head.transform;
                Quaternion local = t ? t.localRotation : Quaternion.identity;
                BodypartTargetRotationField?.SetValue(head, local);
                BodypartLastTargetRotationField?.SetValue(head, local);
                BodypartPrevRotField?.SetValue(head, worldRotation);
            }
        }

        /// <summary>
        /// While the character is reaching and holds nobody, pushes the right-hand rigidbody toward
        /// the best grab target's Center on every physics step. ForceMode.Acceleration applies the
        /// push without regard to the hand's mass.
        /// </summary>
        private sealed class ScoutmasterGrabAssist : MonoBehaviour
        {
            private Character _character;
            private Character _ignored;
            private float _reachForce = FallbackReachAssistForce;

            private void FixedUpdate()
            {
                if (!_character || !_character.data || !_character.data.isReaching)
                    return;

                if (GetGrabbedPlayer(_character))
                    return;

                if (!TryGetScoutmasterGrabTarget(_character, _ignored, out Character target, out _))
                    return;

                Bodypart rightHand = ResolveBodypart(_character, BodypartType.Hand_R);
                Rigidbody hand = rightHand ? rightHand.Rig : null;
                if (!hand)
                    return;

                Vector3 targetPos = target.Center;
                Vector3 dir = targetPos - hand.transform.position;
                if (!IsUsableDirection(dir))
                    return;

                hand.AddForce(dir.normalized * _reachForce, ForceMode.Acceleration);
            }

            public void Initialize(Character character, Character ignored, float reachForce)
            {
                _character = character;
                _ignored = ignored;
                // A reach force of zero or less is replaced by 30.
                _reachForce = reachForce > 0f ? reachForce : FallbackReachAssistForce;
            }
        }

        /// <summary>
        /// The constructor takes a snapshot: the source's start pose, a stash point 30 units below
        /// it, every child renderer of the source with its enabled state, and the spawn's renderers
        /// for camera bounds. Enter, then Tick each frame, then Exit. Exit restores the source
        /// where the Scoutmaster stood and destroys the spawn.
        /// </summary>
        private sealed class ScoutmasterSession
        {
            private readonly Renderer[] _activeRenderers;
            private readonly Scoutmaster _scoutmaster;
            private readonly Character _scoutmasterCharacter;
            private readonly GameObject _scoutmasterObject;
            private readonly Character _source;
            private readonly bool[] _sourceRendererStates;
            private readonly Renderer[] _sourceRenderers;
            private readonly Vector3 _sourceStartPosition;
            private readonly Quaternion _sourceStartRotation;
            private readonly Vector3 _sourceStashPosition;

            private ScoutmasterHeadStabilizer _headStabilizer;
            private readonly List<Renderer> _hiddenHeadRenderers = new List<Renderer>();

            // Grab overlay
            private Camera _overlayCamera;

            public ScoutmasterSession(Character source, GameObject scoutmasterObject, Scoutmaster scoutmaster, Character scoutmasterCharacter)
            {
                _source = source;
                _scoutmasterObject = scoutmasterObject;
                _scoutmaster = scoutmaster;
                _scoutmasterCharacter = scoutmasterCharacter;
                _sourceStartPosition = source.Center;
                _sourceStartRotation = source.transform.rotation;
                _sourceStashPosition = _sourceStartPosition + Vector3.down * SourceStashDistance;
                // Includes inactive children. The enabled states captured here are what
                // RestoreSource reapplies.
                _sourceRenderers = source.GetComponentsInChildren<Renderer>(true);
                _sourceRendererStates = new bool[_sourceRenderers.Length];
                for (int i = 0; i < _sourceRenderers.Length; i++)
                    _sourceRendererStates[i] = _sourceRenderers[i] && _sourceRenderers[i].enabled;
                _activeRenderers = scoutmasterObject.GetComponentsInChildren<Renderer>(true);
            }

            /// <summary>
            /// Becomes false once any of the four Unity objects is destroyed, and TickScoutmaster
            /// treats that as the end of the session.
            /// </summary>
            public bool IsActive => _source && _scoutmasterObject && _scoutmaster && _scoutmasterCharacter;

            public bool TryGetCameraOverride(out Vector3 position, out Quaternion rotation)
            {
                return TryComputeFirstPersonCameraPose(_scoutmasterCharacter, _activeRenderers, out position, out rotation);
            }

            /// <summary>
            /// The spawn is set up first, because PrepareScoutmaster warps it to the source's
            /// Center before HideSource moves the source away. The head renderers are hidden and
            /// the local character is switched after that.
            /// </summary>
            public void Enter()
            {
                PrepareScoutmaster();
                HideSource();
                HideLikelyHeadRenderers(_scoutmasterCharacter, _activeRenderers, _hiddenHeadRenderers);
                Character.localCharacter = _scoutmasterCharacter;
            }

            /// <summary>
            /// Reassigns localCharacter every frame and reapplies the alive and controllable flags,
            /// head stabilization, grab/throw input and source protection.
            /// </summary>
            public void Tick()
            {
                Character.localCharacter = _scoutmasterCharacter;
                KeepControllable(_scoutmasterCharacter);
                _headStabilizer?.StabilizeNow();
                TickGrabThrow();
                KeepSourceSafe();
            }

            public void Exit()
            {
                // The exit pose is captured before anything changes. If the spawn is gone, the
                // source's start pose is used instead.
                Vector3 exitPosition = _scoutmasterCharacter ? _scoutmasterCharacter.Center : _sourceStartPosition;
                Quaternion exitRotation = _scoutmasterCharacter ? _scoutmasterCharacter.transform.rotation : _sourceStartRotation;

                // Any held player is released before the spawn is destroyed.
                ReleaseGrabbedPlayer();
                RestoreHiddenRenderers(_hiddenHeadRenderers);
                RestoreSource(exitPosition, exitRotation);
                // Keeps the current local character if the source has been destroyed.
                Character.localCharacter = _source ? _source : Character.localCharacter;
                DestroyScoutmaster(_scoutmasterObject);
            }

            private void PrepareScoutmaster()
            {
                EnsureCharacterRefs(_scoutmasterCharacter);
                _headStabilizer = EnsureScoutmasterHeadStabilizer(_scoutmasterObject, _scoutmasterCharacter);
                EnsureScoutmasterGrabAssist(_scoutmasterObject, _scoutmaster, _scoutmasterCharacter, _source);
                // The Scoutmaster behaviour component is disabled, while the character keeps its
                // isScoutmaster flags set.
                _scoutmaster.enabled = false;

                _scoutmasterCharacter.isScoutmaster = true;
                _scoutmasterCharacter.isZombie = false;
                _scoutmasterCharacter.data.isScoutmaster = true;
                _scoutmasterCharacter.data.dead = false;
                _scoutmasterCharacter.data.zombified = false;
                _scoutmasterCharacter.data.passedOut = false;
                _scoutmasterCharacter.data.fullyPassedOut = false;
                _scoutmasterCharacter.data.currentRagdollControll = 1f;
                // Stamina is raised to at least 1, and a higher value is kept.
                _scoutmasterCharacter.data.currentStamina = Mathf.Max(_scoutmasterCharacter.data.currentStamina, 1f);

                Warp(_scoutmasterCharacter, _source.Center, _source.transform.rotation);
                EnablePhysics(_scoutmasterCharacter);
                _headStabilizer?.StabilizeNow();
            }

            // --- grab / throw / overlay -------------------------------------------

            private void TickGrabThrow()
            {
                // A throw happens only while the Scoutmaster is holding someone, the menu is not
                // capturing input, and primary use was pressed this frame.
                Character grabbed = GetGrabbedPlayer(_scoutmasterCharacter);
                if (!grabbed)
                    return;

                if (MenuInputCapture.BlocksPlayerInput)
                    return;

                CharacterInput input = _scoutmasterCharacter ? _scoutmasterCharacter.input : null;
                if (!input || !input.usePrimaryWasPressed)
                    return;

                ThrowGrabbedPlayer(grabbed);
            }

            /// <summary>
            /// Direction: the look direction (with the transform's forward as fallback),
            /// normalized, biased upward and normalized again. The target gets the fall call first,
            /// then the force, and is then released.
            /// </summary>
            private void ThrowGrabbedPlayer(Character grabbed)
            {
                Vector3 throwDir = _scoutmasterCharacter.data ? _scoutmasterCharacter.data.lookDirection : Vector3.zero;
                if (!IsUsableDirection(throwDir))
                    throwDir = _scoutmasterCharacter.transform ? _scoutmasterCharacter.transform.forward : Vector3.forward;

                throwDir.Normalize();
                throwDir.y += GrabThrowUpwardBias;
                throwDir.Normalize();

                SendFall(grabbed, GrabThrowFallSeconds);
                SendThrowForce(grabbed, throwDir * GrabThrowForce);
                ReleaseGrabbedPlayer();
            }

            /// <summary>
            /// In a room with a view, the unattach RPC is sent to all clients and the local call is
            /// skipped. Outside a room, without a view, or if the RPC throws, the grabbing
            /// component's method is called directly. Does nothing when nobody is held.
            /// </summary>
            private void ReleaseGrabbedPlayer()
            {
                if (!GetGrabbedPlayer(_scoutmasterCharacter))
                    return;

                CharacterGrabbing grabbing = _scoutmasterCharacter.refs?.grabbing;
                PhotonView view = _scoutmasterCharacter.refs?.view ?? _scoutmasterCharacter.photonView;

                try
                {
                    if (PhotonNetwork.InRoom && view)
                    {
                        view.RPC("RPCA_GrabUnattach", RpcTarget.All);
                        return;
                    }
                }
                catch { }

                try
                {
                    if (grabbing)
                        grabbing.RPCA_GrabUnattach();
                }
                catch { }
            }

            /// <summary>
            /// Same network-or-local pattern: the fall RPC to all clients in a room, otherwise a
            /// direct call, passing the seconds and 0.
            /// </summary>
            private static void SendFall(Character target, float seconds)
            {
                PhotonView view = target.refs?.view ?? target.photonView;

                try
                {
                    if (PhotonNetwork.InRoom && view)
                    {
                        view.RPC("RPCA_Fall", RpcTarget.All, seconds, 0f);
                        return;
                    }
                }
                catch { }

                try
                {
                    target.RPCA_Fall(seconds, 0f);
                }
                catch { }
            }

            private static void SendThrowForce(Character target, Vector3 force)
            {
                // Force goes to the hip, or else the torso. If neither is found, the type still
                // defaults to Hip.
                Bodypart bodypart = ResolveBodypart(target, BodypartType.Hip) ?? ResolveBodypart(target, BodypartType.Torso);
                BodypartType type = bodypart ? bodypart.partType : BodypartType.Hip;
                PhotonView view = target.refs?.view ?? target.photonView;

                try
                {
                    if (PhotonNetwork.InRoom && view)
                    {
                        view.RPC("RPCA_AddForceToBodyPart", RpcTarget.All, type, force * 0.25f, force);
                        return;
                    }
                }
                catch { }

                try
                {
                    target.RPCA_AddForceToBodyPart(type, force * 0.25f, force);
                }
                catch { }
            }

            /// <summary>
            /// Draws nothing unless the Scoutmaster is holding someone or is reaching with a valid
            /// target. A held player gets an orange ring and a throw label, and a candidate gets a
            /// green ring with its distance.
            /// </summary>
            public void RenderGrabOverlay()
            {
                if (!_scoutmasterCharacter || !_scoutmasterCharacter.data)
                    return;

                Character heldPlayer = GetGrabbedPlayer(_scoutmasterCharacter);
                Character candidate = heldPlayer;
                float candidateDistance = 0f;
                if (!candidate)
                {
                    if (!_scoutmasterCharacter.data.isReaching)
                        return;

                    if (!TryGetScoutmasterGrabTarget(_scoutmasterCharacter, _source, out candidate, out candidateDistance))
                        return;
                }

                // Camera.main is cached and fetched again when the cached camera is destroyed or
                // disabled.
                if (!_overlayCamera || !_overlayCamera.isActiveAndEnabled)
                    _overlayCamera = Camera.main;

                Camera cam = _overlayCamera;
                if (!cam)
                    return;

                Vector3 world;
                try
                {
                    // The anchor is 0.1 above the candidate's Center. A Center that throws skips
                    // the overlay for this pass.
                    world = candidate.Center + Vector3.up * 0.1f;
                }
                catch
                {
                    return;
                }

                if (!TryWorldToGui(cam, world, out Vector2 center))
                    return;

                EnsureGrabOverlayStyles();

                Color main = heldPlayer ? new Color(1f, 0.62f, 0.30f, 0.92f) : new Color(0.42f, 1f, 0.62f, 0.92f);
                Color outer = new Color(main.r, main.g, main.b, 0.26f);
                // Pulse runs from 0 to 1 at 7 radians per unscaled second, so the inner radius
                // swings between 24 and 31 and the outer ring stays 7 pixels larger.
                float pulse = (Mathf.Sin(Time.unscaledTime * 7f) + 1f) * 0.5f;
                float radius = Mathf.Lerp(GrabOverlayLabelHeight, 31f, pulse);

                DrawOverlayRing(center, radius + 7f, outer, 2f);
                DrawOverlayRing(center, radius, main, 2.5f);

                string name = VisualPlayerText.GetName(candidate);
                // The distance is formatted with one decimal in invariant culture, so 3.27 becomes
                // "3.3" whatever the system locale.
                string label = heldPlayer
                    ? "THROW  " + name + "  [Use Primary / LMB]"
                    : "GRAB  " + name + "  " + candidateDistance.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "m";

                // The label rect is centered horizontally on the ring and placed 40 pixels above
                // the ring's top.
                Rect rect = new Rect(center.x - GrabOverlayLabelWidth * 0.5f, center.y - radius - 40f, GrabOverlayLabelWidth, GrabOverlayLabelHeight);
                // The shadow is drawn first, offset by one pixel, so the white label is drawn on
                // top of it.
                GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), label, _grabLabelShadowStyle);
                GUI.Label(rect, label, _grabLabelStyle);
            }

            /// <summary>
            /// Resets the source's flags, turns off its renderers, moves it 30 units down and then
            /// makes its rigidbodies kinematic with collisions off.
            /// </summary>
            private void HideSource()
            {
                KeepSourceSafe();
                for (int i = 0; i < _sourceRenderers.Length; i++)
                {
                    if (_sourceRenderers[i])
                        _sourceRenderers[i].enabled = false;
                }

                Warp(_source, _sourceStashPosition, _source.transform.rotation);
                SuspendPhysics(_source);
            }

            /// <summary>
            /// Physics is restored before the warp. Renderers go back to the states captured at
            /// construction rather than all being switched on.
            /// </summary>
            private void RestoreSource(Vector3 position, Quaternion rotation)
            {
                if (!_source)
                    return;

                RestorePhysics(_source);
                Warp(_source, position, rotation);
                KeepSourceSafe();

                for (int i = 0; i < _sourceRenderers.Length; i++)
                {
                    if (_sourceRenderers[i])
                        _sourceRenderers[i].enabled = _sourceRendererStates[i];
                }
            }

            /// <summary>
            /// Clears the death, zombified, passed-out and fall state on the stashed source. It
            /// runs on entry, every Tick and on restore.
            /// </summary>
            private void KeepSourceSafe()
            {
                if (!_source || !_source.data)
                    return;

                _source.data.dead = false;
                _source.data.zombified = false;
                _source.data.passedOut = false;
                _source.data.fullyPassedOut = false;
                _source.data.fallSeconds = 0f;
            }

            /// <summary>
            /// Reapplies the setup flags every frame, together with zero fallSeconds, a refs
            /// refresh and physics enable.
            /// </summary>
            private static void KeepControllable(Character character)
            {
                if (!character || !character.data)
                    return;

                character.isScoutmaster = true;
                character.isZombie = false;
                character.data.isScoutmaster = true;
                character.data.dead = false;
                character.data.zombified = false;
                character.data.passedOut = false;
                character.data.fullyPassedOut = false;
                character.data.currentRagdollControll = 1f;
                character.data.fallSeconds = 0f;
                character.data.currentStamina = Mathf.Max(character.data.currentStamina, 1f);
                EnsureCharacterRefs(character);
                EnablePhysics(character);
            }

            /// <summary>
            /// Zeroes velocities and makes every ragdoll rigidbody kinematic, without gravity and
            /// without collisions.
            /// </summary>
            private static void SuspendPhysics(Character character)
            {
                if (!character || character.refs?.ragdoll?.partList == null)
                    return;

                foreach (Bodypart part in character.refs.ragdoll.partList)
                {
                    Rigidbody rigidbody = part ? part.Rig : null;
                    if (!rigidbody)
                        continue;

                    rigidbody.linearVelocity = Vector3.zero;
                    rigidbody.angularVelocity = Vector3.zero;
                    rigidbody.useGravity = false;
                    rigidbody.isKinematic = true;
                    rigidbody.detectCollisions = false;
                }
            }

            /// <summary>
            /// Reverses SuspendPhysics for kinematics, collisions and gravity, then wakes each
            /// body. Velocities are left as they are.
            /// </summary>
            private static void RestorePhysics(Character character)
            {
                if (!character || character.refs?.ragdoll?.partList == null)
                    return;

                foreach (Bodypart part in character.refs.ragdoll.partList)
                {
                    Rigidbody rigidbody = part ? part.Rig : null;
                    if (!rigidbody)
                        continue;

                    rigidbody.isKinematic = false;
                    rigidbody.detectCollisions = true;
                    rigidbody.useGravity = true;
                    rigidbody.WakeUp();
                }
            }

            private static void EnablePhysics(Character character)
            {
                RestorePhysics(character);
            }

            /// <summary>
            /// Only the master client that owns the view inside a room uses WarpPlayerRPC, which
            /// receives only the position. Everyone else, or any case where that throws, moves the
            /// character directly with the rotation applied.
            /// </summary>
            private static void Warp(Character character, Vector3 position, Quaternion rotation)
            {
                if (!character)
                    return;

                PhotonView view = character.refs?.view ?? character.photonView;
                try
                {
                    if (PhotonNetwork.InRoom && view && view.IsMine && PhotonNetwork.IsMasterClient)
                        view.RPC("WarpPlayerRPC", RpcTarget.All, position, false);
                    else
                        MoveImmediate(character, position, rotation);
                }
                catch
                {
                    MoveImmediate(character, position, rotation);
                }
            }

            /// <summary>
            /// Shifts the ragdoll rigs and the transform by the same offset from Center, halts body
            /// velocity and sets the rotation. Ragdoll exceptions are ignored, and the transform
            /// move still happens. Example: moving from a Center of (0,100,0) to (0,70,0) gives an
            /// offset of (0,-30,0).
            /// </summary>
            private static void MoveImmediate(Character character, Vector3 position, Quaternion rotation)
            {
                Vector3 delta = position - character.Center;
                try
                {
                    character.refs?.ragdoll?.MoveAllRigsInDirection(delta);
                    character.refs?.ragdoll?.HaltBodyVelocity(false);
                }
                catch
                {
                }

                character.transform.position += delta;
                character.transform.rotation = rotation;
            }
        }

        /// <summary>
        /// Zombie counterpart of ScoutmasterSession. It uses the same snapshot, stash and restore
        /// flow, but has no grab logic or head stabilizer. It disables the MushroomZombie and any
        /// Mob component and pushes the camera further forward.
        /// </summary>
        private sealed class ZombieSession
        {
            private const float ZombieExtraForwardOffset = 0.45f;

            private readonly Renderer[] _activeRenderers;
            private readonly Character _source;
            private readonly bool[] _sourceRendererStates;
            private readonly Renderer[] _sourceRenderers;
            private readonly Vector3 _sourceStartPosition;
            private readonly Quaternion _sourceStartRotation;
            private readonly Vector3 _sourceStashPosition;
            private readonly MushroomZombie _zombie;
            private readonly Character _zombieCharacter;
            private readonly GameObject _zombieObject;
            private readonly List<Renderer> _hiddenHeadRenderers = new List<Renderer>();

            public ZombieSession(Character source, GameObject zombieObject, MushroomZombie zombie, Character zombieCharacter)
            {
                _source = source;
                _zombieObject = zombieObject;
                _zombie = zombie;
                _zombieCharacter = zombieCharacter;
                _sourceStartPosition = source.Center;
                _sourceStartRotation = source.transform.rotation;
                _sourceStashPosition = _sourceStartPosition + Vector3.down * SourceStashDistance;
                _sourceRenderers = source.GetComponentsInChildren<Renderer>(true);
                _sourceRendererStates = new bool[_sourceRenderers.Length];
                for (int i = 0; i < _sourceRenderers.Length; i++)
                    _sourceRendererStates[i] = _sourceRenderers[i] && _sourceRenderers[i].enabled;
                _activeRenderers = zombieObject.GetComponentsInChildren<Renderer>(true);
            }

            public bool IsActive => _source && _zombieObject && _zombie && _zombieCharacter;

            public bool TryGetCameraOverride(out Vector3 position, out Quaternion rotation)
            {
                if (!TryComputeFirstPersonCameraPose(_zombieCharacter, _activeRenderers, out position, out rotation))
                    return false;

                // The extra offset is along the camera's forward, which is the look direction. A
                // base pose 0.62 ahead therefore becomes 1.07 ahead, and the 4-unit limit was
                // checked before this offset was added.
                position += rotation * (Vector3.forward * ZombieExtraForwardOffset);
                return true;
            }

            /// <summary>
            /// Same order as the Scoutmaster Enter: the spawn is set up while the source still
            /// stands at its start point.
            /// </summary>
            public void Enter()
            {
                PrepareZombie();
                HideSource();
                HideLikelyHeadRenderers(_zombieCharacter, _activeRenderers, _hiddenHeadRenderers);
                Character.localCharacter = _zombieCharacter;
            }

            /// <summary>
            /// Reasserts local control, the zombie state and source protection every frame.
            /// </summary>
            public void Tick()
            {
                Character.localCharacter = _zombieCharacter;
                KeepZombieAwake(_zombie, _zombieCharacter);
                KeepSourceSafe();
            }

            public void Exit()
            {
                Vector3 exitPosition = _zombieCharacter ? _zombieCharacter.Center : _sourceStartPosition;
                Quaternion exitRotation = _zombieCharacter ? _zombieCharacter.transform.rotation : _sourceStartRotation;

                RestoreHiddenRenderers(_hiddenHeadRenderers);
                RestoreSource(exitPosition, exitRotation);
                Character.localCharacter = _source ? _source : Character.localCharacter;
                DestroyZombie(_zombieObject);
            }

            private void PrepareZombie()
            {
                EnsureCharacterRefs(_zombieCharacter);
                // The zombie fields are set again here, after the entry coroutine has already set
                // them once.
                PrepareMushroomZombieFields(_zombie, _zombieCharacter, _source);
                _zombie.enabled = false;

                // A Mob component, if present, is disabled alongside the MushroomZombie.
                Mob mob = _zombieObject.GetComponent<Mob>();
                if (mob)
                    mob.enabled = false;

                _zombieCharacter.isZombie = true;
                _zombieCharacter.isScoutmaster = false;
                _zombieCharacter.data.zombified = true;
                _zombieCharacter.data.isScoutmaster = false;
                _zombieCharacter.data.dead = false;
                _zombieCharacter.data.passedOut = false;
                _zombieCharacter.data.fullyPassedOut = false;
                _zombieCharacter.data.currentRagdollControll = 1f;
                _zombieCharacter.data.currentStamina = Mathf.Max(_zombieCharacter.data.currentStamina, 1f);
                _zombie.lifetime = float.PositiveInfinity;

                Warp(_zombieCharacter, _source.Center, _source.transform.rotation);
                EnablePhysics(_zombieCharacter);
            }

            private void HideSource()
            {
                KeepSourceSafe();
                for (int i = 0; i < _sourceRenderers.Length; i++)
                {
                    if (_sourceRenderers[i])
                        _sourceRenderers[i].enabled = false;
                }

                Warp(_source, _sourceStashPosition, _source.transform.rotation);
                SuspendPhysics(_source);
            }

            private void RestoreSource(Vector3 position, Quaternion rotation)
            {
                if (!_source)
                    return;

                RestorePhysics(_source);
                Warp(_source, position, rotation);
                KeepSourceSafe();

                for (int i = 0; i < _sourceRenderers.Length; i++)
                {
                    if (_sourceRenderers[i])
                        _sourceRenderers[i].enabled = _sourceRendererStates[i];
                }
            }

            /// <summary>
            /// Unlike the Scoutmaster version, it also clears the isZombie and isScoutmaster flags
            /// on the source and its data.
            /// </summary>
            private void KeepSourceSafe()
            {
                if (!_source || _source.data == null)
                    return;

                _source.isZombie = false;
                _source.isScoutmaster = false;
                _source.data.dead = false;
                _source.data.zombified = false;
                _source.data.isScoutmaster = false;
                _source.data.passedOut = false;
                _source.data.fullyPassedOut = false;
                _source.data.fallSeconds = 0f;
            }

            /// <summary>
            /// Reasserts every frame: component disabled, infinite lifetime, zombie flags set,
            /// alive flags set, refs refreshed and physics enabled.
            /// </summary>
            private static void KeepZombieAwake(MushroomZombie zombie, Character character)
            {
                if (!zombie || !character || character.data == null)
                    return;

                zombie.enabled = false;
                zombie.lifetime = float.PositiveInfinity;
                character.isZombie = true;
                character.isScoutmaster = false;
                character.data.zombified = true;
                character.data.isScoutmaster = false;
                character.data.dead = false;
                character.data.passedOut = false;
                character.data.fullyPassedOut = false;
                character.data.currentRagdollControll = 1f;
                character.data.fallSeconds = 0f;
                character.data.currentStamina = Mathf.Max(character.data.currentStamina, 1f);
                EnsureCharacterRefs(character);
                EnablePhysics(character);
            }

            /// <summary>
            /// Same freezing as the Scoutmaster session: zero velocity, kinematic, no gravity, no
            /// collisions.
            /// </summary>
            private static void SuspendPhysics(Character character)
            {
                if (!character || character.refs?.ragdoll?.partList == null)
                    return;

                foreach (Bodypart part in character.refs.ragdoll.partList)
                {
                    Rigidbody rigidbody = part ? part.Rig : null;
                    if (!rigidbody)
                        continue;

                    rigidbody.linearVelocity = Vector3.zero;
                    rigidbody.angularVelocity = Vector3.zero;
                    rigidbody.useGravity = false;
                    rigidbody.isKinematic = true;
                    rigidbody.detectCollisions = false;
                }
            }

            private static void RestorePhysics(Character character)
            {
                if (!character || character.refs?.ragdoll?.partList == null)
                    return;

                foreach (Bodypart part in character.refs.ragdoll.partList)
                {
                    Rigidbody rigidbody = part ? part.Rig : null;
                    if (!rigidbody)
                        continue;

                    rigidbody.isKinematic = false;
                    rigidbody.detectCollisions = true;
                    rigidbody.useGravity = true;
                    rigidbody.WakeUp();
                }
            }

            private static void EnablePhysics(Character character)
            {
                RestorePhysics(character);
            }

            /// <summary>
            /// Same rule as the Scoutmaster Warp: the RPC only for the owning master client in a
            /// room, otherwise a direct move.
            /// </summary>
            private static void Warp(Character character, Vector3 position, Quaternion rotation)
            {
                if (!character)
                    return;

                PhotonView view = character.refs?.view ?? character.photonView;
                try
                {
                    if (PhotonNetwork.InRoom && view && view.IsMine && PhotonNetwork.IsMasterClient)
                        view.RPC("WarpPlayerRPC", RpcTarget.All, position, false);
                    else
                        MoveImmediate(character, position, rotation);
                }
                catch
                {
                    MoveImmediate(character, position, rotation);
                }
            }

            /// <summary>
            /// Moves the rigs and the transform by the same offset from Center, so the body and its
            /// root stay aligned.
            /// </summary>
            private static void MoveImmediate(Character character, Vector3 position, Quaternion rotation)
            {
                Vector3 delta = position - character.Center;
                try
                {
                    character.refs?.ragdoll?.MoveAllRigsInDirection(delta);
                    character.refs?.ragdoll?.HaltBodyVelocity(false);
                }
                catch
                {
                }

                character.transform.position += delta;
                character.transform.rotation = rotation;
            }
        }
    }
}
