/*
 * Holds the per-entry protection settings and the machinery around a protection decision.
 * ProtectionEntryState holds editable switches and turns them into read-only ProtectionOptions;
 * NetworkProtectionDecision marks a call's RPC attribution as denied and passes the verdict to
 * ProtectionRuntime.Handle. ProtectionKickRegistry keeps a name and reason for an actor for up to
 * 30 seconds so they can be read back once. ProtectionLog formats and rate-limits lines on the
 * calling thread and queues them under one lock; a single background thread drains the queue into
 * a file. PickupRequestProtection matches incoming pickup confirmations against recent local
 * requests and checks host-side spawn-in-hand requests.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using TelvaRen;
using TelvaRen.Runtime.Network;
using HarmonyLib;
using Peak.Network;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using static TelvaRen.Runtime.Player.SteamPlayerActions;

namespace TelvaRen.Features.Self;

using Player = Photon.Realtime.Player;

/// <summary>
/// Read-only snapshot of the six switches, built by ProtectionEntryState.ToOptions; later edits to
/// the state object do not change a snapshot already taken.
/// </summary>
internal readonly struct ProtectionOptions
{
    public ProtectionOptions(
        bool showNotification,
        bool blockEvent,
        bool writeLog,
        bool announceChat,
        bool addToBlacklist,
        bool kickHost
    )
    {
        ShowNotification = showNotification;
        BlockEvent = blockEvent;
        WriteLog = writeLog;
        AnnounceChat = announceChat;
        AddToBlacklist = addToBlacklist;
        KickHost = kickHost;
    }
    public bool ShowNotification { get; }
    public bool BlockEvent { get; }
    public bool WriteLog { get; }
    public bool AnnounceChat { get; }
    public bool AddToBlacklist { get; }
    public bool KickHost { get; }
}

/// <summary>
/// Editable settings for one entry; a new instance notifies, blocks and logs, but does not
/// announce, blacklist or kick until those switches are turned on.
/// </summary>
internal sealed class ProtectionEntryState
{
    public bool ShowNotification { get; set; } = true;
    public bool BlockEvent { get; set; } = true;
    public bool WriteLog { get; set; } = true;
    public bool AnnounceChat { get; set; }
    public bool AddToBlacklist { get; set; }
    public bool KickHost { get; set; }

    /// <summary>
    /// Copies all six switches, so changing the copy leaves this instance as it was.
    /// </summary>
    public ProtectionEntryState Clone() => new()
    {
        ShowNotification = ShowNotification,
        BlockEvent = BlockEvent,
        WriteLog = WriteLog,
        AnnounceChat = AnnounceChat,
        AddToBlacklist = AddToBlacklist,
        KickHost = KickHost
    };

    public ProtectionOptions ToOptions() => new(
        ShowNotification,
        BlockEvent,
        WriteLog,
        AnnounceChat,
        AddToBlacklist,
        KickHost
    );
}

/// <summary>
/// Fixed description of one protection entry; FullCategory is joined once here, so category "Items"
/// and name "Spawn" give "Items/Spawn".
/// </summary>
internal sealed class ProtectionEntryDefinition
{
    public ProtectionEntryDefinition(
        string id,
        string category,
        string name,
        string blockScope,
        string description
    )
    {
        Id = id;
        Category = category;
        Name = name;
        BlockScope = blockScope;
        Description = description;
        FullCategory = category + "/" + name;
    }
    public string Id { get; }
    public string Category { get; }
    public string Name { get; }
    public string BlockScope { get; }
    public string Description { get; }
    public string FullCategory { get; }
}

internal static class NetworkProtectionDecision
{
    /// <summary>
    /// Returns whatever ProtectionRuntime.Handle decides, so true tells the caller to block. Before
    /// that, the attribution is pointed at the view and marked Denied with the same "prevented ..."
    /// text that is then passed to Handle.
    /// </summary>
    public static bool Deny(
        string entry,
        string name,
        Player? sender,
        PhotonView? view,
        string method,
        string detail,
        bool confirmed = true,
        bool hostResponse = true
    )
    {
        // An attribution already set for the RPC being processed wins; only when none is current
        // is one resolved from the sender, using actor 0 when the sender is null.
        RpcAttribution attribution =
            RpcSenderContext.Current
            ?? RpcSenderContext.ResolveEventActor(
                sender?.ActorNumber ?? 0,
                sender,
                view,
                method,
                0,
                view,
                0);
        RpcSenderContext.SetTarget(attribution, view, 0);
        RpcSenderContext.SetValidation(
            attribution,
            RpcValidationOutcome.Denied,
            "prevented " + detail,
            false);
        return ProtectionRuntime.Handle(
            entry,
            name,
            sender,
            view,
            method,
            detail,
            confirmed,
            hostResponse,
            attribution,
            "prevented " + detail,
            null);
    }
}

/// <summary>
/// Keeps, for up to 30 seconds, a display name and reason for an actor number so that a later
/// lookup can report them exactly once.
/// </summary>
internal static class ProtectionKickRegistry
{
    private struct KickEntry
    {
        public string PlayerName;
        public string Reason;
        public float RegisteredAt;
    }

    private const float EntryTtl = 30f;
    private static readonly Dictionary<int, KickEntry> Pending = new();
    /// <summary>
    /// Scratch list reused by Register, because entries cannot be removed from Pending while it is
    /// being enumerated.
    /// </summary>
    private static readonly List<int> ExpiredActors = new();

    public static void Clear()
    {
        Pending.Clear();
        ExpiredActors.Clear();
    }

    /// <summary>
    /// Actor numbers of zero or below are ignored. Each call first sweeps entries older than
    /// EntryTtl, which bounds the dictionary when entries are never consumed; registering the same
    /// actor again replaces the entry and restarts its timer. Blank names and reasons become
    /// "Player" and "Protection".
    /// </summary>
    public static void Register(int actorNumber, string playerName, string reason)
    {
        if (actorNumber <= 0)
            return;

        float now = Time.unscaledTime;
        foreach (KeyValuePair<int, KickEntry> item in Pending)
        {
            if (now - item.Value.RegisteredAt > EntryTtl)
                ExpiredActors.Add(item.Key);
        }
        foreach (int actor in ExpiredActors) Pending.Remove(actor);
        ExpiredActors.Clear();

        Pending[actorNumber] = new KickEntry
        {
            PlayerName = string.IsNullOrWhiteSpace(playerName)
                ? "Player"
                : playerName.Trim(),
            Reason = string.IsNullOrWhiteSpace(reason)
                ? "Protection"
                : reason.Trim(),
            RegisteredAt = now
        };
    }

    /// <summary>
    /// The entry is removed before its age is checked, so each registration is consumed at most
    /// once. Example: registered at t=10 and looked up at t=45, the age is 35 &gt; 30, so the entry
    /// is dropped and false is returned.
    /// </summary>
    public static bool TryConsume(int actorNumber, out string playerName, out string reason)
    {
        playerName = null;
        reason = null;
        if (actorNumber <= 0) return false;
        if (!Pending.Remove(actorNumber, out KickEntry entry)) return false;
        if (Time.unscaledTime - entry.RegisteredAt > EntryTtl) return false;

        playerName = entry.PlayerName;
        reason = entry.Reason;
        return true;
    }
}

// Runtime logging must never affect gameplay/network flow. Write asynchronously
// with a client-sized reusable buffer and aggregate overflow events.
internal static class ProtectionLog
{
    /// <summary>
    /// Per-key repeat tracking: Written counts lines allowed in the current window, Suppressed
    /// counts lines dropped since, and LastSeenTicks decides pruning. The constructor counts the
    /// creating event as the first line written.
    /// </summary>
    private sealed class RateLimitState
    {
        public long LastSeenTicks;
        public int Suppressed;
        public long WindowStartTicks;
        public int Written;

        public RateLimitState(long nowTicks)
        {
            LastSeenTicks = nowTicks;
            WindowStartTicks = nowTicks;
            Written = 1;
        }
    }

    /// <summary>
    /// With these values one key writes at most 2 lines per 5-second window, at most 512 keys are
    /// tracked, at most 2048 formatted lines wait for the writer, and the writer wakes at least
    /// every 250 ms and flushes at most once a second.
    /// </summary>
    private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";
    private const int RepeatBurstLimit = 2;
    private const int RepeatWindowSeconds = 5;
    private const int MaxRateEntries = 512;
    private const int MaxPendingLines = 2048;
    private const int WorkerPollMilliseconds = 250;
    private const int FlushIntervalMilliseconds = 1000;

    /// <summary>
    /// Each thread that formats lines reuses its own StringBuilder, so concurrent callers of
    /// FormatBlock never share one.
    /// </summary>
    [ThreadStatic]
    private static StringBuilder _builder;

    /// <summary>
    /// Sync guards the queue, the rate-limit table, the dropped-line count, the worker reference
    /// and the stop flag; the file writer fields are used only from the writer thread.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    private static readonly Queue<string> PendingLines = new();
    private static readonly Dictionary<string, RateLimitState> RateLimits = new(StringComparer.Ordinal);
    private static readonly System.Threading.AutoResetEvent WorkAvailable = new(false);
    private static System.IO.StreamWriter _writer;
    private static string _writerPath;
    private static System.Threading.Thread _worker;
    private static bool _stopRequested;
    private static int _droppedPendingLines;

    public static string LogPath => TelvaRen.Core.AppDataPaths.FilePath("Log.txt");

    /// <summary>
    /// Attributes the line to the RPC context currently being handled, if there is one.
    /// </summary>
    public static void Write(string level, string area, string message)
        => WriteEvent(
            level,
            area,
            message,
            RpcSenderContext.Current);

    /// <summary>
    /// Cleans the inputs, decides under the lock whether this repeat may be written, and does the
    /// formatting and queueing after the lock is released. Any exception is swallowed, so a caller
    /// never sees a logging failure.
    /// </summary>
    public static void WriteEvent(
        string level,
        string area,
        string message,
        RpcAttribution attribution
    )
    {
        try
        {
            // Blank values become "No details." and line breaks are flattened, so each part stays
            // on its own line of the block.
            string safeLevel = Clean(level).ToUpperInvariant();
            string safeArea = Clean(area);
            string safeMessage = Clean(message);
            long now = DateTime.UtcNow.Ticks;

            int suppressed;
            lock (Sync)
            {
                if (!ShouldWriteLocked(safeLevel, safeArea, safeMessage, now, out suppressed))
                    return;
            }

            // Write a suppression marker before the current event, outside the
            // log lock. This retains context without building a large history.
            if (suppressed > 0)
            {
                Enqueue(FormatLine(
                    "INFO",
                    "Log Rate Limit",
                    "Suppressed " + suppressed + " repeated " + safeLevel + " / " + safeArea
                        + " entries during the previous " + RepeatWindowSeconds + " seconds."));
            }

            string traffic =
                IncomingRpcGuard.FormatIncomingTrafficBlock(attribution);
            Enqueue(FormatBlock(
                safeLevel,
                safeArea,
                safeMessage,
                traffic));
        }
        catch
        {
            // Protection remains active even if diagnostics cannot be written.
        }
    }

    /// <summary>
    /// Asks the worker to stop once the queue is empty and waits up to 2 seconds for it. The join
    /// is skipped on the worker thread itself, which would otherwise wait on itself. A later
    /// Enqueue starts a new worker.
    /// </summary>
    public static void Close()
    {
        Thread worker;
        lock (Sync)
        {
            worker = _worker;
            if (worker == null)
                return;
            _stopRequested = true;
        }

        WorkAvailable.Set();
        if (!ReferenceEquals(worker, Thread.CurrentThread))
            worker.Join(2000);
    }

    /// <summary>
    /// Example for one key: at t=0 a new state is created and the line is written; at t=1 Written
    /// becomes 2 and it is written; at t=2 and t=3 Suppressed becomes 1, then 2, and both are
    /// dropped; at t=6 the 5-second window has passed, so the window resets, 2 is returned in
    /// suppressed, and the caller writes a "Suppressed 2" marker before this line.
    /// </summary>
    private static bool ShouldWriteLocked(
        string level,
        string area,
        string message,
        long nowTicks,
        out int suppressed
    )
    {
        suppressed = 0;
        // The unit-separator character joins the parts, so splits such as "A"+"BC" and "AB"+"C" do
        // not produce the same key.
        string key = level + '\u001F' + area + '\u001F'
            + GetMessageCategory(message);

        if (!RateLimits.TryGetValue(key, out RateLimitState state))
        {
            if (RateLimits.Count >= MaxRateEntries)
                PruneRateLimitsLocked(nowTicks, forceRoom: true);

            RateLimits[key] = new RateLimitState(nowTicks);
            return true;
        }

        state.LastSeenTicks = nowTicks;
        if (nowTicks - state.WindowStartTicks >= RepeatWindowSeconds * TimeSpan.TicksPerSecond)
        {
            suppressed = state.Suppressed;
            state.WindowStartTicks = nowTicks;
            state.Written = 1;
            state.Suppressed = 0;
            return true;
        }

        if (state.Written < RepeatBurstLimit)
        {
            state.Written++;
            return true;
        }

        state.Suppressed++;
        return false;
    }

    // Removing variable IDs/SteamIDs/counters from the rate-limit key keeps the
    // dictionary bounded and makes cross-player spam self-throttling too.
    private static string GetMessageCategory(string message)
    {
        // The category is at most the first 160 characters, cut at the earliest variable marker;
        // "Blocked RPC from Bob senderActor=3" becomes "Blocked RPC", so the same event from any
        // player shares one key.
        int end = Math.Min(message.Length, 160);
        end = EarliestMarker(message, end, " from ");
        end = EarliestMarker(message, end, " senderActor=");
        end = EarliestMarker(message, end, " userId=");
        end = EarliestMarker(message, end, " targetView=");
        end = EarliestMarker(message, end, " rpcCount=");
        end = EarliestMarker(message, end, " attempts=");
        end = EarliestMarker(message, end, " eventCode=");
        end = EarliestMarker(message, end, " serverTimestamp=");
        return message.Substring(0, end).Trim();
    }

    private static int EarliestMarker(
        string value,
        int currentEnd,
        string marker
    )
    {
        // A marker moves the cut only if it is found before the current cut; otherwise the cut
        // stays where it was.
        int index = value.IndexOf(marker, StringComparison.Ordinal);
        return index >= 0 && index < currentEnd ? index : currentEnd;
    }

    /// <summary>
    /// First removes every key unseen for 20 seconds (four windows). When forceRoom is set and the
    /// table is still full, the least recently seen key is evicted, so the caller's new key fits
    /// within 512.
    /// </summary>
    private static void PruneRateLimitsLocked(long nowTicks, bool forceRoom)
    {
        long expiresBefore = nowTicks - RepeatWindowSeconds * 4L * TimeSpan.TicksPerSecond;
        List<string> remove = null;
        foreach (KeyValuePair<string, RateLimitState> item in RateLimits)
        {
            if (item.Value.LastSeenTicks < expiresBefore)
            {
                remove ??= new List<string>();
                remove.Add(item.Key);
            }
        }

        if (remove != null)
        {
            foreach (string key in remove)
                RateLimits.Remove(key);
        }

        if (!forceRoom || RateLimits.Count < MaxRateEntries)
            return;

        string oldest = null;
        long oldestSeen = long.MaxValue;
        foreach (KeyValuePair<string, RateLimitState> item in RateLimits)
        {
            if (item.Value.LastSeenTicks >= oldestSeen)
                continue;

            oldestSeen = item.Value.LastSeenTicks;
            oldest = item.Key;
        }

        if (oldest != null)
            RateLimits.Remove(oldest);
    }

    /// <summary>
    /// Starts the writer thread if none is alive. When 2048 lines are already waiting, the line is
    /// only counted as dropped, so the caller never blocks. The signal is sent after the lock is
    /// released.
    /// </summary>
    private static void Enqueue(string line)
    {
        lock (Sync)
        {
            EnsureWorkerLocked();
            if (PendingLines.Count >= MaxPendingLines)
            {
                _droppedPendingLines++;
                return;
            }

            PendingLines.Enqueue(line);
        }

        WorkAvailable.Set();
    }

    private static void EnsureWorkerLocked()
    {
        if (_worker?.IsAlive == true)
            return;

        _stopRequested = false;
        _worker = new Thread(WriterLoop)
        {
            IsBackground = true,
            Name = "TelvaRen Protection Log"
        };
        _worker.Start();
    }

    /// <summary>
    /// Wakes on a signal or every 250 ms, drains the whole queue, and flushes when something was
    /// written and a second has passed since the last flush. It exits only once a stop has been
    /// requested and the queue is empty. The finally block flushes and closes the file and clears
    /// _worker, so the next Enqueue starts a fresh thread.
    /// </summary>
    private static void WriterLoop()
    {
        int lastFlush = Environment.TickCount;
        bool wroteSinceFlush = false;
        try
        {
            while (true)
            {
                WorkAvailable.WaitOne(WorkerPollMilliseconds);
                while (TryDequeue(out string line))
                {
                    WriteLine(line);
                    wroteSinceFlush = true;
                }

                if (wroteSinceFlush
                    && ElapsedMilliseconds(lastFlush) >= FlushIntervalMilliseconds)
                {
                    FlushWriter();
                    wroteSinceFlush = false;
                    lastFlush = Environment.TickCount;
                }

                lock (Sync)
                {
                    if (_stopRequested && PendingLines.Count == 0)
                        break;
                }
            }
        }
        catch
        {
            // Logging/file issues must never reach gameplay.
        }
        finally
        {
            FlushWriter();
            CloseWriter();
            lock (Sync)
            {
                _worker = null;
                _stopRequested = false;
            }
        }
    }

    /// <summary>
    /// Before dequeuing, if lines were dropped and there is room, one warning carrying the drop
    /// count is appended, so the loss shows up in the file after the lines queued before it.
    /// </summary>
    private static bool TryDequeue(out string line)
    {
        lock (Sync)
        {
            if (_droppedPendingLines > 0
                && PendingLines.Count < MaxPendingLines)
            {
                int dropped = _droppedPendingLines;
                _droppedPendingLines = 0;
                PendingLines.Enqueue(DateTime.Now.ToString(TimestampFormat)
                    + " | frame=-1 | scene=unknown | WARNING | Log Rate Limit"
                    + " | Dropped " + dropped
                    + " queued log entries because the background writer was saturated.");
            }

            if (PendingLines.Count == 0)
            {
                line = null;
                return false;
            }

            line = PendingLines.Dequeue();
            return true;
        }
    }

    /// <summary>
    /// The unchecked subtraction keeps elapsed time right when TickCount wraps: a start of
    /// int.MaxValue-100 and a current value of int.MinValue+99 give 200.
    /// </summary>
    private static int ElapsedMilliseconds(int startedAt)
    {
        unchecked
        {
            return Environment.TickCount - startedAt;
        }
    }

    private static void WriteLine(string line)
    {
        try
        {
            GetWriter()?.WriteLine(line);
        }
        catch
        {
            // Retry once with a fresh handle for cases like log rotation, then
            // intentionally drop this line rather than queueing unbounded data.
            CloseWriter();
            try
            {
                GetWriter()?.WriteLine(line);
            }
            catch
            {
                CloseWriter();
            }
        }
    }

    /// <summary>
    /// The open writer is reused while LogPath is unchanged. Otherwise the file is opened for
    /// append with ReadWrite sharing, so others can open it meanwhile. AutoFlush is off because
    /// WriterLoop decides when to flush.
    /// </summary>
    private static System.IO.StreamWriter GetWriter()
    {
        string path = LogPath;
        if (_writer != null && string.Equals(_writerPath, path, StringComparison.Ordinal))
            return _writer;

        CloseWriter();
        System.IO.Directory.CreateDirectory(TelvaRen.Core.AppDataPaths.GameDirectory);
        System.IO.FileStream stream = new(
            path,
            System.IO.FileMode.Append,
            System.IO.FileAccess.Write,
            System.IO.FileShare.ReadWrite,
            16 * 1024,
            System.IO.FileOptions.SequentialScan);
        _writer = new System.IO.StreamWriter(stream, Utf8NoBom, 4 * 1024)
        {
            AutoFlush = false
        };
        _writerPath = path;
        return _writer;
    }

    /// <summary>
    /// A failed flush closes the writer, so the next write reopens the file.
    /// </summary>
    private static void FlushWriter()
    {
        try
        {
            _writer?.Flush();
        }
        catch
        {
            CloseWriter();
        }
    }

    private static void CloseWriter()
    {
        if (_writer == null)
            return;

        try { _writer.Dispose(); }
        catch { }
        _writer = null;
        _writerPath = null;
    }

    private static string FormatLine(string level, string area, string message)
        => FormatBlock(
            level,
            area,
            message,
            string.Empty);

    /// <summary>
    /// Block layout: a blank line, "[timestamp] LEVEL | area", the traffic block if there is one, a
    /// Context line with frame and scene, a Details line and a 72-dash separator. The timestamp
    /// uses the invariant culture.
    /// </summary>
    private static string FormatBlock(
        string level,
        string area,
        string message,
        string traffic
    )
    {
        string timestamp = DateTime.Now.ToString(
            TimestampFormat,
            System.Globalization.CultureInfo.InvariantCulture);

        StringBuilder sb = _builder ??= new StringBuilder(256);
        sb.Clear();
        sb.AppendLine().Append('[').Append(Clean(timestamp)).Append("] ")
            .Append(Clean(level)).Append(" | ")
            .AppendLine(Clean(area));

        if (!string.IsNullOrEmpty(traffic))
            sb.AppendLine(traffic);

        sb.Append("  Context: frame=").Append(SafeFrame())
            .Append(" | scene=").AppendLine(Clean(SafeScene()))
            .Append("  Details: ").AppendLine(Clean(message))
            .AppendLine(new string('-', 72));
        return sb.ToString();
    }

    /// <summary>
    /// Returns -1 instead of throwing when Unity's frame count cannot be read.
    /// </summary>
    private static int SafeFrame()
    {
        try { return Time.frameCount; }
        catch { return -1; }
    }

    private static string SafeScene()
    {
        try
        {
            Scene scene = SceneManager.GetActiveScene();
            return string.IsNullOrWhiteSpace(scene.name) ? "<none>" : scene.name;
        }
        catch { return "unknown"; }
    }

    private static string Clean(string value)
    {
        // Single-line text is only trimmed; text with CR or LF has each break replaced by a space.
        if (string.IsNullOrWhiteSpace(value))
            return "No details.";

        // Preserve original text unless a multiline item is unexpected.
        if (value.IndexOf('\r') < 0 && value.IndexOf('\n') < 0)
            return value.Trim();

        return value.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }
}

/// <summary>
/// Keeps timestamps of local pickup or spawn requests for 5 seconds, at most 32 at a time. Each
/// incoming MasterClient pickup acceptance consumes one; an acceptance with none left goes to Deny,
/// and the slot is emptied when Deny agrees.
/// </summary>
internal static class PickupRequestProtection
{
    private static readonly Queue<float> Requests = new();

    public static void Reset() => Requests.Clear();

    /// <summary>
    /// Only the four listed methods are recorded, and only when there is no current attribution or
    /// it comes from this client. Beyond 32 pending requests, new ones are not remembered.
    /// </summary>
    public static void NoteOutgoing(string method)
    {
        if (method != "RequestPickup" && method != "RPC_RequestFakeItemPickup"
            && method != "RPC_SpawnItemInHandMaster"
            && method != "InstantiateAndGrabRPC") return;
        RpcAttribution attribution = RpcSenderContext.Current;
        if (attribution != null
            && !RpcSenderContext.SenderIsSelf(attribution.SenderActor))
            return;
        Prune();
        if (Requests.Count < 32) Requests.Enqueue(Time.unscaledTime);
    }

    /// <summary>
    /// Two separate checks. When this client is MasterClient, a spawn-in-hand request with one
    /// string argument on a view with CharacterItems is allowed only for the passport while the
    /// owner is in the airport, or for the grapple item when GrappleMode is 1; anything else goes
    /// to Deny. The second check handles pickup acceptances.
    /// </summary>
    public static bool ShouldBlock(
        string method,
        object[] args,
        Player sender,
        PhotonView view
    )
    {
        // The airport passport and the grapple-mode item are start items the
        // MasterClient hands out through CharacterItems.
        if (method == "RPC_SpawnItemInHandMaster"
            && PhotonNetwork.IsMasterClient
            && view
            && view.GetComponent<CharacterItems>()
            && args is { Length: 1 }
            && args[0] is string item)
        {
            Character owner = view.GetComponent<Character>();
            if (item == "Passport" && owner && owner.inAirport)
                return false;
            if (item == RunSettings.GRAPPLE_MODE_ITEM
                && RunSettings.GetValue(
                    RunSettings.SETTINGTYPE.GrappleMode, false) == 1)
                return false;
            return NetworkProtectionDecision.Deny(
                "item_source_validation", "Spawn In Hands", sender, view,
                method,
                "remote spawn request has no vanilla start-item source",
                hostResponse: true);
        }
        // Only a MasterClient pickup confirmation for a filled local slot is
        // matched against recent local requests.
        if (!(method == "OnPickupAccepted"
            && !PhotonNetwork.IsMasterClient
            && view
            && sender?.ActorNumber == PhotonNetwork.MasterClient?.ActorNumber
            && args is { Length: 1 } && args[0] is byte itemIndex
            && view.GetComponent<Character>() is { IsLocal: true } character
            && character.player?.GetItemSlot(itemIndex) != null))
        {
            return false;
        }
        // Each acceptance consumes one request that is still within the window, so three local
        // requests in 5 seconds cover three acceptances.
        Prune();
        if (Requests.Count > 0)
        {
            Requests.Dequeue();
            return false;
        }
        // Allowed without a decision when the guard says attribution for a missing character
        // should be deferred.
        if (IncomingRpcGuard.ShouldDeferMissingCharacterAttribution(
                PhotonNetwork.LocalPlayer?.ActorNumber ?? 0))
            return false;
        // Reported as unconfirmed with no host response; only when Handle says to block is the
        // slot emptied and true returned.
        if (!NetworkProtectionDecision.Deny(
                "forced_pickup", "Unrequested Pickup", sender, view, method,
                "no recent local request; original spawner is unknown",
                confirmed: false, hostResponse: false))
            return false;
        // Empties the local slot whose index the acceptance carried.
        character.player?.EmptySlot(Optionable<byte>.Some(itemIndex), false);
        return true;
    }

    /// <summary>
    /// Timestamps are queued in rising Time.unscaledTime order, so expired ones are always at the
    /// front.
    /// </summary>
    private static void Prune()
    {
        while (Requests.Count > 0 &&
               Time.unscaledTime - Requests.Peek() > 5f)
            Requests.Dequeue();
    }
}
