using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Foundation.Annotations;

namespace Foundation.Common.Diagnostics
{
    public sealed class PreviewExceptionEventArgs : EventArgs
    {
        public PreviewExceptionEventArgs([NotNull] ExceptionInfo exceptionInfo)
        {
            ExceptionInfo = Check.NotNull(exceptionInfo, nameof(exceptionInfo));
        }

        public ExceptionInfo ExceptionInfo { get; }
    }

    /// <summary>
    /// Hands each reported exception to the previewers (PreviewException), which add details, then to
    /// the handlers. An exception reported while handlers run is not handed on again.
    /// </summary>
    public static class ExceptionManager
    {
        private static readonly object Sync = new object();
        private static readonly List<Action<ExceptionInfo>> Handlers = new List<Action<ExceptionInfo>>();

        [ThreadStatic]
        private static bool _handling;

        public static event EventHandler<PreviewExceptionEventArgs> PreviewException;

        public static void AddExceptionHandler([NotNull] Action<ExceptionInfo> handler)
        {
            lock (Sync)
            {
                Handlers.Add(Check.NotNull(handler, nameof(handler)));
            }
        }

        public static void RemoveExceptionHandler([NotNull] Action<ExceptionInfo> handler)
        {
            lock (Sync)
            {
                Handlers.Remove(handler);
            }
        }

        public static void Handle([NotNull] ExceptionInfo exceptionInfo)
        {
            Check.NotNull(exceptionInfo, nameof(exceptionInfo));
            if (_handling)
            {
                return;
            }

            _handling = true;
            try
            {
                PreviewException?.Invoke(null, new PreviewExceptionEventArgs(exceptionInfo));
                Action<ExceptionInfo>[] handlers;
                lock (Sync)
                {
                    handlers = Handlers.ToArray();
                }

                foreach (var handler in handlers)
                {
                    handler(exceptionInfo);
                }
            }
            finally
            {
                _handling = false;
            }
        }
    }

    /// <summary>Adds details to an exception before it is handled.</summary>
    public interface IExceptionPreviewer
    {
        void PreviewException([NotNull] PreviewExceptionEventArgs args);
    }

    /// <summary>Names the exception's type and where it was thrown.</summary>
    public sealed class ExceptionPreviewer : IExceptionPreviewer
    {
        public void PreviewException(PreviewExceptionEventArgs args)
        {
            var exception = args.ExceptionInfo.Exception;
            args.ExceptionInfo["type"] = exception.GetType().FullName;
            args.ExceptionInfo["site"] = exception.TargetSite == null ? null : exception.TargetSite.DeclaringType + "." + exception.TargetSite.Name;
        }
    }

    /// <summary>Adds the version of the assembly the exception was thrown in.</summary>
    public sealed class TargetAssemblyVersionPreviewerDecorator : IExceptionPreviewer
    {
        private readonly IExceptionPreviewer _next;

        public TargetAssemblyVersionPreviewerDecorator([NotNull] IExceptionPreviewer next)
        {
            _next = Check.NotNull(next, nameof(next));
        }

        public void PreviewException(PreviewExceptionEventArgs args)
        {
            _next.PreviewException(args);
            var assembly = args.ExceptionInfo.Exception.TargetSite?.DeclaringType?.Assembly;
            if (assembly != null)
            {
                args.ExceptionInfo["target_assembly_version"] = assembly.GetName().Version?.ToString();
            }
        }
    }

    /// <summary>Adds the process's memory use to an OutOfMemoryException.</summary>
    public sealed class OutOfMemoryExceptionPreviewerDecorator : IExceptionPreviewer
    {
        private readonly IExceptionPreviewer _next;

        public OutOfMemoryExceptionPreviewerDecorator([NotNull] IExceptionPreviewer next)
        {
            _next = Check.NotNull(next, nameof(next));
        }

        public void PreviewException(PreviewExceptionEventArgs args)
        {
            _next.PreviewException(args);
            if (args.ExceptionInfo.Exception is OutOfMemoryException)
            {
                using (var process = Process.GetCurrentProcess())
                {
                    args.ExceptionInfo["private_bytes"] = process.PrivateMemorySize64.ToString(CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
