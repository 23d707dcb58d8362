/*
 * Describes a TCP channel that pushes byte arrays to observers, with explicit start and stop of
 * receiving and a non-null endpoint.
 */
using System;
using System.Net;
using Foundation.Annotations;

namespace Foundation.NotificationChannel
{
    public interface INotificationTcpChannel : IObservable<byte[]>, IDisposable
    {
        void StartReceiving();

        void StopReceiving();

        [NotNull]
        IPEndPoint EndPoint { get; }
    }
}
