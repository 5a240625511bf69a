/*
 * Target choices for automatic revives, numbered 0 to 3, with Highest placed before Lowest.
 */
namespace TelvaRen.Features.Actions;

internal enum AutoReviveTargetMode
{
    HostPlayer = 0,
    HighestPlayer = 1,
    LowestPlayer = 2,
    RandomPlayer = 3,
}
