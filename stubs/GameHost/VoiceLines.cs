// Stand-in host: the GameHost input lines for Voice Chat (see README, "Host lines"): a player's character passes out,
// and a readout of each character's voice source.
using System.Globalization;
using Photon.Pun;
using UnityEngine;

internal static class VoiceLines
{
    /// <summary>Runs the line when it is one of these host lines; false otherwise.</summary>
    public static bool Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case "passout" when words.Length == 2:
                // That player's game passes their character out and sends the pass-out RPC on its view.
                var from = PhotonHost.Find(words[1]);
                var character = Character.AllCharacters.First(c => c && from != null && c.refs.view.Owner == from);
                PhotonHost.DeliverRpc(from, character.refs.view.ViewID, "RPCA_PassOut");
                return true;
            case "voices":
                foreach (var c in Character.AllCharacters.Where(c => c && c.GetComponent<AudioSource>()))
                {
                    var source = c.GetComponent<AudioSource>();
                    var filters = c.GetComponents<Behaviour>().Where(b => b is VoiceObscuranceFilter or AudioLowPassFilter or AudioHighPassFilter or AudioReverbFilter or AudioEchoFilter);
                    Console.WriteLine("[Voices] " + c.refs.view.Owner?.NickName + ": volume " + source.volume.ToString("0.00", CultureInfo.InvariantCulture)
                        + ", spatial blend " + source.spatialBlend.ToString("0.00", CultureInfo.InvariantCulture)
                        + ", filters " + string.Join(", ", filters.Select(f => f.GetType().Name + (f.enabled ? " on" : " off"))));
                }
                return true;
            default:
                return false;
        }
    }
}
