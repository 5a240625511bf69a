/*
 * Holds a fixed set of protection definitions and indexes them for lookup. Static initialization
 * builds the Entries array from thirty factory methods. Three dictionaries are then derived from
 * it: one keyed by Id, one by FullCategory, and one by Category, where entries are grouped into
 * arrays. Callers can read the whole list through All, list one group through InCategory, resolve
 * an id through Get, and test a menu path through IsEntryCategory. After initialization the
 * collections are only read, and every order callers see follows the order of Entries.
 */
using System.Collections.Generic;
using System.Linq;

namespace TelvaRen.Features.Self
{
    /// <summary>
    /// All static state is set up once, on first access to the class. A duplicate key in either
    /// ToDictionary call throws during that setup, which leaves the whole type unusable.
    /// </summary>
    internal static class ProtectionCatalog
    {
        /// <summary>
        /// Parent path shared by the five public category constants below, which spell it out as
        /// literal text.
        /// </summary>
        private const string RootCategory = "Self/Protections";
        /// <summary>
        /// These are const, so their values are copied into compiled callers, and changing a path
        /// means rebuilding any other assembly that uses it. InCategory compares with an ordinal
        /// comparer, so callers must pass these strings with exact case and slashes.
        /// </summary>
        public const string CrashEventsCategory = "Self/Protections/Crash Events";
        public const string ModdedEventsCategory = "Self/Protections/Modded Events";
        public const string RpcCategory = "Self/Protections/RPC";
        public const string HostCategory = "Self/Protections/Host";
        public const string CheatersCategory = "Self/Protections/Cheaters";

        /// <summary>
        /// The order of this array, not the order in which the factory methods are declared, sets
        /// the order of All and the order of entries within each InCategory group. It must stay
        /// above ById, ByFullCategory and ByCategory, because static initializers run in textual
        /// order; declared below them, ToDictionary and BuildByCategory would see null and throw.
        /// </summary>
        private static readonly ProtectionEntryDefinition[] Entries =
        {
            CreateMalformedSyncDataDefinition(),
            CreateInvalidBodySyncDefinition(),
            CreateHiddenBodySyncDefinition(),
            CreateItemCloneAbuseDefinition(),
            CreateItemSourceValidationDefinition(),
            CreateInventoryAuthorityDefinition(),
            CreateForcedPickupDefinition(),
            CreateBuildableAbuseDefinition(),
            CreateBalloonAbuseDefinition(),
            CreateHostTakeoverDefinition(),
            CreateKickShieldDefinition(),
            CreateKillEventDefinition(),
            CreatePhotonDestroyDefinition(),
            CreateRemotePlayerDestroyDefinition(),
            CreateRemotePlayerAttackDefinition(),
            CreateCrashEventSpamDefinition(),
            CreatePacketOverloadDefinition(),
            CreateSenderTimeoutDefinition(),
            CreateItemSpawnBlockDefinition(),
            CreateDynamiteBeehiveSpawnSpamDefinition(),
            CreateSuspiciousPrefabSpawnDefinition(),
            CreateForceActionRpcDefinition(),
            CreateInventoryRpcBlockDefinition(),
            CreateRpcSpamBlockDefinition(),
            CreateUnwantedCarryDefinition(),
            CreateCrabAfflictionDefinition(),
            CreateHostControlAbuseDefinition(),
            CreateAscentChangeAbuseDefinition(),
            CreateKnownCheaterAutoBlacklistDefinition(),
            CreateNameSpoofDetectionDefinition()
        };

        /// <summary>
        /// Each factory is called once, from the Entries initializer, and builds one definition
        /// from literal text. Figures that appear in the description strings are display text only,
        /// and nothing in this class enforces them.
        /// </summary>
        private static ProtectionEntryDefinition CreateNameSpoofDetectionDefinition() =>
            new("name_spoof_detection", CheatersCategory, "Identity Spoof", "Detect identity collisions and mismatches without automatic punishment", "Reports duplicate Photon user IDs, platform identity mismatches, shared display names, and Steam profile names that differ from in-game nicknames; these do not establish who spoofed whom.");

