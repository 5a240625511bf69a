// Stand-in host: the GameHost input lines for what other players send (see README, "Host lines"): an RPC to the local
// character's view, or a raised Photon event, delivered through the client's OnEvent as the network layer would (so
// the plug-in's patches on LoadBalancingClient.OnEvent, PhotonNetwork.OnEvent and ExecuteRpc see it).
using System.Globalization;
using Photon.Pun;
using UnityEngine;

internal static class ProtectionLines
{
    /// <summary>Runs the line when it is one of these host lines; false otherwise.</summary>
    public static bool Run(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 || parts[0] is not ("rpc" or "event")) return false;
        var from = PhotonHost.Find(parts[1]);
        if (from == null)
        {
            Console.Error.WriteLine("GameHost: no player '" + parts[1] + "' in the room");
            return true;
        }

        if (parts[0] == "rpc")
            PhotonHost.DeliverRpc(from, LocalCharacterView().ViewID, parts[2], parts.Skip(3).Select(Argument).ToArray());
        else
        {
            // "event <nick> <code> [times]": the same event that many times in a row.
            var times = parts.Length > 3 ? int.Parse(parts[3], CultureInfo.InvariantCulture) : 1;
            for (var i = 0; i < times; i++) PhotonHost.DeliverNetworkEvent(from, byte.Parse(parts[2], CultureInfo.InvariantCulture));
        }
        return true;
    }

    /// <summary>The local player's character in the level (created with the first RPC to it): its view is owned by the
    /// local actor, as the game's own spawn would make it.</summary>
    private static PhotonView LocalCharacterView()
    {
        if (Character.localCharacter && Character.localCharacter.refs?.view) return Character.localCharacter.refs.view;
        var local = PhotonNetwork.LocalPlayer;
        var go = new GameObject("Character [" + local.NickName + "]", typeof(PhotonView));
        var view = go.GetComponent<PhotonView>();
        view.OwnerActorNr = local.ActorNumber;
        view.IsMine = true;
        view.ViewID = local.ActorNumber * PhotonNetwork.MAX_VIEW_IDS + 1;
        var character = go.AddComponent<Character>();
        character.data = go.AddComponent<CharacterData>();
        character.refs = new CharacterRefs { view = view };
        Character.localCharacter = character;
        Character.AllCharacters.Add(character);
        return view;
    }

    /// <summary>true/false, a whole number, a decimal, x,y,z (a Vector3), else the text.</summary>
    private static object Argument(string text) =>
        text.Split(',') is { Length: 3 } xyz && xyz.All(v => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            ? new Vector3(float.Parse(xyz[0], CultureInfo.InvariantCulture), float.Parse(xyz[1], CultureInfo.InvariantCulture), float.Parse(xyz[2], CultureInfo.InvariantCulture))
        : bool.TryParse(text, out var flag) ? flag
        : int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number
        : float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real) ? real
        : text;
}
