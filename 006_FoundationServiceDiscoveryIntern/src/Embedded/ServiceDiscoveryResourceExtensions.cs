using System.Collections.Generic;

namespace Foundation.ServiceDiscovery.Internal.Embedded
{
	internal static class ServiceDiscoveryResourceExtensions
	{
		public static Section GetEmbeddedSection(this Common.Vpn.VpnLocation location, string key)
		{
			// Sections for a specific location take precedence over the shared ones.
			if (ServiceDiscoveryResource.SectionsByVirtualLocation.TryGetValue(location.Code, out IDictionary<string, RawSection> sectionsForLocation) &&
			    sectionsForLocation.TryGetValue(key, out RawSection sectionForLocation))
			{
				return sectionForLocation.ToSection();
			}

			// Shared sections are returned only for VpnLocation.Any; other locations with no entry
			// of their own get null.
			if (location == Common.Vpn.VpnLocation.Any && ServiceDiscoveryResource.Sections.TryGetValue(key, out RawSection rawSection))
			{
				return rawSection.ToSection();
			}

			return null;
		}
	}
}
