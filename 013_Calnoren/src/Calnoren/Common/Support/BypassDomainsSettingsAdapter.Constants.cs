namespace Calnoren.Common.Support
{
    using Calnoren.Common.Rpc;

    internal sealed partial class BypassDomainsSettingsAdapter
    {
        private const string RK_GeneralSettings = DefaultValueKeys.GeneralSettings;
    }
}
