/*
 * A button that only calls FirstTimeTutorial.Restart. It shows no notification and saves nothing.
 */
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class ReplayTutorial : ButtonFeature
{
    public ReplayTutorial()
    {
        Name = "Replay Tutorial";
        Description = "Show the first-time tutorial again, starting with the UI style selection.";
        ButtonLabel = "Replay";
    }

    public override void Execute()
    {
        FirstTimeTutorial.Restart();
    }
}
