/*
 * Reports whether a feature key is enabled and exposes a FeatureChanged event for change
 * notifications.
 */
namespace Foundation.Sdk.Features
{
    public interface IFeatureManager
    {
        event System.EventHandler<FeatureChangedEventArgs> FeatureChanged;
        bool IsFeatureEnabled(Foundation.Common.FeatureKey featureKey);
    }
}
