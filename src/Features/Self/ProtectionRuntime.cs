/*
 * Decides, reports and records what happens when a self-protection guard sees a suspicious event.
 * Handle first resolves who sent it. It then decides whether to block from the entry's options,
 * learn mode and the attribution's validation outcome. Next it sends the event to the
 * notification, log and chat paths, records the decision, and may blacklist or kick a confirmed
 * abuser. Four static timestamp dictionaries, keyed by strings built from entry, event and sender
 * identity, rate-limit each output path separately; they are capped in size and emptied by
 * OnRoomChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Misc;
using TelvaRen.Runtime.Network;
using TelvaRen.UI;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TelvaRen.Features.Self;

/// <summary>Shared event logging policy for self-protection guards.</summary>
internal static class ProtectionRuntime
{
    private const float NotifyCooldown = 0.8f;
    private const float SpamNotifyCooldown = 60f;
    private const float EventLogCooldown = 1.5f;
    private const float AnnounceCooldown = 3f;
    private const float AutomaticAbuseResponseCooldown = 10f;
    /// <summary>
    /// Upper bound on entries per cooldown dictionary; TrimCooldownStore drops the oldest entry
    /// once this is exceeded.
    /// </summary>
    private const int MaxCooldownEntries = 1024;

    /// <summary>
    /// Last pass time for each dedupe key. Each output path has its own dictionary, so a key
    /// throttled for notifications can still be logged.
    /// </summary>
    private static readonly Dictionary<string, float> LastNotification = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, float> LastEventLog = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, float> LastAnnouncement = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, float> LastAutomaticAbuseResponse = new(StringComparer.Ordinal);

    /// <summary>
    /// Handles a dangerous event after a guard decides whether it should run.
    /// </summary>
    /// <returns>True when the caller should cancel the original method.</returns>
    public static bool Handle(
        string entryId,
        string eventName,
        Photon.Realtime.Player? sender,
        PhotonView? targetView,
        string? methodName,
        string? detail = null,
        bool confirmedAbuse = false,
        bool automaticHostResponse = false,
        RpcAttribution? attribution = null,
        string? validationResult = null,
        string? notificationDescription = null)
    {
        // An explicit attribution wins, then the current RPC sender context, then one resolved
        // from the sender's actor number (0 when there is no sender) and the target view.
        attribution ??= RpcSenderContext.Current
            ?? RpcSenderContext.ResolveEventActor(
                sender?.ActorNumber ?? 0,
                sender,
                targetView,
                methodName,
                0,
                targetView,
                0);

        // Events from the local player are never blocked or reported.
        if (sender is { IsLocal: true })
            return false;

        // Authoritative loopback sends are local self work, not third-party sender actions.
        if (attribution?.HasAuthoritativeSender == true &&
            RpcSenderContext.SenderIsSelf(attribution.SenderActor))
            return false;

        var definition = ProtectionCatalog.Get(entryId);
        var options = ProtectionSettings.GetOptions(definition.Id);
        var learnMode = MenuFeatures.ProtectionLearnMode;
        var enforceable = RpcSenderContext.CanEnforce(attribution);
        var outcome = ResolveValidationOutcome(attribution, validationResult);
        var networkDecision = IsNetworkProtectionDecision(attribution, methodName);
        // Example: an RPC-prefixed method whose outcome is Allowed is a network decision that was
        // not rejected, so it is only observed even with BlockEvent on. The same event with
        // outcome Denied or RateLimited is blocked. A non-network event is blocked whenever
        // BlockEvent is on, learn mode is off and the attribution can be enforced.
        var alreadyRejected = outcome == RpcValidationOutcome.Denied
            || outcome == RpcValidationOutcome.RateLimited;
        // Local/editable values are intentionally observed but never enforced.
        var block = options.BlockEvent && !learnMode && enforceable
            && (!networkDecision || alreadyRejected);
        // A blank event name falls back to the entry's display name.
        var safeEvent = string.IsNullOrWhiteSpace(eventName) ? definition.Name : eventName.Trim();
        // An explicit validation string takes precedence over the attribution's own
        // ValidationResult.
        var effectiveValidation = !string.IsNullOrWhiteSpace(validationResult)
            ? validationResult.Trim()
            : attribution?.ValidationResult;
        if (!enforceable)
        {
            // Any validation text is kept and gets the observed-only suffix. With no text, the
            // result is "observed action=observed-only-non-authoritative".
            effectiveValidation = (string.IsNullOrWhiteSpace(effectiveValidation)
                ? "observed"
                : effectiveValidation) + " action=observed-only-non-authoritative";
        }

        // The sender text is formatted once, and only when at least one output option is on.
        if (options.ShowNotification || options.WriteLog || options.AnnounceChat)
        {
            var senderText = FormatSender(sender, attribution);

            if (options.ShowNotification)
                Notify(definition, safeEvent, senderText, block, outcome, sender, attribution, notificationDescription);

            if (options.WriteLog)
            {
                // The log key includes the method name, block flag and outcome, so the same event
                // with a different outcome is logged separately within the 1.5 s window.
                var logKey = BuildEventKey(definition, safeEvent, sender, attribution, methodName, block, outcome);
                if (ShouldPassCooldown(LastEventLog, logKey, EventLogCooldown))
                {
                    var observed = outcome == RpcValidationOutcome.Allowed;
                    var message = BuildMessage(
                        definition, block, observed, safeEvent, senderText,
                        methodName, targetView, detail, attribution, effectiveValidation);
                    // Label precedence is LEARN in learn mode, then BLOCKED, then OBSERVED for
                    // Allowed outcomes, otherwise DETECTED.
                    ProtectionLog.WriteEvent(
                        learnMode ? "LEARN" : block ? "BLOCKED" : observed ? "OBSERVED" : "DETECTED",
                        definition.Name,
                        message,
                        attribution);
                }
            }

            if (options.AnnounceChat)
                Announce(definition, safeEvent, senderText, block, outcome == RpcValidationOutcome.Allowed);
        }

        // This mapping runs after the notify, log and announce paths, so they still see
        // NotEvaluated and report the event as detected. Only the recorded decision gets Denied or
        // Observed.
        if (outcome == RpcValidationOutcome.NotEvaluated)
            outcome = block ? RpcValidationOutcome.Denied : RpcValidationOutcome.Observed;

        RpcSenderContext.RecordProtectionDecision(attribution, outcome, effectiveValidation, block);

        var punishedPlayer = RpcSenderContext.ResolvePunishablePlayer(attribution, sender);
        // A blacklist or kick needs an actual block, a caller that allows an automatic host
        // response, confirmed abuse, and a player that can be resolved.
        if (block && automaticHostResponse && confirmedAbuse && punishedPlayer is not null)
            ApplyAutomaticAbuseResponse(definition, options, punishedPlayer, safeEvent, attribution);

        return block;
    }

    /// <summary>
    /// Writes a plain log entry only when the entry's WriteLog option is enabled.
    /// </summary>
    public static void Info(string entryId, string message, RpcAttribution? attribution = null)
    {
        // Unlike Handle, these entries bypass every cooldown; only the entry's WriteLog option
        // gates them.
        var definition = ProtectionCatalog.Get(entryId);
        if (ProtectionSettings.GetOption(definition.Id, ProtectionOption.WriteLog))
            ProtectionLog.WriteEvent("INFO", definition.Name, AppendAttribution(message, attribution), attribution);
    }

    /// <summary>
    /// Writes a warning entry only when the entry's WriteLog option is enabled.
    /// </summary>
    public static void Warning(string entryId, string message, RpcAttribution? attribution = null)
    {
        // Same WriteLog gate and no cooldown as Info; only the WARNING label differs.
        var definition = ProtectionCatalog.Get(entryId);
        if (ProtectionSettings.GetOption(definition.Id, ProtectionOption.WriteLog))
            ProtectionLog.WriteEvent("WARNING", definition.Name, AppendAttribution(message, attribution), attribution);
    }

    /// <summary>
    /// Resets transient protection state after joining, leaving, or switching rooms.
    /// </summary>
    public static void OnRoomChanged()
    {
        // Clears the kick registry and every cooldown dictionary, so throttling starts fresh after
        // the room change.
        ProtectionKickRegistry.Clear();
        LastNotification.Clear();
        LastEventLog.Clear();
        LastAnnouncement.Clear();
        LastAutomaticAbuseResponse.Clear();
    }

    /// <summary>
    /// Builds the descriptive log text without adding another message prefix.
    /// </summary>
    private static string BuildMessage(
        ProtectionEntryDefinition entry,
        bool blocked,
        bool observed,
        string safeEvent,
        string senderText,
        string? methodName,
        PhotonView? targetView,
        string? detail,
        RpcAttribution? attribution,
        string? validation)
    {
        // Example: a blocked event X from "Player #3" begins "Blocked X from Player #3." before
        // the optional scope, method, view, detail and validation parts.
        var builder = new StringBuilder(96)
            .Append(blocked ? "Blocked " : observed ? "Observed " : "Detected ")
            .Append(safeEvent)
            .Append(" from ")
            .Append(senderText)
            .Append('.');

        if (!string.IsNullOrWhiteSpace(entry.BlockScope))
            builder.Append(" scope=").Append(entry.BlockScope);
        if (!string.IsNullOrWhiteSpace(methodName))
            builder.Append(" method=").Append(methodName);
        if (targetView)
            builder.Append(" targetView=").Append(targetView.ViewID.ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(detail))
            builder.Append(' ').Append(detail.Trim());
        // Validation text is added only when it differs from the attribution's own
        // ValidationResult. The observed-only suffix added in Handle makes it differ.
        if (!string.IsNullOrWhiteSpace(validation) &&
            (attribution == null || !string.Equals(
                validation,
                attribution.ValidationResult,
                StringComparison.Ordinal)))
        {
            builder.Append(" validation=").Append(validation);
        }

        // Attribution formatting is always appended, even when attribution is null.
        builder.Append(' ').Append(RpcSenderContext.FormatForLog(attribution));

        return builder.ToString();
    }

    /// <summary>
    /// Sends a cooldown-gated notification for a blocked or observed event.
    /// </summary>
    private static void Notify(
        ProtectionEntryDefinition entry,
        string eventName,
        string senderText,
        bool blocked,
        RpcValidationOutcome outcome,
        Photon.Realtime.Player? sender,
        RpcAttribution? attribution,
        string? notificationDescription)
    {
        // Automatic punishment remains logged/announced by its own confirmed-abuse
        // path; the direct guard hit stays quiet and product-focused.
        if (string.Equals(entry.Id, "known_cheater_auto_blacklist", StringComparison.Ordinal))
            return;
        // Misc > Notifications > Notify Modder Detections & Protections.
        if (!MenuFeatures.RpcNotifications)
            return;

        var spamEntry = IsSpamEntry(entry.Id);
        var cooldown = spamEntry ? SpamNotifyCooldown : NotifyCooldown;
        // Spam responses cool down by sender key (not event name/view) so rapidly-changing
        // target view ids do not bypass the 60s SpamNotifyCooldown. Other entries keep
        // the full event/sender/block dedupe key.
        var key = spamEntry
            ? entry.Id + ":" + GetSenderIdentityKey(sender, attribution)
            : entry.Id + ":" + eventName + ":" + senderText + ":" + blocked;
        if (!ShouldPassCooldown(LastNotification, key, cooldown))
            return;

        // Allowed outcomes give an Info notification titled Observed; blocked and other outcomes
        // give a Warning. A non-blank notificationDescription replaces the default "event from
        // sender" text.
        var observed = outcome == RpcValidationOutcome.Allowed;
        NotificationSystem.Push(
            blocked ? "Protection Blocked" : observed ? "Protection Observed" : "Protection Detected",
                string.IsNullOrWhiteSpace(notificationDescription)
                ? $"{eventName} from {senderText}"
                : notificationDescription.Trim(),
            observed ? NotificationKind.Info : NotificationKind.Warning);
    }

    /// <summary>
    /// True for sender/resource-spam protections that need identity-based notify dedupe.
    /// </summary>
    private static bool IsSpamEntry(string entryId)
    {
        // Ordinal, case-sensitive match against four fixed entry ids.
        return string.Equals(entryId, "crash_event_spam", StringComparison.Ordinal)
            || string.Equals(entryId, "packet_overload", StringComparison.Ordinal)
            || string.Equals(entryId, "rpc_spam_block", StringComparison.Ordinal)
            || string.Equals(entryId, "sender_spam_timeout", StringComparison.Ordinal);
    }

    /// <summary>
    /// Announces a blocked or observed event to text chat with flood cooldown.
    /// </summary>
    private static void Announce(
        ProtectionEntryDefinition entry,
        string eventName,
        string senderText,
        bool blocked,
        bool observed)
    {
        // The key includes both the block and observed flags, so a changed result is announced
        // even within the 3 s window.
        var key = entry.Id + ":" + eventName + ":" + senderText + ":" + blocked + ":" + observed;
        if (!ShouldPassCooldown(LastAnnouncement, key, AnnounceCooldown))
            return;

        var message = $"[Protection] {(blocked ? "Blocked " : observed ? "Observed " : "Detected ")}{eventName} from {senderText}.";
        // A failed chat send is logged as a WARNING when the entry writes logs; the announcement
        // is not retried.
        var sent = TextChatRuntime.AnnounceSystem(message);
        if (ProtectionSettings.GetOption(entry.Id, ProtectionOption.WriteLog))
            ProtectionLog.Write(sent ? "ANNOUNCE" : "WARNING", entry.Name, $"{(sent ? "Announced in text chat: " : "Could not announce in text chat: ")}{message}");
    }

    /// <summary>
    /// Applies local admin actions only after network abuse is confirmed, not merely detected.
    /// </summary>
    private static void ApplyAutomaticAbuseResponse(
        ProtectionEntryDefinition entry,
        ProtectionOptions options,
        Photon.Realtime.Player sender,
        string eventName,
        RpcAttribution? attribution)
    {
        // A null or local player never gets an automatic response, repeating the check Handle
        // already makes.
        if (sender == null || sender.IsLocal)
            return;

        if (!options.AddToBlacklist && !options.KickHost)
            return;

        // No attribution is passed, so the key uses the user id, then the actor number, then the
        // nickname.
        var senderKey = entry.Id + ":" + GetSenderIdentityKey(sender);

        // Blacklisting runs before the host check, so it still happens when the local client is
        // not master.
        if (options.AddToBlacklist &&
            ShouldPassCooldown(LastAutomaticAbuseResponse, senderKey + ":blacklist", AutomaticAbuseResponseCooldown))
        {
            AddSenderToBlacklist(entry, sender, eventName, attribution);
        }

        if (options.KickHost)
        {
            // Without master status the kick is skipped. The skip is logged at most once per 10 s
            // per sender, in the event-log dictionary under its own key suffix.
            if (!HostAuthority.IsLocalMaster())
            {
                var skippedKey = senderKey + ":kick-skipped-not-master";
                if (options.WriteLog &&
                    ShouldPassCooldown(LastEventLog, skippedKey, AutomaticAbuseResponseCooldown))
                {
                    ProtectionLog.Write(
                        "INFO",
                        entry.Name,
                        AppendAttribution($"Kick skipped for {FormatSender(sender)} because local client is not host/master.", attribution));
                }
                return;
            }

            var kickCooldownKey = senderKey + ":kick";
            // The kick cooldown is separate from the blacklist cooldown, so both can fire for the
            // same event.
            if (ShouldPassCooldown(LastAutomaticAbuseResponse, kickCooldownKey, AutomaticAbuseResponseCooldown))
                KickSenderAsHost(entry, options, sender, eventName, attribution);
        }
    }

    /// <summary>
    /// Adds a confirmed abusive sender to the existing master blacklist.
    /// </summary>
    private static void AddSenderToBlacklist(ProtectionEntryDefinition entry, Photon.Realtime.Player sender, string eventName, RpcAttribution? attribution)
    {
        var record = RecentPlayersStore.BuildRecord(sender);
        if (record == null)
        {
            ProtectionLog.Write("WARNING", entry.Name, AppendAttribution($"Could not build blacklist record for {FormatSender(sender)} after confirmed abuse: {eventName}.", attribution));
            return;
        }

        // Checking Contains first keeps repeat abuse by an already-listed player silent; only a
        // new record produces a BLACKLIST or WARNING line.
        var alreadyExists = PlayerBlacklistStore.Contains(record);
        var added = PlayerBlacklistStore.Add(record);
        if (!alreadyExists)
        {
            if (added)
                ProtectionLog.Write("BLACKLIST", entry.Name, AppendAttribution($"Automatically blacklisted {FormatSender(sender)} after confirmed abuse: {eventName}.", attribution));
            else
                ProtectionLog.Write("WARNING", entry.Name, AppendAttribution($"Could not add blacklist record for {FormatSender(sender)} after confirmed abuse: {eventName}.", attribution));
        }
    }

    /// <summary>
    /// Kicks a confirmed abusive sender directly.
    /// </summary>
    private static void KickSenderAsHost(ProtectionEntryDefinition entry, ProtectionOptions options, Photon.Realtime.Player sender, string eventName, RpcAttribution? attribution)
    {
        var kicked = false;
        try
        {
            // Players without a positive actor number are not kicked, and the result is logged as
            // not completed.
            if (sender.ActorNumber > 0)
            {
                var name = string.IsNullOrWhiteSpace(sender.NickName) ? "Player" : sender.NickName.Trim();
                // The registry entry is made before the kick call. If Kick throws, the entry stays
                // registered while kicked remains false.
                ProtectionKickRegistry.Register(sender.ActorNumber, name, entry.Name);
                PlayerHandler.Kick(sender.ActorNumber);
                kicked = true;
            }
        }
        catch (Exception ex)
        {
            // With WriteLog on, a thrown kick produces this warning and then the "did not
            // complete" line below.
            if (options.WriteLog)
                ProtectionLog.Write("WARNING", entry.Name, AppendAttribution($"Automatic kick failed for {FormatSender(sender)}: {ex.Message}", attribution));
        }

        if (!options.WriteLog)
            return;

        ProtectionLog.Write(
            kicked ? "KICK" : "WARNING",
            entry.Name,
            AppendAttribution(kicked
                ? $"Automatic host kick issued for {FormatSender(sender)} after confirmed abuse: {eventName}."
                : $"Automatic host kick did not complete for {FormatSender(sender)} after confirmed abuse: {eventName}.", attribution));
    }

    /// <summary>
    /// Returns true when a cooldown key can emit another event.
    /// </summary>
    private static bool ShouldPassCooldown(Dictionary<string, float> store, string key, float cooldownSeconds)
    {
        // Example with a 0.8 s cooldown: events at 0, 0.5 and 1.0 s pass, fail, pass, because the
        // stored time only updates on a pass.
        var now = Time.unscaledTime;
        if (store.TryGetValue(key, out var last) &&
            now - last < cooldownSeconds)
        {
            return false;
        }

        store[key] = now;
        // Each pass adds at most one key, so removing one entry keeps the dictionary at
        // MaxCooldownEntries.
        TrimCooldownStore(store);
        return true;
    }

    /// <summary>
    /// Gets a stable dedupe key for repeated protection events.
    /// </summary>
    private static string BuildEventKey(
        ProtectionEntryDefinition entry,
        string eventName,
        Photon.Realtime.Player? sender,
        RpcAttribution? attribution,
        string? methodName,
        bool blocked,
        RpcValidationOutcome outcome)
    {
        return entry.Id + ":" +
               eventName + ":" +
               GetSenderIdentityKey(sender, attribution) + ":" +
               (methodName ?? string.Empty) + ":" +
               blocked + ":" +
               outcome;
    }

    /// <summary>
    /// Gets a stable identity key for cooldown dedupe across name changes.
    /// </summary>
    private static string GetSenderIdentityKey(Photon.Realtime.Player? sender, RpcAttribution? attribution = null)
    {
        // Precedence: an authoritative attribution actor first. With no sender, the attribution
        // actor or "unknown" is used. Otherwise the user id, then the actor number, then the
        // trimmed nickname.
        if (attribution?.HasAuthoritativeSender == true)
            return "actor:" + attribution.SenderActor.ToString(CultureInfo.InvariantCulture);

        if (sender == null)
            return attribution != null && attribution.SenderActor > 0
                ? "actor:" + attribution.SenderActor.ToString(CultureInfo.InvariantCulture)
                : "unknown";

        if (!string.IsNullOrWhiteSpace(sender.UserId))
            return "user:" + sender.UserId.Trim();

        if (sender.ActorNumber > 0)
            return "actor:" + sender.ActorNumber.ToString(CultureInfo.InvariantCulture);

        return "name:" + (sender.NickName ?? string.Empty).Trim();
    }

    /// <summary>
    /// Formats a sender with actor and user details when available.
    /// </summary>
    private static string FormatSender(Photon.Realtime.Player? sender, RpcAttribution? attribution = null)
    {
        // An authoritative attribution naming a different actor than the sender is displayed
        // instead of the sender object.
        if (attribution?.HasAuthoritativeSender == true &&
            (sender == null || sender.ActorNumber != attribution.SenderActor))
        {
            return string.IsNullOrWhiteSpace(attribution.SenderName)
                ? "actor #" + attribution.SenderActor.ToString(CultureInfo.InvariantCulture)
                : attribution.SenderName;
        }

        if (sender == null)
            return attribution != null && attribution.SenderActor > 0
                ? string.IsNullOrWhiteSpace(attribution.SenderName)
                    ? "actor #" + attribution.SenderActor.ToString(CultureInfo.InvariantCulture)
                    : attribution.SenderName
                : "unknown sender";

        // Example: a blank nickname, actor 3, no user id and no mod flag gives "Player #3". When
        // present, the mod flag comes before the user id.
        var name = string.IsNullOrWhiteSpace(sender.NickName) ? "Player" : sender.NickName.Trim();
        var actor = sender.ActorNumber > 0 ? " #" + sender.ActorNumber.ToString(CultureInfo.InvariantCulture) : string.Empty;
        var userId = string.IsNullOrWhiteSpace(sender.UserId) ? string.Empty : " userId=" + sender.UserId;
        var modFlag = PlayerFlagDetector.GetKnownModFlagText(sender);
        var flag = string.IsNullOrEmpty(modFlag) ? string.Empty : " [" + modFlag + "]";
        return name + actor + flag + userId;
    }

    /// <summary>
    /// Adds compact attribution only for entries that can have it.
    /// </summary>
    private static string AppendAttribution(string message, RpcAttribution? attribution)
    {
        return attribution == null
            ? message
            : message + " " + RpcSenderContext.FormatForLog(attribution);
    }

    private static RpcValidationOutcome ResolveValidationOutcome(
        RpcAttribution? attribution,
        string? validationResult)
    {
        // An evaluated attribution outcome always wins. The string is parsed only when the outcome
        // is NotEvaluated and the string is not blank.
        var outcome = attribution?.ValidationOutcome ?? RpcValidationOutcome.NotEvaluated;
        if (outcome != RpcValidationOutcome.NotEvaluated || string.IsNullOrWhiteSpace(validationResult))
            return outcome;

        // Compatibility path: older call sites may still pass a single precomputed
        // validation string instead of an evaluated attribution outcome.
        var value = validationResult.Trim();
        // The timeout prefix is tested before the plain "blocked" prefix, so "blocked
        // active-per-sender-timeout" maps to RateLimited rather than Denied. Matching ignores
        // case, and unknown text stays NotEvaluated.
        if (value.StartsWith("rate-limited", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("blocked active-per-sender-timeout", StringComparison.OrdinalIgnoreCase))
            return RpcValidationOutcome.RateLimited;
        if (value.StartsWith("blocked", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("prevented", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("denied", StringComparison.OrdinalIgnoreCase))
            return RpcValidationOutcome.Denied;
        if (value.StartsWith("allowed", StringComparison.OrdinalIgnoreCase))
            return RpcValidationOutcome.Allowed;

        return RpcValidationOutcome.NotEvaluated;
    }

    private static bool IsNetworkProtectionDecision(RpcAttribution? attribution, string? methodName)
    {
        // Raw RPC data marks a network event regardless of the method name; otherwise an ordinal,
        // case-sensitive name prefix decides.
        if (attribution?.RawRpcData != null)
            return true;

        if (string.IsNullOrEmpty(methodName))
            return false;

        return methodName.StartsWith("RPC", StringComparison.Ordinal)
            || methodName.StartsWith("RPCA", StringComparison.Ordinal)
            || methodName.StartsWith("PhotonEvent", StringComparison.Ordinal)
            || methodName.StartsWith("EventCode", StringComparison.Ordinal)
            || methodName.StartsWith("NetworkInstantiate", StringComparison.Ordinal);
    }

    private static void TrimCooldownStore(Dictionary<string, float> store)
    {
        // Linear scan for the smallest timestamp. Among equal oldest times, the first one
        // enumerated is removed.
        if (store.Count <= MaxCooldownEntries)
            return;

        string? oldestKey = null;
        var oldest = float.MaxValue;
        foreach (var pair in store)
        {
            if (pair.Value >= oldest)
                continue;
            oldest = pair.Value;
            oldestKey = pair.Key;
        }

        if (oldestKey != null)
            store.Remove(oldestKey);
    }
}
