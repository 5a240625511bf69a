// Stand-in for Photon PUN (Photon.Pun), Photon Realtime and ExitGames: the incoming side of the network that the
// protections patch by name (LoadBalancingClient.OnEvent -> PhotonNetwork.OnEvent -> ExecuteRpc / NetworkInstantiate),
// the message and event types they read, and the view details (owner, controller, creator) they compare. The host
// (GameHost's rpc/event lines, or a test) delivers what another client sends through PhotonHost.Deliver*, which calls
// these methods as PUN's dispatch would.
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace Photon.Realtime
{
    public class LoadBalancingClient
    {
        /// <summary>Every incoming event passes here first; PUN's own handler is registered on it.</summary>
        public virtual void OnEvent(EventData photonEvent)
        {
            // The actor list change (253) is applied by the client before PUN sees the event.
            if (photonEvent.Code == 253 && photonEvent.Parameters.TryGetValue(251, out var value) && value is Hashtable props
                && props[(byte)248] is int newMaster && PhotonNetwork.CurrentRoom != null)
                PhotonNetwork.CurrentRoom.MasterClientId = newMaster;
            PhotonNetwork.OnEvent(photonEvent);
            PhotonHost.DeliverToEventTargets(photonEvent);
        }
    }

    public partial class Room
    {
        public Player GetPlayer(int id) => GetPlayer(id, false);
    }
}

namespace Photon.Pun
{
    public enum OwnershipOption { Fixed, Takeover, Request }

