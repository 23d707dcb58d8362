using Castle.DynamicProxy;

namespace Foundation.Rpc.Client.Internal.Interception
{
    /// <summary>
    /// Ends the chain: the proxy has no target, so a call no interceptor handled does nothing and
    /// returns the default value.
    /// </summary>
    internal sealed partial class NullInterceptor : IInterceptor
    {
        public void Intercept(IInvocation invocation)
        {
        }
    }
}
