/*
 * Registers the Ookla executor as the single shared ISpeedTest implementation, rejecting a null
 * registrar through Check.NotNull.
 */
using Foundation.Annotations;
using Foundation.Composition;

namespace Foundation.Speedtest.Ookla
{
    public sealed class OoklaSpeedTestModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));

            registrar.RegisterSingleton<ISpeedTest, OoklaSpeedTestExecutor>();
        }
    }
}
