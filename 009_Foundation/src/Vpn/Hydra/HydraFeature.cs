/*
 * Declares the HydraPreventIPLeak feature key, whose value is its own field name.
 */
using Foundation.Common;

namespace Foundation.Vpn.Hydra
{
    public static class HydraFeature
    {
        public static readonly FeatureKey HydraPreventIPLeak = (FeatureKey)nameof(HydraPreventIPLeak);
    }
}
