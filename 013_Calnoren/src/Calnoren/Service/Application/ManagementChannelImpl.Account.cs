/*
 * Handles account operations and post-resume reconnection for the management channel. After a
 * suspend and resume, the service reconnects to the stored virtual location only if three things
 * hold: a UI client connects in time, the service was connected before suspend, and internet
 * access returns within a timeout. Sign-in and sign-out are each guarded by an interlocked flag,
 * so only one call of each kind runs at a time. Failures are logged and rethrown as WCF faults,
 * and a DNS name-resolution failure becomes a no-internet fault.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Firewall;
using Foundation.ServiceDiscovery;
using Foundation.Vpn;
using Foundation.Vpn.BandwidthLimit;
using Foundation.Vpn.Hydra;
using Calnoren.Common;
using Calnoren.Common.Rpc;
using Calnoren.Common.Support;
using Calnoren.Common.Wcf;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl : IManagementChannel
    {
        /// <summary>
        /// Every exception is logged and swallowed here, so the resume handler never propagates
        /// errors. The three checks run in order and each can end the attempt early.
        /// </summary>
        private async Task DestroyAndInitializeEnviroments()
        {
            Logger.Trace("Called suspend resume handler");
            try
            {
                bool uiConnected = await WaitForUiClientConnected(UiClientConnectTimeout);

                if (!uiConnected)
                {
                    Logger.Trace("UI not connected - skipping resume");
                    return;
                }

                if (!_wasConnectedBeforeSuspend)
                {
                    Logger.Trace("Wasn't connected, skipping");
                    return;
                }
                // The flag is cleared before the network wait. If the network wait or the
                // reconnect fails, a later resume skips reconnecting unless the flag is set again.
                _wasConnectedBeforeSuspend = false;

                Logger.Trace("Waiting for resume to finish");
                var ok = await _networkConnectivityProvider.WaitForInternetConnection(NetworkAvailabilityTimeout, default(CancellationToken));
                if (!ok)
                {
                    Logger.Error("Network is not available - skipping - channel is not ready");
                    return;
                }

                // Reconnects to whatever location _virtualLocation currently holds, tagging the
                // attempt with the reason "resume".
                await InternalConnectTo(_virtualLocation.Value, "resume");
                Logger.Trace("resumed");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "suspend resume");
            }
        }

        public async Task<SubscriptionStatus> SignIn(SignInInfo info)
        {
            // Atomically swaps _isSigningIn from 0 to 1. If it was already 1, this call throws
            // before entering the try block, so the finally below does not clear the flag owned by
            // the running call.
            if (Interlocked.CompareExchange(ref _isSigningIn, 1, 0) != 0)
                throw CreateFaultException(FaultMessages.SIGN_IN_STR, FaultMessages.SIGN_IN_ALREADY_IN_PROGRESS);

            try
            {
                return await _authenticationService.SignIn(info.Login, info.Password);
            }
            catch (Exception e)
            {
                Logger.Error(e, "SignIn failed");

                // GetBaseException unwraps nested inner exceptions, so a WebException wrapped by
                // the authentication service is still recognised.
                var baseEx = e.GetBaseException();
                var msg = baseEx.Message;

                var webEx = baseEx as WebException;
                if (webEx != null && webEx.Status == WebExceptionStatus.NameResolutionFailure)
                    throw new FaultException<NoInternetOperationFault>(new NoInternetOperationFault { Operation = FaultMessages.SIGN_IN_STR });

                throw CreateFaultException(FaultMessages.SIGN_IN_STR, msg);
            }
            finally
            {
                // Resets the guard whether sign-in returned or threw, so later sign-ins can
                // proceed.
                Interlocked.Exchange(ref _isSigningIn, 0);
            }
        }

        public async Task<SubscriptionStatus> SignOut()
        {
            // Uses a separate flag from SignIn, so a sign-in and a sign-out are not blocked from
            // overlapping each other.
            if (Interlocked.CompareExchange(ref _isSigningOut, 1, 0) != 0)
                throw CreateFaultException(FaultMessages.SIGN_OUT_STR, FaultMessages.SIGN_OUT_ALREADY_IN_PROGRESS);

            try
            {
                return await _authenticationService.SignOut();
            }
            catch (Exception e)
            {
                Logger.Error(e, "SignOut failed");

                var msg = e.GetBaseException().Message;

                var webEx = e.GetBaseException() as WebException;
                if (webEx != null && webEx.Status == WebExceptionStatus.NameResolutionFailure)
                    throw new FaultException<NoInternetOperationFault>(new NoInternetOperationFault { Operation = FaultMessages.SIGN_OUT_STR });

                throw CreateFaultException(FaultMessages.SIGN_OUT_STR, msg);
            }
            finally
            {
                Interlocked.Exchange(ref _isSigningOut, 0);
            }
        }

        public async Task<SubscriptionStatus> QuerySubscriptionStatus(bool invalidate)
        {
            return await SafeInvokeAsync(() =>  _authenticationService.QuerySubscription(invalidate), FaultMessages.QUERY_SUBSCRIPTION_STATUS_STR);
        }

        public async Task<ReferrerStatus> SetReferrer( string referrer )
        {
            try
            {
                return await _referrersService.SetReferrer(referrer);
            }
            catch (Exception e)
            {
                Logger.Error(e, "SignIn failed", FaultMessages.SET_REFERRER_STR);
                // There is no concurrency guard or no-internet mapping here. Every failure becomes
                // a generic fault carrying the base exception's message.
                throw CreateFaultException(FaultMessages.SET_REFERRER_STR, e.GetBaseException().Message);
            }
        }
    }
}
