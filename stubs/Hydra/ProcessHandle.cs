// Stand-ins for the Windows process and job-object handles part 010 holds on the helper process:
// - ProcessHandle: a process handle (OpenProcess/DuplicateHandle, WaitForSingleObject,
//   TerminateProcess, GetExitCodeProcess, QueryFullProcessImageName, GetProcessId, CloseHandle in
//   kernel32.dll), over a System.Diagnostics.Process; clones share the process, as duplicated
//   handles do, and it is released with the last of them. A terminated process reports the exit
//   code it was terminated with, as TerminateProcess makes it.
// - JobObjectWaitHandle: a job object with JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE (CreateJobObject,
//   SetInformationJobObject, AssignProcessToJobObject): its processes are killed when it is closed,
//   and at the latest when this process exits.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Foundation.Common.Interop
{
    public sealed class ProcessHandle : IDisposable
    {
        private const int StillActive = 259;

        private readonly Shared _shared;
        private int _disposed;

        private ProcessHandle(Shared shared)
        {
            _shared = shared;
        }

        public static ProcessHandle FromProcess(Process process)
        {
            if (process == null)
            {
                throw new ArgumentNullException(nameof(process));
            }

            // A handle of its own, as OpenProcess gives, which outlives the caller's Process.
            return new ProcessHandle(new Shared(process));
        }

        /// <summary>A raw handle of another process is not to be had here.</summary>
        public static ProcessHandle FromHandle(IntPtr handle) =>
            throw new PlatformNotSupportedException("Process handles of Windows are not available here; use FromProcess.");

        public ProcessHandle Clone()
        {
            Interlocked.Increment(ref Live.Count);
            return new ProcessHandle(_shared);
        }

        public bool WaitOne() => WaitOne(Timeout.Infinite);

        public bool WaitOne(int millisecondsTimeout) => Live.Exited.Wait(millisecondsTimeout);

        public Task WaitOneAsync() => Live.ExitedTask;

        /// <summary>UnauthorizedAccessException when the process has already ended, as TerminateProcess.</summary>
        public void Terminate(int exitCode)
        {
            var shared = Live;
            if (shared.Exited.IsSet)
            {
                throw new UnauthorizedAccessException("The process has already ended.");
            }

            shared.TerminatedWith = exitCode;
            try
            {
                shared.Process?.Kill();
            }
            catch (InvalidOperationException)
            {
            }

            shared.Exited.Wait();
        }

        /// <summary>The exit code; 259 (STILL_ACTIVE) while it runs.</summary>
        public int QueryExitCode()
        {
            var shared = Live;
            return shared.Exited.IsSet ? shared.TerminatedWith ?? shared.ExitCode : StillActive;
        }

        public string QueryFullImageName() =>
            TryQueryFullImageName(out var name) ? name : throw new Win32Exception(31, "The image name of the process cannot be read.");

        public bool TryQueryFullImageName(out string fullImageName)
        {
            fullImageName = Live.ImageName;
            return fullImageName != null;
        }

        public int QueryId() => Live.Id;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0 && Interlocked.Decrement(ref _shared.Count) == 0)
            {
                _shared.Process?.Dispose();
            }
        }

        private Shared Live => Volatile.Read(ref _disposed) == 0 ? _shared : throw new ObjectDisposedException(nameof(ProcessHandle));

        private sealed class Shared
        {
            internal int Count = 1;

            public Shared(Process started)
            {
                Id = started.Id;
                ImageName = ImageNameOf(started);
                Exited = new ManualResetEventSlim(false);
                try
                {
                    Process = Process.GetProcessById(Id);
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
                {
                    // Gone already: the caller's Process still knows how it ended.
                    ExitCode = started.HasExited ? started.ExitCode : -1;
                    Exited.Set();
                    ExitedTask = Task.CompletedTask;
                    return;
                }

                ExitedTask = Task.Factory.StartNew(() =>
                {
                    Process.WaitForExit();
                    ExitCode = Process.ExitCode;
                    Exited.Set();
                }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }

            public Process Process { get; }
            public int Id { get; }
            public string ImageName { get; }
            public ManualResetEventSlim Exited { get; }
            public Task ExitedTask { get; }
            public int ExitCode { get; private set; }
            public int? TerminatedWith { get; set; }

            /// <summary>The executable the process was started from, by its full path.</summary>
            private static string ImageNameOf(Process process)
            {
                var file = process.StartInfo?.FileName;
                if (string.IsNullOrEmpty(file))
                {
                    return null;
                }

                if (Path.IsPathRooted(file) || file.IndexOf(Path.DirectorySeparatorChar) >= 0)
                {
                    return Path.GetFullPath(file);
                }

                return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                       .Split(Path.PathSeparator)
                       .Where(x => x.Length > 0)
                       .Select(x => Path.Combine(x, file))
                       .FirstOrDefault(File.Exists) ?? Path.GetFullPath(file);
            }
        }
    }

    public sealed class JobObjectWaitHandle : IDisposable
    {
        private readonly List<ProcessHandle> _processes = new List<ProcessHandle>();
        private bool _killOnClose;
        private bool _closed;

        private JobObjectWaitHandle()
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Dispose();
        }

        public static JobObjectWaitHandle Create() => new JobObjectWaitHandle();

        public JobObjectWaitHandle KillProcessesOnClose()
        {
            _killOnClose = true;
            return this;
        }

        /// <summary>UnauthorizedAccessException when the process has ended, as AssignProcessToJobObject.</summary>
        public void AssignProcess(ProcessHandle process)
        {
            if (process == null)
            {
                throw new ArgumentNullException(nameof(process));
            }

            if (process.WaitOne(0))
            {
                throw new UnauthorizedAccessException("The process has ended.");
            }

            lock (_processes)
            {
                _processes.RemoveAll(x => x.WaitOne(0));
                _processes.Add(process.Clone());
            }
        }

        public void Dispose()
        {
            ProcessHandle[] processes;
            lock (_processes)
            {
                if (_closed)
                {
                    return;
                }

                _closed = true;
                processes = _processes.ToArray();
                _processes.Clear();
            }

            foreach (var process in processes)
            {
                try
                {
                    if (_killOnClose && !process.WaitOne(0))
                    {
                        process.Terminate(1);
                    }
                }
                catch (Exception)
                {
                }

                process.Dispose();
            }
        }
    }
}
