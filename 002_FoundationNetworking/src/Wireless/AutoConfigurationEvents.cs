/*
 * Turns each incoming wireless notification that is an auto-configuration notification into a call
 * on one strongly typed event, with one event per concrete notification subtype. The constructor
 * hands the WLAN service to WirelessEventsBase, and the overridden HandleNotificationArrived
 * receives each WlanNotification wrapped in ValueEventArgs. It narrows the value first to
 * AutoConfigurationNotification, then to the concrete subtype, and forwards it through the base
 * class's Emit helper. Notifications of other families pass through untouched, but an
 * auto-configuration subtype with no matching case throws, so adding a subtype needs both a new
 * event and a new case.
 */
using System;
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification.AutoConfiguration;
using JetBrains.Annotations;

namespace Foundation.Networking.Wireless
{
    /// <summary>
    /// Keeps no state of its own besides the event delegates, since the service reference only goes
    /// on to the base constructor, so all dispatch logic lives in HandleNotificationArrived.
    /// </summary>
    internal sealed class AutoConfigurationEvents : WirelessEventsBase, IAutoConfigurationEvents
    {
        /// <summary>
        /// The service is passed straight to the base constructor without a null check here; the
        /// NotNull annotation only marks null as a caller error for analysis tools.
        /// </summary>
        public AutoConfigurationEvents([NotNull] IWlanService wlanService)
            : base(wlanService)
        {
        }

        /// <inheritdoc />
        public event ValueEventHandler<AdhocNetworkStateChangedNotification> AdhocNetworkStateChanged;

        /// <inheritdoc />
        public event ValueEventHandler<AutoConfigurationDisabledNotification> AutoConfigurationDisabled;

        /// <inheritdoc />
        public event ValueEventHandler<AutoConfigurationEnabledNotification> AutoConfigurationEnabled;

        /// <inheritdoc />
        public event ValueEventHandler<BackgroundScanDisabledNotification> BackgroundScanDisabled;

        /// <inheritdoc />
        public event ValueEventHandler<BackgroundScanEnabledNotification> BackgroundScanEnabled;

        /// <inheritdoc />
        public event ValueEventHandler<BssTypeChangedNotification> BssTypeChanged;

        /// <inheritdoc />
        public event ValueEventHandler<ConnectionAttemptFailedNotification> ConnectionAttemptFailed;

        /// <inheritdoc />
        public event ValueEventHandler<ConnectionCompletedNotification> ConnectionCompleted;

        /// <inheritdoc />
        public event ValueEventHandler<ConnectionStartedNotification> ConnectionStarted;

        /// <inheritdoc />
        public event ValueEventHandler<DisconnectingNotification> Disconnecting;

        /// <inheritdoc />
        public event ValueEventHandler<FilterListChangedNotification> FilterListChanged;

        /// <inheritdoc />
        public event ValueEventHandler<InterfaceArrivedNotification> InterfaceArrived;

        /// <inheritdoc />
        public event ValueEventHandler<InterfaceRemovedNotification> InterfaceRemoved;

        /// <inheritdoc />
        public event ValueEventHandler<NetworkAvailableNotification> NetworkAvailable;

        /// <inheritdoc />
        public event ValueEventHandler<NetworkNotAvailableNotification> NetworkNotAvailable;

        /// <inheritdoc />
        public event ValueEventHandler<OperationalStateChangedNotification> OperationalStateChanged;

        /// <inheritdoc />
        public event ValueEventHandler<PowerSettingChangedNotification> PowerSettingChanged;

        /// <inheritdoc />
        public event ValueEventHandler<ProfileBlockedNotification> ProfileBlocked;

        /// <inheritdoc />
        public event ValueEventHandler<ProfileChangedNotification> ProfileChanged;

        /// <inheritdoc />
        public event ValueEventHandler<ProfileNameChangedNotification> ProfileNameChanged;

        /// <inheritdoc />
        public event ValueEventHandler<ProfilesExhaustedNotification> ProfilesExhausted;

        /// <inheritdoc />
        public event ValueEventHandler<ProfileUnblockedNotification> ProfileUnblocked;

        /// <inheritdoc />
        public event ValueEventHandler<ScanCompletedNotification> ScanCompleted;

        /// <inheritdoc />
        public event ValueEventHandler<ScanFailedNotification> ScanFailed;

        /// <inheritdoc />
        public event ValueEventHandler<ScanListRefreshedNotification> ScanListRefreshed;

        /// <inheritdoc />
        public event ValueEventHandler<ScreenPowerChangedNotification> ScreenPowerChanged;

        /// <inheritdoc />
        public event ValueEventHandler<ServiceDisconnectedNotification> ServiceDisconnected;

