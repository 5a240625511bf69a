using Photon.Pun;

namespace TelvaRen.Features.Actions
{
    /// <summary>
    /// Sends an action's RPC. A failed send is logged and reported as false, so callers only need
    /// to stop.
    /// </summary>
    internal static class ActionRpc
    {
        /// <summary>
        /// The innermost exception's message, which names the actual fault.
        /// </summary>
        public static string GetBaseMessage(System.Exception ex) => ex?.GetBaseException().Message ?? string.Empty;

        public static bool Try(PhotonView view, RpcTarget target, string methodName, params object[] args)
        {
            if (!view)
                return false;
            try
            {
                view.RPC(methodName, target, args);
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[" + methodName + "] " + GetBaseMessage(ex));
                return false;
            }
        }
    }
}
