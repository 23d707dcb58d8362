/*
 * Declares a service exposing an event that carries messages of a MessageBase-derived type.
 */
using Foundation.Common;

namespace Foundation.NotificationChannel
{
    public interface INotificationChannelService<TMessage> where TMessage : MessageBase
    {
        event ValueEventHandler<TMessage> NotificationReceived;
    }
}
