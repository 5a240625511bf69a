// Stand-in host: the GameHost readouts for the Performance page (see README, "Host lines"): `quality` prints the
// engine's quality settings, frame cap, screen and camera far clips; `scene` adds the states of the objects the page's
// rows act on.
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class PerformanceLines
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static int _callsRead; // game-method runs (StandInGameCalls) already counted by an earlier scene print

    /// <summary>Prints QualitySettings, the frame cap, the screen and each camera's far clip.</summary>
    public static void PrintQuality()
    {
        var cameras = Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        Console.WriteLine("[Quality] texture mipmap limit " + QualitySettings.globalTextureMipmapLimit
            + " | LOD bias " + QualitySettings.lodBias.ToString(Inv) + " | anti-aliasing " + QualitySettings.antiAliasing
            + " | anisotropic " + QualitySettings.anisotropicFiltering + " | shadows " + QualitySettings.shadows
            + " to " + QualitySettings.shadowDistance.ToString(Inv) + " m | pixel lights " + QualitySettings.pixelLightCount
            + " | v-sync " + QualitySettings.vSyncCount + " | realtime reflection probes " + (QualitySettings.realtimeReflectionProbes ? "on" : "off")
            + " | skin weights " + QualitySettings.skinWeights + " | target frame rate " + Application.targetFrameRate
            + " | screen " + Screen.width + "x" + Screen.height + " " + Screen.fullScreenMode
            + " | far clip " + string.Join(", ", cameras.Select(c => c.name + " " + c.farClipPlane.ToString(Inv))));
    }

    /// <summary>Prints the post-effect quads and grass, the airport mirror and photobooth, the mob's sleep distance and the
    /// ravens spawned since the last print, each explosion's plume point counts, what got wind in the last physics step, the item renderers, and each character's
    /// skinning, ragdoll updates since the last print and colliders.</summary>
    public static void PrintScene()
    {
        static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        static string On(bool on) => on ? "on" : "off";
        var calls = StandInGameCalls.Ran.Skip(_callsRead).ToList();
        _callsRead = StandInGameCalls.Ran.Count;

        Console.WriteLine("[Scene] quads " + string.Join(", ", All<CameraQuad>().Select(q => q.name + (q.gameObject.activeSelf ? " shown" : " hidden")))
            + " | grass " + string.Join(", ", All<GrassRenderer>().Select(g => g.name + (g.enabled ? " shown" : " hidden"))));
        foreach (var mirror in All<Mirror>())
            Console.WriteLine("[Scene] mirror " + On(mirror.enabled) + ", " + mirror.mirrorCamera.name + " " + On(mirror.mirrorCamera.enabled));
        foreach (var kiosk in All<AirportPhotoboothKiosk>())
            Console.WriteLine("[Scene] photobooth " + On(kiosk.enabled) + ", " + kiosk.displayCamera.name + " " + On(kiosk.displayCamera.enabled)
                + ", " + kiosk.actualCamera.name + " " + On(kiosk.actualCamera.enabled));
        // The sleep distance a mob tests with is the one its last TestSleepMode noted.
        var sleep = calls.LastOrDefault(c => c.StartsWith("Mob.TestSleepMode ", StringComparison.Ordinal));
        Console.WriteLine("[Scene] mob sleep distance " + (sleep == null ? "-" : sleep["Mob.TestSleepMode ".Length..])
            + " | ravens spawned " + calls.Count(c => c == "RavenPerch.SpawnAmbienceRaven"));
        foreach (var explosion in All<ExplosionEffect>())
            Console.WriteLine("[Scene] " + explosion.name + ": plume points " + explosion.explosionPointCount + ", sub-explosion points " + explosion.subExplosionPointCount);
        foreach (var zone in All<WindChillZone>())
            Console.WriteLine("[Scene] wind on " + string.Join(", ", zone.blownForStandIn));
        foreach (var item in Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        foreach (var r in item.GetComponentsInChildren<Renderer>(true))
            Console.WriteLine("[Scene] item " + item.name + ": shadows " + r.shadowCastingMode + ", receive " + On(r.receiveShadows)
                + " | probes reflection " + r.reflectionProbeUsage + ", light " + r.lightProbeUsage + " | motion vectors " + r.motionVectorGenerationMode);
        foreach (var character in Character.AllCharacters.Where(c => c))
        {
            // Auto skinning follows the quality settings' skin weights; a renderer's own quality is capped by them.
            var bones = character.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(s =>
                s.quality == SkinQuality.Auto ? (int)QualitySettings.skinWeights : Math.Min((int)s.quality, (int)QualitySettings.skinWeights));
            var ragdoll = character.refs?.ragdoll;
            var colliders = character.GetComponentsInChildren<Collider>(true).Select(c => c.name + " " + On(c.enabled));
            Console.WriteLine("[Scene] " + character.name + ": skin " + (bones.Any() ? string.Join(", ", bones.Select(b => b + " bones")) : "none")
                + " | ragdoll updates " + (ragdoll ? ragdoll.updatesForStandIn : 0)
                + " | colliders " + (colliders.Any() ? string.Join(", ", colliders) : "none"));
            if (ragdoll) ragdoll.updatesForStandIn = 0;
        }
    }
}
