using TelvaRen.Core;

namespace TelvaRen.Features.Network;

/// <summary>
/// Locks every achievement through the achievement runtime.
/// </summary>
public class LockAllAchievements : ButtonFeature
{
    public LockAllAchievements()
    {
        Name = "Lock All Achievements";
        Description = "Clears PEAK achievement state through the game's AchievementManager.";
        ButtonLabel = "Lock";
    }

    /// <summary>
    /// Runs at once on press with no confirmation, across every achievement.
    /// </summary>
    public override void Execute()
    {
        AchievementRuntime.LockAll();
    }
}
