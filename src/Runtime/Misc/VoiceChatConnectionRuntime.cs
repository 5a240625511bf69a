using Photon.Voice.PUN;
using UnityEngine;

namespace TelvaRen.Runtime.Misc
{
    /// <summary>
    /// Finds the game's Photon Voice client. The one found is kept until it is destroyed, so the
    /// scene is searched only when needed.
    /// </summary>
    internal static class VoiceChatConnectionRuntime
    {
        private static PunVoiceClient _connection;

        public static PunVoiceClient GetConnection()
        {
            if (_connection)
                return _connection;

            _connection = Object.FindFirstObjectByType<PunVoiceClient>();
            return _connection;
        }
    }
}
