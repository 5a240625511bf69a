/*
 * Drives the Search page through the test game. Typing text and pressing Return lists the full
 * path of each matching row, and going to one of those paths selects that row and shows its
 * breadcrumb.
 */
using TelvaRen.Core;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// The Search page.
/// </summary>
public class SearchTests
{
    [Fact]
    public void TypedTextListsMatchingRowsAndGoJumpsToOne()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Go("Search", "Search");
        // Before anything is typed, no screen line reads Search Directory.
        Assert.DoesNotContain("Search Directory", Game.Screen);
        Game.Type("width");
        Game.Press(KeyCode.Return);
        Assert.Contains("Settings > Layout > Menu Width", Game.Screen);

        Game.Go("Settings > Layout > Menu Width");
        Assert.Equal("Menu Width", ((Feature)Game.SelectedRow!).Name);
        Assert.Contains("Home › Settings › Layout", Game.Screen);
    }
}
