using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

// The tests start servers, stand-in processes and whole services; run side by side on a small
// machine they starve each other's timings, so the collections run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class TestAssembly
    {
        // Mono's WCF keeps a pool thread receiving for each open duplex channel, and the pool grows
        // slowly: enough threads from the start that the many services and clients do not wait on it.
        [ModuleInitializer]
        internal static void Initialize() => ThreadPool.SetMinThreads(64, 64);
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
