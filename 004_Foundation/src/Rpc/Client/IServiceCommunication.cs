/*
 * Tells whether the service connection is established, with events for establishing and dropping
 * it.
 */
using System;

namespace Foundation.Rpc.Client
{
    public interface IServiceCommunication
    {
        event EventHandler Establish;

        event EventHandler<DropEventArgs> Drop;

        bool IsEstablished { get; }
    }
}