        private static ProtectionEntryDefinition CreateKnownCheaterAutoBlacklistDefinition() =>
            new("known_cheater_auto_blacklist", CheatersCategory, "Known Cheaters", "Detect + Local Blacklist + Host Kick", "Atlas/Cherry/PEAK-MX-tagged clients. Add to Blacklist auto-blacklists them; Kick auto-kicks as host.");

        private static ProtectionEntryDefinition CreateRemotePlayerAttackDefinition() =>
            new("remote_player_attack", CrashEventsCategory, "Attack Others", "Host/Master Local Block + Host Kick", "Kill, zombify, or pass-out RPCs sent to another scout by a non-owner. Detected and blocked only when you are host.");

        private static ProtectionEntryDefinition CreatePhotonDestroyDefinition() =>
            new("photon_destroy", CrashEventsCategory, "Destroy My Objects", "Local Block", "Destroy and ownership-transfer events targeting your player objects.");

        private static ProtectionEntryDefinition CreateRemotePlayerDestroyDefinition() =>
            new("remote_player_destroy", CrashEventsCategory, "Destroy Others", "Local Block + Host Kick", "Destroy or player-wipe events targeting another scout. As host, the attacker is kicked when Kick is on.");

        private static ProtectionEntryDefinition CreateCrashEventSpamDefinition() =>
            new("crash_event_spam", CrashEventsCategory, "Event Spam", "Local Block", "High-rate Photon events that can destabilize, lag, or crash the session.");

        private static ProtectionEntryDefinition CreateInvalidBodySyncDefinition() =>
            new("invalid_body_sync", CrashEventsCategory, "Invalid Body Sync", "Local Repair", "Repairs non-finite body positions, velocities, look values and movement data before they reach physics and the stored interpolation state. Never changes another client's state.");

        private static ProtectionEntryDefinition CreateKillEventDefinition() =>
            new("kill_event", CrashEventsCategory, "Kill My Scout", "Local Block", "Death, kill, and zombify RPCs targeting your scout from a non-owner sender.");

        private static ProtectionEntryDefinition CreateMalformedSyncDataDefinition() =>
            new("malformed_sync_data", CrashEventsCategory, "Malformed Sync Data", "Local Block", "Rejects truncated, oversized, invalid-count or non-finite status, affliction, thorn, inventory, run-setting and map-item sync data before PEAK deserializes it.");

        /// <summary>
        /// The rates, burst size, player count and grace multiplier quoted here are wording only.
        /// Editing them changes what is shown, not any limit.
        /// </summary>
        private static ProtectionEntryDefinition CreatePacketOverloadDefinition() =>
            new("packet_overload", CrashEventsCategory, "Packet Overload", "Local excess gameplay traffic only", "Limits aggregate incoming gameplay events per player before RPC, sync, or spawn dispatch. Allows 250 events/second with a 500-event burst per sender, with extra capacity for host traffic in large lobbies (including 30 players), and raised fourfold during join/loading grace. Excess events are discarded locally; traffic resumes automatically. Server join/leave/property events remain available. Cannot prevent transport or server timeouts.");

        /// <summary>
        /// The 30-detection threshold and the 30-second block are likewise only text. Keep them
        /// consistent with whatever logic applies the timeout.
        /// </summary>
        private static ProtectionEntryDefinition CreateSenderTimeoutDefinition() =>
            new("sender_spam_timeout", CrashEventsCategory, "Spam Timeout", "Opt-in Local Block (30s, per player)", "Disabled by default. When Block Event is enabled, players who keep triggering spam protections (crash, RPC, event, sync, malformed, or spawn spam) are counted per sender. After 30 or more full spam detections in a short window, all events and sync traffic from that player are blocked locally for 30 seconds, lifted automatically, and re-applied if the spam continues. Short network bursts never trip this on their own.");

