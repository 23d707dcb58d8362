/*
 * Extensions for Windows services. They wait for a status by polling or blocking, stop a service
 * within a timeout, filter installed services and driver services by a predicate, and set a
 * service's security descriptor by running sc.exe. Both stop methods skip services that cannot
 * stop or are already stopped. Otherwise they call Stop and then wait for Stopped, so an overrun
 * ends in System.ServiceProcess.TimeoutException.
 */
using Foundation.Annotations;
using Foundation.Common;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Foundation.Installer.Common
{
    /// <summary>
    /// Provides helper methods for <see cref="ServiceController"/>.
    /// </summary>
    public static class ServiceControllerExtensions
    {
        /// <summary>
        /// Polls every 250 ms and cannot be cancelled. The timeout is checked only after a status
        /// check fails, so with a 1 s timeout the exception comes on the first poll after 1 s has
        /// passed. The exception carries the service name under the ServiceName data key.
        /// </summary>
        public static async Task WaitForStatusAsync([NotNull] this ServiceController service, ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            Check.NotNull(service, nameof(service));
            // An undefined status could never be reached, and the loop would spin until the
            // timeout, so it is rejected up front.
            if (!Enum.IsDefined(typeof(ServiceControllerStatus), desiredStatus))
            {
                throw new InvalidEnumArgumentException(nameof(desiredStatus), (int)desiredStatus, typeof(ServiceControllerStatus));
            }
            var stopWatch = ValueStopwatch.StartNew();
            // ServiceController caches Status, so without Refresh here and after each delay the
            // loop would keep comparing a stale value.
            service.Refresh();
            while (service.Status != desiredStatus)
            {
                if (stopWatch.Elapsed > timeout)
                {
                    var name = service.ServiceName;
                    throw new System.ServiceProcess.TimeoutException($"Failed to wait for '{name}' to change status to '{desiredStatus}'.")
                    {
                        Data =
                        {
                            ["ServiceName"] = name
                        }
                    };
                }
                await Task.Delay(250).ConfigureAwait(false);
                service.Refresh();
            }
        }

        public static async Task StopAsync([NotNull] this ServiceController service, TimeSpan timeout)
        {
            Check.NotNull(service, nameof(service));
            // A service that does not accept stop requests is left as it is, with no error.
            if (!service.CanStop || service.IsStopped())
            {
                return;
            }
            service.Stop();
            await service.WaitForStatusAsync(ServiceControllerStatus.Stopped, timeout).ConfigureAwait(false);
        }

        public static void Stop([NotNull] this ServiceController service, TimeSpan timeout)
        {
            Check.NotNull(service, nameof(service));
            if (!service.CanStop || service.IsStopped())
            {
                return;
            }
            service.Stop();
            // Unlike the async variant, this blocks the calling thread until Stopped or the
            // timeout.
            service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
        }

        public static System.Collections.Generic.IEnumerable<ServiceController> GetServices([NotNull] System.Predicate<ServiceController> predicate)
        {
            Check.NotNull(predicate, nameof(predicate));
            // The service list is fetched now, but the predicate runs only as the caller
            // enumerates the result.
            return ServiceController.GetServices().Where(s => predicate(s));
        }

        public static bool TryGetDevice(out ServiceController device, [NotNull] System.Predicate<ServiceController> predicate)
        {
            Check.NotNull(predicate, nameof(predicate));
            // Searches driver services rather than ordinary ones. When nothing matches, device is
            // null and false is returned.
            device = ServiceController.GetDevices().FirstOrDefault(s => predicate(s));
            return device != null;
        }

        public static bool IsRunning([NotNull] this ServiceController service)
        {
            Check.NotNull(service, nameof(service));
            return service.Status == ServiceControllerStatus.Running;
        }

        public static bool IsStopped([NotNull] this ServiceController service)
        {
            Check.NotNull(service, nameof(service));
            return service.Status == ServiceControllerStatus.Stopped;
        }

        public static void SetSecurityDescriptor([NotNull] string service, [NotNull] string sddl)
        {
            Check.NotEmpty(service, nameof(service));
            Check.NotEmpty(sddl, nameof(sddl));
            // Each argument is wrapped in double quotes on the sc.exe command line, so an embedded
            // quote would end the argument early and split it.
            if (service.IndexOf('"') >= 0 || sddl.IndexOf('"') >= 0)
            {
                throw new ArgumentException("Service name and security descriptor must not contain quotes.");
            }
            // Starts sc.exe from the system directory directly, with no shell and no window. For
            // example, service Foo with descriptor X gives the arguments sdset "Foo" "X".
            var info = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "sc.exe"),
                Arguments = string.Format(CultureInfo.InvariantCulture, "sdset \"{0}\" \"{1}\"", service, sddl),
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using var process = Process.Start(info);
            if (process == null)
            {
                throw new InvalidOperationException("Failed to start sc.exe process!");
            }
            // Waits at most 2 seconds for sc.exe; a timeout or a failing exit code means the
            // descriptor was not applied.
            if (!process.WaitForExit(2 * 1000) || process.ExitCode != 0)
            {
                throw new InvalidOperationException("sc.exe failed to set the security descriptor!");
            }
        }
    }
}
