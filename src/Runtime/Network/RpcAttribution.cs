using ExitGames.Client.Photon;
using Photon.Pun;

namespace TelvaRen.Runtime.Network
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Where the sender of an incoming RPC or event was read from. Only the first two, and an exact
    /// correlation with an event of that actor, name the real sender; the others are guesses kept
    /// for the log.
    /// </summary>
    public enum RpcAttributionSource
    {
        None,
        PunExecuteRpcSender,
        PhotonEventActor,
        ViewOwner,
        TargetOwner,
        MasterClient,
        RecentCorrelation
    }

    /// <summary>
    /// How far the sender of an attribution can be trusted; it follows the source.
    /// </summary>
    public enum RpcSenderConfidence
    {
        None,
        Direct,
        EventActor,
        ViewOwner,
        TargetOwner,
        Master,
        Correlated
    }

    /// <summary>
    /// What the protections decided about one incoming RPC or event.
    /// </summary>
    public enum RpcValidationOutcome
    {
        NotEvaluated,
        Allowed,
        Denied,
        RateLimited,
        Observed,
        ObservedOnly,
        Incompatible
    }

    /// <summary>
    /// Who sent one incoming RPC or event, what it targets and what was decided about it. Instances
    /// are pooled by RpcSenderContext and cleared with Reset on rent and on return.
    /// </summary>
    public class RpcAttribution
    {
        public ExitGames.Client.Photon.Hashtable RawRpcData { get; set; }
        public int SenderActor { get; set; }
        public Player SenderPlayer { get; set; }
        public string SenderName { get; set; }
        public RpcAttributionSource Source { get; set; }
        public RpcSenderConfidence Confidence { get; set; }
        public PhotonMessageInfo MessageInfo { get; set; }
        public bool HasMessageInfo { get; set; }
        public bool MessageInfoIsSynthetic { get; set; }
        public string MethodName { get; set; }
        public PhotonView TargetView { get; set; }
        public string TargetName { get; set; }
        public int ViewId { get; set; }
        public int ViewOwnerActor { get; set; }
        public int ViewControllerActor { get; set; }
        public int ViewCreatorActor { get; set; }
        public int TargetActor { get; set; }
        public int MasterActor { get; set; }
        public int HostActor { get; set; }
        public int SessionInitiatorActor { get; set; }
        public int ServerTimestamp { get; set; }
        public double Timestamp { get; set; }
        public float ObservedAt { get; set; }
        public string ValidationResult { get; set; }
        public RpcValidationOutcome ValidationOutcome { get; set; }
        public bool Blocked { get; set; }
        public bool Duplicate { get; set; }
        public bool DuplicateRateExempt { get; set; }
        public bool Recorded { get; set; }

        /// <summary>
        /// True when the sender came from PUN's own sender, the event's actor or an exact
        /// correlation with that actor's event; view-owner, target and master fallbacks are for the
        /// log only and never feed a guard.
        /// </summary>
        public bool HasAuthoritativeSender =>
            SenderActor > 0 &&
            (Confidence == RpcSenderConfidence.Direct ||
             Confidence == RpcSenderConfidence.EventActor ||
             Confidence == RpcSenderConfidence.Correlated);

        /// <summary>True when the message info was PUN's own, not one built from the RPC's fields.</summary>
        public bool CameDirectlyFromMessageInfo => HasMessageInfo && !MessageInfoIsSynthetic;

        public string ConfidenceLabel =>
            Confidence == RpcSenderConfidence.None ? "unresolved" : Confidence.ToString();

        public void Reset()
        {
            RawRpcData = null;
            SenderActor = 0;
            SenderPlayer = null;
            SenderName = null;
            Source = RpcAttributionSource.None;
            Confidence = RpcSenderConfidence.None;
            MessageInfo = default;
            HasMessageInfo = false;
            MessageInfoIsSynthetic = false;
            MethodName = null;
            TargetView = null;
            TargetName = null;
            ViewId = 0;
            ViewOwnerActor = 0;
            ViewControllerActor = 0;
            ViewCreatorActor = 0;
            TargetActor = 0;
            MasterActor = 0;
            HostActor = 0;
            SessionInitiatorActor = 0;
            ServerTimestamp = 0;
            Timestamp = 0d;
            ObservedAt = 0f;
            ValidationResult = null;
            ValidationOutcome = RpcValidationOutcome.NotEvaluated;
            Blocked = false;
            Duplicate = false;
            DuplicateRateExempt = false;
            Recorded = false;
        }
    }
}
