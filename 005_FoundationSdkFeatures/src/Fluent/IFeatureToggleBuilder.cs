/*
 * Fluent step that turns a feature availability into a feature toggle.
 */
using Foundation.Sdk.Features.Toggling;
namespace Foundation.Sdk.Features.Fluent
{
    public interface IFeatureToggleBuilder
    {
        IFeatureToggle When(FeatureAvailability availability);
    }
}
