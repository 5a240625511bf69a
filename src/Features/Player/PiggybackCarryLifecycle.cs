/*
 * Holds the state of one piggyback carry and one persistent object that keeps carry sessions in
 * step with the game. CarrySession records who carries whom by Photon view id and actor number,
 * with -1 meaning unknown, and times its current state on the unscaled real-time clock.
 * PiggybackCarryLifecycle survives scene loads and runs PiggybackCarryRuntime.MaintainSessions at
 * most every 0.25 seconds. It also forwards scene changes, players leaving, master-client
 * switches, leaving the room and disconnects to PiggybackCarryRuntime.
 */
namespace TelvaRen.Features.Player
{
    using Photon.Pun;
    using Photon.Realtime;
    using UnityEngine;

    internal sealed class CarrySession
    {
        public Character Carrier;
        public bool CleanupRequested;
        public bool InitiatedLocally;
        public Character Passenger;
        public float StartedAt;
        public CarrySessionState State;
        public float StateChangedAt;
        /// <summary>
        /// -1 is the unset value for ids and actor numbers; Involves, InvolvesActor and IsPair
        /// reject negative input, so two unset ids never count as a match.
        /// </summary>
        public int CarrierActorNumber = -1;
        public int CarrierViewId = -1;
        public string EndReason = string.Empty;
        public int PassengerActorNumber = -1;
        public int PassengerViewId = -1;

        /// <summary>
        /// Measured with realtimeSinceStartup, which keeps running when Time.timeScale is 0.
        /// </summary>
        public float SecondsInState => Time.realtimeSinceStartup - StateChangedAt;

        public void SetState(CarrySessionState state)
        {
            // Setting the same state again keeps StateChangedAt, so repeated calls do not reset
            // SecondsInState.
            if (State == state)
            {
                return;
            }

            State = state;
            StateChangedAt = Time.realtimeSinceStartup;
        }

        public bool Involves(int viewId)
        {
            return viewId >= 0 && (CarrierViewId == viewId || PassengerViewId == viewId);
        }

        public bool InvolvesActor(int actorNumber)
        {
            return actorNumber >= 0 && (CarrierActorNumber == actorNumber || PassengerActorNumber == actorNumber);
        }

        public bool IsPair(int carrierViewId, int passengerViewId)
        {
            return carrierViewId >= 0 && passengerViewId >= 0 &&
                   CarrierViewId == carrierViewId && PassengerViewId == passengerViewId;
        }
    }

    internal sealed class PiggybackCarryLifecycle : MonoBehaviourPunCallbacks
    {
        private const float MaintenanceIntervalSeconds = 0.25f;

        private static PiggybackCarryLifecycle _instance;
        private float _nextMaintenanceAt;

        private void Awake()
        {
            // A second instance destroys its own GameObject and returns before subscribing, which
            // leaves the first as the only live one.
            if (_instance && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        private void Update()
        {
            float now = Time.realtimeSinceStartup;
            // _nextMaintenanceAt starts at 0, so the first Update runs maintenance at once; after
            // a run at 10.0 s the next one comes at 10.25 s or later.
            if (now < _nextMaintenanceAt)
            {
                return;
            }

            _nextMaintenanceAt = now + MaintenanceIntervalSeconds;
            PiggybackCarryRuntime.MaintainSessions();
        }

        private void OnDestroy()
        {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            if (_instance == this)
            {
                _instance = null;
            }
        }

        public static void EnsureExists()
        {
            if (_instance)
            {
                return;
            }

            // AddComponent runs Awake immediately, which sets _instance and subscribes to scene
            // changes before the assignment below.
            var holder = new GameObject("TelvaRen_PiggybackCarryLifecycle");
            DontDestroyOnLoad(holder);
            _instance = holder.AddComponent<PiggybackCarryLifecycle>();
        }

        private static void OnActiveSceneChanged(UnityEngine.SceneManagement.Scene previous, UnityEngine.SceneManagement.Scene next)
        {
            PiggybackCarryRuntime.HandleSceneChanged();
        }

        public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
        {
            // A null player is ignored; otherwise the runtime receives only the actor number.
            if (otherPlayer != null)
            {
                PiggybackCarryRuntime.HandlePlayerLeft(otherPlayer.ActorNumber);
            }
        }

        public override void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
        {
            PiggybackCarryRuntime.HandleMasterClientSwitched();
        }

        public override void OnLeftRoom()
        {
            PiggybackCarryRuntime.HandleRoomOrConnectionLost("left room");
        }

        public override void OnDisconnected(DisconnectCause cause)
        {
            PiggybackCarryRuntime.HandleRoomOrConnectionLost("disconnected: " + cause);
        }
    }
}
