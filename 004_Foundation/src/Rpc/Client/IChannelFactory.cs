/*
 * Creates service channels bound to a callback instance and reports the channel's type.
 */
using System;

namespace Foundation.Rpc.Client
{
    public interface IChannelFactory
    {
        IChannel Create(ICallbackChannel callbackInstance);

        Type GetChannelType();
    }
}