        private static ProtectionEntryDefinition CreateAscentChangeAbuseDefinition() =>
            new("ascent_change_abuse", HostCategory, "Ascent Change", "Local Block + Host Re-sync + Host Kick", "Ascent difficulty changes sent by a player who is not the current host. Blocked locally; as host, the correct ascent is re-synced to all scouts after a blocked attempt. Authorization follows host migration automatically.");

        private static ProtectionEntryDefinition CreateHostControlAbuseDefinition() =>
            new("host_control_abuse", HostCategory, "Fake Host Authority", "Host/Master Authority Block + Host Kick", "Non-master clients sending expedition, world-state, fog, or end-game control RPCs.");

        private static ProtectionEntryDefinition CreateHostTakeoverDefinition() =>
            new("host_takeover", HostCategory, "Host Takeover", "Reclaim Your Host", "Reclaims host when an identified remote sender takes it from you without your transfer. Legitimate host departure and transfers made by the current host remain allowed. Photon applies the change before it can be reclaimed.");

        private static ProtectionEntryDefinition CreateBalloonAbuseDefinition() =>
            new("balloon_abuse", ModdedEventsCategory, "Balloon Abuse", "Local Block", "Rejects invalid balloon colours or heights and balloons attached to another scout by a non-host. Owner replay on joining remains allowed.");

        private static ProtectionEntryDefinition CreateBuildableAbuseDefinition() =>
            new("buildable_abuse", ModdedEventsCategory, "Buildable Abuse", "Local Block", "Rejects building with someone else's item, invalid placement data, and more than 20 live build requests per minute. Buffered replay on joining is excluded from the rate limit.");

        private static ProtectionEntryDefinition CreateDynamiteBeehiveSpawnSpamDefinition() =>
            new("dynamite_spawn_spam", ModdedEventsCategory, "Explosive Spam", "Local Block", "Blocks repeated dynamite, beehive/bee-swarm, blowdart-hit, and sunscreen effects. Locally removes the offending dynamite, dart source, or bee objects when blocked.");

        private static ProtectionEntryDefinition CreateInventoryAuthorityDefinition() =>
            new("inventory_authority", ModdedEventsCategory, "Forged Inventory", "Local Block / Host Inventory Authority", "Outside join/reconnect sync, rejects inventory broadcasts from non-hosts and forced inventories without a nearby backpack swap. Swap checks preserve ordinary item IDs and instance GUIDs, and require an observed backpack release before accepting its transfer.");

        private static ProtectionEntryDefinition CreateHiddenBodySyncDefinition() =>
            new("hidden_body_sync", ModdedEventsCategory, "Hidden Body", "Local Repair", "Reveals scouts sent below -5000 metres using their finite ground or climb position. This is a heuristic and does not automatically kick or blacklist anyone.");

        private static ProtectionEntryDefinition CreateItemCloneAbuseDefinition() =>
            new("item_clone_abuse", ModdedEventsCategory, "Illegal Cloning", "Host Request Block", "Rejects clone requests without a held cloning amulet, outside its reach, or targeting non-cloneable items. Only the host creates clones.");

        private static ProtectionEntryDefinition CreateItemSpawnBlockDefinition() =>
            new("item_spawn_block", ModdedEventsCategory, "Item Injection", "Local Block", "Unauthorized item spawns or inventory syncs targeting your hand or slots.");

        private static ProtectionEntryDefinition CreateItemSourceValidationDefinition() =>
            new("item_source_validation", ModdedEventsCategory, "Spawn In Hands", "Host Request Block", "As host, rejects remote spawn-in-hand requests except the airport passport and the configured Grapple start item. Local host spawns stay allowed.");

