using System;
using System.Collections;
using System.Reflection;
using TelvaRen.Features;
using TelvaRen.Features.Host;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TelvaRen.Patches.Host;

[HarmonyPatch]
internal static class MoreScoutsPatches
{
    [HarmonyPatch(typeof(Peak.Network.NetworkingUtilities), nameof(Peak.Network.NetworkingUtilities.MAX_PLAYERS), MethodType.Getter)]
    [HarmonyPostfix]
    private static void NetworkingUtilitiesMaxPlayersPostfix(ref int __result)
    {
        if (!MenuFeatures.MoreScouts) return;

        // Every reader of MAX_PLAYERS sees the configured count while the feature is on.
        __result = MoreScoutsRuntime.ClampedMaxScouts;
    }

    [HarmonyPatch(typeof(Peak.Network.NetworkingUtilities), nameof(Peak.Network.NetworkingUtilities.HostRoomOptions))]
    [HarmonyPostfix]
    private static void HostRoomOptionsPostfix(ref RoomOptions __result)
    {
        ApplyRoomOptions(__result);
    }

    // PEAK's own host path goes through NetworkingUtilities.HostRoomOptions (above),
    // but these Photon entry points can also be reached directly by other code paths.
    // All of them eventually hand a RoomOptions to PhotonNetwork, which is what
    // synchronises Room.MaxPlayers with the server.
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.CreateRoom), new[] { typeof(string), typeof(RoomOptions), typeof(TypedLobby), typeof(string[]) })]
    [HarmonyPrefix]
    private static void PhotonCreateRoomPrefix(RoomOptions roomOptions)
    {
        ApplyRoomOptions(roomOptions);
    }

    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.JoinOrCreateRoom), new[] { typeof(string), typeof(RoomOptions), typeof(TypedLobby), typeof(string[]) })]
    [HarmonyPrefix]
    private static void PhotonJoinOrCreateRoomPrefix(RoomOptions roomOptions)
    {
        ApplyRoomOptions(roomOptions);
    }

    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.JoinRandomOrCreateRoom), new[] { typeof(ExitGames.Client.Photon.Hashtable), typeof(byte), typeof(MatchmakingMode), typeof(TypedLobby), typeof(string), typeof(string), typeof(RoomOptions), typeof(string[]) })]
    [HarmonyPrefix]
    private static void PhotonJoinRandomOrCreateRoomPrefix(ref byte expectedMaxPlayers, RoomOptions roomOptions)
    {
        if (!MenuFeatures.MoreScouts) return;

        // Clamped to 1–255 before the byte cast so it cannot wrap. Unclamped, 300 would become 44.
        expectedMaxPlayers = (byte)Mathf.Clamp(MoreScoutsRuntime.ClampedMaxScouts, 1, 255);
        ApplyRoomOptions(roomOptions);
    }

    [HarmonyPatch(typeof(NetworkConnector), "OnCreatedRoom")]
    [HarmonyPostfix]
    private static void NetworkConnectorOnCreatedRoomPostfix()
    {
        MoreScoutsRuntime.ResetRoomTracking();
        // Tracking is reset before the limit is forced, so the new room starts fresh. Creating and
        // joining both take this path.
        MoreScoutsRuntime.ApplyCurrentRoomLimit(force: true);
    }

    [HarmonyPatch(typeof(NetworkConnector), "OnJoinedRoom")]
    [HarmonyPostfix]
    private static void NetworkConnectorOnJoinedRoomPostfix()
    {
        MoreScoutsRuntime.ResetRoomTracking();
        MoreScoutsRuntime.ApplyCurrentRoomLimit(force: true);
    }

    [HarmonyPatch(typeof(Character), "Start")]
    [HarmonyPostfix]
    private static void CharacterStartPostfix(Character __instance)
    {
        MoreScoutsRuntime.NotifyCharacterFullyJoined(__instance);
    }

    [HarmonyPatch(typeof(AirportCheckInKiosk), nameof(AirportCheckInKiosk.BeginIslandLoadRPC))]
    [HarmonyPostfix]
    private static void AirportCheckInKioskBeginIslandLoadPostfix()
    {
        if (!MenuFeatures.MoreScouts) return;

        // This vanilla island-load RPC is the earliest event carrying the
        // finished host expedition size to every client. Capture here because
        // MapHandler.Awake and MapHandler.Start can occur before this RPC.
        MoreScoutsRuntime.CaptureExpeditionScoutCount();
    }

    // Generation can run before a replicated latecomer has connected and before
    // BeginIslandLoadRPC applies the host's AscentManager.scouts. Awake and Start
    // are too early; the very beginning of vanilla InitializeMap is the first
    // point where every client is guaranteed to read the definitive scout count
    // for the whole expedition.
    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.InitializeMap))]
    [HarmonyPrefix]
    private static void MapHandlerInitializeMapPrefix()
    {
        if (!MenuFeatures.MoreScouts) return;
        // Captures here only if BeginIslandLoadRPC has not already done so, so the RPC's value
        // wins when it arrives first.
        if (!MoreScoutsRuntime.HasCapturedExpeditionScoutCount) MoreScoutsRuntime.CaptureExpeditionScoutCount();
    }

    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.SpawnCampfireItems))]
    [HarmonyPostfix]
    private static void MapHandlerSpawnCampfireItemsPostfix(GameObject campfireRoot, bool skipMallows)
    {
        // Not gated on the flag here. Runs after vanilla has spawned its campfire items.
        MoreScoutsRuntime.SpawnExtraCampfireFood(campfireRoot, skipMallows);
    }

    [HarmonyPatch(typeof(GameOverHandler), nameof(GameOverHandler.BeginAirportLoadRPC))]
    [HarmonyPostfix]
    private static void GameOverHandlerBeginAirportLoadPostfix()
    {
        if (!MenuFeatures.MoreScouts) return;

        // BeginAirportLoadRPC resets AscentManager.scouts; clear our shadow
        // copy so the next expedition captures its own scout count.
        MoreScoutsRuntime.ClearExpeditionScoutCount();
    }

    private static void ApplyRoomOptions(RoomOptions options)
    {
        if (!MenuFeatures.MoreScouts || options is null) return;

        // Room size is held to 1–30 whatever the configured count. For example, 40 becomes 30.
        options.MaxPlayers = Mathf.Clamp(MoreScoutsRuntime.ClampedMaxScouts, MoreScoutsRuntime.MinMaxScouts, MoreScoutsRuntime.HardMaxScouts);
    }
}

