/*
 * Holds one shared static flag, ExcludeSelfFromAllActions, which starts true.
 */
namespace TelvaRen.Features.Player
{
    internal static class PlayerActionSettings
    {
        public static bool ExcludeSelfFromAllActions = true;
    }
}