        /// <inheritdoc />
        protected override void HandleNotificationArrived(object sender, ValueEventArgs<Common.Networking.Wireless.Notification.WlanNotification> e)
        {
            // A type pattern never matches null, so a null Value falls through every case. Because
            // the outer switch has no default, any value that is not an
            // AutoConfigurationNotification also leaves the method without raising anything.
            switch (e.Value)
            {
                // Matching the family base type first keeps the inner default from throwing on
                // notifications that belong to the other event classes, such as hosted network or
                // device service ones.
                case AutoConfigurationNotification notification:
                    // Each arm binds the concrete runtime type and passes that typed instance on,
                    // so subscribers receive the specific notification class without casting it
                    // themselves.
                    switch (notification)
                    {
                        // Each arm reads the event's backing delegate at this moment and hands it
                        // to Emit. With no subscribers that delegate is null, and what happens
                        // then is up to Emit.
                        case AdhocNetworkStateChangedNotification adhocNetworkStateChangedNotification:
                            this.Emit(this.AdhocNetworkStateChanged, adhocNetworkStateChangedNotification);
                            break;
                        // Disabled and enabled states arrive as distinct subtypes, so each raises
                        // its own event instead of one event carrying a flag; the background scan
                        // pair below works the same way.
                        case AutoConfigurationDisabledNotification autoConfigurationDisabledNotification:
                            this.Emit(this.AutoConfigurationDisabled, autoConfigurationDisabledNotification);
                            break;
                        case AutoConfigurationEnabledNotification autoConfigurationEnabledNotification:
                            this.Emit(this.AutoConfigurationEnabled, autoConfigurationEnabledNotification);
                            break;
                        case BackgroundScanDisabledNotification backgroundScanDisabledNotification:
                            this.Emit(this.BackgroundScanDisabled, backgroundScanDisabledNotification);
                            break;
                        case BackgroundScanEnabledNotification backgroundScanEnabledNotification:
                            this.Emit(this.BackgroundScanEnabled, backgroundScanEnabledNotification);
                            break;
                        case BssTypeChangedNotification bssTypeChangedNotification:
                            this.Emit(this.BssTypeChanged, bssTypeChangedNotification);
                            break;
                        // The connection lifecycle is split across three subtypes, so a subscriber
                        // that wants the whole sequence must attach to ConnectionStarted,
                        // ConnectionAttemptFailed and ConnectionCompleted separately.
                        case ConnectionAttemptFailedNotification connectionAttemptFailedNotification:
                            this.Emit(this.ConnectionAttemptFailed, connectionAttemptFailedNotification);
                            break;
                        case ConnectionCompletedNotification connectionCompletedNotification:
                            this.Emit(this.ConnectionCompleted, connectionCompletedNotification);
                            break;
                        case ConnectionStartedNotification connectionStartedNotification:
                            this.Emit(this.ConnectionStarted, connectionStartedNotification);
                            break;
                        case DisconnectingNotification disconnectingNotification:
                            this.Emit(this.Disconnecting, disconnectingNotification);
                            break;
                        case FilterListChangedNotification filterListChangedNotification:
                            this.Emit(this.FilterListChanged, filterListChangedNotification);
                            break;
                        // Interface arrival and removal are forwarded unchanged; any adapter
                        // details live in the notification objects themselves, not in this class.
                        case InterfaceArrivedNotification interfaceArrivedNotification:
                            this.Emit(this.InterfaceArrived, interfaceArrivedNotification);
                            break;
                        case InterfaceRemovedNotification interfaceRemovedNotification:
                            this.Emit(this.InterfaceRemoved, interfaceRemovedNotification);
                            break;
                        case NetworkAvailableNotification networkAvailableNotification:
                            this.Emit(this.NetworkAvailable, networkAvailableNotification);
                            break;
                        case NetworkNotAvailableNotification networkNotAvailableNotification:
                            this.Emit(this.NetworkNotAvailable, networkNotAvailableNotification);
                            break;
                        case OperationalStateChangedNotification operationalStateChangedNotification:
                            this.Emit(this.OperationalStateChanged, operationalStateChangedNotification);
                            break;
                        case PowerSettingChangedNotification powerSettingChangedNotification:
                            this.Emit(this.PowerSettingChanged, powerSettingChangedNotification);
                            break;
                        // Blocked and unblocked profiles raise separate events, so a listener
                        // tracking block state needs both ProfileBlocked and ProfileUnblocked.
                        case ProfileBlockedNotification profileBlockedNotification:
                            this.Emit(this.ProfileBlocked, profileBlockedNotification);
                            break;
                        case ProfileChangedNotification profileChangedNotification:
                            this.Emit(this.ProfileChanged, profileChangedNotification);
                            break;
                        case ProfileNameChangedNotification profileNameChangedNotification:
                            this.Emit(this.ProfileNameChanged, profileNameChangedNotification);
                            break;
                        case ProfilesExhaustedNotification profilesExhaustedNotification:
                            this.Emit(this.ProfilesExhausted, profilesExhaustedNotification);
                            break;
                        case ProfileUnblockedNotification profileUnblockedNotification:
                            this.Emit(this.ProfileUnblocked, profileUnblockedNotification);
                            break;
                        case ScanCompletedNotification scanCompletedNotification:
                            this.Emit(this.ScanCompleted, scanCompletedNotification);
                            break;
                        // For example, a ScanFailedNotification passes the outer
                        // AutoConfigurationNotification test, matches none of the earlier arms,
                        // and is raised on ScanFailed. A HostedNetworkStateChangedNotification
                        // never enters this inner switch at all.
                        case ScanFailedNotification scanFailedNotification:
                            this.Emit(this.ScanFailed, scanFailedNotification);
                            break;
                        case ScanListRefreshedNotification scanListRefreshedNotification:
                            this.Emit(this.ScanListRefreshed, scanListRefreshedNotification);
                            break;
                        case ScreenPowerChangedNotification screenPowerChangedNotification:
                            this.Emit(this.ScreenPowerChanged, screenPowerChangedNotification);
                            break;
                        case ServiceDisconnectedNotification serviceDisconnectedNotification:
                            this.Emit(this.ServiceDisconnected, serviceDisconnectedNotification);
                            break;
                        // Reached only by an auto-configuration subtype that none of the arms
                        // above lists.
                        default:
                            // Throwing instead of ignoring makes an unhandled subtype fail loudly
                            // until a case and event are added for it. The exception leaves this
                            // handler and propagates to whatever code invoked it.
                            throw new ArgumentOutOfRangeException(nameof(notification), notification, "Unexpected auto-configuration module notification type.");
                    }
                    // Reached only after a successful Emit, because the default arm throws before
                    // getting here.
                    break;
            }
        }
    }
}
