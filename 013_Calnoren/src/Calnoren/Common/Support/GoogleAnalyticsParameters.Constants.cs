namespace Calnoren.Common.Support
{
    internal sealed partial class GoogleAnalyticsParameters
    {
        // Empty: no tracking id is set.
        private const string GA_TRACKING_ID = "";
        private const string KEY_MACHINEGUID = "MachineGuid";
    }
}
