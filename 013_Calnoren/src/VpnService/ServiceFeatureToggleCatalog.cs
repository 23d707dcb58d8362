/*
 * Lists the service's feature toggles, each pairing one Feature with a condition from
 * ConditionFactory. Conditions draw on the release channel, a registry key, server experiments,
 * quirks, or whether another feature is available. Many conditions test other toggles through
 * FeatureAvailable, so features depend on one another: for example, BypassProcess needs the
 * NetFilter firewall, and Speedtest stays on only while a certain experiment is not defined.
 * GetFeatureToggles only yields the toggles in a fixed order; the code that consumes the catalog
 * decides how and when the conditions are evaluated.
 */
using System.Collections.Generic;
using Foundation.Sdk.Features.Toggling;
using Foundation.Sdk.Features.Fluent;
using Foundation.Firewall.FilteringPlatform;
using Foundation.Firewall.NetFilter.Features;
using Calnoren.Common;
using Foundation.Vpn.Hydra;
namespace VpnService{internal sealed class ServiceFeatureToggleCatalog:IFeatureToggleCatalog{
		public ServiceFeatureToggleCatalog(){KAMMKGDFPEKDGJOAIPMAODLCCDHFLNIJGEOJ.INCOHFKBFJJCCCJDAHALGLACNPNFBIDJCIDJ.OCCBBKEJGJPHCIKNHHFDJCFEKMLHHJDPPMNF();}
		/// <summary>
		/// Because this is an iterator, the body runs only when the result is enumerated, and each
		/// new enumeration starts again from the first toggle.
		/// </summary>
		public IEnumerable<IFeatureToggle>GetFeatureToggles(){
		// Onboarding variants are chained: Affiliates onboarding excludes Dark, Dark excludes
		// Light, and Blue is used only when neither Dark nor Light is on, so Affiliates can be on
		// beside Light or Blue. The conditions use the non-short-circuit & operator, so both sides
		// are built into the combined condition.
		yield return FeatureToggle.Enable(Feature.AutomaticUpdate).When(!ConditionFactory.ChannelIs(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(8424)));yield return FeatureToggle.Enable(Feature.OnboardingAffiliates).When(ConditionFactory.RegistryKeyIsTrue(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(8434),OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(8502)));yield return FeatureToggle.Enable(Feature.DarkOnboarding).When(!ConditionFactory.FeatureAvailable(Feature.OnboardingAffiliates) & Foundation.ServiceDiscovery.Features.ConditionFactory.ExperimentIsEnabled(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(8546)));yield return FeatureToggle.Enable(Feature.LightOnboarding).When(!ConditionFactory.FeatureAvailable(Feature.DarkOnboarding) & Foundation.ServiceDiscovery.Features.ConditionFactory.ExperimentIsEnabled(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(8598)));yield return FeatureToggle.Enable(Feature.BlueOnboarding).When(!ConditionFactory.FeatureAvailable(Feature.DarkOnboarding) & !ConditionFactory.FeatureAvailable(Feature.LightOnboarding));yield return FeatureToggle.Enable(Feature.ProceedWithBasicSecondOptin).When(ConditionFactory.Always());yield return FeatureToggle.Enable(Feature.Speedtest).When(!Foundation.ServiceDiscovery.Features.ConditionFactory.ExperimentDefined(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(8652)));yield return FeatureToggle.Enable(Feature.BypassProcess).When(ConditionFactory.FeatureAvailable(Foundation.Firewall.NetFilter.Features.NetFilterFeature.NetFilterFirewall));
			// These promotions are on by default and turn off only when the experiment check for
			// the given name ending reports it enabled.
			yield return FeatureToggle.Enable(Feature.CdmsPromotions).When(!Foundation.ServiceDiscovery.Features.ConditionFactory.ExperimentEndsWithIsEnabled(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(8690)));
			
			// These three toggles share one pattern: each feature is on unless its own quirk is
			// set, so a quirk acts as an opt-out.
			yield return FeatureToggle.Enable(Feature.OnboardingAfterInstall).When(!ConditionFactory.QuirkIsTrue(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(8722)));
			
			yield return FeatureToggle.Enable(Feature.Upsell).When(!ConditionFactory.QuirkIsTrue(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(8762)));
			
			yield return FeatureToggle.Enable(Feature.Promotions).When(!ConditionFactory.QuirkIsTrue(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(8794)));
			// The NetFilter firewall is enabled only when its SDK is available.
			yield return FeatureToggle.Enable(Foundation.Firewall.NetFilter.Features.NetFilterFeature.NetFilterFirewall).When(ConditionFactory.FeatureAvailable(Foundation.Firewall.NetFilter.Features.NetFilterFeature.NetFilterSdkAvailable));
			// The Windows Filtering Platform firewall is the fallback: its condition is the exact
			// negation of the NetFilter firewall's, so exactly one of the two firewalls ends up
			// enabled.
			yield return FeatureToggle.Enable(Foundation.Firewall.FilteringPlatform.WindowsFilteringPlatformFeature.WfpFirewall).When(!ConditionFactory.FeatureAvailable(Foundation.Firewall.NetFilter.Features.NetFilterFeature.NetFilterFirewall));
			// Hydra's IP leak prevention depends on the SDK rather than on the firewall toggle, so
			// it is on whenever the NetFilter SDK is missing.
			yield return FeatureToggle.Enable(Foundation.Vpn.Hydra.HydraFeature.HydraPreventIPLeak).When(!ConditionFactory.FeatureAvailable(Foundation.Firewall.NetFilter.Features.NetFilterFeature.NetFilterSdkAvailable));
		}
	}
}
