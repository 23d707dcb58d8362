/*
 * Registers the M-Lab executor as the single shared ISpeedTest implementation, rejecting a null
 * registrar through Check.NotNull first.
 */
using Foundation.Annotations;
using Foundation.Composition;

namespace Foundation.Speedtest.Mlab
{
    public sealed class MlabSpeedTestModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));

            registrar.RegisterSingleton<ISpeedTest, MlabSpeedTestExecutor>();
        }
    }
}
