/*
 * A slider that picks the recent-players sort mode by integer index into a table of display names.
 * The index is used both to label the slider and to cast to RecentPlayersSortMode.
 */
using TelvaRen.Core;
using TelvaRen.Features.Player;
using UnityEngine;

namespace TelvaRen.Features.Network.Recent_Players;

public class RecentPlayersSortBy : NumberFeature
{
    /// <summary>
    /// The order here must match the numbering of RecentPlayersSortMode, because the index is cast
    /// directly to that type.
    /// </summary>
    private static readonly string[] SortNames = { "Last Seen", "Name", "First Seen", "Seen Count", "Region", "Online" };

    public RecentPlayersSortBy()
    {
        Name = "Sort By";
        Description = "Changes the order of saved recent players.";
        Min = 0f;
        Max = SortNames.Length - 1;
        Value = (int)RecentPlayersDirectory.SortMode;
        Step = 1f;
        Decimals = 0;
    }

    public override string KeybindId => "TelvaRen.Features.Player.RecentPlayersSortBy";

    public override bool AllowTextInput => false;

    public override string GetDisplayValue()
    {
        // The value is rounded and then clamped, so 2.6 shows "Seen Count" and 9 shows "Online".
        var index = Mathf.Clamp(Mathf.RoundToInt(Value), 0, SortNames.Length - 1);
        return SortNames[index];
    }

    protected override void OnValueChanged(float newValue)
    {
        // Applies the same rounding and clamping as the display, so the label and the applied mode
        // always agree.
        RecentPlayersDirectory.SortMode = (RecentPlayersSortMode)Mathf.Clamp(Mathf.RoundToInt(newValue), 0, SortNames.Length - 1);
    }
}
