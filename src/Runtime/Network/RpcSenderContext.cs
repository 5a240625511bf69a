/*
 * Tracks which remote Photon actor sent each incoming RPC so guards and logs can authorize,
 * rate-limit and record it. Event scopes and direct PUN execution scopes sit on two stacks of
 * pooled attribution objects. A direct scope takes its sender from the supplied Player, from an
 * enclosing event scope holding the same Hashtable, from one unambiguous recent correlation, or
 * else from a guess used only for logging. Before a direct scope opens, the target view's
 * components are checked by reflection against a built-in table of expected RPC signatures, with
 * verdicts cached per view and per declaring type. Ring buffers hold recent records, correlations
 * and payload fingerprints, and each actor gets a rate window; room changes clear this state, and
 * each push must be paired with its pop or complete call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TelvaRen.Runtime.Network
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// All state lives in static fields and no member takes a lock, so every call has to come from
    /// one thread in Photon's dispatch order.
    /// </summary>
    internal static class RpcSenderContext
    {
        // The runtime does not fan out synchronously. This depth is a defensive
        // guard against unforeseen re-entry, not a behavioral limit.
        private const int MaxScopeDepth = 24;
        /// <summary>
        /// Slot count of the Recent ring; half of it, 64, also caps how many attribution objects
        /// the pool keeps.
        /// </summary>
        private const int RecentCapacity = 128;
        /// <summary>
        /// Slot count of the correlation ring; once it is full, each new event overwrites the
        /// oldest slot.
        /// </summary>
        private const int CorrelationCapacity = 64;
        /// <summary>
        /// Slot count of the duplicate-fingerprint ring, which is also overwritten oldest-first.
        /// </summary>
        private const int FingerprintCapacity = 64;
        /// <summary>
        /// Cap on actors with rate stats; a new actor arriving at the cap first evicts the least
        /// recently active one. FormatForLog also uses it as the truncation length for free-text
        /// fields.
        /// </summary>
        private const int MaxSenderStats = 96;
        /// <summary>
        /// Cap on type-level signature verdicts; only compatible entries can be evicted to make
        /// room.
        /// </summary>
        private const int MaxComponentSignatureCache = 128;
        /// <summary>
        /// Cap on per-view verdicts; a dead view entry is evicted first, otherwise the least
        /// recently used one.
        /// </summary>
        private const int MaxViewSignatureCache = 128;
        /// <summary>
        /// Caps both the disabled-hook map and each set of keys already warned about, so repeated
        /// mismatches cannot grow memory or flood the log.
        /// </summary>
        private const int MaxIncompatibilityLogs = 128;
        /// <summary>
        /// Every baseline schema is stamped with this assembly name, so only types loaded from that
        /// assembly can produce a matching component key.
        /// </summary>
        private const string PeakGameAssemblyName = "Assembly-CSharp";
        /// <summary>
        /// Length in seconds of one per-actor rate window; SenderStats restarts its count once more
        /// than this has passed since the window opened.
        /// </summary>
        private const float SenderRateWindowSeconds = 2f;
        /// <summary>
        /// Maximum age of an event correlation that can still name the sender of a direct RPC that
        /// arrived without a Player.
        /// </summary>
        private const float CorrelationWindowSeconds = 0.75f;
        /// <summary>
        /// Maximum age of a payload fingerprint that can still match a repeat; each match refreshes
        /// that age.
        /// </summary>
        private const float DuplicateWindowSeconds = 2f;

        /// <summary>
        /// Role bits a guard can require. SenderIsAllowed passes when the sender's actual roles
        /// share at least one bit with the required set, so combined flags mean "any of".
        /// </summary>
        [Flags]
        public enum AllowedRoles
        {
            None = 0,
            // Canonical aliases for the serialized PhotonView.OwnerActorNr.
            CurrentOwner = 1 << 0,
            ViewOwner = CurrentOwner,
            Controller = 1 << 1,
            Creator = 1 << 2,
            Target = 1 << 3,
            Master = 1 << 4,
            Host = 1 << 5,
            SessionInitiator = 1 << 6,
            Self = 1 << 7
        }

        /// <summary>
        /// One audited expected signature from the baseline table: the declaring type, the method,
        /// whether a trailing PhotonMessageInfo is declared, and the normalized full names of the
        /// parameters sent over the network.
        /// </summary>
        private sealed class RpcSignatureSchema
        {
            public RpcSignatureSchema(
                string methodName,
                string declaringTypeName,
                bool hasPhotonMessageInfo,
                params string[] networkParameterTypes)
            {
                MethodName = methodName;
                DeclaringAssemblyName = PeakGameAssemblyName;
                DeclaringTypeName = declaringTypeName;
                HasPhotonMessageInfo = hasPhotonMessageInfo;
                // A schema with no network parameters gets an empty array, so NetworkTypesMatch
                // compares lengths instead of meeting null.
                NetworkParameterTypes = networkParameterTypes ?? Array.Empty<string>();
            }

            public string MethodName { get; }
            public string DeclaringAssemblyName { get; }
            public string DeclaringTypeName { get; }
            public bool HasPhotonMessageInfo { get; }
            public string[] NetworkParameterTypes { get; }
        }

        /// <summary>
        /// Signature read by reflection from a live [PunRPC] method, in the same normalized shape
        /// as a schema so the two can be compared directly.
        /// </summary>
        private readonly struct RuntimeRpcSignature
        {
            public RuntimeRpcSignature(string[] networkParameterTypes, bool hasPhotonMessageInfo)
            {
                NetworkParameterTypes = networkParameterTypes ?? Array.Empty<string>();
                HasPhotonMessageInfo = hasPhotonMessageInfo;
            }

            public string[] NetworkParameterTypes { get; }
            public bool HasPhotonMessageInfo { get; }
        }

        /// <summary>
        /// Identifies one RPC method on one declaring type in one assembly. It keys the
        /// expected-signature table, the per-type cache and the disabled-hook map, and it turns
        /// null parts into empty strings so equality and hashing never meet null.
        /// </summary>
        private readonly struct ComponentRpcKey : IEquatable<ComponentRpcKey>
        {
            public ComponentRpcKey(string declaringAssemblyName, string declaringTypeName, string methodName)
            {
                DeclaringAssemblyName = declaringAssemblyName ?? string.Empty;
                DeclaringTypeName = declaringTypeName ?? string.Empty;
                MethodName = methodName ?? string.Empty;
            }

            public string DeclaringAssemblyName { get; }
            public string DeclaringTypeName { get; }
            public string MethodName { get; }

            public bool Equals(ComponentRpcKey other)
            {
                // Ordinal comparison keeps keys exact and independent of culture, in line with the
                // ordinal comparer used for method names elsewhere.
                return string.Equals(DeclaringAssemblyName, other.DeclaringAssemblyName, StringComparison.Ordinal) &&
                       string.Equals(DeclaringTypeName, other.DeclaringTypeName, StringComparison.Ordinal) &&
                       string.Equals(MethodName, other.MethodName, StringComparison.Ordinal);
            }

            public override bool Equals(object obj) => obj is ComponentRpcKey other && Equals(other);

            public override int GetHashCode()
            {
                unchecked
                {
                    // The three ordinal hashes are combined with the multiplier 397; unchecked
                    // lets the multiplication wrap around instead of throwing on overflow.
                    int hash = StringComparer.Ordinal.GetHashCode(DeclaringAssemblyName ?? string.Empty);
                    hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(DeclaringTypeName ?? string.Empty);
                    hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(MethodName ?? string.Empty);
                    return hash;
                }
            }
        }

        /// <summary>
        /// Identifies one method on one live view by combining the network ViewID with Unity's
        /// instance ID. A view destroyed and re-created under the same ViewID therefore misses the
        /// old entry.
        /// </summary>
        private readonly struct ViewRpcKey : IEquatable<ViewRpcKey>
        {
            public ViewRpcKey(int viewId, int instanceId, string methodName)
            {
                ViewId = viewId;
                InstanceId = instanceId;
                MethodName = methodName ?? string.Empty;
            }

            /// <summary>
            /// These members are private because the key is only compared and hashed, never read
            /// back.
            /// </summary>
            private int ViewId { get; }
            private int InstanceId { get; }
            private string MethodName { get; }

            public bool Equals(ViewRpcKey other)
            {
                return ViewId == other.ViewId &&
                       InstanceId == other.InstanceId &&
                       string.Equals(MethodName, other.MethodName, StringComparison.Ordinal);
            }

            public override bool Equals(object obj) => obj is ViewRpcKey other && Equals(other);

            public override int GetHashCode()
            {
                unchecked
                {
                    // The view and instance numbers feed the hash directly; only the method name
                    // needs a string hash.
                    int hash = ViewId;
                    hash = (hash * 397) ^ InstanceId;
                    hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(MethodName ?? string.Empty);
                    return hash;
                }
            }
        }

        /// <summary>
        /// Cached reflection verdict for one declaring type and method. LastActivity decides which
        /// compatible entry is evicted when the cache is full.
        /// </summary>
        private sealed class ComponentSignatureState
        {
            public bool Compatible;
            public string Detail;
            public float LastActivity;
        }

        /// <summary>
        /// Cached verdict for one view and method. The weak reference lets a lookup confirm the
        /// entry still belongs to the same view object without keeping that object alive.
        /// </summary>
        private sealed class ViewSignatureState
        {
            public WeakReference ViewReference;
            public bool Compatible;
            public string Detail;
            public float LastActivity;
        }

        /// <summary>
        /// Counts one actor's RPCs inside a fixed window of SenderRateWindowSeconds that restarts
        /// after it expires.
        /// </summary>
        private sealed class SenderStats
        {
            public float LastActivity;
            private int _count;
            private float _windowStart;

            /// <summary>
            /// Example: the fields start at zero, so a first call at now=10 sees 10-0&gt;2, opens a
            /// window at 10 and returns 1. A call at 11 returns 2. A call at 12.5 sees 2.5&gt;2,
            /// reopens the window and returns 1.
            /// </summary>
            public int Note(float now)
            {
                LastActivity = now;
                if (now - _windowStart > SenderRateWindowSeconds)
                {
                    _windowStart = now;
                    _count = 0;
                }

                return ++_count;
            }

            /// <summary>
            /// Reports without changing anything; once the window has expired it reports 0, even
            /// though _count keeps its old value until the next Note.
            /// </summary>
            public int CountWithin(float now)
            {
                return now - _windowStart > SenderRateWindowSeconds ? 0 : _count;
            }
        }

        /// <summary>
        /// One remembered Photon event: its sender and the method, view and server timestamp it
        /// carried. A later direct RPC that matches all of these can inherit the sender.
        /// </summary>
        private struct CorrelationRecord
        {
            public int Actor;
            public string Method;
            public int ViewId;
            public int ServerTimestamp;
            public float ObservedAt;
        }

        /// <summary>
        /// Identity of a recently seen authoritative RPC, including a hash of its arguments.
        /// DuplicateCount says how many later copies have matched it.
        /// </summary>
        private struct RpcFingerprint
        {
            public int Actor;
            public string Method;
            public int ViewId;
            public int ServerTimestamp;
            public int PayloadHash;
            public int DuplicateCount;
            public float ObservedAt;
        }

        /// <summary>
        /// Flat copy of an attribution kept in the Recent ring, so the history stays intact after
        /// the pooled attribution object is reset and reused.
        /// </summary>
        internal struct RpcRecord
        {
            public float Time;
            public int ServerTimestamp;
            public int SenderActor;
            public string SenderName;
            public string Method;
            public int ViewId;
            // Serialized Photon PhotonView semantics. Do not collapse these into
            // a single effective/lease owner concept.
            public int OwnerActor;
            public int ControllerActor;
            public int CreatorActor;
            public int TargetActor;
            public int MasterActor;
            public int HostActor;
            public string TargetName;
            public string Validation;
            public RpcSenderConfidence Confidence;
            public RpcAttributionSource Source;
            public bool Blocked;
            public bool Duplicate;
        }

        /// <summary>
        /// Stack of direct PUN execution scopes, whose last entry is Current. Entries are pooled
        /// objects that are reset once popped.
        /// </summary>
        private static readonly List<RpcAttribution> ActiveRpcScopes = new List<RpcAttribution>(4);
        /// <summary>
        /// Stack of Photon event scopes. TryGetActiveEventSender searches it newest-first for the
        /// event that carried the Hashtable a direct scope received.
        /// </summary>
        private static readonly List<RpcAttribution> ActiveEventScopes = new List<RpcAttribution>(2);
        /// <summary>
        /// Reusable attribution objects; Rent pops from here and Return pushes back, keeping at
        /// most 64.
        /// </summary>
        private static readonly Stack<RpcAttribution> Pool = new Stack<RpcAttribution>(MaxScopeDepth);
        /// <summary>
        /// Ring of the newest records. _recentHead is the next slot to write, and _recentCount
        /// stops rising at the capacity.
        /// </summary>
        private static readonly RpcRecord[] Recent = new RpcRecord[RecentCapacity];
        private static int _recentHead;
        private static int _recentCount;
        /// <summary>
        /// Ring of recent event correlations, with its head and count handled like the Recent ring.
        /// </summary>
        private static readonly CorrelationRecord[] Correlations = new CorrelationRecord[CorrelationCapacity];
        private static int _correlationHead;
        private static int _correlationCount;
        /// <summary>
        /// Ring of recent payload fingerprints, with its head and count handled like the Recent
        /// ring.
        /// </summary>
        private static readonly RpcFingerprint[] Fingerprints = new RpcFingerprint[FingerprintCapacity];
        private static int _fingerprintHead;
        private static int _fingerprintCount;
        /// <summary>
        /// Rate windows keyed by actor number, bounded by MaxSenderStats.
        /// </summary>
        private static readonly Dictionary<int, SenderStats> SenderStatsByActor = new Dictionary<int, SenderStats>();
        /// <summary>
        /// Type-level verdicts that do not depend on any view; a room change leaves them in place
        /// because only the per-view cache is cleared there.
        /// </summary>
        private static readonly Dictionary<ComponentRpcKey, ComponentSignatureState> ComponentSignatureCache =
            new Dictionary<ComponentRpcKey, ComponentSignatureState>();
        /// <summary>
        /// Per-view verdicts, which are cleared on every room change.
        /// </summary>
        private static readonly Dictionary<ViewRpcKey, ViewSignatureState> ViewSignatureCache =
            new Dictionary<ViewRpcKey, ViewSignatureState>();
        /// <summary>
        /// Component keys whose live signature did not match. A key found here makes
        /// ValidateComponentSignature fail at once with the stored reason, without reflecting
        /// again.
        /// </summary>
        private static readonly Dictionary<ComponentRpcKey, string> DisabledComponentHooks =
            new Dictionary<ComponentRpcKey, string>();
        /// <summary>
        /// Component keys already warned about, so each incompatibility is logged once.
        /// </summary>
        private static readonly HashSet<ComponentRpcKey> LoggedIncompatibilities = new HashSet<ComponentRpcKey>();
        /// <summary>
        /// Method names already warned about as unresolved, so each is logged once.
        /// </summary>
        private static readonly HashSet<string> LoggedUnresolvedMethods = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Reflected handle to PUN's static rpcShortcuts dictionary, looked up on first use.
        /// </summary>
        private static System.Reflection.FieldInfo _rpcShortcutsField;
        /// <summary>
        /// Inverse of rpcShortcuts, mapping shortcut number to method name. A source count of -1
        /// forces the first lookup to build it.
        /// </summary>
        private static Dictionary<int, string> _rpcShortcutLookup;
        private static int _rpcShortcutLookupSourceCount = -1;
        /// <summary>
        /// Actor recorded at room join as the host, or as the master if no host resolved. It is
        /// zero before that and after a room change.
        /// </summary>
        private static int _sessionInitiatorActor;

        /// <summary>
        /// Baseline table of expected RPC signatures. Some method names appear under several
        /// declaring types, for example RPCA_SetTarget, RPCA_SyncFog and TriggerHelicopter, and
        /// each becomes its own component key.
        /// </summary>
        private static readonly RpcSignatureSchema[] BaselineRpcSignatures = new[]
        {
            // The types below name PEAK's actual network parameter types, excluding Photon's
            // trailing PhotonMessageInfo.
            Schema("AttachBug", "Bugfix", false, "System.Int32"),
            Schema("BeginAirportLoadRPC", "GameOverHandler", false),
            Schema("BeginIslandLoadRPC", "AirportCheckInKiosk", false, "System.String", "System.Int32", "System.Byte[]"),
            Schema("CharacterDied", "CharacterCustomization", false),
            Schema("CharacterPassedOut", "CharacterCustomization", false),
            Schema("DestroyHeldItemRpc", "CharacterItems", false),
            Schema("Detach_Rpc", "Rope", false, "System.Single"),
            Schema("DisperseRPC", "BeeSwarm", false),
            Schema("DropItemFromSlotRPC", "CharacterItems", false, "System.Byte", "UnityEngine.Vector3"),
            Schema("DropItemRpc", "CharacterItems", false, "System.Single", "System.Byte", "UnityEngine.Vector3", "UnityEngine.Vector3", "UnityEngine.Quaternion", "ItemInstanceData", "System.Boolean"),
            Schema("EquipSlotRpc", "CharacterItems", false, "System.Int32", "System.Int32"),
            Schema("Extinguish_Rpc", "Campfire", false),
            Schema("Fall_Rpc", "BreakableBridge", false),
            Schema("ForceEveryPlayerDoneWithEndScreenRPC", "GameOverHandler", false),
            Schema("InstantiateAndGrabRPC", "GameUtils", false, "System.String", "Photon.Pun.PhotonView", "System.Int32"),
            Schema("JumpRpc", "CharacterMovement", false, "System.Boolean"),
            Schema("LoadAirportMaster", "GameOverHandler", false),
            Schema("LoadIslandMaster", "AirportCheckInKiosk", false, "System.Int32", "System.Byte[]"),
            Schema("MoraleBoost", "Character", false, "System.Single", "System.Int32"),
            Schema("OnPickupAccepted", "CharacterItems", false, "System.Byte"),
            Schema("RemoveThornRPC", "CharacterAfflictions", false, "System.Int32", "System.Boolean"),
            Schema("RequestPickup", "Item", false, "Photon.Pun.PhotonView"),
            Schema("RPC_ApplyStatusesFromFloatArray", "CharacterAfflictions", true, "System.Single[]"),
            Schema("RPC_DartImpact", "Action_RaycastDart", false, "System.Int32", "UnityEngine.Vector3", "UnityEngine.Vector3"),
            Schema("RPC_Explode", "Dynamite", false),
            Schema("RPC_GrowVine", "MagicBeanVine", true, "System.Single", "System.Single"),
            Schema("RPC_InitFog", "OrbFogHandler", true, "System.Int32", "System.Single", "System.Boolean", "System.Boolean"),
            Schema("RPC_InitHoldingItem", "CharacterItems", false, "Photon.Pun.PhotonView"),
            Schema("RPC_RequestStickFakeItemToPlayer", "FakeItemManager", false, "System.Int32", "System.Int32", "System.Int32", "UnityEngine.Vector3"),
            Schema("RPC_SetInventory", "Player", false, "System.Byte[]"),
            Schema("RPC_SpawnItemInHandMaster", "CharacterItems", false, "System.String"),
            Schema("RPC_SpawnResourceAtPosition", "GameUtils", false, "System.String", "UnityEngine.Vector3"),
            Schema("RPC_StickToCharacterRemote", "StickyItemComponent", false, "System.Int32", "System.Int32", "UnityEngine.Vector3"),
            Schema("RPC_SyncAscent", "GameUtils", false, "System.Int32"),
            Schema("RPC_SyncLava", "LavaRising", false, "System.Boolean", "System.Boolean", "System.Single", "System.Single"),
            Schema("RPC_SyncRunSettings", "GameUtils", false, "System.Byte[]"),
            Schema("RPC_WarpToSegment", "GameUtils", false, "System.Int32"),
            Schema("RPCA_AddForceAtPosition", "Character", false, "UnityEngine.Vector3", "UnityEngine.Vector3", "System.Single"),
            Schema("RPCA_AddForceToBodyPart", "Character", false, "BodypartType", "UnityEngine.Vector3", "UnityEngine.Vector3"),
            Schema("RPCA_Break", "ShittyPiton", false),
            Schema("RPCA_ClearJoint", "Character", false, "BodypartType"),
            Schema("RPCA_ClearStickData", "Character", false),
            Schema("RPCA_ClimbJump", "CharacterClimbing", true),
            Schema("RPCA_Die", "Character", true),
            Schema("RPCA_Fall", "Character", false, "System.Single", "System.Single"),
            Schema("RPCA_InitGhost", "PlayerGhost", false, "Photon.Pun.PhotonView", "Photon.Pun.PhotonView"),
            Schema("RPCA_PassOut", "Character", false),
            Schema("ReviveCharacter", "Character", false, "System.Boolean"),
            Schema("RPCA_ReviveAtPosition", "Character", false, "UnityEngine.Vector3", "System.Boolean", "System.Int32"),
            Schema("RPCA_SetCrouch", "CharacterMovement", false, "System.Boolean"),
            Schema("RPCA_SetDead", "Character", true),
            Schema("RPCA_SetTarget", "PlayerGhost", false, "Photon.Pun.PhotonView"),
            Schema("RPCA_SetTarget", "ScoutCannon", false, "System.Int32"),
            Schema("RPCA_SpawnEruption", "EruptionSpawner", false, "UnityEngine.Vector3"),
            Schema("RPCA_StartBreaking", "ShittyPiton", false),
            Schema("RPCA_Stick", "Character", false, "BodypartType", "UnityEngine.Vector3", "UnityEngine.Vector3", "CharacterAfflictions+STATUSTYPE", "System.Single"),
            Schema("RPCA_SyncFog", "Fog", false, "System.Single"),
            Schema("RPCA_SyncFog", "OrbFogHandler", false, "System.Single", "System.Boolean"),
            Schema("RPCA_TriggerBanana", "BananaPeel", false, "System.Int32"),
            Schema("RPCA_TriggerWithTarget", "TriggerRelay", false, "System.Int32", "System.Int32"),
            Schema("RPCA_UnPassOut", "Character", false),
            Schema("RPCA_Zombify", "Character", false),
            Schema("RPCAddItemToBackpack", "Backpack", false, "Photon.Pun.PhotonView", "System.Byte", "System.Byte"),
            Schema("RPCEndGame", "Character", false),
            Schema("RPCEndGame_ForceWin", "Character", false),
            Schema("RPCRemoveItemFromSlot", "Player", false, "System.Byte"),
            Schema("RPCSpawn", "Action_Spawn", false, "UnityEngine.Vector3", "UnityEngine.Quaternion"),
            Schema("SetBeesAngryRPC", "BeeSwarm", false, "System.Boolean"),
            Schema("ShakeBridge_Rpc", "BreakableBridge", false),
            Schema("ShakeRock", "ShakyIcicleIce", false),
            Schema("StartMovingRPC", "OrbFogHandler", false),
            Schema("StopClimbingRpc", "CharacterClimbing", true, "System.Single"),
            Schema("StopRopeClimbingRpc", "CharacterRopeHandling", false, "System.Boolean"),
            Schema("StopVineClimbingRpc", "CharacterVineClimbing", false, "System.Boolean"),
            Schema("SyncAfflictionsRPC", "CharacterAfflictions", false, "System.Byte[]", "System.Int32"),
            Schema("SyncInventoryRPC", "Player", false, "System.Byte[]", "System.Boolean"),
            Schema("SyncStatusesRPC", "CharacterAfflictions", false, "System.Byte[]"),
            Schema("TriggerHelicopter", "Dynamite", false),
            Schema("TriggerHelicopter", "Flare", false),
            Schema("WarpPlayerRPC", "Character", true, "UnityEngine.Vector3", "System.Boolean")
        };

        /// <summary>
        /// Maps each method name to all schemas with that name; it is used only to decide whether a
        /// method is known at all. Both maps must stay declared after BaselineRpcSignatures,
        /// because static initializers run in textual order.
        /// </summary>
        private static readonly Dictionary<string, RpcSignatureSchema[]> ExpectedSignaturesByMethod =
            BuildExpectedSignaturesByMethod();

        /// <summary>
        /// Maps assembly, declaring type and method to the schemas for that exact key; the builder
        /// still allows several schemas per key.
        /// </summary>
        private static readonly Dictionary<ComponentRpcKey, RpcSignatureSchema[]> ExpectedSignaturesByComponent =
            BuildExpectedSignaturesByComponent();

        /// <summary>
        /// Innermost open direct scope, or null when no direct RPC is executing.
        /// </summary>
        public static RpcAttribution Current => ActiveRpcScopes.Count > 0
            ? ActiveRpcScopes[ActiveRpcScopes.Count - 1]
            : null;

        public static bool IsMethodHookEnabled(string methodName)
        {
            return true;
        }

        /// <summary>
        /// Opens an event scope for an incoming Photon event whose CustomData is an RPC Hashtable,
        /// taking Photon's event Sender as the actor. Events from the local actor, or with no
        /// positive actor, get no scope and return null. A returned scope must later be passed to
        /// PopPhotonEventScope.
        /// </summary>
        internal static RpcAttribution PushPhotonEventScope(ExitGames.Client.Photon.EventData photonEvent)
        {
            if (!(photonEvent?.CustomData is ExitGames.Client.Photon.Hashtable rpcData))
            {
                return null;
            }

            int sender = photonEvent.Sender;
            if (!IsRemoteActor(sender))
            {
                return null;
            }

            // Rent resets the pooled object before its snapshot is filled.
            var attribution = Rent();
            PopulateRpcSnapshot(attribution, rpcData);
            // The Hashtable is kept by reference, so a nested direct scope given the same instance
            // can inherit this sender.
            attribution.RawRpcData = rpcData;
            attribution.SenderActor = sender;
            attribution.SenderPlayer = SafeGetPlayer(sender);
            attribution.SenderName = DescribeActor(sender, attribution.SenderPlayer);
            attribution.Source = RpcAttributionSource.PhotonEventActor;
            attribution.Confidence = RpcSenderConfidence.EventActor;

            // The depth check comes after the snapshot is built, so a refused object is handed
            // back to the pool.
            if (ActiveEventScopes.Count >= MaxScopeDepth)
            {
                Return(attribution);
                return null;
            }

            ActiveEventScopes.Add(attribution);
            // Each accepted event is also remembered by method, view and timestamp for exact
            // correlation later.
            RememberCorrelation(attribution);
            return attribution;
        }

        internal static void PopPhotonEventScope(RpcAttribution attribution)
        {
            // Event scopes are not written to Recent when popped; only direct scopes are recorded.
            PopScope(ActiveEventScopes, attribution, false);
        }

        /// <summary>
        /// Opens the scope in which PUN runs one RPC. The sender comes from the supplied Player,
        /// else an enclosing event scope holding the same Hashtable, else one unambiguous recent
        /// correlation, else the logging fallback. Returns null for a local sender, an incompatible
        /// target signature or a full stack; otherwise the caller must pair it with
        /// CompleteDirectScope.
        /// </summary>
        internal static RpcAttribution PushDirectScope(ExitGames.Client.Photon.Hashtable rpcData, Player sender)
        {
            if (rpcData == null)
            {
                return null;
            }

            var attribution = Rent();
            PopulateRpcSnapshot(attribution, rpcData);
            attribution.RawRpcData = rpcData;

            // SafeActor yields 0 for a null Player or one whose actor number cannot be read, and 0
            // sends the code to the inference paths below.
            int actor = SafeActor(sender);
            if (actor > 0)
            {
                // An RPC from the local actor gets no scope at all, rather than a scope naming the
                // local actor as sender.
                if (!IsRemoteActor(actor))
                {
                    Return(attribution);
                    return null;
                }

                attribution.SenderActor = actor;
                attribution.SenderPlayer = sender;
                attribution.SenderName = DescribeActor(actor, sender);
                attribution.Source = RpcAttributionSource.PunExecuteRpcSender;
                attribution.Confidence = RpcSenderConfidence.Direct;
                // PhotonMessageInfo is the timestamp used by the Photon event.
                attribution.MessageInfo = new PhotonMessageInfo(sender, attribution.ServerTimestamp, attribution.TargetView);
                // The PhotonMessageInfo is rebuilt from the snapshot's timestamp and target view,
                // and marked synthetic so logs can tell it apart from one received directly.
                attribution.HasMessageInfo = true;
                attribution.MessageInfoIsSynthetic = true;
            }
            else
            {
                // Without a Player, the enclosing event's actor is reused only when this direct
                // call received the very Hashtable that event carried.
                if (TryGetActiveEventSender(rpcData, out var eventScope))
                {
                    attribution.SenderActor = eventScope.SenderActor;
                    // The event scope may hold no Player if the actor could not be found when the
                    // event arrived, so the room is asked again here.
                    attribution.SenderPlayer = eventScope.SenderPlayer ?? SafeGetPlayer(eventScope.SenderActor);
                    attribution.SenderName = DescribeActor(attribution.SenderActor, attribution.SenderPlayer);
                    attribution.Source = RpcAttributionSource.PhotonEventActor;
                    attribution.Confidence = RpcSenderConfidence.EventActor;
                }
                else if (!TryApplyExactCorrelation(attribution))
                {
                    // Reached only when neither the event stack nor a single correlated actor
                    // names the sender.
                    ApplyLoggingFallback(attribution);
                }
            }

            // An incompatible target is written to Recent with that outcome and then released;
            // returning null means no scope is opened for this call.
            if (!CheckTargetSignatureCompatibility(attribution, out string signatureDetail))
            {
                RecordProtectionDecision(
                    attribution,
                    RpcValidationOutcome.Incompatible,
                    signatureDetail,
                    false);
                Return(attribution);
                return null;
            }

            // A depth refusal, unlike the incompatible branch, leaves no record in Recent.
            if (ActiveRpcScopes.Count >= MaxScopeDepth)
            {
                Return(attribution);
                return null;
            }

            // Rate counting and duplicate detection run only for attributions whose
            // HasAuthoritativeSender is true.
            if (attribution.HasAuthoritativeSender)
            {
                // Counting starts only after transport and object resolution succeed, and
                // only for a compatible target signature. Runtime vanilla traffic passes
                // through before it can affect these limits.
                NoteSenderActivity(attribution.SenderActor, attribution.MethodName, attribution.ObservedAt);
                // Example: if one actor sends the same method, view, timestamp and argument hash
                // three times within 2 s, the second copy is Duplicate with a rate exemption and
                // the third is Duplicate without one.
                attribution.Duplicate = IsDuplicate(attribution, out bool rateExempt);
                attribution.DuplicateRateExempt = rateExempt;
            }

            // The scope is pushed last, so Current only ever shows a scope that passed every check
            // above.
            ActiveRpcScopes.Add(attribution);
            return attribution;
        }

        /// <summary>
        /// Closes the given direct scope and records it, along with any deeper scopes still open
        /// above it.
        /// </summary>
        internal static void CompleteDirectScope(RpcAttribution attribution)
        {
            // This may be the nested PUN forwarding scope from an event, or the direct
            // scope that originated the RPC. Callers must not guess the list.
            PopScope(ActiveRpcScopes, attribution, true);
        }

        /// <summary>
        /// Pops every scope from the top down to and including the given one, so an inner scope
        /// that was never closed is cleared with its parent. A scope that is not in the list is
        /// ignored. Each popped object goes back to the pool, so callers must not use it
        /// afterwards.
        /// </summary>
        private static void PopScope(List<RpcAttribution> scopes, RpcAttribution attribution, bool record)
        {
            if (attribution == null || scopes.Count == 0)
            {
                return;
            }

            int index = scopes.LastIndexOf(attribution);
            if (index < 0)
            {
                return;
            }

            // Restore exactly to the caller's observed depth. A missing Postfix
            // must not leave a stale sender visible to a later RPC.
            for (int i = scopes.Count - 1; i >= index; i--)
            {
                var item = scopes[i];
                // When recording, scopes already written by RecordProtectionDecision are not
                // written a second time.
                if (record && !item.Recorded)
                {
                    PushRecent(item);
                }

                scopes.RemoveAt(i);
                Return(item);
            }
        }

        /// <summary>
        /// Overload that resolves the sender from an actor number alone.
        /// </summary>
        public static RpcAttribution Resolve(int senderActor, PhotonView view, string methodName)
        {
            return ResolveEventActor(senderActor, SafeGetPlayer(senderActor), view, methodName);
        }

        /// <summary>
        /// Attributes an RPC to an explicit event actor. If the current direct scope has the same
        /// sender, and the method matches or is empty, that scope is returned with only its target
        /// updated. Otherwise a new unpooled attribution is built and, when an actor is known,
        /// counted against that actor's rate.
        /// </summary>
        public static RpcAttribution ResolveEventActor(
            int senderActor,
            Player sender,
            PhotonView view,
            string methodName,
            int targetActor = 0,
            PhotonView targetView = null,
            int serverTimestamp = 0)
        {
            var active = Current;
            if (active != null && senderActor > 0 && active.SenderActor == senderActor)
            {
                if (string.IsNullOrEmpty(methodName) ||
                    string.Equals(active.MethodName, methodName, StringComparison.Ordinal))
                {
                    // Several logging Harmony instances patch the same RPC. They share this
                    // immutable event snapshot instead of independently decoding Photon data.
                    if (targetView || targetActor > 0)
                    {
                        SetTarget(active, targetView, targetActor);
                    }

                    return active;
                }
            }

            // Created with new rather than Rent, because this object is never added to a scope
            // list and so never returns to the pool.
            var attribution = new RpcAttribution();
            PopulateSnapshot(
                attribution,
                view,
                methodName,
                serverTimestamp);
            // An explicit target view takes precedence over the RPC's own view, and a caller-given
            // actor takes precedence over that view's owner.
            SetTarget(attribution, targetView ? targetView : view, targetActor);

            if (senderActor > 0)
            {
                attribution.SenderActor = senderActor;
                attribution.SenderPlayer = sender ?? SafeGetPlayer(senderActor);
                attribution.SenderName = DescribeActor(senderActor, attribution.SenderPlayer);
                attribution.Source = RpcAttributionSource.PhotonEventActor;
                attribution.Confidence = RpcSenderConfidence.EventActor;
                NoteSenderActivity(senderActor, attribution.MethodName, attribution.ObservedAt);
            }
            else
            {
                // With no actor, the sender is guessed for logging only.
                ApplyLoggingFallback(attribution);
            }

            return attribution;
        }

        public static RpcAttribution ResolvePhotonEvent(
            ExitGames.Client.Photon.EventData photonEvent,
            PhotonView view,
            string methodName,
            int targetActor = 0,
            PhotonView targetView = null)
        {
            // A null event gives sender 0 and timestamp 0, which leads to the logging fallback.
            int sender = photonEvent?.Sender ?? 0;
            return ResolveEventActor(
                sender,
                SafeGetPlayer(sender),
                view,
                methodName,
                targetActor,
                targetView,
                ReadEventTimestamp(photonEvent));
        }

        public static RpcAttribution ResolvePlayer(
            Player sender,
            PhotonView view,
            string methodName,
            int targetActor = 0,
            PhotonView targetView = null)
        {
            return ResolveEventActor(
                SafeActor(sender),
                sender,
                view,
                methodName,
                targetActor,
                targetView);
        }

        /// <summary>
        /// Prefers the player who is in the room now. If the actor cannot be found there, it
        /// returns the Player captured by the current scope for that same actor, or else null.
        /// </summary>
        public static Player ResolvePlayerOrFallback(int senderActor)
        {
            var player = SafeGetPlayer(senderActor);
            if (player != null)
            {
                return player;
            }

            var active = Current;
            return active != null && active.SenderActor == senderActor ? active.SenderPlayer : null;
        }

        /// <summary>
        /// Returns the Player's actor number when it is positive; otherwise the current scope's
        /// sender if that scope is authoritative, else 0.
        /// </summary>
        public static int ResolveAuthoritativeActor(Player sender)
        {
            int actor = SafeActor(sender);
            if (actor > 0)
            {
                return actor;
            }

            var active = Current;
            return active?.HasAuthoritativeSender == true ? active.SenderActor : 0;
        }

        public static bool CanEnforce(RpcAttribution attribution)
        {
            return attribution?.HasAuthoritativeSender == true;
        }

        /// <summary>
        /// Punishment needs more than enforcement: a resolved Player, a remote actor, and that
        /// actor still present in the room under the same actor number. A departed or local sender
        /// therefore fails.
        /// </summary>
        public static bool CanPunish(RpcAttribution attribution)
        {
            if (attribution?.HasAuthoritativeSender != true || attribution.SenderPlayer == null)
            {
                return false;
            }

            if (!IsRemoteActor(attribution.SenderActor))
            {
                return false;
            }

            var currentPlayer = SafeGetPlayer(attribution.SenderActor);
            return currentPlayer != null && currentPlayer.ActorNumber == attribution.SenderPlayer.ActorNumber;
        }

        /// <summary>
        /// A Player supplied by the caller must agree with the attributed actor whenever it has a
        /// positive actor number; a disagreement yields null rather than picking either one.
        /// </summary>
        public static Player ResolvePunishablePlayer(RpcAttribution attribution, Player suppliedSender)
        {
            if (!CanPunish(attribution))
            {
                return null;
            }

            int suppliedActor = SafeActor(suppliedSender);
            if (suppliedActor > 0 && suppliedActor != attribution.SenderActor)
            {
                return null;
            }

            var currentPlayer = SafeGetPlayer(attribution.SenderActor);
            return currentPlayer != null && currentPlayer.ActorNumber == attribution.SenderActor
                ? currentPlayer
                : null;
        }

        /// <summary>
        /// A live target view sets the target name and, if no actor is given, sets the target actor
        /// from the view's owner. A non-positive actor leaves the existing TargetActor unchanged.
        /// </summary>
        public static void SetTarget(RpcAttribution attribution, PhotonView targetView, int targetActor = 0)
        {
            if (attribution == null)
            {
                return;
            }

            // Unity's bool conversion treats a destroyed view as false, not just a null reference;
            // the same check is used for views throughout this class.
            if (targetView)
            {
                attribution.TargetView = targetView;
                attribution.TargetName = SafeObjectName(targetView);
                if (targetActor <= 0)
                {
                    targetActor = SafeOwnerActor(targetView);
                }
            }

            if (targetActor > 0)
            {
                attribution.TargetActor = targetActor;
            }
        }

        public static void SetValidation(
            RpcAttribution attribution,
            RpcValidationOutcome outcome,
            string validationResult,
            bool blocked = false)
        {
            if (attribution == null)
            {
                return;
            }

            attribution.ValidationOutcome = outcome;
            // Blank text is replaced: Denied becomes "blocked" and any other outcome its
            // lowercased name, so Incompatible becomes "incompatible". Non-blank text is trimmed.
            attribution.ValidationResult = string.IsNullOrWhiteSpace(validationResult) ?
                outcome == RpcValidationOutcome.Denied ? "blocked" : outcome.ToString().ToLowerInvariant() :
                validationResult.Trim();
            attribution.Blocked = blocked;
        }

        /// <summary>
        /// Sets the validation and writes the attribution to Recent at most once. An attribution
        /// still on the direct stack is not written here, because PopScope records it on close
        /// along with this validation.
        /// </summary>
        public static void RecordProtectionDecision(
            RpcAttribution attribution,
            RpcValidationOutcome outcome,
            string validationResult,
            bool blocked)
        {
            if (attribution == null)
            {
                return;
            }

            SetValidation(attribution, outcome, validationResult, blocked);
            if (ActiveRpcScopes.Contains(attribution) || attribution.Recorded)
            {
                return;
            }

            PushRecent(attribution);
            attribution.Recorded = true;
        }

        /// <summary>
        /// Returns every role the sender holds, measured against the authorization view if alive,
        /// else the attribution's target view, else the view found by its ViewId. A
        /// non-authoritative attribution gets None, so guessed senders earn no roles.
        /// </summary>
        public static AllowedRoles GetActualRoles(RpcAttribution attribution, PhotonView authorizationView = null)
        {
            if (attribution == null || !attribution.HasAuthoritativeSender)
            {
                return AllowedRoles.None;
            }

            int actor = attribution.SenderActor;
            PhotonView view = authorizationView
                ? authorizationView
                : attribution.TargetView;
            if (!view && attribution.ViewId != 0)
            {
                view = SafeFindView(attribution.ViewId);
            }

            var roles = AllowedRoles.None;
            if (SenderIsSelf(actor))
            {
                roles |= AllowedRoles.Self;
            }

            if (SenderIsMaster(actor))
            {
                roles |= AllowedRoles.Master;
            }

            // SafeHostActor falls back to the master actor when host resolution throws, so in that
            // case the master also matches Host.
            if (actor == SafeHostActor())
            {
                roles |= AllowedRoles.Host;
            }

            // The session initiator matches only after one was recorded at room join, because the
            // stored value is zero otherwise.
            if (actor == _sessionInitiatorActor && actor > 0)
            {
                roles |= AllowedRoles.SessionInitiator;
            }

            // Owner, controller and creator are read from the view at check time, not from the
            // snapshot taken when the scope opened.
            if (view && SafeOwnerActor(view) == actor)
            {
                roles |= AllowedRoles.CurrentOwner;
            }

            if (view && SafeControllerActor(view) == actor)
            {
                roles |= AllowedRoles.Controller;
            }

            if (view && SafeCreatorActor(view) == actor)
            {
                roles |= AllowedRoles.Creator;
            }

            // The target comes from the attribution itself, so a target actor set by a caller
            // counts even when there is no view.
            if (attribution.TargetActor > 0 && attribution.TargetActor == actor)
            {
                roles |= AllowedRoles.Target;
            }

            return roles;
        }

        public static bool SenderIsAllowed(RpcAttribution attribution, PhotonView view, AllowedRoles allowed)
        {
            return attribution?.HasAuthoritativeSender == true && (GetActualRoles(attribution, view) & allowed) != 0;
        }

        /// <summary>
        /// Unlike GetActualRoles, these helpers take a raw actor and do not require an
        /// authoritative attribution.
        /// </summary>
        public static bool SenderIsViewOwner(int actor, PhotonView view)
        {
            return actor > 0 && view && SafeOwnerActor(view) == actor;
        }

        public static bool SenderIsTarget(int actor, PhotonView targetView)
        {
            return actor > 0 && targetView && SafeOwnerActor(targetView) == actor;
        }

        public static bool SenderIsMaster(int actor)
        {
            return HostAuthority.IsMasterActor(actor);
        }

        public static bool SenderIsSelf(int actor)
        {
            // Any exception while reading the local player is treated as not self.
            try { return actor > 0 && PhotonNetwork.LocalPlayer?.ActorNumber == actor; }
            catch { return false; }
        }

        /// <summary>
        /// Formats the roles for logs by joining flag names with "+" in lower case, for example
        /// Master and Host give "master+host"; no role gives "none".
        /// </summary>
        public static string DescribeAuthorization(RpcAttribution attribution, PhotonView view = null)
        {
            if (attribution?.HasAuthoritativeSender != true)
            {
                return "unresolved/non-authoritative";
            }

            var roles = GetActualRoles(attribution, view);
            return roles != AllowedRoles.None ? roles.ToString().Replace(", ", "+").ToLowerInvariant() : "none";
        }

        public static string DescribeAuthorization(int actor, PhotonView view)
        {
            // This goes through ResolveEventActor with an empty method, which may return the
            // current scope when the sender matches; otherwise it builds a new attribution and
            // counts one rate hit for the actor.
            return DescribeAuthorization(ResolveEventActor(actor, SafeGetPlayer(actor), view, string.Empty), view);
        }

        /// <summary>
        /// Builds one key=value log line. Free-text fields are truncated and escaped by EscapeLog
        /// so they cannot break the line, and the duplicate flags appear only when set.
        /// </summary>
        public static string FormatForLog(RpcAttribution attribution)
        {
            if (attribution == null)
            {
                return "senderActor=unknown confidence=unresolved source=None validation=not-evaluated";
            }

            return "senderActor=" + FormatActor(attribution.SenderActor) +
                   " senderName=\"" + EscapeLog(attribution.SenderName, MaxSenderStats) + "\"" +
                   " rpc=" + (string.IsNullOrEmpty(attribution.MethodName) ? "?" : EscapeLog(attribution.MethodName, MaxSenderStats)) +
                   " viewId=" + attribution.ViewId.ToString(CultureInfo.InvariantCulture) +
                   " owner=" + FormatActor(attribution.ViewOwnerActor) +
                   " controller=" + FormatActor(attribution.ViewControllerActor) +
                   " creator=" + FormatActor(attribution.ViewCreatorActor) +
                   " target=" + FormatActor(attribution.TargetActor) +
                   " targetObject=\"" + EscapeLog(attribution.TargetName, MaxSenderStats) + "\"" +
                   " master=" + FormatActor(attribution.MasterActor) +
                   " host=" + FormatActor(attribution.HostActor) +
                   " validation=" + (string.IsNullOrEmpty(attribution.ValidationResult) ? "not-evaluated" : EscapeLog(attribution.ValidationResult, 192)) +
                   " confidence=" + attribution.ConfidenceLabel +
                   " source=" + attribution.Source.ToString() +
                   " directMessageInfo=" + (attribution.CameDirectlyFromMessageInfo ? "true" : "false") +
                   " syntheticMessageInfo=" + (attribution.MessageInfoIsSynthetic ? "true" : "false") +
                   " serverTimestamp=" + attribution.ServerTimestamp.ToString(CultureInfo.InvariantCulture) +
                   (attribution.Duplicate ? " duplicate=true" : string.Empty) +
                   (attribution.DuplicateRateExempt ? " duplicateRateExempt=true" : string.Empty);
        }

        /// <summary>
        /// Counts one RPC for the actor and returns its count in the current window. A non-positive
        /// actor is not tracked and returns 0.
        /// </summary>
        public static int NoteSenderActivity(int actor, string method, float now)
        {
            if (actor <= 0)
            {
                return 0;
            }

            if (!SenderStatsByActor.TryGetValue(actor, out var stats))
            {
                // A new actor at the cap evicts the least recently active actor before it is
                // added, so the map never exceeds MaxSenderStats.
                if (SenderStatsByActor.Count >= MaxSenderStats)
                {
                    EvictOldestSenderStats();
                }

                stats = new SenderStats();
                SenderStatsByActor[actor] = stats;
            }

            return stats.Note(now);
        }

        /// <summary>
        /// Read-only rate query; an untracked actor reads 0.
        /// </summary>
        public static int GetSenderRate(int actor, float now)
        {
            return SenderStatsByActor.TryGetValue(actor, out var stats) ? stats.CountWithin(now) : 0;
        }

        public static void OnPlayerLeft(int actorNumber)
        {
            if (actorNumber <= 0)
            {
                return;
            }

            // Only the departed actor is removed. Other attackers keep their telemetry,
            // and recent records remain available for its final packets.
            SenderStatsByActor.Remove(actorNumber);
            // The actor's correlation and fingerprint slots are zeroed in place, not compacted. A
            // zeroed slot has Actor 0, which both matchers skip.
            for (int i = 0; i < _correlationCount; i++)
            {
                // Walks from newest to oldest: with head 0 and capacity 64, i=0 maps to slot 63,
                // the last one written.
                int index = (_correlationHead - 1 - i + CorrelationCapacity) % CorrelationCapacity;
                if (Correlations[index].Actor == actorNumber)
                {
                    Correlations[index] = default;
                }
            }

            for (int i = 0; i < _fingerprintCount; i++)
            {
                int index = (_fingerprintHead - 1 - i + FingerprintCapacity) % FingerprintCapacity;
                if (Fingerprints[index].Actor == actorNumber)
                {
                    Fingerprints[index] = default;
                }
            }
        }

        /// <summary>
        /// Clears all per-room state first and then records the session initiator: the host actor
        /// if one resolves, otherwise the master.
        /// </summary>
        public static void OnRoomJoined()
        {
            OnRoomChanged();
            HostAuthority.ResetMasterHistory(true);
            _sessionInitiatorActor = SafeHostActor();
            if (_sessionInitiatorActor <= 0)
            {
                _sessionInitiatorActor = SafeMasterActor();
            }
        }

        /// <summary>
        /// Wipes rates, history, correlations, fingerprints and per-view verdicts, and releases
        /// every open scope. Type-level verdicts, disabled hooks and logged warnings are kept,
        /// since they depend on loaded types rather than on the room.
        /// </summary>
        public static void OnRoomChanged()
        {
            HostAuthority.ResetMasterHistory(false);
            SenderStatsByActor.Clear();
            Array.Clear(Recent, 0, Recent.Length);
            _recentHead = 0;
            _recentCount = 0;
            Array.Clear(Correlations, 0, Correlations.Length);
            _correlationHead = 0;
            _correlationCount = 0;
            Array.Clear(Fingerprints, 0, Fingerprints.Length);
            _fingerprintHead = 0;
            _fingerprintCount = 0;
            ViewSignatureCache.Clear();
            _sessionInitiatorActor = 0;
            // Open scopes are returned to the pool without being written to Recent.
            ReleaseAll(ActiveRpcScopes);
            ReleaseAll(ActiveEventScopes);
        }

        /// <summary>
        /// Copies up to max records, newest first. Example: with 5 records stored and max 3, the
        /// destination gets the last, second-to-last and third-to-last records written.
        /// </summary>
        public static int CopyRecent(RpcRecord[] destination, int max)
        {
            if (destination == null || destination.Length == 0 || max <= 0 || _recentCount == 0)
            {
                return 0;
            }

            // The count is bounded by max, by the records stored and by the destination length.
            int copied = Mathf.Min(Mathf.Min(max, _recentCount), destination.Length);
            for (int i = 0; i < copied; i++)
            {
                int sourceIndex = (_recentHead - 1 - i + RecentCapacity) % RecentCapacity;
                destination[i] = Recent[sourceIndex];
            }

            return copied;
        }

        public static void ClearRecent()
        {
            Array.Clear(Recent, 0, Recent.Length);
            _recentHead = 0;
            _recentCount = 0;
        }

        /// <summary>
        /// Reads the method name, the view ID from key 0 and the server timestamp from key 2.
        /// ViewId is set again afterwards so the raw number survives even when no live view was
        /// found.
        /// </summary>
        private static void PopulateRpcSnapshot(RpcAttribution attribution, ExitGames.Client.Photon.Hashtable rpcData)
        {
            string methodName = ReadMethodName(rpcData);
            int viewId = ReadInt(rpcData, (byte)0);
            var view = SafeFindView(viewId);
            var timestamp = ReadInt(rpcData, (byte)2);
            PopulateSnapshot(attribution, view, methodName, timestamp);
            attribution.ViewId = viewId;
        }

        /// <summary>
        /// Captures the view's owner, controller and creator, plus the master and host, at the
        /// moment the RPC is seen.
        /// </summary>
        private static void PopulateSnapshot(
            RpcAttribution attribution,
            PhotonView view,
            string method,
            int serverTimestamp)
        {
            attribution.MethodName = method ?? string.Empty;
            attribution.TargetView = view;
            attribution.TargetName = SafeObjectName(view);
            attribution.ViewId = SafeViewId(view);
            attribution.ViewOwnerActor = SafeOwnerActor(view);
            attribution.ViewControllerActor = SafeControllerActor(view);
            attribution.ViewCreatorActor = SafeCreatorActor(view);
            // The target starts as the view owner until SetTarget changes it.
            attribution.TargetActor = attribution.ViewOwnerActor;
            attribution.MasterActor = SafeMasterActor();
            attribution.HostActor = SafeHostActor();
            attribution.SessionInitiatorActor = _sessionInitiatorActor;
            attribution.ServerTimestamp = serverTimestamp;
            // Photon's server milliseconds are preserved for exact reproduction. Converting them
            // the same way avoids minting a slightly different floating-point Timestamp for
            // vanilla PhotonMessageInfo.
            attribution.Timestamp = (uint)serverTimestamp / 1000.0;
            // ObservedAt is the local arrival time that every window in this class measures
            // against.
            attribution.ObservedAt = SafeTime();
        }

        /// <summary>
        /// Picks a display sender when no transport actor is known: the view owner, then the target
        /// actor, then the master. Source and Confidence record which guess was used, and with none
        /// of these it reports an unknown sender.
        /// </summary>
        private static void ApplyLoggingFallback(RpcAttribution attribution)
        {
            // This order is for visibility only and must never feed a guard.
            if (attribution.ViewOwnerActor > 0)
            {
                ApplyFallbackActor(attribution, attribution.ViewOwnerActor, RpcAttributionSource.ViewOwner, RpcSenderConfidence.ViewOwner);
            }
            else if (attribution.TargetActor > 0)
            {
                ApplyFallbackActor(attribution, attribution.TargetActor, RpcAttributionSource.TargetOwner, RpcSenderConfidence.TargetOwner);
            }
            else if (attribution.MasterActor > 0)
            {
                ApplyFallbackActor(attribution, attribution.MasterActor, RpcAttributionSource.MasterClient, RpcSenderConfidence.Master);
            }
            else
            {
                attribution.SenderName = "unknown sender";
                attribution.Source = RpcAttributionSource.None;
                attribution.Confidence = RpcSenderConfidence.None;
            }
        }

        private static void ApplyFallbackActor(
            RpcAttribution attribution,
            int actor,
            RpcAttributionSource source,
            RpcSenderConfidence confidence)
        {
            attribution.SenderActor = actor;
            attribution.SenderPlayer = SafeGetPlayer(actor);
            attribution.SenderName = DescribeActor(actor, attribution.SenderPlayer);
            attribution.Source = source;
            attribution.Confidence = confidence;
        }

        /// <summary>
        /// Matches by Hashtable reference, newest event first. It hands out the matched scope even
        /// when its actor is not positive, but reports success only for a positive actor.
        /// </summary>
        private static bool TryGetActiveEventSender(
            ExitGames.Client.Photon.Hashtable rpcData,
            out RpcAttribution eventScope)
        {
            for (int i = ActiveEventScopes.Count - 1; i >= 0; i--)
            {
                var scope = ActiveEventScopes[i];
                // Reference equality keeps duplicate ViewIDs and coincidentally equivalent
                // fields bound to their own event. PUN later sends a clone, so cloned
                // entries still rely on the exact correlation below.
                if (ReferenceEquals(scope.RawRpcData, rpcData))
                {
                    eventScope = scope;
                    return scope.SenderActor > 0;
                }
            }

            eventScope = null;
            return false;
        }

        /// <summary>
        /// Writes at the head and advances it; after 64 events the oldest slot is overwritten.
        /// </summary>
        private static void RememberCorrelation(RpcAttribution attribution)
        {
            Correlations[_correlationHead] = new CorrelationRecord
            {
                Actor = attribution.SenderActor,
                Method = attribution.MethodName,
                ViewId = attribution.ViewId,
                ServerTimestamp = attribution.ServerTimestamp,
                ObservedAt = attribution.ObservedAt
            };

            _correlationHead = (_correlationHead + 1) % CorrelationCapacity;
            if (_correlationCount < CorrelationCapacity)
            {
                _correlationCount++;
            }
        }

        /// <summary>
        /// Considers events from the last 0.75 s that have the same view, server timestamp and
        /// method. It succeeds only if all of them name one actor. Example: matches from actors 3
        /// and 3 give actor 3, while matches from 3 and 7 are ambiguous and nothing is inferred.
        /// </summary>
        private static bool TryApplyExactCorrelation(RpcAttribution attribution)
        {
            int actor = 0;
            float newest = -1f;
            bool ambiguous = false;
            float now = SafeTime();

            for (int i = 0; i < _correlationCount; i++)
            {
                int index = (_correlationHead - 1 - i + CorrelationCapacity) % CorrelationCapacity;
                var record = Correlations[index];
                // A zeroed or cleared slot has Actor 0 and is skipped along with stale or
                // mismatched entries.
                if (record.Actor <= 0 ||
                    now - record.ObservedAt > CorrelationWindowSeconds ||
                    record.ViewId != attribution.ViewId ||
                    record.ServerTimestamp != attribution.ServerTimestamp ||
                    !string.Equals(record.Method, attribution.MethodName, StringComparison.Ordinal))
                {
                    continue;
                }

                // A second, different actor ends the search at once, because one conflict is
                // enough to refuse an inference.
                if (actor > 0 && actor != record.Actor)
                {
                    ambiguous = true;
                    break;
                }

                if (record.ObservedAt > newest)
                {
                    actor = record.Actor;
                    newest = record.ObservedAt;
                }
            }

            if (actor <= 0 | ambiguous)
            {
                return false;
            }

            // A correlated sender is stored with the same fields as a fallback guess, but its
            // source is labeled RecentCorrelation.
            ApplyFallbackActor(attribution, actor, RpcAttributionSource.RecentCorrelation, RpcSenderConfidence.Correlated);
            return true;
        }

        /// <summary>
        /// Searches the fingerprint ring newest-first for a matching actor, method, view, server
        /// timestamp and payload hash from the last 2 s. A hit raises its count, refreshes its time
        /// and reports a duplicate; a miss stores a new fingerprint.
        /// </summary>
        private static bool IsDuplicate(RpcAttribution attribution, out bool rateExempt)
        {
            rateExempt = false;
            float now = attribution.ObservedAt;
            // Arguments are read from key 4 of the raw Hashtable, so an attribution without one
            // hashes as zero arguments.
            int payloadHash = ComputePayloadHash(ReadArguments(attribution.RawRpcData));

            // The detectors themselves are responsible for deciding repeated
            // hits are harmless. RPC sender context only keeps duplicate
            // observability and a narrow rate exemption for single redundancy.
            for (int i = 0; i < _fingerprintCount; i++)
            {
                int index = (_fingerprintHead - 1 - i + FingerprintCapacity) % FingerprintCapacity;
                var record = Fingerprints[index];
                if (record.Actor <= 0 ||
                    now - record.ObservedAt > DuplicateWindowSeconds ||
                    record.Actor != attribution.SenderActor ||
                    record.ViewId != attribution.ViewId ||
                    record.ServerTimestamp != attribution.ServerTimestamp ||
                    record.PayloadHash != payloadHash ||
                    !string.Equals(record.Method, attribution.MethodName, StringComparison.Ordinal))
                {
                    continue;
                }

                record.DuplicateCount++;
                // Refreshing ObservedAt lets a steady run of repeats keep the fingerprint alive
                // past 2 s from the first copy.
                record.ObservedAt = now;
                Fingerprints[index] = record;
                // Only the first repeat is rate-exempt; from the second repeat on, the count is
                // above 1.
                rateExempt = record.DuplicateCount == 1;
                return true;
            }

            // A new fingerprint starts at count 0, so the first matching copy makes it 1.
            Fingerprints[_fingerprintHead] = new RpcFingerprint
            {
                Actor = attribution.SenderActor,
                Method = attribution.MethodName,
                ViewId = attribution.ViewId,
                ServerTimestamp = attribution.ServerTimestamp,
                PayloadHash = payloadHash,
                DuplicateCount = 0,
                ObservedAt = now
            };
            _fingerprintHead = (_fingerprintHead + 1) % FingerprintCapacity;
            if (_fingerprintCount < FingerprintCapacity)
            {
                _fingerprintCount++;
            }

            return false;
        }

        /// <summary>
        /// Hashes the argument count and at most the first 16 arguments; a missing argument array
        /// hashes as count 0.
        /// </summary>
        private static int ComputePayloadHash(object[] arguments)
        {
            unchecked
            {
                int hash = 17;
                int count = arguments != null ? arguments.Length : 0;
                hash = (hash * 31) + count;
                int inspected = Math.Min(count, 16);
                for (int i = 0; i < inspected; i++)
                {
                    if (arguments != null)
                    {
                        hash = (hash * 31) + HashPayloadValue(arguments[i], 0);
                    }
                }

                return hash;
            }
        }

        /// <summary>
        /// Gives each argument a content-based hash where that is cheap: strings by bounded
        /// characters, views by ViewID, players by actor number, and top-level arrays by sampled
        /// elements. Any exception while hashing yields 0.
        /// </summary>
        private static int HashPayloadValue(object value, int depth)
        {
            if (value == null)
            {
                return 0;
            }

            try
            {
                switch (value)
                {
                    case string text:
                        return HashStringBounded(text, 128);

                    // Views and players hash by their network identity rather than object
                    // identity, so equal payloads hash equally across copies.
                    case PhotonView view:
                        return SafeViewId(view);

                    case Player player:
                        return SafeActor(player);

                    // Only one level of arrays is sampled; a nested array falls to the default
                    // branch and hashes by its type name.
                    case Array array when depth < 1:
                        unchecked
                        {
                            int hash = 713 + array.Length;
                            int inspected = Math.Min(array.Length, 12);
                            for (int i = 0; i < inspected; i++)
                            {
                                // Arrays longer than 12 are sampled at evenly spread indexes that
                                // include both ends. Example: length 100 gives i*99/11 for i from
                                // 0 to 11, that is 0, 9, 18 and so on up to 99.
                                int index = inspected == array.Length
                                    ? i
                                    : (int)((long)i * Math.Max(0, array.Length - 1) / Math.Max(1, inspected - 1));
                                hash = (hash * 31) + HashPayloadValue(array.GetValue(index), depth + 1);
                            }
                            return hash;
                        }

                    default:
                        // Scalars are content-stable. Other objects cannot expose a stable
                        // content fingerprint cheaply and without invoking game code, so hash
                        // their normalized type name.
                        var type = value.GetType();
                        // The Unity vector, quaternion and color structs hash from their component
                        // values, like the primitives.
                        if (type.IsPrimitive || type.IsEnum ||
                            value is decimal ||
                            value is Vector2 ||
                            value is Vector3 ||
                            value is Vector4 ||
                            value is Quaternion ||
                            value is Color)
                        {
                            return value.GetHashCode();
                        }

                        // Other types hash by full type name, so two objects of the same such type
                        // hash alike whatever their contents.
                        return HashStringBounded(type.FullName ?? type.Name, 128);
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Hashes at most maxCharacters characters and then mixes in the full length, so long
        /// strings with a shared prefix but different lengths still differ.
        /// </summary>
        private static int HashStringBounded(string value, int maxCharacters)
        {
            unchecked
            {
                if (string.IsNullOrEmpty(value) || maxCharacters <= 0)
                {
                    return 0;
                }

                int hash = 23;
                int inspected = Math.Min(value.Length, maxCharacters);
                for (int i = 0; i < inspected; i++)
                {
                    hash = (hash * 31) + value[i];
                }

                return (hash * 31) + value.Length;
            }
        }

        private static RpcSignatureSchema Schema(
            string methodName,
            string declaringTypeName,
            bool hasPhotonMessageInfo,
            params string[] networkParameterTypes)
        {
            return new RpcSignatureSchema(
                methodName,
                declaringTypeName,
                hasPhotonMessageInfo,
                networkParameterTypes);
        }

        /// <summary>
        /// Groups the baseline by method name using ordinal comparison, so names that differ only
        /// in case count as different methods.
        /// </summary>
        private static Dictionary<string, RpcSignatureSchema[]> BuildExpectedSignaturesByMethod()
        {
            // Several PEAK types can expose overloads with the same method name and Photon
            // envelope. Unknown methods are already bypassed, and known methods require one
            // of their audited network-parameter tuples.
            var grouped = new Dictionary<string, List<RpcSignatureSchema>>(StringComparer.Ordinal);
            foreach (var schema in BaselineRpcSignatures)
            {
                if (!grouped.TryGetValue(schema.MethodName, out var list))
                {
                    list = new List<RpcSignatureSchema>(2);
                    grouped[schema.MethodName] = list;
                }

                list.Add(schema);
            }

            var result = new Dictionary<string, RpcSignatureSchema[]>(grouped.Count, StringComparer.Ordinal);
            foreach (var kvp in grouped)
            {
                result[kvp.Key] = kvp.Value.ToArray();
            }

            return result;
        }

        /// <summary>
        /// Groups the baseline by assembly, declaring type and method.
        /// </summary>
        private static Dictionary<ComponentRpcKey, RpcSignatureSchema[]> BuildExpectedSignaturesByComponent()
        {
            var grouped = new Dictionary<ComponentRpcKey, List<RpcSignatureSchema>>();
            foreach (var schema in BaselineRpcSignatures)
            {
                var key = new ComponentRpcKey(
                    schema.DeclaringAssemblyName,
                    schema.DeclaringTypeName,
                    schema.MethodName);
                if (!grouped.TryGetValue(key, out var list))
                {
                    list = new List<RpcSignatureSchema>(1);
                    grouped[key] = list;
                }

                list.Add(schema);
            }

            var result = new Dictionary<ComponentRpcKey, RpcSignatureSchema[]>(grouped.Count);
            foreach (var kvp in grouped)
            {
                result[kvp.Key] = kvp.Value.ToArray();
            }

            return result;
        }

        /// <summary>
        /// Decides whether a direct scope may open for this target. An empty or unknown method
        /// name, or an RPC with no live target view, passes without inspection. Otherwise the
        /// verdict is cached per view and method.
        /// </summary>
        private static bool CheckTargetSignatureCompatibility(RpcAttribution attribution, out string detail)
        {
            detail = "compatible";
            if (attribution == null ||
                string.IsNullOrEmpty(attribution.MethodName) ||
                !ExpectedSignaturesByMethod.ContainsKey(attribution.MethodName))
            {
                return true;
            }

            var view = attribution.TargetView;
            if (!view)
            {
                return true;
            }

            var key = new ViewRpcKey(
                attribution.ViewId,
                SafeInstanceId(view),
                attribution.MethodName);
            // A cached verdict is reused only if the weak reference still points to this exact
            // view object; otherwise the stale entry is removed and the check is redone.
            if (ViewSignatureCache.TryGetValue(key, out var cached))
            {
                object target = null;
                try { target = cached.ViewReference?.Target; }
                catch { }
                if (ReferenceEquals(target, view))
                {
                    cached.LastActivity = attribution.ObservedAt;
                    detail = cached.Detail;
                    return cached.Compatible;
                }

                ViewSignatureCache.Remove(key);
            }

            bool compatible = InspectTargetSignatures(
                view,
                attribution.MethodName,
                attribution.ObservedAt,
                out detail);
            CacheViewSignature(key, view, compatible, detail, attribution.ObservedAt);
            return compatible;
        }

        /// <summary>
        /// Walks every MonoBehaviour on the view's GameObject and every type up each inheritance
        /// chain, validating each level that has an expected schema for this method. The first
        /// incompatible level fails the whole check. A known method with no expected component
        /// anywhere on the target also fails, logged once per method name.
        /// </summary>
        private static bool InspectTargetSignatures(
            PhotonView view,
            string methodName,
            float observedAt,
            out string detail)
        {
            MonoBehaviour[] behaviours;
            try
            {
                behaviours = view.GetComponents<MonoBehaviour>();
            }
            catch (Exception ex)
            {
                detail = "signature-unresolved component inspection failed: " + ex.GetType().Name;
                LogUnresolvedSignatureOnce(methodName, detail);
                return false;
            }

            bool foundExpectedComponent = false;
            foreach (var behaviour in behaviours)
            {
                // Destroyed components fail Unity's bool check and are skipped.
                if (!behaviour)
                {
                    continue;
                }

                Type type;
                try { type = behaviour.GetType(); }
                catch { continue; }

                // Walk the exact runtime inheritance chain. Each level owns an
                // independent component/method compatibility key.
                for (var current = type; current != null; current = current.BaseType)
                {
                    // Each level of the chain builds its own key, so a base type and a derived
                    // type are validated and cached separately.
                    string declaringTypeName = NormalizeTypeName(current);
                    var key = new ComponentRpcKey(
                        NormalizeAssemblyName(current),
                        declaringTypeName,
                        methodName);
                    if (!ExpectedSignaturesByComponent.TryGetValue(key, out var schemas))
                    {
                        continue;
                    }

                    foundExpectedComponent = true;
                    // One failure ends the walk; later components and levels are not inspected.
                    if (!ValidateComponentSignature(current, key, schemas, observedAt, out detail))
                    {
                        return false;
                    }
                }
            }

            if (foundExpectedComponent)
            {
                detail = "compatible component-qualified PEAK RPC signature";
                return true;
            }

            // This method exists somewhere in the PEAK RPC schema, but the target has
            // no compatible component for its hook. Allowing the original RPC preserves
            // vanilla behavior; only the targeted Harmony wrapper is bypassed.
            detail = "signature-unresolved no expected PEAK component on target view";
            LogUnresolvedSignatureOnce(methodName, detail);
            return false;
        }

        /// <summary>
        /// Checks one declaring type against its expected schemas. A disabled key fails at once
        /// with its stored reason, and a cached verdict is reused; otherwise reflection decides,
        /// the result is cached, and a mismatch disables the key.
        /// </summary>
        private static bool ValidateComponentSignature(
            Type declaringType,
            ComponentRpcKey componentKey,
            RpcSignatureSchema[] expected,
            float observedAt,
            out string detail)
        {
            if (DisabledComponentHooks.TryGetValue(componentKey, out detail))
            {
                return false;
            }

            if (ComponentSignatureCache.TryGetValue(componentKey, out var cached))
            {
                cached.LastActivity = observedAt;
                detail = cached.Detail;
                return cached.Compatible;
            }

            bool compatible = ReflectAndCompareSignatures(declaringType, componentKey.MethodName, expected, out detail);
            CacheComponentSignature(componentKey, compatible, detail, observedAt);

            if (!compatible)
            {
                DisableComponentHook(componentKey, detail);
            }

            return compatible;
        }

        /// <summary>
        /// Collects every [PunRPC] method with this exact name declared on this type itself, public
        /// or not, and drops a trailing PhotonMessageInfo. The counts must be equal, and each
        /// runtime signature must match a distinct unused schema by network parameter types.
        /// Example: (byte, Vector3, PhotonMessageInfo) reduces to System.Byte and
        /// UnityEngine.Vector3, which matches CharacterItems.DropItemFromSlotRPC.
        /// </summary>
        private static bool ReflectAndCompareSignatures(
            Type declaringType,
            string methodName,
            RpcSignatureSchema[] expected,
            out string detail)
        {
            var runtimeSignatures = new List<RuntimeRpcSignature>(2);
            try
            {
                const System.Reflection.BindingFlags flags =
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.DeclaredOnly;
                foreach (var method in declaringType.GetMethods(flags))
                {
                    if (!string.Equals(method.Name, methodName, StringComparison.Ordinal) ||
                        !method.IsDefined(typeof(PunRPC), true))
                    {
                        continue;
                    }

                    var parameters = method.GetParameters();
                    // Only a PhotonMessageInfo in the last position is treated as Photon's
                    // envelope; one elsewhere counts as a network parameter.
                    bool hasInfo = parameters.Length > 0 &&
                                   parameters[parameters.Length - 1].ParameterType == typeof(PhotonMessageInfo);
                    int networkParameterCount = parameters.Length - (hasInfo ? 1 : 0);
                    var networkTypes = new string[networkParameterCount];
                    for (int i = 0; i < networkParameterCount; i++)
                    {
                        networkTypes[i] = NormalizeTypeName(parameters[i].ParameterType);
                    }

                    runtimeSignatures.Add(new RuntimeRpcSignature(networkTypes, hasInfo));
                }
            }
            catch (Exception ex)
            {
                detail = "signature reflection failed: " + ex.GetType().Name;
                return false;
            }

            // A type that declares no such method yields zero runtime signatures, which cannot
            // equal a non-empty expected list.
            bool compatible = runtimeSignatures.Count == expected.Length;
            if (compatible)
            {
                var used = new bool[expected.Length];
                for (int actualIndex = 0; actualIndex < runtimeSignatures.Count && compatible; actualIndex++)
                {
                    compatible = false;
                    for (int expectedIndex = 0; expectedIndex < expected.Length; expectedIndex++)
                    {
                        if (used[expectedIndex] ||
                            !NetworkTypesMatch(
                                expected[expectedIndex].NetworkParameterTypes,
                                runtimeSignatures[actualIndex].NetworkParameterTypes))
                        {
                            continue;
                        }

                        // Marking the schema as used stops two identical runtime overloads from
                        // both matching the same schema.
                        used[expectedIndex] = true;
                        compatible = true;
                        break;
                    }
                }
            }

            if (compatible)
            {
                detail = "compatible " + FormatExpectedSignatures(expected);
                return true;
            }

            detail = "PEAK RPC signature changed; expected " + FormatExpectedSignatures(expected) +
                     ", runtime " + FormatRuntimeSignatures(runtimeSignatures);
            return false;
        }

        /// <summary>
        /// Compares positionally with ordinal equality; different lengths fail at once.
        /// </summary>
        private static bool NetworkTypesMatch(string[] expected, string[] actual)
        {
            if (expected == null || actual == null || expected.Length != actual.Length)
            {
                return false;
            }

            for (int i = 0; i < expected.Length; i++)
            {
                if (!string.Equals(expected[i], actual[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Formats each schema as Type.Method(types), for example
        /// Character.WarpPlayerRPC(UnityEngine.Vector3,System.Boolean; +PhotonMessageInfo), and
        /// joins alternatives with " | ".
        /// </summary>
        private static string FormatExpectedSignatures(RpcSignatureSchema[] signatures)
        {
            if (signatures == null || signatures.Length == 0)
            {
                return "<missing>";
            }

            var formatted = new string[signatures.Length];
            for (int i = 0; i < signatures.Length; i++)
            {
                var schema = signatures[i];
                formatted[i] = schema.DeclaringTypeName + "." + schema.MethodName +
                    "(" + string.Join(",", schema.NetworkParameterTypes) + (schema.HasPhotonMessageInfo ? "; +PhotonMessageInfo" : string.Empty) + ")";
            }

            return string.Join(" | ", formatted);
        }

        private static string FormatRuntimeSignatures(List<RuntimeRpcSignature> signatures)
        {
            if (signatures == null || signatures.Count == 0)
            {
                return "<missing>";
            }

            var formatted = new string[signatures.Count];
            for (int i = 0; i < signatures.Count; i++)
            {
                var signature = signatures[i];
                formatted[i] = "(" + string.Join(",", signature.NetworkParameterTypes) +
                    (signature.HasPhotonMessageInfo ? "; +PhotonMessageInfo" : string.Empty) + ")";
            }

            return string.Join(" | ", formatted);
        }

        /// <summary>
        /// The full name includes the namespace and uses "+" for nested types, which is the form
        /// the baseline uses for CharacterAfflictions+STATUSTYPE.
        /// </summary>
        private static string NormalizeTypeName(Type type)
        {
            if (type == null)
            {
                return string.Empty;
            }

            try
            {
                return type.FullName ?? type.Name ?? string.Empty;
            }
            catch
            {
                return type.Name ?? string.Empty;
            }
        }

        /// <summary>
        /// Uses the assembly's simple name, without version or culture, so it compares directly
        /// with the assembly-name constant.
        /// </summary>
        private static string NormalizeAssemblyName(Type type)
        {
            if (type == null)
            {
                return string.Empty;
            }

            try
            {
                return type.Assembly.GetName().Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Stores the reason for at most 128 keys and warns once per key under a separate 128 cap.
        /// Past the first cap the key is not stored here, though its incompatible verdict may still
        /// sit in ComponentSignatureCache.
        /// </summary>
        private static void DisableComponentHook(ComponentRpcKey componentKey, string reason)
        {
            if (DisabledComponentHooks.Count < MaxIncompatibilityLogs)
            {
                DisabledComponentHooks[componentKey] = reason;
            }

            if (LoggedIncompatibilities.Count >= MaxIncompatibilityLogs ||
                !LoggedIncompatibilities.Add(componentKey))
            {
                return;
            }

            Plugin.Log?.LogWarning(
                "[RPC Attribution] Disabled only the '" + componentKey.DeclaringAssemblyName + ":" +
                componentKey.DeclaringTypeName + "." + componentKey.MethodName +
                "' targeted hook: " + reason + ". Vanilla traffic will pass unchanged.");
        }

        /// <summary>
        /// Warns once per method name, up to the cap; empty names are never logged.
        /// </summary>
        private static void LogUnresolvedSignatureOnce(string methodName, string reason)
        {
            if (string.IsNullOrEmpty(methodName) ||
                LoggedUnresolvedMethods.Count >= MaxIncompatibilityLogs ||
                !LoggedUnresolvedMethods.Add(methodName))
            {
                return;
            }

            Plugin.Log?.LogWarning(
                "[RPC Attribution] Bypassing enforcement for unresolved '" + methodName + "': " + reason +
                ". Vanilla traffic will pass unchanged.");
        }

        /// <summary>
        /// When the cache is full, tries to evict the least recently used compatible entry. If
        /// nothing could be evicted because every entry is incompatible, the new result is not
        /// cached, so incompatible entries are never pushed out here.
        /// </summary>
        private static void CacheComponentSignature(
            ComponentRpcKey key,
            bool compatible,
            string detail,
            float observedAt)
        {
            if (!ComponentSignatureCache.ContainsKey(key) &&
                ComponentSignatureCache.Count >= MaxComponentSignatureCache)
            {
                EvictOldestCompatibleComponentSignature();
            }

            if (ComponentSignatureCache.Count >= MaxComponentSignatureCache &&
                !ComponentSignatureCache.ContainsKey(key))
            {
                return;
            }

            ComponentSignatureCache[key] = new ComponentSignatureState
            {
                Compatible = compatible,
                Detail = detail,
                LastActivity = observedAt
            };
        }

        /// <summary>
        /// Always stores the verdict; at the cap it first evicts a dead view entry if one exists,
        /// otherwise the least recently used entry.
        /// </summary>
        private static void CacheViewSignature(
            ViewRpcKey key,
            PhotonView view,
            bool compatible,
            string detail,
            float observedAt)
        {
            if (!ViewSignatureCache.ContainsKey(key) &&
                ViewSignatureCache.Count >= MaxViewSignatureCache)
            {
                EvictOldestViewSignature();
            }

            ViewSignatureCache[key] = new ViewSignatureState
            {
                ViewReference = new WeakReference(view),
                Compatible = compatible,
                Detail = detail,
                LastActivity = observedAt
            };
        }

        /// <summary>
        /// Considers only compatible entries; the strict comparison keeps the first entry found
        /// among equal times.
        /// </summary>
        private static void EvictOldestCompatibleComponentSignature()
        {
            ComponentRpcKey oldestKey = default;
            float oldest = float.MaxValue;
            bool found = false;
            foreach (var kvp in ComponentSignatureCache)
            {
                if (!kvp.Value.Compatible || kvp.Value.LastActivity >= oldest)
                {
                    continue;
                }

                oldestKey = kvp.Key;
                oldest = kvp.Value.LastActivity;
                found = true;
            }

            if (found)
            {
                ComponentSignatureCache.Remove(oldestKey);
            }
        }

        /// <summary>
        /// Prefers the first entry whose view was collected or destroyed, judged with Unity's null
        /// semantics; otherwise it removes the entry with the oldest LastActivity.
        /// </summary>
        private static void EvictOldestViewSignature()
        {
            ViewRpcKey deadKey = default;
            ViewRpcKey oldestKey = default;
            float oldest = float.MaxValue;
            bool foundDead = false;
            bool foundOldest = false;

            foreach (var kvp in ViewSignatureCache)
            {
                object target = null;
                try { target = kvp.Value.ViewReference?.Target; }
                catch { }

                // A weak target can still be alive while the Unity object is destroyed, so both
                // the null reference and the bool check are tested.
                if (target == null || target is PhotonView view && !view)
                {
                    deadKey = kvp.Key;
                    foundDead = true;
                    break;
                }

                if (kvp.Value.LastActivity < oldest)
                {
                    oldestKey = kvp.Key;
                    oldest = kvp.Value.LastActivity;
                    foundOldest = true;
                }
            }

            if (foundDead)
            {
                ViewSignatureCache.Remove(deadKey);
            }
            else if (foundOldest)
            {
                ViewSignatureCache.Remove(oldestKey);
            }
        }

        /// <summary>
        /// Copies the attribution's fields into the slot at the head; after 128 records the oldest
        /// is overwritten.
        /// </summary>
        private static void PushRecent(RpcAttribution attribution)
        {
            Recent[_recentHead] = new RpcRecord
            {
                Time = attribution.ObservedAt,
                ServerTimestamp = attribution.ServerTimestamp,
                SenderActor = attribution.SenderActor,
                SenderName = attribution.SenderName,
                Method = attribution.MethodName,
                ViewId = attribution.ViewId,
                OwnerActor = attribution.ViewOwnerActor,
                ControllerActor = attribution.ViewControllerActor,
                CreatorActor = attribution.ViewCreatorActor,
                TargetActor = attribution.TargetActor,
                MasterActor = attribution.MasterActor,
                HostActor = attribution.HostActor,
                TargetName = attribution.TargetName,
                Validation = attribution.ValidationResult,
                Confidence = attribution.Confidence,
                Source = attribution.Source,
                Blocked = attribution.Blocked,
                Duplicate = attribution.Duplicate
            };

            _recentHead = (_recentHead + 1) % RecentCapacity;
            if (_recentCount < RecentCapacity)
            {
                _recentCount++;
            }
        }

        /// <summary>
        /// Reuses a pooled object when there is one; Reset runs on both paths so no field carries
        /// over from an earlier RPC.
        /// </summary>
        private static RpcAttribution Rent()
        {
            var attribution = Pool.Count > 0 ? Pool.Pop() : new RpcAttribution();
            attribution.Reset();
            return attribution;
        }

        /// <summary>
        /// Resets before pooling so no stale sender stays in the pool; objects beyond 64 are left
        /// to the garbage collector.
        /// </summary>
        private static void Return(RpcAttribution attribution)
        {
            if (attribution == null)
            {
                return;
            }

            attribution.Reset();
            if (Pool.Count < RecentCapacity / 2)
            {
                Pool.Push(attribution);
            }
        }

        /// <summary>
        /// Returns every open scope to the pool and empties the list, without recording any of
        /// them.
        /// </summary>
        private static void ReleaseAll(List<RpcAttribution> scopes)
        {
            foreach (var scope in scopes)
            {
                Return(scope);
            }

            scopes.Clear();
        }

        /// <summary>
        /// A linear scan for the smallest LastActivity; among equal times the first one found is
        /// evicted.
        /// </summary>
        private static void EvictOldestSenderStats()
        {
            int oldestActor = 0;
            float oldest = float.MaxValue;

            foreach (var kvp in SenderStatsByActor)
            {
                if (kvp.Value.LastActivity < oldest)
                {
                    oldestActor = kvp.Key;
                    oldest = kvp.Value.LastActivity;
                }
            }

            if (oldestActor > 0)
            {
                SenderStatsByActor.Remove(oldestActor);
            }
        }

        /// <summary>
        /// A non-string value in key 3 is ignored, and the code falls through to the shortcut in
        /// key 5. If neither yields a name, the result is empty.
        /// </summary>
        private static string ReadMethodName(ExitGames.Client.Photon.Hashtable rpcData)
        {
            // Key 3 carries the full method name; otherwise key 5 carries a method shortcut.
            string full = ReadValue(rpcData, (byte)3) as string;
            if (full != null)
            {
                return full;
            }

            if (!TryConvertInt(ReadValue(rpcData, (byte)5), out int shortcut))
            {
                return string.Empty;
            }

            return ResolveShortcut(shortcut) ?? string.Empty;
        }

        /// <summary>
        /// Maps a numeric shortcut back to a method name by reading PUN's static rpcShortcuts
        /// dictionary, which maps names to shortcuts, and caching its inverse. Any reflection or
        /// cast failure yields null.
        /// </summary>
        private static string ResolveShortcut(int shortcut)
        {
            try
            {
                if (_rpcShortcutsField == null)
                {
                    _rpcShortcutsField = typeof(PhotonNetwork).GetField(
                        "rpcShortcuts",
                        System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Public);
                }

                // A missing field, or a value that is not a Dictionary<string,int>, yields null
                // instead of throwing.
                if (!(_rpcShortcutsField?.GetValue(null) is Dictionary<string, int> rpcShortcuts))
                {
                    return null;
                }

                // PUN mutates this dictionary by adding one shortcut per distinct
                // method. The cache is rebuilt only after that observable growth.
                if (_rpcShortcutLookup != null && _rpcShortcutLookupSourceCount == rpcShortcuts.Count)
                {
                    // Reuses the cached inverse while the source count is unchanged; an unknown
                    // shortcut yields null.
                    return _rpcShortcutLookup.GetValueOrDefault(shortcut);
                }

                _rpcShortcutLookup = new Dictionary<int, string>(rpcShortcuts.Count);
                foreach (var candidate in rpcShortcuts)
                {
                    // The method name is the key and its shortcut the value.
                    _rpcShortcutLookup[candidate.Value] = candidate.Key;
                }
                _rpcShortcutLookupSourceCount = rpcShortcuts.Count;

                return _rpcShortcutLookup.GetValueOrDefault(shortcut);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the byte key first and then the same number as an int key, so tables written with
        /// either key type can be read. A null table reads as null.
        /// </summary>
        private static object ReadValue(ExitGames.Client.Photon.Hashtable table, byte key)
        {
            if (table == null)
            {
                return null;
            }

            object byteKey = key;
            if (table.ContainsKey(byteKey))
            {
                return table[byteKey];
            }

            object intKey = (int)key;
            return table.ContainsKey(intKey) ? table[intKey] : null;
        }

        private static int ReadInt(ExitGames.Client.Photon.Hashtable table, byte key)
        {
            return TryConvertInt(ReadValue(table, key), out int value) ? value : 0;
        }

        private static object[] ReadArguments(ExitGames.Client.Photon.Hashtable table)
        {
            return ReadValue(table, (byte)4) as object[];
        }

        /// <summary>
        /// Uses Convert.ToInt32, so any convertible numeric or string value is accepted; overflow
        /// or non-numeric input returns false with 0.
        /// </summary>
        private static bool TryConvertInt(object raw, out int value)
        {
            value = 0;
            if (raw == null)
            {
                return false;
            }

            try
            {
                value = Convert.ToInt32(raw, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static int ReadEventTimestamp(ExitGames.Client.Photon.EventData photonEvent)
        {
            return photonEvent?.CustomData is ExitGames.Client.Photon.Hashtable rpcData
                ? ReadInt(rpcData, (byte)2)
                : 0;
        }

        /// <summary>
        /// ViewID 0 is never looked up and yields null.
        /// </summary>
        private static PhotonView SafeFindView(int viewId)
        {
            if (viewId == 0)
            {
                return null;
            }

            try { return PhotonView.Find(viewId); }
            catch { return null; }
        }

        private static int SafeViewId(PhotonView view)
        {
            try { return view ? view.ViewID : 0; }
            catch { return 0; }
        }

        private static int SafeInstanceId(PhotonView view)
        {
            try { return view ? view.GetInstanceID() : 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Prefers the serialized OwnerActorNr; if it is not positive, uses the Owner player's
        /// actor number, and 0 when neither is known.
        /// </summary>
        private static int SafeOwnerActor(PhotonView view)
        {
            if (!view)
            {
                return 0;
            }

            try
            {
                if (view.OwnerActorNr > 0)
                {
                    return view.OwnerActorNr;
                }

                return view.Owner?.ActorNumber ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Same pattern as the owner: the serialized ControllerActorNr first, then the Controller
        /// player, else 0.
        /// </summary>
        private static int SafeControllerActor(PhotonView view)
        {
            if (!view)
            {
                return 0;
            }

            try
            {
                if (view.ControllerActorNr > 0)
                {
                    return view.ControllerActorNr;
                }

                return view.Controller?.ActorNumber ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        private static int SafeCreatorActor(PhotonView view)
        {
            if (!view)
            {
                return 0;
            }

            try { return view.CreatorActorNr; }
            catch { return 0; }
        }

        /// <summary>
        /// Returns -1 when master resolution throws; every role and fallback check requires a
        /// positive actor, so -1 never matches.
        /// </summary>
        private static int SafeMasterActor()
        {
            try { return HostAuthority.ResolveMasterActorNumber(); }
            catch { return -1; }
        }

        /// <summary>
        /// Falls back to the master actor if host resolution throws.
        /// </summary>
        private static int SafeHostActor()
        {
            try { return HostAuthority.ResolveHostActorNumber(); }
            catch { return SafeMasterActor(); }
        }

        /// <summary>
        /// Returns null for a non-positive actor, when there is no current room, or when the lookup
        /// throws.
        /// </summary>
        private static Player SafeGetPlayer(int actor)
        {
            if (actor <= 0)
            {
                return null;
            }

            try { return PhotonNetwork.CurrentRoom?.GetPlayer(actor, false); }
            catch { return null; }
        }

        private static int SafeActor(Player player)
        {
            try { return player?.ActorNumber ?? 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Uses real time since startup, which time scale does not affect, so the windows keep
        /// running while the game is paused or slowed.
        /// </summary>
        private static float SafeTime()
        {
            try { return Time.realtimeSinceStartup; }
            catch { return 0f; }
        }

        private static string SafeObjectName(PhotonView view)
        {
            if (!view)
            {
                return string.Empty;
            }

            try { return view.gameObject ? view.gameObject.name ?? string.Empty : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// If the local player is unknown or reading it throws, any positive actor counts as
        /// remote.
        /// </summary>
        private static bool IsRemoteActor(int actor)
        {
            if (actor <= 0)
            {
                return false;
            }

            try { return PhotonNetwork.LocalPlayer == null || PhotonNetwork.LocalPlayer.ActorNumber != actor; }
            catch { return true; }
        }

        /// <summary>
        /// Example: a player named " Scout " with actor 5 becomes "Scout #5"; a blank nickname
        /// gives "actor #5", and a non-positive actor gives "unknown sender".
        /// </summary>
        private static string DescribeActor(int actor, Player player)
        {
            return actor > 0
                ? (player != null && !string.IsNullOrWhiteSpace(player.NickName) ? player.NickName.Trim() : "actor") +
                  " #" + actor.ToString(CultureInfo.InvariantCulture)
                : "unknown sender";
        }

        private static string FormatActor(int actor)
        {
            return actor > 0 ? actor.ToString(CultureInfo.InvariantCulture) : "unknown";
        }

        /// <summary>
        /// Truncates to maxLength characters, then turns double quotes into apostrophes and CR or
        /// LF into spaces, so the value stays inside its quoted log field on one line.
        /// </summary>
        private static string EscapeLog(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || maxLength <= 0)
            {
                return string.Empty;
            }

            var trimmed = value.Length <= maxLength ? value : value.Substring(0, maxLength);
            return trimmed.Replace("\"", "'").Replace("\r", " ").Replace("\n", " ");
        }
    }
}
