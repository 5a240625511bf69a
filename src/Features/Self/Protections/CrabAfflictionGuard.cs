using Photon.Pun;
using TelvaRen.Runtime.Network;

namespace TelvaRen.Features.Self.Protections
{
    /// <summary>
    /// The game never applies the Crab status itself, so a positive Crab amount that arrives by RPC
    /// is an injection: it goes to the crab_affliction entry, which decides whether it is stripped
    /// (the other statuses of the same sync still apply) and whether the sender is kicked as host.
    /// Local additions are left alone.
    /// </summary>
    internal static class CrabAfflictionGuard
    {
        public static bool ShouldBlock(CharacterAfflictions afflictions, bool fromRpc)
        {
            if (!fromRpc || !afflictions) return false;
            RpcAttribution attribution = RpcSenderContext.Current;
            Photon.Realtime.Player sender = attribution?.HasAuthoritativeSender == true ? attribution.SenderPlayer : null;
            PhotonView view = afflictions.character ? afflictions.character.refs?.view : null;
            return ProtectionRuntime.Handle(ProtectionEntryIds.CrabAffliction, "Crab Affliction", sender, view,
                attribution?.MethodName ?? "AddStatus", "status=Crab", true, true, attribution,
                "blocked crab affliction");
        }
    }
}
