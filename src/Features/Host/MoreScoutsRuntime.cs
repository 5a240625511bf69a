/*
 * Lets the master client raise the room's player cap beyond the usual four, add food at campfires,
 * and revive late joiners who arrive dead. Setters called from the menu write the feature flags
 * and settings, then push changes at once through ApplyCurrentRoomLimit, the campfire food refresh
 * and TryServeCurrentBiomeCampfire. Campfire food is tracked per campfire object in
 * CampfireFoodStates, so a later refresh only tops up the bundles still missing. Late-join revives
 * run from a hidden, persistent MoreScoutsRoomWatcher: it receives Photon room callbacks, queues
 * the joining actor, and runs a polling coroutine that revives the character near another living
 * player once it has stayed dead long enough. Every spawn, revive and limit change is gated on
 * this client being the room's master.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TelvaRen.Features.Game;
using TelvaRen.Features.Visuals;
using TelvaRen.UI;
using TelvaRen.Runtime.Network;
using TelvaRen.Runtime.Player;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TelvaRen.Features.Host
{
    using Player = Photon.Realtime.Player;
    using Hashtable = ExitGames.Client.Photon.Hashtable;

    internal static class MoreScoutsRuntime
    {
        /// <summary>
        /// Room size without this feature; extra food is only planned for scouts above this count.
        /// </summary>
        public const int VanillaMaxScouts = 4;
        public const int DefaultMaxScouts = 20;
        public const int MinMaxScouts = 1;
        public const int HardMaxScouts = 30;

        /// <summary>
        /// Minimum gap in unscaled seconds between non-forced room limit checks.
        /// </summary>
        private const float RoomLimitApplyInterval = 0.5f;
        /// <summary>
        /// The late-join timings below are in unscaled seconds and drive the state machine in
        /// WaitForLateJoinCharacter: poll every 0.35 s, wait 1 s after the character first looks
        /// fully joined, and give up 20 s after the watch starts.
        /// </summary>
        private const float LateJoinReviveTimeoutSeconds = 20f;
        private const float LateJoinRevivePollSeconds = 0.35f;
        private const float LateJoinReviveSettleSeconds = 1.0f;
        /// <summary>
        /// A dead late joiner is revived only after 5 s past its settle point, and after it has
        /// been seen dead for at least 1.5 s.
        /// </summary>
        private const float LateJoinDeadDecisionSeconds = 5f;
        private const float LateJoinDeadStableSeconds = 1.5f;
        /// <summary>
        /// Revive placement: probe 1.6 m to the anchor's side, cast from 2 m above it down 10 m,
        /// lift the result 0.3 m, and reject any point more than 12 m from the anchor.
        /// </summary>
        private const float LateJoinAnchorSideOffset = 1.6f;
        private const float LateJoinGroundProbeUp = 2f;
        private const float LateJoinGroundProbeDown = 10f;
        private const float LateJoinGroundClearance = 0.30f;
        private const float LateJoinMaxAnchorDistance = 12f;
        /// <summary>
        /// Minimum gap between non-forced campfire food refresh passes.
        /// </summary>
        private const float CampfireFoodRefreshInterval = 0.75f;

        /// <summary>
        /// Bounds and defaults for the menu food settings; both setters and
        /// GetExtraFoodBundleTarget clamp to them.
        /// </summary>
        public const float MinFoodPerExtraScout = 0f;
        public const float MaxFoodPerExtraScout = 6f;
        public const float DefaultFoodPerExtraScout = 1.5f;
        public const int MinSpareFoodBundles = 0;
        public const int MaxSpareFoodBundles = 20;
        public const int DefaultSpareFoodBundles = 1;
        /// <summary>
        /// Radius step between food rings around an anchor, and the half-distance separating the
        /// marshmallow and glizzy in one bundle.
        /// </summary>
        private const float FoodBundleSpacing = 0.18f;
        private const float FoodPairSpacing = 0.14f;
        private const string MarshmallowPrefabName = "Marshmallow";
        private const string GlizzyPrefabName = "Glizzy";

        /// <summary>
        /// Keyed by the campfire GameObject's instance ID; an entry is replaced when its root dies
        /// or a different object reuses the ID.
        /// </summary>
        private static readonly Dictionary<int, CampfireFoodState> CampfireFoodStates = new Dictionary<int, CampfireFoodState>();
        /// <summary>
        /// Scratch list of keys whose campfire is gone, collected during iteration and removed
        /// afterwards so the dictionary is not modified while it is being enumerated.
        /// </summary>
        private static readonly List<int> StaleCampfireFoodStates = new List<int>();
        /// <summary>
        /// Menu setting; ClampedMaxScouts re-clamps it in case it was assigned directly instead of
        /// through SetMaxScouts.
        /// </summary>
        public static int MaxScouts = DefaultMaxScouts;
        /// <summary>
        /// Player count locked in for food planning; 0 means not captured, and GetFoodScoutCount
        /// fills it lazily on first use.
        /// </summary>
        private static int _expeditionScoutCount;
        /// <summary>
        /// Last limits pushed to the Photon room and the Steam lobby; -1 forces the next apply to
        /// send them again.
        /// </summary>
        private static int _lastAppliedRoomLimit = -1;
        private static int _lastAppliedSteamLobbyLimit = -1;
        private static float _nextRoomLimitApplyAt;
        private static float _nextCampfireFoodRefreshAt;
        /// <summary>
        /// Set by RequestCampfireFoodRefresh to make the next refresh bypass its interval.
        /// </summary>
        private static bool _campfireFoodRefreshRequested;
        /// <summary>
        /// Single shared watcher; created on demand and destroyed only when both More Scouts and
        /// late-join revive are off.
        /// </summary>
        private static MoreScoutsRoomWatcher _roomWatcher;
        /// <summary>
        /// Actor numbers still waiting for a revive decision; an actor leaves this set when
        /// revived, found alive, timed out, or gone from the room.
        /// </summary>
        private static readonly HashSet<int> PendingLateJoinRevives = new HashSet<int>();
        /// <summary>
        /// Actors already handled, so a second join notification for them is ignored until they
        /// leave or tracking is reset.
        /// </summary>
        private static readonly HashSet<int> CompletedLateJoinRevives = new HashSet<int>();
        public static float FoodPerExtraScout = DefaultFoodPerExtraScout;
        public static int SpareFoodBundles = DefaultSpareFoodBundles;
        /// <summary>
        /// Chooses which living player a late joiner is revived beside;
        /// TryResolveLateJoinRevivePosition falls back to the host, then a random player.
        /// </summary>
        public static LateJoinReviveTargetMode LateJoinReviveAt = LateJoinReviveTargetMode.HostPlayer;

        /// <summary>
        /// Registers the campfire if it is new and spawns bundles up to the current target, so
        /// calling it again for the same campfire only adds what is missing.
        /// </summary>
        public static void SpawnExtraCampfireFood(GameObject campfireRoot, bool skipMallows = false)
        {
            // Only the master client spawns, since items are instantiated as room objects.
            if (!MenuFeatures.MoreScouts || !MenuFeatures.ExtraCampfireFood || !PhotonNetwork.IsMasterClient || !campfireRoot) return;
            CampfireFoodState state = GetOrCreateCampfireFoodState(campfireRoot);
            // OR-ed in, so once a campfire is told to skip marshmallows it keeps skipping them on
            // every later refresh.
            state.SkipMallows |= skipMallows;
            SpawnMissingCampfireFood(state, GetExtraFoodBundleTarget(GetFoodScoutCount()));
        }

        /// <summary>Uses the level/biome segment the host is currently standing in.</summary>
        public static void TryServeCurrentBiomeCampfire()
        {
            // Host-only: food is spawned over the network by the master client.
            if (!MenuFeatures.MoreScouts || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;

            try
            {
                // The map handler may not exist yet during scene loads; reading the current
                // segment then would fail.
                if (!MapHandler.ExistsAndInitialized) return;
                GameObject campfire = MapHandler.CurrentMapSegment?.segmentCampfire;
                // Inactive campfires (segments not yet reached) are skipped.
                if (campfire && campfire.activeInHierarchy) SpawnExtraCampfireFood(campfire, false);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[More Scouts] Could not resolve the current biome campfire: {ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Returns the captured expedition count if set; otherwise it captures the current room
        /// count so later refreshes keep one stable food target even as players join or leave.
        /// </summary>
        private static int GetFoodScoutCount()
        {
            if (_expeditionScoutCount > 0) return _expeditionScoutCount;

            _expeditionScoutCount = Mathf.Clamp(GetCurrentScoutCount(), MinMaxScouts, HardMaxScouts);
            return _expeditionScoutCount;
        }

        /// <summary>
        /// Computes how many food bundles each campfire should have beyond the vanilla setup.
        /// </summary>
        private static int GetExtraFoodBundleTarget(int scoutCount)
        {
            if (!MenuFeatures.ExtraCampfireFood) return 0;

            // Example with defaults (1.5 food, 1 spare): 8 scouts gives 4 extra, 4 × 1.5 = 6, plus
            // 1 spare = 7 bundles; 4 or fewer scouts gives 0, so the spare bundles are not added
            // either.
            int extraScouts = Mathf.Max(0, scoutCount - VanillaMaxScouts);
            if (extraScouts <= 0) return 0;

            float food = Mathf.Clamp(FoodPerExtraScout, MinFoodPerExtraScout, MaxFoodPerExtraScout);
            int spare = Mathf.Clamp(SpareFoodBundles, MinSpareFoodBundles, MaxSpareFoodBundles);
            // The product is rounded to whole bundles before the spares are added.
            return Mathf.RoundToInt(extraScouts * food) + spare;
        }

        /// <summary>
        /// Turning the option off only clears the flag; food already spawned stays.
        /// </summary>
        public static void SetExtraCampfireFood(bool enabled)
        {
            MenuFeatures.ExtraCampfireFood = enabled;
            // When enabling, existing tracked campfires are topped up and the current biome
            // campfire is registered if it was not seen before.
            if (!enabled) return;

            RequestCampfireFoodRefresh();
            RefreshCampfireFoodIfNeeded(force: true);
            TryServeCurrentBiomeCampfire();
        }

        /// <summary>
        /// Changing the amount only ever adds food: SpawnMissingCampfireFood never removes bundles
        /// when the target drops.
        /// </summary>
        public static void SetFoodPerExtraScout(float value)
        {
            FoodPerExtraScout = Mathf.Clamp(value, MinFoodPerExtraScout, MaxFoodPerExtraScout);
            ApplyFoodAmountChange();
        }

        public static void SetSpareFoodBundles(int value)
        {
            SpareFoodBundles = Mathf.Clamp(value, MinSpareFoodBundles, MaxSpareFoodBundles);
            ApplyFoodAmountChange();
        }

        /// <summary>
        /// Shared by both food amount setters so a new setting takes effect immediately on tracked
        /// campfires and the current one.
        /// </summary>
        private static void ApplyFoodAmountChange()
        {
            if (!MenuFeatures.MoreScouts || !MenuFeatures.ExtraCampfireFood) return;

            RequestCampfireFoodRefresh();
            RefreshCampfireFoodIfNeeded(force: true);
            TryServeCurrentBiomeCampfire();
        }

        /// <summary>
        /// Zeroing the time also lets the next non-forced refresh run at once.
        /// </summary>
        private static void RequestCampfireFoodRefresh()
        {
            _campfireFoodRefreshRequested = true;
            _nextCampfireFoodRefreshAt = 0f;
        }

        /// <summary>
        /// Forgets every campfire, so their SpawnedBundles counts start again from zero when they
        /// are next served.
        /// </summary>
        private static void ClearCampfireFoodTracking()
        {
            CampfireFoodStates.Clear();
            StaleCampfireFoodStates.Clear();
            _campfireFoodRefreshRequested = false;
            _nextCampfireFoodRefreshAt = 0f;
        }

        /// <summary>
        /// An existing state is reused only if its root is still alive and is the same object;
        /// otherwise a fresh state with zero spawned bundles replaces it.
        /// </summary>
        private static CampfireFoodState GetOrCreateCampfireFoodState(GameObject campfireRoot)
        {
            int instanceId = campfireRoot.GetInstanceID();
            if (CampfireFoodStates.TryGetValue(instanceId, out CampfireFoodState state) && state.IsAlive && ReferenceEquals(state.Root, campfireRoot))
                return state;

            state = new CampfireFoodState(campfireRoot);
            CampfireFoodStates[instanceId] = state;
            return state;
        }

        /// <summary>
        /// Tops up every tracked campfire to the current target; it only visits campfires already
        /// registered through SpawnExtraCampfireFood.
        /// </summary>
        private static void RefreshCampfireFoodIfNeeded(bool force = false)
        {
            if (!MenuFeatures.MoreScouts || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            // Without force or a pending request, runs at most once per
            // CampfireFoodRefreshInterval.
            if (!force && !_campfireFoodRefreshRequested && Time.unscaledTime < _nextCampfireFoodRefreshAt) return;

            _campfireFoodRefreshRequested = false;
            _nextCampfireFoodRefreshAt = Time.unscaledTime + CampfireFoodRefreshInterval;
            // The timer is advanced even when nothing is tracked, so an empty pass still consumes
            // the request.
            if (CampfireFoodStates.Count == 0) return;

            int target = GetExtraFoodBundleTarget(GetFoodScoutCount());
            // Dead campfires are collected first and removed after the loop, because removing
            // during the foreach would invalidate the enumerator.
            StaleCampfireFoodStates.Clear();
            foreach (KeyValuePair<int, CampfireFoodState> entry in CampfireFoodStates)
            {
                if (!entry.Value.IsAlive)
                {
                    StaleCampfireFoodStates.Add(entry.Key);
                    continue;
                }

                SpawnMissingCampfireFood(entry.Value, target);
            }

            foreach (int key in StaleCampfireFoodStates)
                CampfireFoodStates.Remove(key);
            StaleCampfireFoodStates.Clear();
        }

        /// <summary>
        /// Spawns bundles from the campfire's current count up to the target; each bundle is a
        /// marshmallow plus a glizzy placed by GetFoodPosition.
        /// </summary>
        private static void SpawnMissingCampfireFood(CampfireFoodState state, int targetBundles)
        {
            // A target at or below the spawned count does nothing, so lowering the settings never
            // removes food.
            if (state == null || !state.IsAlive || targetBundles <= state.SpawnedBundles) return;

            // Anchors are re-read before each batch because the campfire's spawner children may
            // change after the state was created.
            state.RefreshAnchors();
            for (int bundle = state.SpawnedBundles; bundle < targetBundles; bundle++)
            {
                // With SkipMallows set, the marshmallow counts as done without spawning one.
                bool mallowSpawned = state.SkipMallows || SpawnNetworkItem(MarshmallowPrefabName, state.GetFoodPosition(bundle, glizzy: false));
                bool glizzySpawned = SpawnNetworkItem(GlizzyPrefabName, state.GetFoodPosition(bundle, glizzy: true));
                // Stops at the first bundle where nothing spawned, leaving SpawnedBundles at that
                // bundle so a later refresh retries from there.
                if (!mallowSpawned && !glizzySpawned) break;
                state.SpawnedBundles++;
            }
        }

        /// <summary>
        /// Toggling clears both pending and completed sets, so players already in the room are not
        /// revisited; only later joins are queued.
        /// </summary>
        public static void SetReviveLateJoinPlayers(bool enabled)
        {
            MenuFeatures.ReviveLateJoinPlayers = enabled;
            ResetLateJoinReviveTracking();
            if (enabled) EnsureRoomWatcher();
            else DestroyRoomWatcherIfUnused();
        }

        public static void SetLateJoinReviveAt(int value)
        {
            // Clamped to 0–3 before the cast; the switches using this mode send any unnamed value
            // to the host branch.
            LateJoinReviveAt = (LateJoinReviveTargetMode)Mathf.Clamp(value, 0, 3);
        }

        /// <summary>
        /// Called when the revive option toggles and from ResetRoomTracking; it does not stop
        /// coroutines that are already running, though they exit once their actor is no longer
        /// pending.
        /// </summary>
        public static void ResetLateJoinReviveTracking()
        {
            PendingLateJoinRevives.Clear();
            CompletedLateJoinRevives.Clear();
        }

        /// <summary>
        /// True while a revive decision for this character's actor is still outstanding; characters
        /// without a resolvable actor number give false.
        /// </summary>
        public static bool IsPendingLateJoinRevive(Character character)
        {
            if (!character) return false;
            int actorNumber = GetActorNumber(character);
            return actorNumber > 0 && PendingLateJoinRevives.Contains(actorNumber) && !CompletedLateJoinRevives.Contains(actorNumber);
        }

        /// <summary>
        /// Entry point from OnPlayerEnteredRoom; only the master client queues revives, and the
        /// local player is never queued.
        /// </summary>
        private static void QueueLateJoinRevive(Player player)
        {
            if (!MenuFeatures.ReviveLateJoinPlayers || player == null || player.IsLocal) return;
            if (!PhotonNetwork.InRoom || !HostAuthority.IsLocalMaster()) return;

            int actorNumber = player.ActorNumber;
            // An actor already handled is not queued again until it leaves or tracking is reset.
            if (actorNumber <= 0 || CompletedLateJoinRevives.Contains(actorNumber)) return;

            PendingLateJoinRevives.Add(actorNumber);
            // Watch ignores an actor that is already being watched, so repeated calls do not start
            // duplicate coroutines.
            EnsureRoomWatcher()?.Watch(actorNumber);
        }

        /// <summary>
        /// Clearing both sets lets the same actor number be processed fresh if it is seen again.
        /// </summary>
        private static void RemoveLateJoinRevive(Player player)
        {
            int actorNumber = player?.ActorNumber ?? -1;
            if (actorNumber <= 0) return;
            PendingLateJoinRevives.Remove(actorNumber);
            CompletedLateJoinRevives.Remove(actorNumber);
        }

        /// <summary>
        /// Restarts the watch for a still-pending actor whose character has finished joining, for
        /// example after an earlier watch ended while the actor remained pending.
        /// </summary>
        public static void NotifyCharacterFullyJoined(Character character)
        {
            if (!MenuFeatures.ReviveLateJoinPlayers || !HostAuthority.IsLocalMaster() || !character) return;
            int actorNumber = GetActorNumber(character);
            if (actorNumber <= 0 || !PendingLateJoinRevives.Contains(actorNumber)) return;
            // A no-op if a watch coroutine for this actor is already running.
            EnsureRoomWatcher()?.Watch(actorNumber);
        }

        /// <summary>
        /// Polls until the actor's character is fully joined and settled, then either marks it
        /// complete because it is alive or revives it once its death has been stable; it exits
        /// early if the feature is turned off, the room is left, mastership is lost, or the actor
        /// stops being pending.
        /// </summary>
        private static IEnumerator WaitForLateJoinCharacter(int actorNumber)
        {
            // The 20 s deadline counts from the start of the watch, not from when the character
            // appears.
            float deadline = Time.unscaledTime + LateJoinReviveTimeoutSeconds;
            float firstDeadAt = -1f;
            float readyAt = -1f;

            while (MenuFeatures.ReviveLateJoinPlayers &&
                   PhotonNetwork.InRoom &&
                   HostAuthority.IsLocalMaster() &&
                   PendingLateJoinRevives.Contains(actorNumber) &&
                   Time.unscaledTime <= deadline)
            {
                if (TryFindCharacterForActor(actorNumber, out Character character) && IsFullyJoinedCharacter(character, actorNumber))
                {
                    float now = Time.unscaledTime;
                    // The 1 s settle window starts the first time the character looks fully
                    // joined.
                    if (readyAt < 0f) readyAt = now + LateJoinReviveSettleSeconds;

                    if (now >= readyAt)
                    {
                        if (!IsDead(character))
                        {
                            // Already alive — nothing to do, no revive message, no raycasts.
                            MarkLateJoinReviveComplete(actorNumber);
                            yield break;
                        }

                        // Time of the first dead observation after settling; the dead-stable check
                        // measures from here.
                        if (firstDeadAt < 0f) firstDeadAt = now;
                        // Example: character first valid at t=0, settled at t=1 and dead from then
                        // on; the revive is attempted at the first poll where t ≥ 6, since 5 s
                        // past readyAt is later than 1.5 s of stable death.
                        if (now - firstDeadAt >= LateJoinDeadStableSeconds &&
                            now - readyAt >= LateJoinDeadDecisionSeconds)
                        {
                            // Looked up again right before reviving in case the actor's character
                            // object was replaced during the wait.
                            TryFindCharacterForActor(actorNumber, out character);
                            // A failed revive, for example one with no usable ground, keeps
                            // polling and retries on later ticks until the deadline.
                            if (TryReviveLateJoinCharacter(character, actorNumber)) yield break;
                        }
                    }
                }
                else
                {
                    // Losing the character resets both timers, so settle and death stability are
                    // measured again from scratch.
                    readyAt = -1f;
                    firstDeadAt = -1f;
                }

                // Realtime wait, so the polling is unaffected by time scale.
                yield return new WaitForSecondsRealtime(LateJoinRevivePollSeconds);
            }

            // Timed out without a valid, living target — drop it so we stop polling.
            if (PendingLateJoinRevives.Remove(actorNumber) && MenuFeatures.ReviveLateJoinPlayers && PhotonNetwork.InRoom)
            {
                Plugin.Log?.LogInfo($"[More Scouts] Late join revive for {GetPlayerLabel(actorNumber)} was canceled — no alive revive target with safe ground was found in time.");
            }
        }

        /// <summary>
        /// Returns true when the actor needs nothing more (already completed, found alive, or
        /// revived) and false when the caller should try again later.
        /// </summary>
        private static bool TryReviveLateJoinCharacter(Character character, int actorNumber)
        {
            if (!MenuFeatures.ReviveLateJoinPlayers || !HostAuthority.IsLocalMaster()) return false;
            if (!character || !IsFullyJoinedCharacter(character, actorNumber)) return false;
            // Another path already completed this actor, so report success without sending a
            // second revive.
            if (CompletedLateJoinRevives.Contains(actorNumber)) return true;

            // Never send a revive message (or run any target raycasts) on a living
            // player — verify death first and, if alive, simply finish.
            if (!IsDead(character))
            {
                MarkLateJoinReviveComplete(actorNumber);
                return true;
            }

            // The revive RPC is sent on the character's own PhotonView, found on itself, a parent
            // or a child.
            PhotonView view = GetPhotonView(character);
            if (!view) return false;
            if (!TryResolveLateJoinRevivePosition(character, out Vector3 position)) return false;

            try
            {
                // Sent to all clients with the resolved position; the two further arguments are
                // passed as false and -1.
                view.RPC("RPCA_ReviveAtPosition", RpcTarget.All, position, false, -1);
                MarkLateJoinReviveComplete(actorNumber);
                NotificationSystem.Push("Late Join Revive", $"Revived {GetPlayerLabel(actorNumber)} at {FormatReviveTargetMode(LateJoinReviveAt)}.", NotificationKind.Success);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[More Scouts] Late join revive failed: {ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Moves the actor from pending to completed; the pending removal ends its polling loop on
        /// the next check.
        /// </summary>
        private static void MarkLateJoinReviveComplete(int actorNumber)
        {
            PendingLateJoinRevives.Remove(actorNumber);
            CompletedLateJoinRevives.Add(actorNumber);
        }

        /// <summary>
        /// Picks a living anchor player by the configured mode, then finds ground beside it, or
        /// under it if that fails, within 12 m of the anchor.
        /// </summary>
        private static bool TryResolveLateJoinRevivePosition(Character target, out Vector3 position)
        {
            position = default;
            // The mode-specific finders already return only valid anchors; the check below also
            // covers any other result.
            Character anchor = LateJoinReviveAt switch
            {
                LateJoinReviveTargetMode.LowestPlayer => FindExtremePlayer(target, highest: false),
                LateJoinReviveTargetMode.HighestPlayer => FindExtremePlayer(target, highest: true),
                LateJoinReviveTargetMode.RandomPlayer => FindRandomPlayer(target),
                _ => FindHostCharacter(target)
            };

            if (!IsReviveAnchorCandidate(anchor, target)) anchor = null;
            // Fallback order: chosen mode, then the host unless that was already the mode, then
            // any random living player; with no living player the revive is postponed.
            if (!anchor && LateJoinReviveAt != LateJoinReviveTargetMode.HostPlayer) anchor = FindHostCharacter(target);
            if (!anchor) anchor = FindRandomPlayer(target);
            if (!anchor) return false;

            // Example: anchor center at y=100; the side probe starts at y=102 and reaches down to
            // y=92, and a ground hit at y=99.9 gives a revive point at y=100.2, well inside 12 m.
            Vector3 center = GetCharacterBasePosition(anchor);
            if (!IsFinite(center)) return false;

            // The anchor's right axis sets the side offset; a NaN or near-zero axis falls back to
            // world right.
            Vector3 lateral = anchor.transform.right;
            if (!IsFinite(lateral) || lateral.sqrMagnitude < 0.01f) lateral = Vector3.right;

            // Prefer an adjacent ground point so the revived player does not drop onto the anchor.
            Vector3 sideOrigin = center + lateral.normalized * LateJoinAnchorSideOffset + Vector3.up * LateJoinGroundProbeUp;
            if (!TryFindGroundBelow(sideOrigin, LateJoinGroundProbeDown, out Vector3 ground))
            {
                // Fall back to standing ground directly under the anchor (e.g. tight spaces).
                if (!TryFindGroundBelow(center + Vector3.up * LateJoinGroundProbeUp, LateJoinGroundProbeDown, out ground)) return false;
            }

            // Lifts the point slightly off the ground hit so the revived character does not start
            // inside the collider.
            position = ground + Vector3.up * LateJoinGroundClearance;
            if (!IsFinite(position)) return false;

            // Never accept ground that is absurdly far from the chosen anchor.
            return Vector3.Distance(position, center) <= LateJoinMaxAnchorDistance;
        }

        /// <summary>
        /// A valid anchor is a living, real player other than the one being revived.
        /// </summary>
        private static bool IsReviveAnchorCandidate(Character character, Character target)
        {
            if (!character || character == target) return false;
            if (!VisualPlayerText.IsRealPlayer(character)) return false;
            return !IsDead(character);
        }

        /// <summary>
        /// Display text for the notification shown after a revive.
        /// </summary>
        internal static string FormatReviveTargetMode(LateJoinReviveTargetMode mode)
        {
            return mode switch
            {
                LateJoinReviveTargetMode.LowestPlayer => "Lowest Player",
                LateJoinReviveTargetMode.HighestPlayer => "Highest Player",
                LateJoinReviveTargetMode.RandomPlayer => "Random Player",
                _ => "Host"
            };
        }

        /// <summary>
        /// Forces an immediate apply so the room and lobby cap follow the new setting without
        /// waiting for the interval.
        /// </summary>
        public static void SetMaxScouts(int value)
        {
            MaxScouts = Mathf.Clamp(value, MinMaxScouts, HardMaxScouts);
            ApplyCurrentRoomLimit(force: true);
        }

        /// <summary>
        /// True once a scout count has been locked in for food planning.
        /// </summary>
        public static bool HasCapturedExpeditionScoutCount => _expeditionScoutCount > 0;

        /// <summary>
        /// MaxScouts clamped to 1–30 even if the field was set directly.
        /// </summary>
        public static int ClampedMaxScouts => Mathf.Clamp(MaxScouts, MinMaxScouts, HardMaxScouts);

        /// <summary>
        /// Enabling registers the watcher and applies the limit and food at once; disabling only
        /// clears the limit cache and does not restore the room cap.
        /// </summary>
        public static void SetEnabled(bool enabled)
        {
            MenuFeatures.MoreScouts = enabled;
            if (enabled)
            {
                EnsureRoomWatcher();
                RequestCampfireFoodRefresh();
                ApplyCurrentRoomLimit(force: true);
                TryServeCurrentBiomeCampfire();
            }
            else
            {
                // Clearing the cache makes the next apply after re-enabling push the limits again.
                ResetRoomLimitCache();
                DestroyRoomWatcherIfUnused();
            }
        }

        private static void ResetRoomLimitCache()
        {
            _lastAppliedRoomLimit = -1;
            _lastAppliedSteamLobbyLimit = -1;
            _nextRoomLimitApplyAt = 0f;
        }

        /// <summary>
        /// Keeps the Photon room's MaxPlayers and the Steam lobby member limit at the configured
        /// cap, then runs a campfire food refresh.
        /// </summary>
        public static void ApplyCurrentRoomLimit(bool force = false)
        {
            if (!MenuFeatures.MoreScouts)
            {
                ResetRoomLimitCache();
                return;
            }
            // Only the master client in a room can change room properties.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            if (!force && Time.unscaledTime < _nextRoomLimitApplyAt) return;
            _nextRoomLimitApplyAt = Time.unscaledTime + RoomLimitApplyInterval;
            // The target never drops below the current player count; example: cap 20 with 25
            // players present gives a target of 25, still bounded to 30.
            int currentPlayers = Mathf.Max(PhotonNetwork.CurrentRoom.PlayerCount, 1);
            int target = Mathf.Clamp(Mathf.Max(ClampedMaxScouts, currentPlayers), MinMaxScouts, HardMaxScouts);
            bool steamLimitNeedsApply = _lastAppliedSteamLobbyLimit != target;
            // When nothing changed, the throttled food refresh still runs before returning.
            if (!force && _lastAppliedRoomLimit == target && !steamLimitNeedsApply && PhotonNetwork.CurrentRoom.MaxPlayers == target)
            {
                RefreshCampfireFoodIfNeeded();
                return;
            }

            // Only writes MaxPlayers when it differs, avoiding a redundant room property update.
            if (PhotonNetwork.CurrentRoom.MaxPlayers != target)
                PhotonNetwork.CurrentRoom.MaxPlayers = target;
            ApplySteamLobbyMemberLimit(target);

            _lastAppliedRoomLimit = target;
            RefreshCampfireFoodIfNeeded();
        }

        /// <summary>
        /// The cached value is updated only when the lobby call reports success, so a failed
        /// attempt is retried on the next apply.
        /// </summary>
        private static void ApplySteamLobbyMemberLimit(int limit)
        {
            if (_lastAppliedSteamLobbyLimit == limit) return;
            if (SteamPlayerActions.SetCurrentLobbyMemberLimit(limit)) _lastAppliedSteamLobbyLimit = limit;
        }

        /// <summary>
        /// Locks the scout count for the new expedition and clears campfire tracking, so food
        /// planning restarts with bundle counts at zero.
        /// </summary>
        public static void CaptureExpeditionScoutCount()
        {
            _expeditionScoutCount = Mathf.Clamp(GetCurrentScoutCount(), MinMaxScouts, HardMaxScouts);
            ClearCampfireFoodTracking();
        }

        /// <summary>
        /// Zero marks the count as not captured; the next food request captures it again lazily.
        /// </summary>
        public static void ClearExpeditionScoutCount()
        {
            _expeditionScoutCount = 0;
            ClearCampfireFoodTracking();
        }

        /// <summary>
        /// Resets both expedition food state and late-join revive state together.
        /// </summary>
        public static void ResetRoomTracking()
        {
            ClearExpeditionScoutCount();
            ResetLateJoinReviveTracking();
        }

        private static void NotifyPlayerJoined(Player player)
        {
            QueueLateJoinRevive(player);
        }

        private static void NotifyPlayerLeft(Player player)
        {
            RemoveLateJoinRevive(player);
        }

        /// <summary>
        /// When this client becomes master, it takes over serving food at the current campfire.
        /// </summary>
        private static void NotifyMasterClientSwitched(Player player)
        {
            if (!MenuFeatures.MoreScouts || player == null || !player.IsLocal) return;
            TryServeCurrentBiomeCampfire();
        }

        /// <summary>
        /// Counts scouts from the Photon room if in one, then from PlayerList, then by counting
        /// non-bot characters; the result is always 1–30.
        /// </summary>
        public static int GetCurrentScoutCount()
        {
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                    return Mathf.Clamp(PhotonNetwork.CurrentRoom.PlayerCount, 1, HardMaxScouts);

                // Reached when not in a room; exceptions in either lookup fall through to the
                // character count.
                if (PhotonNetwork.PlayerList != null && PhotonNetwork.PlayerList.Length > 0)
                    return Mathf.Clamp(PhotonNetwork.PlayerList.Length, 1, HardMaxScouts);
            }
            catch { }

            // Last resort: count non-bot characters, with a floor of one so solo play still counts
            // a scout.
            int playerCount = 0;
            try
            {
                if (Character.AllCharacters != null)
                    playerCount += Character.AllCharacters.Count(character => character && !character.isBot);
            }
            catch { }

            return Mathf.Clamp(Mathf.Max(playerCount, 1), 1, HardMaxScouts);
        }

        /// <summary>
        /// Reports the room's actual cap when in a room, otherwise the value this feature would
        /// apply, or four when the feature is off.
        /// </summary>
        public static int GetCurrentRoomMax()
        {
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MaxPlayers > 0)
                    return PhotonNetwork.CurrentRoom.MaxPlayers;
            }
            catch { }

            return MenuFeatures.MoreScouts ? ClampedMaxScouts : VanillaMaxScouts;
        }

        /// <summary>
        /// Creates the watcher once; hidden and kept across scene loads so room callbacks and
        /// revive coroutines survive level changes.
        /// </summary>
        private static MoreScoutsRoomWatcher EnsureRoomWatcher()
        {
            if (_roomWatcher) return _roomWatcher;
            GameObject watcher = new GameObject("TelvaRen_MoreScoutsRoomWatcher");
            watcher.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(watcher);
            _roomWatcher = watcher.AddComponent<MoreScoutsRoomWatcher>();
            return _roomWatcher;
        }

        /// <summary>
        /// The watcher serves both features, so it is destroyed only when both are off.
        /// </summary>
        private static void DestroyRoomWatcherIfUnused()
        {
            if (MenuFeatures.MoreScouts || MenuFeatures.ReviveLateJoinPlayers) return;
            if (_roomWatcher) UnityEngine.Object.Destroy(_roomWatcher.gameObject);
            _roomWatcher = null;
        }

        /// <summary>
        /// Finds the nearest non-character surface straight below the origin within maxDistance,
        /// ignoring triggers on every layer.
        /// </summary>
        private static bool TryFindGroundBelow(Vector3 origin, float maxDistance, out Vector3 ground)
        {
            ground = default;
            if (!IsFinite(origin)) return false;
            // RaycastAll does not sort hits, so the loop below keeps the closest one.
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, maxDistance, ~0, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            bool found = false;
            foreach (RaycastHit hit in hits)
            {
                if (hit.distance >= nearest || !hit.collider) continue;
                // Colliders belonging to a character are skipped so a player's body is not
                // mistaken for ground.
                if (hit.collider.GetComponentInParent<Character>()) continue;
                nearest = hit.distance;
                ground = hit.point;
                found = true;
            }
            return found && IsFinite(ground);
        }

        /// <summary>
        /// Prefers the master client's character; if it is not a valid anchor, uses the local
        /// character instead.
        /// </summary>
        private static Character FindHostCharacter(Character target)
        {
            int masterActor = HostAuthority.ResolveMasterActorNumber();
            if (masterActor > 0 && TryFindCharacterForActor(masterActor, out Character host) && IsReviveAnchorCandidate(host, target))
                return host;
            Character local = Character.localCharacter;
            return IsReviveAnchorCandidate(local, target) ? local : null;
        }

        /// <summary>
        /// Returns the living anchor with the lowest or highest world Y; on a tie the first one
        /// found is kept.
        /// </summary>
        private static Character FindExtremePlayer(Character target, bool highest)
        {
            Character best = null;
            float bestY = highest ? float.MinValue : float.MaxValue;
            foreach (Character character in GameActions.GetCharacters())
            {
                if (!IsReviveAnchorCandidate(character, target)) continue;
                float y = character.transform.position.y;
                if (highest ? y <= bestY : y >= bestY) continue;
                bestY = y;
                best = character;
            }
            return best;
        }

        /// <summary>
        /// Picks uniformly among all valid anchors, or returns null when there are none.
        /// </summary>
        private static Character FindRandomPlayer(Character target)
        {
            List<Character> candidates = new List<Character>();
            foreach (Character character in GameActions.GetCharacters())
            {
                if (IsReviveAnchorCandidate(character, target)) candidates.Add(character);
            }
            return candidates.Count > 0 ? candidates[UnityEngine.Random.Range(0, candidates.Count)] : null;
        }

        /// <summary>
        /// Tries the player handler's lookup first and falls back to scanning all characters for a
        /// matching actor number.
        /// </summary>
        private static bool TryFindCharacterForActor(int actorNumber, out Character character)
        {
            character = null;
            if (actorNumber <= 0) return false;

            try
            {
                // An exception here is treated as a miss, and the scan below runs instead.
                if (PlayerHandler.TryGetCharacter(actorNumber, out character) && character) return true;
            }
            catch { character = null; }

            foreach (Character candidate in GameActions.GetCharacters())
            {
                if (!candidate) continue;
                if (GetActorNumber(candidate) != actorNumber) continue;
                character = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A character counts as fully joined when it has data, belongs to the expected actor, is
        /// active in the hierarchy, and has a stable player registration.
        /// </summary>
        private static bool IsFullyJoinedCharacter(Character character, int actorNumber)
        {
            if (!character || !character.gameObject || !character.data) return false;
            if (actorNumber > 0 && GetActorNumber(character) != actorNumber) return false;
            if (!character.gameObject.activeInHierarchy) return false;

            return HasStablePlayerRegistration(character, actorNumber);
        }

        /// <summary>
        /// Registration checks in order: the character's own flag, the handler's character for this
        /// actor, the handler's player object's character, and finally whether it is not
        /// player-controlled.
        /// </summary>
        private static bool HasStablePlayerRegistration(Character character, int actorNumber)
        {
            if (!character) return false;

            // An exception from the first check rejects the character outright instead of trying
            // the other checks.
            try { if (character.IsRegisteredToPlayer) return true; }
            catch { return false; }

            try
            {
                if (PlayerHandler.TryGetCharacter(actorNumber, out Character registered) && registered == character)
                    return true;
            }
            catch { }

            try
            {
                if (PlayerHandler.TryGetPlayer(actorNumber, out global::Player player) && player && player.character == character)
                    return true;
            }
            catch { }

            try { return !character.IsPlayerControlled; }
            catch { return false; }
        }

        /// <summary>
        /// Resolves the actor from the PhotonView's controller, then owner, then the raw actor
        /// numbers; -1 means unknown.
        /// </summary>
        private static int GetActorNumber(Character character)
        {
            PhotonView view = GetPhotonView(character);
            if (!view) return -1;

            try
            {
                Player controller = view.Controller ?? view.Owner;
                if (controller != null && controller.ActorNumber > 0) return controller.ActorNumber;
            }
            catch { }

            try { if (view.ControllerActorNr > 0) return view.ControllerActorNr; }
            catch { }
            try { if (view.OwnerActorNr > 0) return view.OwnerActorNr; }
            catch { }
            return -1;
        }

        /// <summary>
        /// Searches the component itself, then its parents, then its children.
        /// </summary>
        private static PhotonView GetPhotonView(Component component)
        {
            if (!component) return null;
            return component.GetComponent<PhotonView>() ??
                   component.GetComponentInParent<PhotonView>() ??
                   component.GetComponentInChildren<PhotonView>();
        }

        /// <summary>
        /// Uses the character's Center unless it is non-finite, zero or throws, otherwise the
        /// transform position.
        /// </summary>
        private static Vector3 GetCharacterBasePosition(Character character)
        {
            if (!character) return default;
            try
            {
                Vector3 center = character.Center;
                if (IsFinite(center) && center != Vector3.zero) return center;
            }
            catch { }
            return character.transform.position;
        }

        /// <summary>
        /// Any exception while reading the dead flag is treated as alive.
        /// </summary>
        private static bool IsDead(Character character)
        {
            try { return character && character.data && character.data.dead; }
            catch { return false; }
        }

        /// <summary>
        /// Rejects NaN and infinity on each axis; used before raycasts and before accepting a
        /// revive position.
        /// </summary>
        private static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                   !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// Label is "nickname #actor", or "player #actor" when no nickname is available.
        /// </summary>
        private static string GetPlayerLabel(int actorNumber)
        {
            try
            {
                Player player = PhotonNetwork.CurrentRoom?.GetPlayer(actorNumber);
                if (player != null && !string.IsNullOrWhiteSpace(player.NickName))
                    return $"{player.NickName} #{actorNumber.ToString(CultureInfo.InvariantCulture)}";
            }
            catch { }
            return $"player #{actorNumber.ToString(CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Per-campfire record of how many food bundles it holds and where to place them; anchors
        /// are spawner spots under the campfire, or the campfire itself if none are found.
        /// </summary>
        private sealed class CampfireFoodState
        {
            /// <summary>
            /// Ordered and free of duplicates; GetFoodPosition cycles through it by bundle index.
            /// </summary>
            private readonly List<Transform> _anchors = new List<Transform>();
            private Transform _center;

            /// <summary>
            /// Anchors are gathered at creation and again before every spawn batch.
            /// </summary>
            public CampfireFoodState(GameObject root)
            {
                Root = root;
                RefreshAnchors();
            }

            public GameObject Root { get; }
            public int SpawnedBundles { get; set; }
            public bool SkipMallows { get; set; }

            /// <summary>
            /// False once the campfire object has been destroyed; such states are pruned during
            /// refresh.
            /// </summary>
            public bool IsAlive => Root && Root.transform;

            /// <summary>
            /// Rebuilds the anchor list: the center is a child Campfire component or the root, and
            /// anchors come from every non-Luggage spawner's spots, weighted spots and own
            /// transform.
            /// </summary>
            public void RefreshAnchors()
            {
                _anchors.Clear();
                _center = null;
                if (!IsAlive) return;

                Campfire campfire = Root.GetComponentInChildren<Campfire>(true);
                // The search includes inactive children.
                _center = campfire ? campfire.transform : Root.transform;

                foreach (ISpawner spawner in Root.GetComponentsInChildren<ISpawner>())
                {
                    // Luggage spawners are excluded as placement anchors.
                    if (spawner is Luggage) continue;
                    if (spawner is Spawner concrete) AddAnchors(concrete.spawnSpots);
                    if (spawner is Spawner weighted && weighted.weightedSpawnSpots != null)
                    {
                        foreach (Spawner.WeightedSpawnPointEntry entry in weighted.weightedSpawnSpots)
                            AddAnchors(entry?.spawnSpots);
                    }
                    // The spawner's own transform is also an anchor, even when it lists spots.
                    if (spawner is Component component) AddAnchor(component.transform);
                }

                // With no spawners, food is arranged around the campfire center.
                if (_anchors.Count == 0) AddAnchor(_center);
            }

            private void AddAnchors(List<Transform> spots)
            {
                if (spots == null) return;
                foreach (Transform spot in spots) AddAnchor(spot);
            }

            /// <summary>
            /// Spreads bundles across anchors and in growing rings around each; the marshmallow and
            /// glizzy of a bundle sit on opposite sides of that point.
            /// </summary>
            public Vector3 GetFoodPosition(int bundle, bool glizzy)
            {
                if (_anchors.Count == 0) RefreshAnchors();

                int anchorCount = Mathf.Max(_anchors.Count, 1);
                // Example with 3 anchors: bundle 4 uses anchor 1 in ring 1, at radius 0.18 × √2 ≈
                // 0.25.
                int anchorIndex = Mathf.Abs(bundle) % anchorCount;
                Transform anchor = _anchors.Count > 0 ? _anchors[anchorIndex] : _center;
                Transform orientation = anchor ? anchor : Root.transform;
                Vector3 center = anchor ? anchor.position : _center ? _center.position : Root.transform.position;
                Vector3 anchorRight = GetHorizontalAxis(orientation.right, Vector3.right);
                Vector3 anchorForward = GetHorizontalAxis(orientation.forward, Vector3.forward);

                // Each full pass over the anchors starts a new ring, with radius growing with the
                // square root of the ring number so later bundles spread out more slowly.
                int ring = Mathf.Max(0, bundle / anchorCount);
                float radius = FoodBundleSpacing * Mathf.Sqrt(ring + 1);
                // Angle grows per bundle and is shifted per anchor, so bundles do not stack on one
                // line; bundle 0 at anchor 0 sits at angle 0, straight along the anchor's right
                // axis.
                float angle = (bundle * 137.50777f + anchorIndex * 41f) * Mathf.Deg2Rad;
                Vector3 ringOffset = anchorRight * (Mathf.Cos(angle) * radius) +
                                     anchorForward * (Mathf.Sin(angle) * radius);
                // Marshmallow at −0.14 and glizzy at +0.14 along the anchor's horizontal right
                // axis.
                Vector3 pairOffset = anchorRight * (glizzy ? FoodPairSpacing : -FoodPairSpacing);
                // Raised 0.22 above the anchor height.
                return center + ringOffset + pairOffset + Vector3.up * 0.22f;
            }

            private void AddAnchor(Transform anchor)
            {
                if (!anchor || _anchors.Contains(anchor)) return;
                _anchors.Add(anchor);
            }

            /// <summary>
            /// Flattens an axis onto the ground plane and normalizes it; if it is near-vertical or
            /// invalid, the flattened fallback is used instead.
            /// </summary>
            private static Vector3 GetHorizontalAxis(Vector3 axis, Vector3 fallback)
            {
                axis.y = 0f;
                if (IsFinite(axis) && axis.sqrMagnitude > 0.001f) return axis.normalized;
                fallback.y = 0f;
                return fallback.normalized;
            }
        }

        /// <summary>
        /// Spawns a room-owned item with a random yaw and freezes it in place; returns false on a
        /// null result or an exception, which is logged.
        /// </summary>
        private static bool SpawnNetworkItem(string prefabName, Vector3 position)
        {
            try
            {
                Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                GameObject spawned = PhotonNetwork.InstantiateItemRoom(prefabName, position, rotation);
                if (!spawned) return false;

                Item item = spawned.GetComponent<Item>();
                // Kinematic at the spawn pose so the food stays where it was placed.
                if (item) item.SetKinematicNetworked(true, position, rotation);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[More Scouts] Failed to spawn {prefabName}: {ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Hidden component that forwards Photon room callbacks to the static runtime and hosts one
        /// revive coroutine per watched actor.
        /// </summary>
        private sealed class MoreScoutsRoomWatcher : MonoBehaviour, IInRoomCallbacks
        {
            /// <summary>
            /// Actors with a running watch coroutine; used to drop duplicate Watch calls.
            /// </summary>
            private readonly HashSet<int> _watching = new HashSet<int>();

            /// <summary>
            /// Registers for Photon callbacks only while enabled.
            /// </summary>
            private void OnEnable() => PhotonNetwork.AddCallbackTarget(this);

            private void OnDisable()
            {
                PhotonNetwork.RemoveCallbackTarget(this);
                _watching.Clear();
            }

            public void OnPlayerEnteredRoom(Player newPlayer) => NotifyPlayerJoined(newPlayer);
            public void OnPlayerLeftRoom(Player otherPlayer) => NotifyPlayerLeft(otherPlayer);
            public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
            public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
            public void OnMasterClientSwitched(Player newMasterClient) => NotifyMasterClientSwitched(newMasterClient);

            public void Watch(int actorNumber)
            {
                // HashSet.Add returns false for an actor already watched, so each actor gets at
                // most one coroutine at a time.
                if (actorNumber <= 0 || !_watching.Add(actorNumber)) return;
                StartCoroutine(WatchRoutine(actorNumber));
            }

            private IEnumerator WatchRoutine(int actorNumber)
            {
                // Runs the revive wait as a nested coroutine, then frees the actor so a later
                // Watch can start a new one.
                yield return WaitForLateJoinCharacter(actorNumber);
                _watching.Remove(actorNumber);
            }
        }
    }
}
