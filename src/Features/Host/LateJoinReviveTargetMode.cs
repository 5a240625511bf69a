/*
 * Target choices for late-join revives. Here Lowest (1) comes before Highest (2), which is the
 * reverse of the auto-revive order.
 */
namespace TelvaRen.Features.Host;

internal enum LateJoinReviveTargetMode
{
    HostPlayer = 0,
    LowestPlayer = 1,
    HighestPlayer = 2,
    RandomPlayer = 3,
}
