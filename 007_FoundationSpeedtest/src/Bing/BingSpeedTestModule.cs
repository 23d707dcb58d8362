using Foundation.Annotations;
using Foundation.Composition;

namespace Foundation.Speedtest.Bing
{
    public sealed class BingSpeedTestModule : ICompositionModule
    {
        /// <summary>
        /// Registers the CLI-based executor as the single ISpeedTest.
        /// </summary>
        public void Register(ICompositionRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));

            registrar.RegisterSingleton<ISpeedTest, BingSpeedTestExecutor>();
        }
    }
}
