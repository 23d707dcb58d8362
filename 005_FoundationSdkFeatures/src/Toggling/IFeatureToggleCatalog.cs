/*
 * Supplies the feature toggles as a sequence for callers to enumerate.
 */
using System.Collections.Generic;

namespace Foundation.Sdk.Features.Toggling
{
    public interface IFeatureToggleCatalog
    {
        IEnumerable<IFeatureToggle> GetFeatureToggles();
    }
}
