/*
 * Event data for a dropped channel; ServiceCommunication raises it with IsIdle set to true.
 */
using System;

namespace Foundation.Rpc.Client
{
    public class DropEventArgs : EventArgs
    {
        public DropEventArgs(bool isIdle)
        {
            IsIdle = isIdle;
        }

        public bool IsIdle { get; }
    }
}
