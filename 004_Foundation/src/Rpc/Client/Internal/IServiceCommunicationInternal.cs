/*
 * Raises an event when the service communication starts disposing.
 */
using System;

namespace Foundation.Rpc.Client.Internal
{
    internal interface IServiceCommunicationInternal
    {
        event EventHandler Disposing;
    }
}
