/*
 * Checks a non-null sequence of toggles and returns pass or fail, with optional details text
 * passed back through an out parameter.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Foundation.Sdk.Features.Toggling
{
    public interface IFeatureToggleValidator
    {
        bool Validate(
          [NotNull] IEnumerable<IFeatureToggle> toggles,
          [CanBeNull] out string details);
    }
}
