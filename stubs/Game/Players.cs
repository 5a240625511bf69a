// Stand-in for the game's own assembly (Assembly-CSharp): what Network > Players, Recent Players and the blacklist touch
// (the player handler's kick, the spectate camera, the Steam lobby handler, the session kick, what the selected player's
// preview reads). A kick is logged.
using System.Collections.Generic;
using Photon.Pun;
using Steamworks;
using UnityEngine;
using Zorro.Core;

public partial class MainCameraMovement : Singleton<MainCameraMovement> { }

// The selected player's preview: the renderers it frames, the face it turns to, the inventory icons it reads.
public partial class PlayerGhost
{
    public Renderer mouthRenderer;
    public Renderer[] EyeRenderers;
}

public partial class CustomizationRefs
{
    public Renderer mouthRenderer;
    public Renderer[] EyeRenderers;
}

public partial class CharacterCustomization
{
    public CustomizationRefs refs;
}

public partial class CharacterRefs
{
    public Transform animationPositionTransform;
}

public partial class Player
{
    public System.Action<ItemSlot[]> itemsChangedAction;
}

public partial class ItemSlot
{
    public string GetPrefabName() => prefab ? prefab.name : string.Empty;
}

public partial class Item
{
    public partial class ItemUIData
    {
        public Texture2D icon;
        public Texture2D GetIcon() => icon;
    }
}

public partial class SteamLobbyHandler
{
    public CSteamID LobbySteamId => new(SteamLobbyHost.CurrentLobby);
    private Optionable<CSteamID> m_currentlyRequestingRoomID;

    // The room id goes to the lobby chat: one byte 2, then the room name in ASCII.
    private void SendRoomID()
    {
        var message = new byte[] { 2 }.Concat(System.Text.Encoding.ASCII.GetBytes(Photon.Pun.PhotonNetwork.CurrentRoom?.Name ?? "")).ToArray();
        Debug.Log("Steam: room id sent to lobby " + LobbySteamId.m_SteamID);
        SteamMatchmaking.SendLobbyChatMsg(LobbySteamId, message, message.Length);
    }
    // A lobby member's chat message asks for the room id: the game answers it.
    private void OnLobbyChat(LobbyChatMsg_t param) => SendRoomID();
}

public static partial class PlayerHandler
{
    public static Player GetPlayer(int actorNumber) => TryGetPlayer(actorNumber, out var player) ? player : null;
    public static Player GetPlayer(Photon.Realtime.Player photonPlayer) => photonPlayer == null ? null : GetPlayer(photonPlayer.ActorNumber);

    public static void Kick(int actorNumber) => Debug.Log("Game: PlayerHandler.Kick actor " + actorNumber);
}

namespace Peak.Network.NetCode
{
    public static partial class Session
    {
        public static void Kick(string userId) => Debug.Log("Game: session kick of user " + userId);
    }
}

namespace Zorro.Core
{
    public partial struct Optionable<T>
    {
        public bool IsSome { get; private set; }
        public bool IsNone => !IsSome;
        public T Value { get; private set; }
        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new() { IsSome = true, Value = value };
    }
}

namespace Zorro.Core.Serizalization
{
    using System.Text;
    using Unity.Collections;

    public partial class BinarySerializer : System.IDisposable
    {
        private readonly List<byte> _bytes = new();
        public BinarySerializer(int size, Allocator allocator) { }
        public NativeArray<byte> buffer => new(_bytes.ToArray());
        public void WriteByte(byte value) => _bytes.Add(value);
        public void WriteString(string value, Encoding encoding) => _bytes.AddRange(encoding.GetBytes(value ?? string.Empty));
        public void Dispose() { }
    }

    public static partial class NativeArrayExtensions
    {
        public static byte[] ToByteArray(this NativeArray<byte> array) => array.ToArray();
    }
}