        private static ProtectionEntryDefinition CreateSuspiciousPrefabSpawnDefinition() =>
            new("suspicious_prefab_spawn", ModdedEventsCategory, "Suspicious Prefab", "Local Block", "Non-vanilla network prefab instantiation from remote clients.");

        private static ProtectionEntryDefinition CreateCrabAfflictionDefinition() =>
            new("crab_affliction", RpcCategory, "Crab Affliction", "Local Block + Host Kick", "The Crab status is not used anywhere in PEAK, so any attempt to apply it is a mod injection. Incoming Crab is stripped locally while every legitimate status in the same sync still applies. As host, enabling Kick also removes the sender so they cannot crab anyone else.");

        /// <summary>
        /// The first argument here, "force_action_rpc", is the literal that Get falls back to. If
        /// this entry is removed from Entries, any Get call with an unknown id throws
        /// KeyNotFoundException.
        /// </summary>
        private static ProtectionEntryDefinition CreateForceActionRpcDefinition() =>
            new("force_action_rpc", RpcCategory, "Forced Actions", "Local Block", "Forced falls, pass-outs, slips, and teleports through WarpPlayerRPC or RPCA_ReviveAtPosition targeting your scout. Legitimate revives remain allowed.");

        private static ProtectionEntryDefinition CreateInventoryRpcBlockDefinition() =>
            new("inventory_rpc_block", RpcCategory, "Inventory Manipulation", "Local Block", "Remote inventory, slot, held-item, and pickup RPCs targeting your scout.");

        private static ProtectionEntryDefinition CreateKickShieldDefinition() =>
            new("kick_shield", RpcCategory, "Player Kicks", "Opt-in Local Block", "Disabled by default. Locally ignores another scout's kick animation and its immediate fall/force effects against you. Does not affect lobby removal or send recovery RPCs.");

        private static ProtectionEntryDefinition CreateRpcSpamBlockDefinition() =>
            new("rpc_spam_block", RpcCategory, "RPC Spam", "Local Block", "Excessive repeated RPCs from the same sender in a short window.");

        private static ProtectionEntryDefinition CreateForcedPickupDefinition() =>
            new("forced_pickup", RpcCategory, "Unrequested Pickups", "Local Block + Local Inventory Cleanup", "Rejects pickup acknowledgements for your scout when you made no recent pickup or item-use request. Join/reconnect sync is exempt. A host-relayed spawn cannot identify the original requester, so it never automatically punishes the host.");

        private static ProtectionEntryDefinition CreateUnwantedCarryDefinition() =>
            new("unwanted_carry", RpcCategory, "Unwanted Carry", "Local Block", "Locally blocks other players from carrying your living scout, impersonating another carrier, or starting a carry from more than eight metres away. Legitimate nearby rescues while dead or fully passed out remain allowed. It never sends a drop RPC or changes another client's carry state.");

        /// <summary>
        /// Exposes the Entries array itself as a read-only list, without copying it. It holds the
        /// thirty entries in array order.
        /// </summary>
        public static IReadOnlyList<ProtectionEntryDefinition> All => Entries;

        /// <summary>
        /// Keys are compared ordinally, so the comparison is case-sensitive. If two entries share
        /// an Id, ToDictionary throws during type initialization.
        /// </summary>
        private static readonly Dictionary<string, ProtectionEntryDefinition> ById = Entries.ToDictionary(entry => entry.Id, System.StringComparer.Ordinal);

        /// <summary>
        /// Every entry's FullCategory must be distinct for the same reason. IsEntryCategory depends
        /// on each full path naming exactly one entry.
        /// </summary>
        private static readonly Dictionary<string, ProtectionEntryDefinition> ByFullCategory = Entries.ToDictionary(entry => entry.FullCategory, System.StringComparer.Ordinal);

        /// <summary>
        /// Initialized after Entries because it appears later in the file. BuildByCategory reads
        /// Entries directly.
        /// </summary>
        private static readonly Dictionary<string, ProtectionEntryDefinition[]> ByCategory = BuildByCategory();

