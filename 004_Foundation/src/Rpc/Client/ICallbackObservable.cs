/*
 * Gives typed observable streams of the callbacks received from the service.
 */
using System;

namespace Foundation.Rpc.Client
{
    public interface ICallbackObservable
    {
        IObservable<TCallback> GetObservable<TCallback>()
            where TCallback : Callback;
    }
}
