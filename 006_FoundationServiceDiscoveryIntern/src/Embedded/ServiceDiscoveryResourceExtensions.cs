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

			// Any location with no entry of its own for the key gets the shared one.
			if (ServiceDiscoveryResource.Sections.TryGetValue(key, out RawSection rawSection))
			{
				return rawSection.ToSection();
			}

			return null;
		}
	}
}
