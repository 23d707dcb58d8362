/*
 * Supplies the channel to use for the current service call.
 */
namespace Foundation.Rpc.Client.Internal
{
    internal interface IEstablishedChannelProvider
    {
        IChannel GetChannel();
    }
}
