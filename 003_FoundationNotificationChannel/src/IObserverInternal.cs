using System;

namespace Foundation.NotificationChannel
{
    /// <summary>
    /// An observer that the assembly subscribes itself to its own channels.
    /// </summary>
    internal interface IObserverInternal<in T> : IObserver<T>
    {
    }
}
