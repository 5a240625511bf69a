/*
 * Brackets Photon RPC handling with a sender-attribution scope from RpcSenderContext. One patch
 * covers ExecuteRpc(Hashtable, Player); the other covers OnEvent for events with code 200 whose
 * custom data is a Hashtable. Each patch asks IncomingRpcGuard whether to capture, opens a scope
 * in a first-priority prefix and hands the resulting RpcAttribution to its finalizer through
 * __state. A last-priority finalizer closes the scope and returns the original exception
 * unchanged. Errors in setup or teardown are caught and logged once per class, so attribution
 * cannot change whether the RPC is delivered.
 */
using System;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace TelvaRen.Patches.Network
{
    [HarmonyPatch]
    internal static class RpcSenderExecuteRpcPatch
    {
        private static bool _runtimeFailureLogged;

        private static MethodBase TargetMethod()
        {
            // If this overload is not found, a warning is logged and null is returned as the
            // target.
            MethodInfo method = AccessTools.Method(
                typeof(PhotonNetwork),
                nameof(PhotonNetwork.ExecuteRpc),
                new[] { typeof(Hashtable), typeof(Photon.Realtime.Player) });

            if (method == null)
            {
                Plugin.Log?.LogWarning(
                    "[RPC Attribution] PhotonNetwork.ExecuteRpc(Hashtable, Player) was not found; targeted sender attribution is disabled.");
            }

            return method;
        }

        /// <summary>
        /// First priority opens the scope before other prefixes on ExecuteRpc run.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Hashtable __0, Photon.Realtime.Player __1, ref Runtime.Network.RpcAttribution __state)
        {
            try
            {
                // When capture is declined, __state stays null and the finalizer passes that null
                // to CompleteDirectScope.
                if (Features.Self.IncomingRpcGuard.ShouldCaptureAttribution(__0))
                    __state = Runtime.Network.RpcSenderContext.PushDirectScope(__0, __1);
            }
            catch (Exception ex)
            {
                // Never allow attribution setup to alter native RPC delivery.
                __state = null;
                LogRuntimeFailure(ex);
            }
        }

        /// <summary>
        /// Last priority closes the scope after the other finalizers on the method have run.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPriority(Priority.Last)]
        private static Exception Finalizer(Exception __exception, Runtime.Network.RpcAttribution __state)
        {
            try
            {
                Runtime.Network.RpcSenderContext.CompleteDirectScope(__state);
            }
            catch (Exception ex)
            {
                LogRuntimeFailure(ex);
            }

            // Preserve the original outcome of ExecuteRpc.
            return __exception;
        }

        private static void LogRuntimeFailure(Exception ex)
        {
            if (_runtimeFailureLogged)
                return;

            _runtimeFailureLogged = true;
            Plugin.Log?.LogWarning(
                "[RPC Attribution] ExecuteRpc scope failed safely: " +
                ex.GetBaseException().Message);
        }
    }

    [HarmonyPatch]
    internal static class RpcSenderPhotonEventPatch
    {
        /// <summary>
        /// Only events with this code are treated as packaged RPCs; every other code skips
        /// attribution.
        /// </summary>
        private const byte RpcEventCode = 200;
        private static bool _runtimeFailureLogged;

        private static MethodBase TargetMethod()
        {
            MethodInfo method = AccessTools.Method(
                typeof(PhotonNetwork),
                nameof(PhotonNetwork.OnEvent),
                new[] { typeof(EventData) });

            if (method == null)
            {
                Plugin.Log?.LogWarning(
                    "[RPC Attribution] PhotonNetwork.OnEvent(EventData) was not found; exact EventData sender retention is disabled.");
            }

            return method;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(EventData photonEvent, ref Runtime.Network.RpcAttribution __state)
        {
            try
            {
                // A null event gives a null code, which also fails the comparison and returns.
                if (photonEvent?.Code != RpcEventCode
                    || !(photonEvent.CustomData is Hashtable packagedRpc))
                {
                    return;
                }

                if (Features.Self.IncomingRpcGuard.ShouldCaptureAttribution(packagedRpc))
                    __state = Runtime.Network.RpcSenderContext.PushPhotonEventScope(photonEvent);
            }
            catch (Exception ex)
            {
                __state = null;
                LogRuntimeFailure(ex);
            }
        }

        [HarmonyFinalizer]
        [HarmonyPriority(Priority.Last)]
        private static Exception Finalizer(Exception __exception, Runtime.Network.RpcAttribution __state)
        {
            try
            {
                // This runs even when __state is null, for example when the event was not an RPC.
                Runtime.Network.RpcSenderContext.PopPhotonEventScope(__state);
            }
            catch (Exception ex)
            {
                LogRuntimeFailure(ex);
            }

            return __exception;
        }

        private static void LogRuntimeFailure(Exception ex)
        {
            if (_runtimeFailureLogged)
                return;

            _runtimeFailureLogged = true;
            Plugin.Log?.LogWarning(
                "[RPC Attribution] OnEvent scope failed safely: " +
                ex.GetBaseException().Message);
        }
    }
}
