/*
 * Splits media-specific WLAN notifications from the shared WLAN service into one typed event per
 * notification kind. The base class attaches HandleNotificationArrived to the service and enables
 * it, so this class only filters and dispatches. Any notification that is not a
 * MediaSpecificNotification is ignored. A listed subtype raises its matching event through Emit,
 * with this object as sender, and an unlisted subtype throws.
 */
using System;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification;
using Foundation.Common.Networking.Wireless.Notification.MediaSpecific;
using JetBrains.Annotations;

namespace Foundation.Networking.Wireless
{
    /// <summary>
    /// Disposal comes from WirelessEventsBase, which disables the service and drops the
    /// subscription the first time it is disposed.
    /// </summary>
    internal sealed class MediaSpecificEvents : WirelessEventsBase, IMediaSpecificEvents
    {
        /// <summary>
        /// Each event below is raised only by the switch case for its own notification type.
        /// Subscribers receive the notification object itself as the value.
        /// </summary>
        public event ValueEventHandler<AdapterRemovedNotification> AdapterRemoved;
        public event ValueEventHandler<AssociatedNotification> Associated;
        public event ValueEventHandler<AssociatingNotification> Associating;
        public event ValueEventHandler<AuthenticatingNotification> Authenticating;
        public event ValueEventHandler<Code59Notification> Code59Arrived;
        public event ValueEventHandler<ConnectedNotification> Connected;
        public event ValueEventHandler<DeviceDisconnectedNotification> DeviceDisconnected;
        public event ValueEventHandler<DisassociatingNotification> Disassociating;
        public event ValueEventHandler<LinkDegradedNotification> LinkDegraded;
        public event ValueEventHandler<LinkImprovedNotification> LinkImproved;
        public event ValueEventHandler<OperationModeChangedNotification> OperationModeChanged;
        public event ValueEventHandler<PeerJoinedNotification> PeerJoined;
        public event ValueEventHandler<PeerLeftNotification> PeerLeft;
        public event ValueEventHandler<RadioStateChangedNotification> RadioStateChanged;
        public event ValueEventHandler<RoamingEndNotification> RoamingEnd;
        public event ValueEventHandler<RoamingStartNotification> RoamingStart;
        public event ValueEventHandler<SignalQualityChangedNotification> SignalQualityChanged;

        /// <summary>
        /// The base constructor hooks the handler and calls Enable before this body runs, so
        /// notifications can arrive before any of these events has subscribers.
        /// </summary>
        public MediaSpecificEvents(IWlanService wlanService)
            : base(wlanService)
        {
        }

        /// <summary>
        /// Called for every notification the service raises, including kinds meant for the other
        /// dispatchers, so the first step is a type test.
        /// </summary>
        protected override void HandleNotificationArrived(object sender, ValueEventArgs<WlanNotification> e)
        {
            // as yields null for any notification not derived from MediaSpecificNotification. Such
            // a notification skips the if and is dropped without error.
            var wlanNotification = e.Value as MediaSpecificNotification;
            if (wlanNotification != null)
            {
                // Type patterns are tried top to bottom and the first match wins. If one listed
                // type derives from another, the derived case must stay above the base one, and
                // the compiler rejects a case that an earlier case already covers.
                switch (wlanNotification)
                {
                    // Example: an AdapterRemovedNotification matches here and raises
                    // AdapterRemoved once, and no other event fires for it.
                    case AdapterRemovedNotification adapterRemovedNotification:
                        Emit(AdapterRemoved, adapterRemovedNotification);
                        break;

                    case AssociatedNotification associatedNotification:
                        Emit(Associated, associatedNotification);
                        break;

                    case AssociatingNotification associatingNotification:
                        Emit(Associating, associatingNotification);
                        break;

                    case AuthenticatingNotification authenticatingNotification:
                        Emit(Authenticating, authenticatingNotification);
                        break;

                    case Code59Notification code59Notification:
                        Emit(Code59Arrived, code59Notification);
                        break;

                    case ConnectedNotification connectedNotification:
                        Emit(Connected, connectedNotification);
                        break;

                    case DeviceDisconnectedNotification deviceDisconnectedNotification:
                        Emit(DeviceDisconnected, deviceDisconnectedNotification);
                        break;

                    case DisassociatingNotification disassociatingNotification:
                        Emit(Disassociating, disassociatingNotification);
                        break;

                    case LinkDegradedNotification linkDegradedNotification:
                        Emit(LinkDegraded, linkDegradedNotification);
                        break;

                    case LinkImprovedNotification linkImprovedNotification:
                        Emit(LinkImproved, linkImprovedNotification);
                        break;

                    case OperationModeChangedNotification operationModeChangedNotification:
                        Emit(OperationModeChanged, operationModeChangedNotification);
                        break;

                    case PeerJoinedNotification peerJoinedNotification:
                        Emit(PeerJoined, peerJoinedNotification);
                        break;

                    case PeerLeftNotification peerLeftNotification:
                        Emit(PeerLeft, peerLeftNotification);
                        break;

                    case RadioStateChangedNotification radioStateChangedNotification:
                        Emit(RadioStateChanged, radioStateChangedNotification);
                        break;

                    case RoamingEndNotification roamingEndNotification:
                        Emit(RoamingEnd, roamingEndNotification);
                        break;

                    case RoamingStartNotification roamingStartNotification:
                        Emit(RoamingStart, roamingStartNotification);
                        break;

                    case SignalQualityChangedNotification signalQualityChangedNotification:
                        Emit(SignalQualityChanged, signalQualityChangedNotification);
                        break;

                    // Reached by a MediaSpecificNotification subtype that has no case above. The
                    // exception leaves this handler and goes back to the code that raised
                    // NotificationArrived, so a new subtype needs its own event and case here.
                    default:
                        throw new ArgumentOutOfRangeException("notification",
                            wlanNotification, "Unexpected media-specific module notification type.");
                }
            }
        }
    }
}
