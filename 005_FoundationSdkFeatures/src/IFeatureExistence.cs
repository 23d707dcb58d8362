/*
 * Contract for asking whether a given feature key is known at all.
 */
namespace Foundation.Sdk.Features
{
    public interface IFeatureExistence
    {
        bool IsFeatureExist(Foundation.Common.FeatureKey featureKey);
    }
}
