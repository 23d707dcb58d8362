/*
 * Reacts to subscription status changes by picking the virtual location and then, once a UI client
 * is connected, either disconnecting or reconnecting the VPN. It also collects service states by
 * guid, forwards purchase requests to the purchase facade, and keeps obsolete feature-manager
 * members as stubs. The preselected virtual location is shared state here: it is read and cleared
 * on each subscription update.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Networking;
using Foundation.ServiceDiscovery;
using Foundation.Vpn;
using Foundation.Vpn.Firewall;
using Foundation.Vpn.Hydra;
using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;
using Calnoren.Service.Common;
using Guid = System.Guid;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl : IManagementChannel
    {
        #region UpdateNetworkConnections

        /// <summary>
        /// Being async void, it catches everything itself, since an exception escaping an async
        /// void method cannot be caught by its caller.
        /// </summary>
        private async void UpdateNetworkConnections(ValueEventArgs<Foundation.Common.Rpc.Subscription.SubscriptionStatus> args)
        {
            Logger.Trace(Tr._("Updating local network connections ({0})..."));
            var status = args.Value;

            try
            {
                _eventsBroadcaster.OnSubscriptionChanged(status);

                var package = status.FindPackage(PackageId.Premium);
                // A missing Premium package counts the same as an expired one.
                var invalid = (package == null) || package.HasExpired;
                if (invalid)
                {
                    // An invalid subscription always falls back to the default location, even if a
                    // location was preselected.
                    _virtualLocation.Value = _productSettings.DefaultVirtualLocationCode;
                }
                else if (_preselectedVirtualLocation != null)
                {
                    _virtualLocation.Value = _preselectedVirtualLocation;
                }
                // Cleared on every update, so a preselection applies to at most one update and is
                // dropped if the subscription is invalid.
                _preselectedVirtualLocation = null;

                // If no UI client connects within the timeout, only the location change above
                // takes effect and the VPN is left untouched.
                if (await WaitForUiClientConnected(UiClientConnectTimeout))
                {
                    if (!_vpnConnectionService.IsDisconnected())
                    {
                        // Only a paid-only product with an invalid subscription disconnects; any
                        // other active connection is reconnected so the chosen location is used.
                        if (IsPaidOnly() && invalid)
                        {
                            await _vpnConnectionService.Disconnect(Tr._("Subscription expired"));
                        }
                        else
                        {
                            Logger.Trace(Tr._("  - reconnecting"));
                            await InternalReconnect();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Error(exc, Tr._("Failed to update local network connections"));
            }
        }

        #endregion

        #region BroadcastStates

        [ProhibitRpc]
        public KeyedValueMetadata[] GetStateByGuids(Guid[] guids)
        {
            // Returns one entry per guid in input order; a guid whose state fails to build gets a
            // null Value instead of failing the whole array.
            return guids.Select(
                guid =>
                    new KeyedValueMetadata
                    {
                        Key = guid,
                        Value = GetStateByGuid(guid),
                    }).ToArray();
        }

        [ProhibitRpc]
        public object GetStateByGuid(Guid guid)
        {
            try
            {
                return _serviceStateAggregator.GetState(guid);
            }
            catch (Exception exc)
            {
                Logger.Error(exc, Tr._("Failed to produce service state for guid {0}"), guid);
                // Null is returned after logging, so callers cannot tell a failure from a state
                // that is itself null.
                return null;
            }
        }

        #endregion

        #region FeatureManager

        [Obsolete]
        public void SetFeatureState(KeyedValueMetadata[] values)
        {
        }

        #endregion

        #region Subscription

                public async Task<SubscriptionConfiguration> QuerySubscriptionConfiguration(bool invalidate)
        {
            // Passes the flag to the facade unchanged, with a message id for SafeInvokeAsync.
            return await SafeInvokeAsync<bool, SubscriptionConfiguration>(_purchaseFacade.QuerySubscriptionConfiguration, invalidate, TrId(10490));
        }

                public async Task<PurchaseReceipt> SubmitPayment(string plan, PaymentDetails details)
        {
            return await SafeInvokeAsync<string, PaymentDetails, PurchaseReceipt>(_purchaseFacade.SubmitPayment, plan, details, TrId(10554));
        }

                public async Task<PurchaseReceipt> SubmitUpsellDecision(UpsellProduct product, bool accept)
        {
            return await SafeInvokeAsync<UpsellProduct, bool, PurchaseReceipt>(_purchaseFacade.SubmitUpsellDecision, product, accept, TrId(10584));
        }

        #endregion

        #region Feature Manager

        [Obsolete]
        public async Task<string> GetBlockedDomainsFeatureValue()
        {
            // Always yields an empty string.
            return await SafeInvokeAsync(() => Task.FromResult(""), TrId(10702));
        }

        [Obsolete]
        public async Task<string> GetBlockedNetworksFeatureValue()
        {
            return await SafeInvokeAsync(() => Task.FromResult(""), TrId(10734));
        }
        #endregion

    }
}
