/*
 * CanProcess tells whether this resolver accepts a condition; Resolve evaluates it to true or
 * false.
 */
namespace Foundation.Sdk.Features.Toggling
{
    public interface IFeatureConditionResolver
    {
        bool CanProcess(IFeatureCondition condition);

        bool Resolve(IFeatureCondition condition);
    }
}
