// Stand-in for Photon Realtime/PUN and ExitGames: the room, its players, custom properties and the room callbacks
// PUN raises. Nothing here is invented: the host (GameHost's room/join/leave/master lines, or a test) fills the room
// through PhotonHost, which raises the callbacks as PUN would.
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public partial class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public partial class Player
    {
        public Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; }
        /// <summary>
        /// A plain property here, unlike Photon Realtime, where setting the local player's NickName
        /// also sends the new name to the room.
        /// </summary>
        public string NickName { get; set; }
        public string UserId { get; set; }
        public bool IsLocal { get; }
        public bool IsInactive { get; set; }
        public bool IsMasterClient => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;
        public Hashtable CustomProperties { get; } = new();

        /// <summary>Merges the properties (a null value removes its key) and raises OnPlayerPropertiesUpdate.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, object webFlags = null)
        {
            // expectedValues and webFlags are ignored here, unlike Photon Realtime, where
            // expectedValues makes the set apply only if the server's current values match. The
            // merge and OnPlayerPropertiesUpdate also happen at once inside this call, while
            // Photon Realtime raises that callback only when the server reports the change.
            foreach (var pair in propertiesToSet)
            {
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
            }

            UnityEngine.Debug.Log("Photon: player " + ActorNumber + " properties set (" + string.Join(", ", propertiesToSet.Select(p => p.Key + "=" + p.Value)) + ")");
            PhotonHost.Raise(c => c.OnPlayerPropertiesUpdate(this, propertiesToSet));
            return true;
        }

        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }

    public partial class Room
    {
        public Dictionary<int, Player> Players { get; } = new();
        public int MasterClientId { get; set; }
        /// <summary>
        /// IsOpen and IsVisible are plain flags here, so setting them sends nothing. In Photon
        /// Realtime, changing either one sends the room's new state to the server.
        /// </summary>
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public Hashtable CustomProperties { get; } = new();

        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterClientId;
            return Players.TryGetValue(id, out var player) ? player : null;
        }
    }
}

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        public static Player LocalPlayer { get; set; } = new Player(-1, "", true);
        public static bool IsMasterClient => InRoom && LocalPlayer.IsMasterClient;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static Player[] PlayerList => CurrentRoom?.Players.Values.OrderBy(p => p.ActorNumber).ToArray() ?? Array.Empty<Player>();
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();

        public static void AddCallbackTarget(object target) { if (!PhotonHost.Targets.Contains(target)) PhotonHost.Targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => PhotonHost.Targets.Remove(target);
    }

    public partial class MonoBehaviourPunCallbacks : MonoBehaviourPun, IInRoomCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }

    /// <summary>
    /// The host's side of the network: what the Photon servers and the other clients would do. Only GameHost lines and
    /// tests call it.
    /// </summary>
    public static partial class PhotonHost
    {
        internal static readonly List<object> Targets = new();
        private static int _nextActor;

        static PhotonHost() => UnityEngine.StandInEngine.Resetting += () =>
        {
            Targets.Clear();
            _nextActor = 0;
            PhotonNetwork.LocalPlayer = new Player(-1, "", true);
        };

        internal static void Raise(Action<IInRoomCallbacks> callback)
        {
            foreach (var target in Targets.OfType<IInRoomCallbacks>().ToList()) callback(target);
        }

        private static void RaiseJoined(Action<MonoBehaviourPunCallbacks> callback)
        {
            foreach (var target in Targets.OfType<MonoBehaviourPunCallbacks>().ToList()) callback(target);
        }

        /// <summary>The local player creates and joins the room as its master client.</summary>
        public static Room CreateRoom(string name, string localNick, int maxPlayers = 4)
        {
            var room = new Room(name) { MaxPlayers = maxPlayers };
            _nextActor = 1;
            PhotonNetwork.LocalPlayer = new Player(_nextActor++, localNick, true) { UserId = Guid.NewGuid().ToString() };
            room.Players[1] = PhotonNetwork.LocalPlayer;
            room.MasterClientId = 1;
            PhotonNetwork.CurrentRoom = room;
            PhotonNetwork.InRoom = true;
            UnityEngine.Debug.Log("Photon: created and joined room " + name + " as " + PhotonNetwork.LocalPlayer);
            RaiseJoined(c => c.OnJoinedRoom());
            return room;
        }

        /// <summary>A remote player enters the room (the next actor number).</summary>
        public static Player Join(string nick, string userId = null, Hashtable properties = null)
        {
            var player = new Player(_nextActor++, nick, false) { UserId = userId ?? Guid.NewGuid().ToString() };
            // A joiner's properties arrive with its join, before the enter callback.
            foreach (var pair in properties ?? new Hashtable()) player.CustomProperties[pair.Key] = pair.Value;
            PhotonNetwork.CurrentRoom.Players[player.ActorNumber] = player;
            UnityEngine.Debug.Log("Photon: " + player + " entered the room");
            Raise(c => c.OnPlayerEnteredRoom(player));
            return player;
        }

        public static Player Find(string nick) => PhotonNetwork.PlayerList.FirstOrDefault(p => p.NickName == nick);

        public static void Leave(Player player)
        {
            PhotonNetwork.CurrentRoom.Players.Remove(player.ActorNumber);
            UnityEngine.Debug.Log("Photon: " + player + " left the room");
            Raise(c => c.OnPlayerLeftRoom(player));
        }

        public static void SwitchMaster(Player player)
        {
            PhotonNetwork.CurrentRoom.MasterClientId = player.ActorNumber;
            UnityEngine.Debug.Log("Photon: master client is now " + player);
            Raise(c => c.OnMasterClientSwitched(player));
        }
    }
}
