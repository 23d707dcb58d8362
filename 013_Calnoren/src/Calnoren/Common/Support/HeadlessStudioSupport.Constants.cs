namespace Calnoren.Common.Support
{
    using Calnoren.Common.Rpc;

    // The constants of the classes in HeadlessStudioSupport.cs.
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
        // Empty: no tracking id is set.
        private const string GA_TRACKING_ID = "";
        private const string KEY_MACHINEGUID = "MachineGuid";
    }
}
