using Photon.Pun;
using UnityEngine;

namespace TelvaRen.Runtime.Network;

/// <summary>
/// Consertos no cliente não-master para o efeito de wind-chill de uma sessão Co-op.
/// </summary>
internal static class WeatherSyncRuntime
{
    private const float OverdueGraceSeconds = 5f;

    /// <summary>
    /// Se este cliente não é o master, o efeito de wind-chill está ativo e o
    /// timer já passou do limite sem a parada chegar — para o efeito localmente.
    /// </summary>
    public static void OnWindChillUpdate(WindChillZone zone, float untilSwitch)
    {
        if (!zone || !Character.localCharacter)
        {
            return;
        }

        // The master sends the stop event itself, so its state is never overridden here.
        if (PhotonNetwork.IsMasterClient)
        {
            return;
        }

        if (!zone.windActive)
        {
            return;
        }

        // Only forces a stop once the timer is more than 5 seconds past zero. An untilSwitch of
        // -5.1 stops the wind, while -4 keeps waiting for the stop event.
        if (untilSwitch > -OverdueGraceSeconds)
        {
            return;
        }

        ForceStopWind(zone);
    }

    // Limpa o estado local de vento e restaura o multiplicador de stamina de escalada.
    private static void ForceStopWind(WindChillZone zone)
    {
        try
        {
            zone.windActive = false;
            zone.StormProgress = 0f;
            zone.timeUntilStorm = 0f;
            zone.windIntensity = 0f;
            zone.windPlayerFactor = 0f;

            // These private fields are set by name, so the names must match the fields on
            // WindChillZone.
            var trav = HarmonyLib.Traverse.Create(zone);
            trav.Field("currentForceMult").SetValue(0f);
            trav.Field("hasBeenActiveFor").SetValue(0f);

            Character localCharacter = Character.localCharacter;
            CharacterClimbing playerClimbing = localCharacter && localCharacter.refs != null ? localCharacter.refs.climbing : null;
            if (playerClimbing)
            {
                // The multiplier is reset to 1 along with the wind state so climbing stamina is
                // restored.
                playerClimbing.climbingStamMinimumMultiplier = 1f;
            }

            Plugin.Log?.LogInfo("[Weather Sync] Forced stale wind/snow effect off locally after the master's stop event was missed.");
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning("[Weather Sync] Failed forcing stale wind off: " + ex.Message);
        }
    }
}
