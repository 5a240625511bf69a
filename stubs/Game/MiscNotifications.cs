// Stand-in for the game's own assembly (Assembly-CSharp): the connection log's lines (a player joined, left, the
// host changed), each written through AddMessage, which logs the line as the game shows it.
using UnityEngine;

public partial class PlayerConnectionLog
{
    public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer) => AddMessage(newPlayer.NickName + " joined");
    public override void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient) => AddMessage(newMasterClient.NickName + " is now the host");
    private void AddMessage(string s) => Debug.Log("Game: connection log: " + s);
    private void AddMessageDelayed(string text) => AddMessage(text);
}
