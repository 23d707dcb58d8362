using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Serialization;

namespace Foundation.Common.Diagnostics
{
    public static class Guard
    {
        public static void ArgumentNotNull<T>([ValidatedNotNull] T argument, string name) where T : class
        {
            Check.NotNull(argument, name);
        }
    }
}

namespace Foundation.Common
{
    public static class ArgumentExtensions
    {
        /// <summary>ArgumentNullException when the argument is null.</summary>
        public static T RequireNotNullArgument<T>([ValidatedNotNull] this T argument, string name) where T : class
        {
            return Check.NotNull(argument, name);
        }

        /// <summary>The inner exception of the type, looking through the chain of inner and aggregated exceptions.</summary>
        public static bool TryUnwrapInnerException<T>([NotNull] this Exception exception, out T inner) where T : Exception
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
                {
                    current = aggregate.InnerExceptions[0];
                }

                if (current is T found)
                {
                    inner = found;
                    return true;
                }
            }

            inner = null;
            return false;
        }

        /// <summary>A JSON object's properties.</summary>
        public static IReadOnlyDictionary<string, object> GetProperties([NotNull] this string json) => json.FromJsonString<Dictionary<string, object>>();

        public static T FromJsonString<T>([NotNull] this string json) => json.FromJson<T>();
    }
}

namespace Foundation.Common.Extensions
{
    /// <summary>Checks of an argument: provider.VerifyArgument(nameof(provider)).IsNotNull().</summary>
    public static class ArgumentVerification
    {
        public static ArgumentToVerify<T> VerifyArgument<T>(this T argument, string name) => new ArgumentToVerify<T>(argument, name);
    }

    public readonly struct ArgumentToVerify<T>
    {
        private readonly T _argument;
        private readonly string _name;

        public ArgumentToVerify(T argument, string name)
        {
            _argument = argument;
            _name = name;
        }

        public T IsNotNull() => _argument != null ? _argument : throw new ArgumentNullException(_name);
    }
}

namespace Foundation.Common.Threading
{
    public static class TaskFaultExtensions
    {
        /// <summary>Observes the task's fault, so a failure is logged by nobody and ends nothing.</summary>
        public static void IgnoreFault([NotNull] this Task task)
        {
            task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
    }

    public static class SynchronizationContextHelpers
    {
        /// <summary>Sets a default context when there is none; gives back the context that was current.</summary>
        public static SynchronizationContext SetDefaultIfCurrentNull()
        {
            var current = SynchronizationContext.Current;
            if (current == null)
            {
                SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            }

            return current;
        }

        /// <summary>Makes the context given current again (none for null).</summary>
        public static void Restore(this SynchronizationContext previous) => SynchronizationContext.SetSynchronizationContext(previous);
    }
}

namespace Foundation.Common.Extensions
{
    using System.IO;

    public static class FileInfoExtensions
    {
        /// <summary>The file opened for asynchronous reads.</summary>
        public static FileStream OpenAsyncRead([NotNull] this FileInfo file)
        {
            return (new FileStream(Check.NotNull(file, nameof(file)).FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true));
        }
    }
}

namespace Foundation.Common
{
    /// <summary>The version of the installed Internet Explorer, which the web-browser control is.</summary>
    public static class BrowserVersion
    {
        public static Version InternetExplorer
        {
            get
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
                {
                    var text = (key?.GetValue("svcVersion") ?? key?.GetValue("Version")) as string;
                    return Version.TryParse(text, out var version) ? version : new Version(0, 0);
                }
            }
        }
    }
}
