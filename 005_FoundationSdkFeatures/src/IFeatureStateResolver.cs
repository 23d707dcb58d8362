/*
 * Internal contract, visible only inside this assembly, deciding whether a feature key is enabled.
 */
namespace Foundation.Sdk.Features
{
    internal interface IFeatureStateResolver
    {
        bool IsFeatureEnabled(Foundation.Common.FeatureKey featureKey);
    }
}
