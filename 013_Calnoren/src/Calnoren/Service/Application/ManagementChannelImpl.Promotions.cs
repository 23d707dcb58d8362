/*
 * Exposes promotion data over the management channel and provides Try helpers that turn a failing
 * asynchronous call into a fault. Promotions come straight from the promotions service as an
 * array, while the top money-saving amount is fetched by passing the service method to
 * DoChangableOperationTryGet. Each Try overload awaits its delegate and, if anything throws, logs
 * the error with the caller name and rethrows a fault built from the innermost exception's
 * message.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Analytics;
using Foundation.Analytics.GA.Parameters;
using Foundation.Backend;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Data.Persistence.Registry;
using Foundation.Common.Diagnostics;
using Foundation.Common.Events;
using Foundation.Common.Extensions;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Vpn;
using Foundation.Composition;
using Foundation.NativeCrashReport;
using Foundation.Networking;
using Foundation.NotificationChannel;
using Foundation.Premium;
using Foundation.Sdk;
using Foundation.Sdk.Features;
using Foundation.Sdk.Features.Toggling;
using Foundation.ServiceDiscovery;
using Foundation.Tracking;
using Foundation.Update;
using Foundation.Vpn;
using Foundation.Vpn.BandwidthLimit;
using Foundation.Vpn.Firewall;
using Foundation.Vpn.Hydra;
using Calnoren.Common;
using Calnoren.Common.Rpc;
using Calnoren.Common.Rpc.Promotions;
using Calnoren.Common.Wcf;
using Calnoren.Service.Application;
using Calnoren.Service.Backend;
using Calnoren.Service.Common;
using Calnoren.Service.Management;
using Calnoren.Service.Support;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl : IManagementChannel
    {

        /// <summary>
        /// ToArray materialises the sequence the service returns, so the caller gets a fixed array
        /// rather than a lazy enumeration.
        /// </summary>
        public virtual async Task<Promotion[]> GetPromotionsAsync() => (await _promotionsService.GetActivePromotionsAsync().ConfigureAwait(false)).ToArray();


        /// <summary>
        /// The service method is passed as a delegate rather than called here, so
        /// DoChangableOperationTryGet decides when it runs.
        /// </summary>
        public virtual async Task<double> GetTopMoneySavingAmountAsync() => await DoChangableOperationTryGet(_promotionsService.GetActiveTopMoneySavingAmount);


        private static async Task<TResult> Try<TResult>(Func<Task<TResult>> action, string caller = null)
        {
            try
            {
                return await action().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Operation failed at {Operation}", caller);
                // GetBaseException unwraps nested exceptions, so a wrapped failure reports its
                // root message rather than the wrapper's.
                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        /// <summary>
        /// Works like the parameterless overload but forwards a single argument to the delegate.
        /// </summary>
        private static async Task<TResult> Try<TArg1, TResult>(Func<TArg1, Task<TResult>> action, TArg1 arg1, string caller = null)
        {
            try
            {
                return await action(arg1).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Operation failed at {Operation}", caller);
                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }
    }
}
