using Castle.DynamicProxy;

namespace Foundation.Rpc.Client.Internal.Interception
{
    internal sealed partial class NullInterceptor : IInterceptor
    {
    }
}
