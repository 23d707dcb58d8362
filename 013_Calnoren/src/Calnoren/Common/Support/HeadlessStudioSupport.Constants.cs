namespace Calnoren.Common.Support
{
    using Calnoren.Common.Rpc;

    // The constants of the classes in HeadlessStudioSupport.cs, which the first commit does not hold.
    internal sealed partial class BypassDomainsSettingsAdapter
    {
        private const string RK_GeneralSettings = DefaultValueKeys.GeneralSettings;
    }

    internal sealed partial class DataContainerCatalog
    {
        private const string ROOT_PATH = @"SOFTWARE\Calnoren";
    }

    internal sealed partial class GoogleAnalyticsParameters
    {
        // The product's tracking id is not in the first commit.
        private const string GA_TRACKING_ID = "";
        private const string KEY_MACHINEGUID = "MachineGuid";
    }
}
