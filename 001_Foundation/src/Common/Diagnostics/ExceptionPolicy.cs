using System;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using NLog;

namespace Foundation.Common.Diagnostics
{
    /// <summary>
    /// Where exceptions that nobody can handle go: each is logged through NLog at Error level by
    /// the logger named "ExceptionPolicy". Between Setup and Teardown, exceptions unhandled in the
    /// application domain and unobserved task exceptions are reported too.
    /// </summary>
    public static class ExceptionPolicy
    {
        private static readonly ILogger Logger = LogManager.GetLogger(nameof(ExceptionPolicy));
        private static int _isSetUp;

        public static void ReportException([NotNull] Exception exception)
        {
            Check.NotNull(exception, nameof(exception));

            Logger.Error(exception, "Exception reported: {0}: {1}", exception.GetType().FullName, exception.Message);
            ExceptionManager.Handle(new ExceptionInfo(exception));
        }

        public static void Setup()
        {
            if (Interlocked.Exchange(ref _isSetUp, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
            TaskScheduler.UnobservedTaskException += HandleUnobservedTaskException;
        }

        public static void Teardown()
        {
            if (Interlocked.Exchange(ref _isSetUp, 0) == 0)
            {
                return;
            }

            AppDomain.CurrentDomain.UnhandledException -= HandleUnhandledException;
            TaskScheduler.UnobservedTaskException -= HandleUnobservedTaskException;
        }

        private static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception)
            {
                ReportException(exception);
            }
            else
            {
                Logger.Error("Unhandled non-exception object thrown: {0}", e.ExceptionObject);
            }
        }

        private static void HandleUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            ReportException(e.Exception);
            e.SetObserved();
        }
    }
}
