/*
 * Button on a feature keybind detail page that clears the bind for the feature
 * FeatureKeybindDirectory last selected, then pushes a success notification.
 */
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Settings
{
    public class RemoveSelectedFeatureKeybind : ButtonFeature
    {
        public RemoveSelectedFeatureKeybind()
        {
            Name = "Remove Keybind";
            Description = "Removes the selected feature keybind.";
            ButtonLabel = "Remove";
        }

        public override void Execute()
        {
            var featureId = FeatureKeybindDirectory.SelectedFeatureId;
            var featureName = FeatureKeybindDirectory.SelectedFeatureName;
            RuntimeKeybinds.ClearFeatureBind(featureId);
            // A blank name falls back to a generic message.
            NotificationSystem.Push("Keybind Removed", string.IsNullOrWhiteSpace(featureName) ? "Feature keybind removed." : featureName, NotificationKind.Success);
        }
    }
}
