/*
 * Looks up which condition resolver should handle a given feature condition.
 */
namespace Foundation.Sdk.Features.Toggling
{
    public interface IFeatureConditionResolverCatalog
    {
        IFeatureConditionResolver FindResolverFor(IFeatureCondition condition);
    }
}
