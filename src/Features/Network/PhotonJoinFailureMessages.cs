/*
 * Builds a single line describing a Photon join failure. A label is picked by return code, and any
 * unknown code gets a generic label. The code follows in invariant culture, then the trimmed
 * Photon message if it is not blank. For example, Describe(32765, " full ") returns "Lobby/room is
 * full. Code: 32765. Photon: full".
 */
using System.Globalization;

namespace TelvaRen.Features.Network;

internal static class PhotonJoinFailureMessages
{
    public static string Describe(short returnCode, string photonMessage)
    {
        var label = returnCode switch
        {
            32765 => "Lobby/room is full.",
            32764 => "Lobby/room is closed.",
            32758 => "Lobby/room does not exist or is no longer available.",
            32762 => "Game ID already exists.",
            32757 => "You are already matched or already joined.",
            32756 => "Photon server rejected the operation.",
            32755 => "Photon matchmaking rejected the request.",
            32742 => "Server/app limit reached.",
            32749 => "Inactive joiner/user conflict.",
            _ => "Photon rejected the join request."
        };

        // A null or whitespace message adds nothing, so the result always ends at "Code: N.".
        var detail = string.IsNullOrWhiteSpace(photonMessage) ? string.Empty : " Photon: " + photonMessage.Trim();
        return label + " Code: " + returnCode.ToString(CultureInfo.InvariantCulture) + "." + detail;
    }
}