    public partial struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            SentServerTimestamp = timestamp;
            photonView = view;
        }

        public Player Sender { get; }
        public int SentServerTimestamp { get; }
        public PhotonView photonView { get; }
    }

    public class PhotonStream
    {
        public bool IsWriting { get; set; }
    }

    public struct InstantiateParameters
    {
        public string prefabName;
        public UnityEngine.Vector3 position;
        public UnityEngine.Quaternion rotation;
        public object[] data;
        public byte group;
        public int[] viewIDs;
        public Player creator;
        public int timestamp;
    }

    public interface IPunPrefabPool
    {
        void Destroy(UnityEngine.GameObject gameObject);
    }

    internal sealed class StandInPrefabPool : IPunPrefabPool
    {
        public void Destroy(UnityEngine.GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public partial class PhotonView
    {
        public int CreatorActorNr => ViewID / PhotonNetwork.MAX_VIEW_IDS;
        public int InstantiationId { get; set; }
        public OwnershipOption OwnershipTransfer { get; set; }
        public bool IsRoomView => CreatorActorNr == 0;

        public static PhotonView Find(int viewID) =>
            viewID == 0 ? null : UnityEngine.Object.FindObjectsByType<PhotonView>(UnityEngine.FindObjectsSortMode.None).FirstOrDefault(v => v.ViewID == viewID);

        public void TransferOwnership(Player newOwner)
        {
            OwnerActorNr = newOwner?.ActorNumber ?? 0;
            UnityEngine.Debug.Log("Photon: view " + ViewID + " ownership transferred to " + newOwner);
        }

        public void RequestOwnership() => UnityEngine.Debug.Log("Photon: view " + ViewID + " ownership requested");

        public void RPC(string methodName, Player targetPlayer, params object[] parameters) =>
            UnityEngine.Debug.Log("RPC " + methodName + " to " + targetPlayer + " (" + string.Join(", ", parameters) + ")");
    }

    public static partial class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;
        public static LoadBalancingClient NetworkingClient { get; set; } = new();
        public static int ServerTimestamp => (int)(UnityEngine.Time.realtimeSinceStartup * 1000f);
        public static IPunPrefabPool PrefabPool { get; set; } = new StandInPrefabPool();
        private static Dictionary<string, int> rpcShortcuts = new();

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!InRoom || !IsMasterClient && masterClientPlayer != LocalPlayer) return false;
            UnityEngine.Debug.Log("Photon: SetMasterClient " + masterClientPlayer);
            PhotonHost.SwitchMaster(masterClientPlayer);
            return true;
        }

        public static void SendAllOutgoingCommands() => UnityEngine.Debug.Log("Photon: SendAllOutgoingCommands");

        public static bool LocalCleanPhotonView(PhotonView view)
        {
            if (view) UnityEngine.Object.Destroy(view.gameObject);
            return true;
        }

        /// <summary>PUN's dispatch of one incoming event: RPCs (200) go to ExecuteRpc; a destroy event (204) removes the view whose
        /// ID is under key 0; other codes are only logged.</summary>
        public static void OnEvent(EventData photonEvent)
        {
            var sender = CurrentRoom?.GetPlayer(photonEvent.Sender);
            if (photonEvent.Code == 200 && photonEvent.CustomData is Hashtable rpcData)
            {
                ExecuteRpc(rpcData, sender);
                return;
            }
            if (photonEvent.Code == 204 && photonEvent.CustomData is Hashtable destroyData && destroyData[(byte)0] is int destroyedId)
            {
                var view = GetPhotonView(destroyedId); // a destroy event removes the view whose ID is under key 0
                UnityEngine.Debug.Log("Photon: destroy event for view " + destroyedId);
                if (view) UnityEngine.Object.DestroyImmediate(view.gameObject);
                return;
            }

            if (photonEvent.Code == 204 && photonEvent.CustomData is Hashtable data && data[(byte)0] is int viewId)
            {
                var view = GetPhotonView(viewId);
                UnityEngine.Debug.Log("Photon: destroy event for view " + viewId);
                if (view) UnityEngine.Object.DestroyImmediate(view.gameObject);
                return;
            }

            UnityEngine.Debug.Log("Photon: event " + photonEvent.Code + " from actor " + photonEvent.Sender + " handled");
        }

        /// <summary>Runs an incoming RPC on its view: each component's method of that name is called with the arguments.</summary>
        public static void ExecuteRpc(Hashtable rpcData, Player sender)
        {
            var view = PhotonView.Find(rpcData[(byte)0] is int id ? id : 0);
            var method = rpcData[(byte)3] as string;
            var args = rpcData[(byte)4] as object[] ?? Array.Empty<object>();
            UnityEngine.Debug.Log("Photon: RPC " + method + " from " + sender + " executed on view " + (view ? view.ViewID : 0));
            if (!view) return;
            foreach (var component in view.gameObject.GetComponents<UnityEngine.MonoBehaviour>())
            {
                var target = component.GetType().GetMethod(method ?? "", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (target == null) continue;
                var parameters = target.GetParameters();
                // As PUN, a call whose arguments do not fit the method is reported, not run.
                if (parameters.Length != args.Length || parameters.Where((p, i) => args[i] != null && !p.ParameterType.IsInstanceOfType(args[i])).Any())
                    UnityEngine.Debug.LogError("PhotonView with ID " + view.ViewID + " has no RPC method " + method + " that takes these arguments");
                else target.Invoke(component, args);
            }
        }

        public static UnityEngine.GameObject NetworkInstantiate(InstantiateParameters parameters, bool roomObject = false, bool instantiateEvent = false)
        {
            UnityEngine.Debug.Log("Photon: instantiate " + parameters.prefabName + " by " + parameters.creator);
            var go = new UnityEngine.GameObject(parameters.prefabName);
            var view = go.AddComponent<PhotonView>();
            view.ViewID = parameters.viewIDs?.FirstOrDefault() ?? 0;
            view.isRuntimeInstantiated = true;
            return go;
        }
    }

    public static partial class PhotonHost
    {
        /// <summary>Another client's RPC to a view arrives as PUN delivers it: event 200 from that actor.</summary>
        public static void DeliverRpc(Player from, int viewId, string method, params object[] args)
        {
            var rpcData = new Hashtable { [(byte)0] = viewId, [(byte)2] = PhotonNetwork.ServerTimestamp, [(byte)3] = method };
            if (args.Length > 0) rpcData[(byte)4] = args;
            DeliverNetworkEvent(from, 200, rpcData);
        }

        /// <summary>An event raised by another client reaches the local client through the client's own OnEvent,
        /// as the network layer delivers it (PUN's handler, then the other event callbacks).</summary>
        public static void DeliverNetworkEvent(Player from, byte code, object customData = null) =>
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = code, Sender = from.ActorNumber, CustomData = customData });
    }
}
