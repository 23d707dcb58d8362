/*
 * Pairs a feature key, marked non-null, with an optional condition that may be null.
 */
using Foundation.Common;
using JetBrains.Annotations;

namespace Foundation.Sdk.Features.Toggling
{
    public interface IFeatureToggle
    {
        [NotNull]
        FeatureKey FeatureKey { get; }

        [CanBeNull]
        IFeatureCondition Condition { get; }
    }
}
