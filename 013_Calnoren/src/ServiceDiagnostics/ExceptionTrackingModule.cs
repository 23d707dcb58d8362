/*
 * Puts the exception previewer in the composition registry with two singleton decorators
 * registered over it, and adds the tracking service itself as a singleton, all in one registration
 * pass.
 */
using System;
using Foundation.Composition;

namespace ServiceDiagnostics
{
    internal class ExceptionTrackingModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar)
        {
            // A null registrar fails at once, before any registration has been made.
            if (registrar == null) throw new ArgumentNullException(nameof(registrar));

            registrar.RegisterSingleton<Foundation.Common.Diagnostics.IExceptionPreviewer, Foundation.Common.Diagnostics.ExceptionPreviewer>();
            registrar.RegisterSingletonDecorator<Foundation.Common.Diagnostics.IExceptionPreviewer, Foundation.Common.Diagnostics.TargetAssemblyVersionPreviewerDecorator>();
            registrar.RegisterSingletonDecorator<Foundation.Common.Diagnostics.IExceptionPreviewer, Foundation.Common.Diagnostics.OutOfMemoryExceptionPreviewerDecorator>();

            registrar.RegisterSingleton<ExceptionTrackingService>();
        }
    }
}
