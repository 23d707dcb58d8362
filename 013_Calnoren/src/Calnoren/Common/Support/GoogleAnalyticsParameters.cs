using System;
using System.Runtime.CompilerServices;

using Foundation.Analytics.GA.Parameters;
using Foundation.Analytics.Identification;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Security;
using Foundation.Sdk;

namespace Calnoren.Common.Support
{
    internal sealed partial class GoogleAnalyticsParameters : BaseGoogleAnalyticsParameters
    {
        static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IAnalyticsIdentification _identification;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GoogleAnalyticsParameters(
            IProductInstance productInstance,
            IAnalyticsIdentificationFactory analyticsIdentificationFactory,
            IDataContainer system
        )
        {
            productInstance.RequireNotNullArgument(nameof(productInstance));
            analyticsIdentificationFactory.RequireNotNullArgument(nameof(analyticsIdentificationFactory));
            system.RequireNotNullArgument(nameof(system));

            IValueProvider<Guid> machineGuid = GetMachineGuid(system);
            IValueProvider<String> deviceHash = productInstance.DeviceHash;

            _identification = analyticsIdentificationFactory.Mixed(machineGuid, deviceHash);
        }

        public override IAnalyticsIdentification Identification
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _identification;
            }
        }

        public override string TrackingId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return GA_TRACKING_ID;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static IValueProvider<Guid> GetMachineGuid(IDataContainer system)
        {
            // The machine identifier comes first; if reading it throws, a GUID stored in the
            // secure system container is used instead.
            try
            {
                return ValueProvider.Create(MachineGuid.Value);
            }
            catch ( Exception ex )
            {
                _logger.Error(ex, "Can't get MachineGuid");
            }

            try
            {
                var value = system.CreateSecureValuable(KEY_MACHINEGUID, Guid.Empty);

                // An empty stored value means none was saved yet; a new GUID is written back so
                // later runs reuse it.
                if ( value.Value == Guid.Empty )
                    value.Value = Guid.NewGuid();

                return value;
            }
            catch ( Exception ex )
            {
                _logger.Error(ex, "Can't create Guid for KEY_MACHINEGUID");
            }

            // If both sources fail, identification falls back to Guid.Empty, so every such machine
            // reports the same id.
            return ValueProvider.Create(Guid.Empty);
        }
    }
}