[HarmonyPatch]
internal static class SteamLobbyCreateMemberLimitPatch
{
    [HarmonyTargetMethod]
    private static System.Reflection.MethodBase FindTarget()
    {
        try
        {
            var type = FindSteamworksType("Steamworks.SteamMatchmaking");
            if (type is null) return null;

            foreach (var method in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (method.Name != "CreateLobby") continue;
                var parameters = method.GetParameters();
                if (parameters.Length == 2 && parameters[1].ParameterType == typeof(int))
                    return method;
            }
        }
        catch { }

        return null;
    }

    [HarmonyPrefix]
    private static void Prefix(ref int __1)
    {
        if (!MenuFeatures.MoreScouts) return;

        int desired = MoreScoutsRuntime.ClampedMaxScouts;
        // __1 is the second argument. It is only ever raised to the configured count and never
        // lowered.
        if (__1 < desired)
            __1 = desired;
    }

    private static Type FindSteamworksType(string name)
    {
        // An unqualified Type.GetType searches only the calling assembly and mscorlib, hence the
        // scan of loaded assemblies. Assemblies that throw are skipped.
        var t = Type.GetType(name);
        if (t is not null) return t;

        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                t = asm.GetType(name);
                if (t is not null) return t;
            }
            catch { }
        }

        return null;
    }
}