        /// <summary>
        /// Returns one group's entries in Entries order. A category that no entry carries gives an
        /// empty sequence, never null, so callers can enumerate the result without a null check.
        /// </summary>
        public static IEnumerable<ProtectionEntryDefinition> InCategory(string category)
        {
            // The IsNullOrEmpty test comes first because Dictionary.TryGetValue throws on a null
            // key.
            if (string.IsNullOrEmpty(category) || !ByCategory.TryGetValue(category, out ProtectionEntryDefinition[] entries))
                return System.Array.Empty<ProtectionEntryDefinition>();

            // The stored array is returned as it is, not a copy, so every call for the same
            // category yields the same instance.
            return entries;
        }

        /// <summary>
        /// Never returns null while the fallback entry exists. For example, Get("kill_event") finds
        /// that entry. Get("Kill_Event") misses under the ordinal comparer, so it returns the
        /// "force_action_rpc" definition, as null and empty ids do.
        /// </summary>
        public static ProtectionEntryDefinition Get(string id) =>
            !string.IsNullOrEmpty(id) && ById.TryGetValue(id, out ProtectionEntryDefinition entry)
                ? entry
                : ById["force_action_rpc"];

        /// <summary>
        /// Tells whether a menu path is exactly one entry's FullCategory. If so, it hands back that
        /// entry so the caller can show it directly.
        /// </summary>
        public static bool IsEntryCategory(string category, out ProtectionEntryDefinition entry)
        {
            // The empty check comes before the lookup so that a null path returns false rather
            // than throwing from TryGetValue.
            if (!string.IsNullOrEmpty(category) && ByFullCategory.TryGetValue(category, out entry))
                return true;

            // An out parameter must be assigned on every return path. On a miss the caller
            // therefore always receives null here, whatever TryGetValue left behind.
            entry = null;
            return false;
        }

        /// <summary>
        /// Maps a null entry to an empty string rather than throwing. Callers can pass the result
        /// straight to string APIs.
        /// </summary>
        public static string GetEntryCategory(ProtectionEntryDefinition entry) => entry != null ? entry.FullCategory : string.Empty;

        /// <summary>
        /// Grouping is done in two passes. The first collects entries into growable lists keyed by
        /// Category, and the second copies each list into an exactly sized array that InCategory
        /// can hand out.
        /// </summary>
        private static Dictionary<string, ProtectionEntryDefinition[]> BuildByCategory()
        {
            // Uses an ordinal comparer so that grouping matches the ordinal lookup in InCategory.
            // Two categories differing only in case form separate groups.
            Dictionary<string, List<ProtectionEntryDefinition>> grouped = new(System.StringComparer.Ordinal);
            // Entries are visited in array order and appended. Each group's array therefore keeps
            // the relative order the entries have in Entries.
            foreach (ProtectionEntryDefinition entry in Entries)
            {
                // The first entry seen with a given category creates that category's list, and
                // later entries with the same category reuse it.
                if (!grouped.TryGetValue(entry.Category, out List<ProtectionEntryDefinition> entries))
                {
                    entries = new List<ProtectionEntryDefinition>();
                    grouped[entry.Category] = entries;
                }

                entries.Add(entry);
            }

            // Sized to the number of groups, so filling it never triggers a resize. The ordinal
            // comparer is repeated here because the new dictionary does not inherit it from
            // grouped.
            Dictionary<string, ProtectionEntryDefinition[]> byCategory = new(grouped.Count, System.StringComparer.Ordinal);
            // The order in which groups are copied does not matter, since the result is only read
            // by key.
            foreach (KeyValuePair<string, List<ProtectionEntryDefinition>> pair in grouped)
                byCategory[pair.Key] = pair.Value.ToArray();

            return byCategory;
        }
    }
}
