/*
 * Starts a helper executable, or takes one started by an IHydraLauncher, puts it in a job object
 * for this process, and waits for it to signal a named ready event. It then fetches the helper's
 * ITunnelManager object by the name "<lowercased file name>:<pid>" through
 * OleAutomation.GetRunningObject and registers a new AFVpn as its ITunnelController callback.
 * After Connect returns, the public methods forward calls to that remote object inside an
 * activation scope from the shared AFVpnContext. They turn ExternalException into ExtProcException
 * and send InvalidCastException through TranslateInvalidCastException. Calls coming back from the
 * helper are logged and re-raised as .NET events, and Exhausted completes with the helper's exit
 * code once its process ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Debugging;
using Foundation.Common.Extensions;
using Foundation.Common.Interop;
using Foundation.Common.Networking;
using Foundation.Common.Threading;
using Foundation.ExtProc.Hydra.ComTypes;
using Foundation.Vpn;
using NLog;

namespace Foundation.ExtProc.Hydra
{
	/// <summary>
	/// Instances come only from Connect, through the internal constructor, and are usable only
	/// after Initialize has set RpcObj, ProcessHandle and Exhausted.
	/// </summary>
	public sealed class AFVpn : StandardOleMarshalObject, ITunnelController, IDisposable
	{
		private const          string                FailedToRegisterRpcInterface = "The process has failed to register it's RPC interface within specified timeout.";
		/// <summary>
		/// Read from the GuidAttribute of the assembly that defines ITunnelManager, so it follows
		/// whatever GUID that assembly declares.
		/// </summary>
		internal static readonly Guid                TypeLibGuid                  = Guid.Parse((typeof(ITunnelManager).Assembly.GetCustomAttribute<GuidAttribute>().Value));
		internal const         string                TypeLibFile                  = "afvpn.tlb";
		internal const         string                TypeLibManifestFile          = "afvpn.manifest";
		/// <summary>
		/// Created on first use by Context under ContextLock and then shared by every instance and
		/// every RPC call.
		/// </summary>
		private static         volatile AFVpnContext s_context;
		private static         volatile QuirkContainer   s_quirkContainer;
		/// <summary>
		/// Set from 0 to 1 with Interlocked.CompareExchange, so only the first Stop call sends
		/// Quit; it is put back to 0 only when the Quit call fails with InvalidCastException.
		/// </summary>
		private                int                   _quitPending;
		private static         volatile Bool            s_debugBreakOnStart;

		private static readonly Logger                   Logger      = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// One job for all helpers started in this process; KillProcessesOnClose means assigned
		/// helpers are ended when the job handle is closed.
		/// </summary>
		private static readonly JobObjectWaitHandle      JobObject   = JobObjectWaitHandle.Create().KillProcessesOnClose();
		private static readonly Object                   ContextLock = new Object();

		/// <summary>
		/// The lock makes concurrent first calls share one AFVpnContext rather than each creating
		/// its own.
		/// </summary>
		internal static AFVpnContext Context
		{
			get
			{
				lock (ContextLock)
				{
					if (s_context != null)
						return s_context;

					return s_context = new AFVpnContext();
				}
			}
		}

		/// <summary>
		/// Looks up the "ext-proc" then "hydra" quirk section once and caches it; later reads
		/// return the cached container.
		/// </summary>
		internal static QuirkContainer QuirkContainer
		{
			get
			{
				if (s_quirkContainer != null)
					return s_quirkContainer;

				return s_quirkContainer = Quirks.Instance["ext-proc"]["hydra"];
			}
		}

		/// <summary>
		/// Until a value is set, the field compares equal to a null Bool and the "dbg" quirk
		/// decides, with false when it is absent. After a set, the stored value is used and the
		/// quirk is no longer read.
		/// </summary>
		internal static Boolean DebugBreakOnStart
		{
			get
			{
				if (s_debugBreakOnStart == (Bool)null)
					return QuirkContainer.Get<Bool>("dbg").Value ?? false;

				return s_debugBreakOnStart;
			}
			set { s_debugBreakOnStart = value; }
		}

		/// <summary>
		/// When false, Connect(String, TimeSpan) and Stop first await SwitchToThreadPool, so the
		/// rest of the work runs on a thread-pool thread, which .NET places in the multithreaded
		/// apartment.
		/// </summary>
		internal static Boolean DisableSwitchToMTA { get; set; }

		public event EventHandler<ValueEventArgs<OperationalState>> StateChanged;
		public event EventHandler<ValueEventArgs<OperationalError>> ErrorOccurred;
		public event EventHandler Fin;
		/// <summary>
		/// Exiting is raised when the helper reports that it is about to exit; Exited is raised
		/// from AsyncWaitForProcessExit only after the process has really ended, carrying the
		/// queried exit code.
		/// </summary>
		public event ValueEventHandler<Int32> Exiting;
		public event EventHandler<ValueEventArgs<Int32>> Exited;

		public event ValueEventHandler<SocketInfo> SocketCreated;
		public event ValueEventHandler<SocketInfo> SocketClosed;
		public event ValueEventHandler<TrafficCounters> TrafficChanged;

		/// <summary>
		/// Set by Initialize to the AsyncWaitForProcessExit task; Stop awaits it, so it must be
		/// assigned before Stop can be called.
		/// </summary>
		public             Task<Int32>                  Exhausted     { get; private set; }
		public             String                       FullImageName => ProcessHandle.QueryFullImageName();
		internal           ITunnelManager               RpcObj        { get; private set; }
		internal           ProcessHandle                ProcessHandle { get; private set; }

		/// <summary>
		/// Maps the local Socket handle to the handle the helper returned for it, so
		/// ReleaseProtectedSocket can tell the helper which socket to release.
		/// </summary>
		private readonly ConcurrentDictionary<IntPtr, UInt32> _protectedSocketsMap = new ConcurrentDictionary<IntPtr, UInt32>();

		internal AFVpn() { }

		/// <summary>
		/// Uses the configured timeout, which GetRpcReadyTimeout never lets fall below 60 seconds.
		/// </summary>
		public static async Task<AFVpn> Connect(IHydraLauncher launcher)
		{
			return await Connect(launcher, GetRpcReadyTimeout()).ConfigureAwait(false);
		}

		public static async Task<AFVpn> Connect(String executable)
		{
			return await Connect(executable, GetRpcReadyTimeout());
		}

		/// <summary>
		/// The launcher owns starting the process. This overload then takes ownership of the event
		/// and Process objects it returns and runs the same ready, lookup and register steps as the
		/// executable overload. Any failure after launch ends the helper with exit code -1 and
		/// comes out as HydraException. The null check on launcher sits outside the try and is not
		/// wrapped.
		/// </summary>
		public static async Task<AFVpn> Connect(IHydraLauncher launcher, TimeSpan rpcReadyTimeout)
		{
			Check.NotNull(launcher, nameof(launcher));

			try
			{
				String executable;
				AFVpnConnectParameters launchResult = await launcher.Launch().ConfigureAwait(false);

				// Both objects are disposed when the block ends, whether Connect succeeds or not;
				// the returned AFVpn keeps only its ProcessHandle.
				using (EventWaitHandle rpcReadyEventWaitHandle = launchResult.ReadyEventWaitHandle)
				using (Process process = launchResult.Process)
				{
					executable = launchResult.Executable;

					// Must match the name the helper registers its object under; for example
					// "Hydra.exe" with process id 1234 gives "hydra:1234".
					String objectId = String.Format(CultureInfo.InvariantCulture, "{0}:{1}", Path.GetFileNameWithoutExtension(executable).ToLowerInvariant(), process.Id);

					// Output is read only if the launcher redirected it. Blank lines are dropped,
					// stdout goes to Debug and stderr goes to Error, each prefixed with the object
					// id.
					if (process.StartInfo.RedirectStandardOutput)
					{
						process.OutputDataReceived += (sender, args) =>
						{
							if (!String.IsNullOrWhiteSpace(args.Data))
								Logger.Debug(CultureInfo.InvariantCulture, "{0}: {1}", objectId, args.Data);
						};
						process.BeginOutputReadLine();
					}

					if (process.StartInfo.RedirectStandardError)
					{
						process.ErrorDataReceived += (sender, args) =>
						{
							if (!String.IsNullOrWhiteSpace(args.Data))
								Logger.Error(CultureInfo.InvariantCulture, "{0}: {1}", objectId, args.Data);
						};
						process.BeginErrorReadLine();
					}

					// A zero handle from the launcher means no raw handle was given, so one is
					// taken from the Process object instead.
					ProcessHandle processHandle = launchResult.ProcessHandle == IntPtr.Zero ? ProcessHandle.FromProcess(launchResult.Process) : ProcessHandle.FromHandle(launchResult.ProcessHandle);

					try
					{
						// If this throws UnauthorizedAccessException because the process has
						// already exited, Connect fails at once. For a process that is still
						// running, the error is only logged and the helper goes on without the
						// job.
						JobObject.AssignProcess(processHandle);
					}
					catch (UnauthorizedAccessException ex)
					{
						if (processHandle.WaitOne(0))
						{
							Logger.Error(ex, CultureInfo.InvariantCulture, "Process '{0}' ({1:D}) exited immediately after starting it; exit code is {2:X}", executable, process.Id, process.ExitCode);
							throw new ExtProcException("Failed to communicate with the process because it has terminated.", ex);
						}

						Logger.Error(ex, "Failed to assign process to job object");
					}

					try
					{
						// The timeout used is the larger of the caller's value and the configured
						// one; see GetRpcReadyTimeout(TimeSpan).
						TimeSpan   rpcReadyTimeoutFinal = GetRpcReadyTimeout(rpcReadyTimeout);
						Task<Boolean> rpcReadyTask = rpcReadyEventWaitHandle.WaitOneAsync(rpcReadyTimeoutFinal);
						Task          processFinished  = processHandle.WaitOneAsync();

						// Races the ready event against process exit. If exit completes first, the
						// helper died before it was ready; otherwise the ready task has finished
						// and its result tells signalled apart from timed out.
						if (ReferenceEquals(await Task.WhenAny(rpcReadyTask, processFinished), processFinished))
						{
							Logger.Error("Process '{0}' ({1:D}) exited before registering RPC interface; exit code is {2:X}", executable, process.Id, process.ExitCode);
							throw new ExtProcException("Failed to communicate with the process because it has terminated prematurely.");
						}

						if (!await rpcReadyTask)
						{
							Logger.Error("Process '{0}' ({1:D}) failed to register RPC interface within specified timeout", executable, process.Id);
							throw new ExtProcException(FailedToRegisterRpcInterface);
						}

						// The object lookup and the AssignController call both run inside the
						// activation scope, which is disposed when the using block ends.
						using (ActivateContextForRpcCall(false))
						{
							ITunnelManager rpcObj;

							try
							{
								// MK_E_UNAVAILABLE from the lookup means no object is registered
								// under this name; it is reported as ExtProcException, and other
								// errors pass through unchanged.
								rpcObj = (ITunnelManager)OleAutomation.GetRunningObject(objectId);
							}
							catch (InvalidOperationException ex) when (new HRESULT(ex.GetBaseException().HResult) == HRESULT.MK_E_UNAVAILABLE)
							{
								Logger.Error(ex, "The process has failed to register communication object");
								throw new ExtProcException("The process has failed to register communication object.", ex);
							}

							// The AFVpn is created before AssignController because the helper
							// keeps it as its callback; any failure of that call disposes it again
							// before rethrowing.
							AFVpn vpn = new AFVpn();

							try
							{
								rpcObj.AssignController(vpn);
							}
							catch (InvalidCastException ex)
							{
								// TranslateInvalidCastException throws a more specific exception
								// when it can identify the cause; if it returns, the original
								// InvalidCastException is rethrown.
								vpn.Dispose();
								TranslateInvalidCastException(rpcObj, ex);
								throw;
							}
							catch (ExternalException ex)
							{
								vpn.Dispose();
								Logger.Error(ex, "Failed to assign tunnel manager");
								throw new ExtProcException("The process has failed to register it's control object.", ex);
							}
							catch (SystemException ex)
							{
								vpn.Dispose();
								Logger.Error(ex, "Failed to assign tunnel manager");
								throw;
							}

							// Initialize runs only after the helper has accepted the controller,
							// so a returned AFVpn always has RpcObj, ProcessHandle and Exhausted
							// set.
							vpn.Initialize(rpcObj, processHandle, processFinished);
							return vpn;
						}
					}
					catch
					{
						// Any failure after the job step ends the helper with exit code -1 so it
						// is not left running without a controller, then disposes the handle and
						// rethrows.
						try
						{
							processHandle.Terminate(-1);
						}
						catch (UnauthorizedAccessException ex)
						{
							// Denied with the process still running is a real fault, told apart
							// at once instead of waiting for the process to end.
							if (processHandle.WaitOne(0))
								Logger.Error(ex, "Unable to terminate the process (already dead)");
							else
								Logger.Error(ex, "Unable to terminate the process (please investigate)");
						}
						catch (Exception ex)
						{
							Logger.Error(ex, "Failed to terminate the process (please investigate)");
						}

						processHandle.Dispose();
						throw;
					}
				}
			}
			catch (Exception ex)
			{
				// Every exception from inside the try, including ExtProcException, comes out
				// wrapped in HydraException.
				throw new HydraException("Failed to launch hydra.", ex);
			}
		}

		/// <summary>
		/// Starts the helper directly and runs the same ready, lookup and register sequence as the
		/// launcher overload. Standard output and error are always redirected here, and the ready
		/// event is created by this method and named on the command line.
		/// </summary>
		public static async Task<AFVpn> Connect(String executable, TimeSpan rpcReadyTimeout)
		{
			Check.NotEmpty(executable, nameof(executable));

			try
			{
				// These argument checks are inside the try, so an invalid path reaches the caller
				// as HydraException rather than ArgumentException.
				if (!File.Exists(executable))
					throw new ArgumentException("The executable file doesn't exist.", nameof(executable));

				if (File.GetAttributes(executable).HasFlags<FileAttributes>(FileAttributes.Directory))
					throw new ArgumentException("The executable is not a file.", nameof(executable));

				if (!DisableSwitchToMTA)
					await new SwitchToThreadPool();

				// The name is 16 hex digits; see CreateRandomEventName.
				String rpcReadyEventName = CreateRandomEventName();

				// A manual-reset event is created before the process starts, so the helper can
				// open it by name and stays signalled once set; the out flag saying whether it
				// already existed is discarded.
				using (EventWaitHandle rpcReadyEventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, rpcReadyEventName, out _))
				{
					// The event name goes in one argument string, so for a name such as
					// 0123456789ABCDEF it becomes "--rdy 0123456789ABCDEF".
					List<String> arguments = new List<String>
					{
						"--rdy " + rpcReadyEventName
					};

					if (DebugBreakOnStart)
						arguments.Add("--dbg");

					// Log arguments are added only when both quirks are non-blank; the file path
					// comes back already quoted so a path with spaces stays one argument after
					// joining.
					String logFile     = GetLogFile();
					String logSeverity = GetLogSeverity();
					if (!String.IsNullOrWhiteSpace(logFile) && !String.IsNullOrWhiteSpace(logSeverity))
					{
						arguments.Add("--log");
						arguments.Add(logFile);
						arguments.Add("--sev");
						arguments.Add(logSeverity);
					}

					ProcessStartInfo psi = new ProcessStartInfo
					{
						FileName               = executable,
						Arguments              = String.Join(" ", arguments),
						CreateNoWindow         = true,
						WindowStyle            = ProcessWindowStyle.Hidden,
						UseShellExecute        = false,
						RedirectStandardOutput = true,
						RedirectStandardError  = true
					};

					Logger.Debug(CultureInfo.InvariantCulture, "Starting '{0}' with ['{1}'] argument(s)", executable, String.Join("', '", arguments));

					using (Process process = Process.Start(psi))
					{
						// Process.Start can return null, and this is turned into ExtProcException
						// before any handle is taken.
						if (process == null)
						{
							Logger.Error("Process.Start returned null");
							throw new ExtProcException("Failed to start the process.");
						}

						String defaultObjectId = String.Format(CultureInfo.InvariantCulture, "{0}:{1}", Path.GetFileNameWithoutExtension(executable).ToLowerInvariant(), process.Id);

						process.OutputDataReceived += (sender, args) =>
						{
							if (!String.IsNullOrWhiteSpace(args.Data))
								Logger.Debug(CultureInfo.InvariantCulture, "{0}: {1}", defaultObjectId, args.Data);
						};
						process.ErrorDataReceived += (sender, args) =>
						{
							if (!String.IsNullOrWhiteSpace(args.Data))
								Logger.Error(CultureInfo.InvariantCulture, "{0}: {1}", defaultObjectId, args.Data);
						};
						process.BeginOutputReadLine();
						process.BeginErrorReadLine();

						// The handle comes from the Process object; the Process itself is disposed
						// when the block ends, and the handle outlives it in the returned AFVpn.
						ProcessHandle processHandle = ProcessHandle.FromProcess(process);

						try
						{
							JobObject.AssignProcess(processHandle);
						}
						catch (UnauthorizedAccessException ex)
						{
							if (processHandle.WaitOne(0))
							{
								Logger.Error(ex, CultureInfo.InvariantCulture, "Process '{0}' ({1:D}) exited immediately after starting it; exit code is {2:X}", executable, process.Id, process.ExitCode);
								throw new ExtProcException("Failed to communicate with the process because it has terminated.", ex);
							}

							Logger.Error(ex, "Failed to assign process to job object");
						}

						try
						{
							TimeSpan   rpcReadyTimeoutFinal = GetRpcReadyTimeout(rpcReadyTimeout);
							Task<Boolean> rpcReadyTask       = rpcReadyEventWaitHandle.WaitOneAsync(rpcReadyTimeoutFinal);
							Task          processFinished    = processHandle.WaitOneAsync();

							// Same race as in the launcher overload: exit first means the helper
							// died, otherwise the ready result decides between ready and timeout.
							if (ReferenceEquals(await Task.WhenAny(rpcReadyTask, processFinished), processFinished))
							{
								Logger.Error("Process '{0}' ({1:D}) exited before registering RPC interface; exit code is {2:X}", executable, process.Id, process.ExitCode);
								throw new ExtProcException("Failed to communicate with the process because it has terminated prematurely.");
							}

							if (!await rpcReadyTask)
							{
								Logger.Error("Process '{0}' ({1:D}) failed to register RPC interface within specified timeout", executable, process.Id);
								throw new ExtProcException(FailedToRegisterRpcInterface);
							}

							using (ActivateContextForRpcCall(false))
							{
								ITunnelManager rpcObj = null;

								try
								{
									rpcObj = (ITunnelManager)OleAutomation.GetRunningObject(defaultObjectId);
								}
								catch (InvalidOperationException ex) when (new HRESULT(ex.GetBaseException().HResult) == HRESULT.MK_E_UNAVAILABLE)
								{
									Logger.Error(ex, "The process has failed to register communication object");
									throw new ExtProcException("The process has failed to register communication object.", ex);
								}

								AFVpn vpn = new AFVpn();

								try
								{
									rpcObj.AssignController(vpn);
								}
								catch (InvalidCastException ex)
								{
									vpn.Dispose();
									TranslateInvalidCastException(rpcObj, ex);
									throw;
								}
								catch (ExternalException ex)
								{
									vpn.Dispose();
									Logger.Error(ex, "Failed to assign tunnel manager");
									throw new ExtProcException("The process has failed to register it's control object.", ex);
								}
								catch (SystemException ex)
								{
									vpn.Dispose();
									Logger.Error(ex, "Failed to assign tunnel manager");
									throw;
								}

								vpn.Initialize(rpcObj, processHandle, processFinished);
								return vpn;
							}
						}
						catch
						{
							// Same clean-up as the launcher overload: end the helper with -1, log
							// what stopped termination, dispose the handle, rethrow.
							try
							{
								processHandle.Terminate(-1);
							}
							catch (UnauthorizedAccessException ex)
							{
								// Denied with the process still running is a real fault, told apart
								// at once instead of waiting for the process to end.
								if (processHandle.WaitOne(0))
									Logger.Error(ex, "Unable to terminate the process (already dead)");
								else
									Logger.Error(ex, "Unable to terminate the process (please investigate)");
							}
							catch (Exception ex)
							{
								Logger.Error(ex, "Failed to terminate the process (please investigate)");
							}

							processHandle.Dispose();
							throw;
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new HydraException("Failed to launch hydra.", ex);
			}
		}

		/// <summary>
		/// Registers proxy/stub marshalling for both interfaces of this exchange, the helper's
		/// manager and this side's controller.
		/// </summary>
		internal static void Register(IOleMarshaller marshaller)
		{
			Check.NotNull(marshaller, nameof(marshaller));
			Logger.Trace("Registering COM RPC interfaces");

			marshaller.Register(typeof(ITunnelManager));
			marshaller.Register(typeof(ITunnelController));
		}

		/// <summary>
		/// The flag passed here is true for the query and protected-socket calls and false for the
		/// others; the returned scope must be disposed to end the activation.
		/// </summary>
		internal static IDisposable ActivateContextForRpcCall(Boolean fullTypeLibAutomation)
		{
			return Context.ActivateForRpcCall(fullTypeLibAutomation);
		}

		/// <summary>
		/// Finds why a cast to ITunnelManager failed by querying the object's IUnknown for that
		/// interface directly. If the probe succeeds, the reference it added is released and the
		/// method returns, leaving the caller to rethrow the original exception.
		/// </summary>
		internal static void TranslateInvalidCastException(ITunnelManager rpcObj, InvalidCastException handlingException)
		{
			IntPtr iUnknownObj = Marshal.GetIUnknownForObject(rpcObj);
			Guid   iid = typeof(ITunnelManager).GUID;
			IntPtr iTunnelManagerInterface;

			HRESULT hr = new HRESULT(Marshal.QueryInterface(iUnknownObj, ref iid, out iTunnelManagerInterface));
			// The reference GetIUnknownForObject added is released once the probe is made.
			Marshal.Release(iUnknownObj);

			// E_NOINTERFACE means the interface cannot be reached from this apartment, which the
			// code treats as a setup problem and reports as InvalidOperationException.
			if (hr == HRESULT.E_NOINTERFACE)
			{
				Logger.Fatal(handlingException, "You must have called this method in a COM apartment with no Proxy/Stub registered");
				throw new InvalidOperationException("Invalid application configuration.", handlingException);
			}

			// Both codes mean the helper's object is gone, reported as ExtProcException.
			if (hr == HRESULT.RPC_E_DISCONNECTED || hr == Win32Error.RPC_S_SERVER_UNAVAILABLE)
				throw new ExtProcException("The process has withdrawn the communication object.", handlingException);

			if (hr.Failed)
			{
				Logger.Error(handlingException, "Unexpected exception, please inverstigate");
				throw hr.GetException();
			}

			// Reached only on success, where QueryInterface handed back an interface pointer with
			// a reference this method owns.
			Marshal.Release(iTunnelManagerInterface);
		}

		/// <summary>
		/// Gives an event name that is hard for another process to predict. The 8 bytes start as
		/// the current tick count and are then overwritten with random bytes. If the random
		/// generator fails, the ticks are kept, so the result is still 16 uppercase hex digits.
		/// </summary>
		internal static String CreateRandomEventName()
		{
			Byte[] rnd = BitConverter.GetBytes(DateTime.Now.Ticks);

			try
			{
				using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
					rng.GetBytes(rnd);
			}
			catch
			{ }

			// BitConverter.ToString gives "AB-CD-..."; removing the dashes leaves 16 characters
			// for 8 bytes.
			return BitConverter.ToString(rnd).Replace("-", String.Empty).ToUpperInvariant();
		}

		/// <summary>
		/// Copies the helper's address-list records into read-only collections of DomainInfo; a
		/// null array gives null rather than an empty collection.
		/// </summary>
		internal static ICollection<DomainInfo> ToDomainInfoCollection(IP_ADDR_LIST[] info)
		{
			if (info == null)
				return null;

			return Array.AsReadOnly(info.Select(s => new DomainInfo
			{
				HostName  = s.HostName,
				Error     = s.DomainError,
				// A host reported without an address list keeps none, as its log expects.
				Addresses = s.Addresses == null ? null : Array.AsReadOnly(s.Addresses.Select(x => new IPConnInfo
				{
					Address     = ToIPAddress(x.Address),
					State       = x.State,
					ErrorDetail = x.ErrorDetail
				}).ToArray()),
			}).ToArray());
		}

		/// <summary>
		/// A string is parsed as an address, and text that does not parse gives IPAddress.None, as
		/// does any other type.
		/// </summary>
		internal static IPAddress ToIPAddress(Object address)
		{
			if (address is String text)
				return IPAddress.TryParse(text, out IPAddress parsed) ? parsed : IPAddress.None;

			// Integers are taken as numbers whose high byte is the first octet. On a little-endian
			// machine, 0x0A000001 gives bytes 01 00 00 0A, reversed to 0A 00 00 01, which is
			// 10.0.0.1.
			if (address is Int32 signedValue)
				return new IPAddress(Enumerable.Reverse(BitConverter.GetBytes(signedValue)).ToArray());

			if (address is UInt32 unsignedValue)
				return new IPAddress(Enumerable.Reverse(BitConverter.GetBytes(unsignedValue)).ToArray());

			return IPAddress.None;
		}

		/// <summary>
		/// An empty result makes Connect leave out all log arguments; a value such as C:\a b\x.log
		/// comes back as "C:\a b\x.log" with quotes.
		/// </summary>
		private static String GetLogFile()
		{
			String file = QuirkContainer["log"].Get<String>("file").Value;
			if (String.IsNullOrWhiteSpace(file))
				return String.Empty;

			return "\"" + file + "\"";
		}

		private static String GetLogSeverity()
		{
			return QuirkContainer["log"].Get<String>("severity").Value;
		}

		/// <summary>
		/// A missing "rpc-ready-timeout" quirk gives 2000 ms, which is then raised to the 60000 ms
		/// floor. A configured 90000 stays 90000, and any value under 60000 becomes 60000.
		/// </summary>
		private static TimeSpan GetRpcReadyTimeout()
		{
			Int32 ms = QuirkContainer.Get<Integer>("rpc-ready-timeout")?.Value ?? 2000;
			if (ms < 60000)
				ms = 60000;

			return TimeSpan.FromMilliseconds(ms);
		}

		/// <summary>
		/// Takes the larger of the configured value and the caller's. With no quirk, a 30 s
		/// argument gives 60 s and a 120 s argument gives 120 s.
		/// </summary>
		private static TimeSpan GetRpcReadyTimeout(TimeSpan rpcReadyTimeout)
		{
			TimeSpan effectiveRpcReadyTimeout = GetRpcReadyTimeout();
			if (effectiveRpcReadyTimeout < rpcReadyTimeout)
				effectiveRpcReadyTimeout = rpcReadyTimeout;

			return effectiveRpcReadyTimeout;
		}

		/// <summary>
		/// Maps known adapter HRESULTs to a status; two different errors both map to FailedToUse,
		/// and anything unlisted maps to Unknown.
		/// </summary>
		private static NetworkAdapterStatus GetAdapterStatus(HRESULT result)
		{
			if (result == AdapterError.PKTMGR_E_ALREADY_ASSIGNED)
				return NetworkAdapterStatus.AlreadyAssigned;

			if (result == AdapterError.PKTMGR_E_ADAPTER_NOT_FOUND)
				return NetworkAdapterStatus.NotFound;

			if (result == AdapterError.PKTMGR_E_FAILED_TO_OPEN_ADAPTER_HANDLE)
				return NetworkAdapterStatus.FailedToUse;

			if (result == AdapterError.PKTMGR_E_ADAPTER_GEN_FAILURE)
				return NetworkAdapterStatus.GeneralFailure;

			if (result == AdapterError.PKTMGR_E_ADAPTER_INCORRECT_PATH)
				return NetworkAdapterStatus.FailedToUse;

			return NetworkAdapterStatus.Unknown;
		}

		/// <summary>
		/// Joins two 32-bit halves as hi * 2^32 + lo; for example hi = 1 and lo = 5 give
		/// 4294967301.
		/// </summary>
		private static Int64 ToUInt64(UInt32 hi, UInt32 lo)
		{
			return ((Int64)hi << 32) | lo;
		}

		/// <summary>
		/// Waits for the process-exit task from Connect and then produces the exit code that
		/// Exhausted completes with.
		/// </summary>
		private async Task<Int32> AsyncWaitForProcessExit(Task processFinished, ProcessHandle process)
		{
			// Works on a clone, which it disposes itself in the finally block, so disposing the
			// instance's ProcessHandle does not affect this wait.
			process = process.Clone();

			try
			{
				await processFinished;

				// Int32.MaxValue is the result only if neither the query nor its Win32Exception
				// path sets a value; a failed query yields the native error code instead.
				Int32 exitCode = Int32.MaxValue;

				try
				{
					exitCode = process.QueryExitCode();
				}
				catch (Win32Exception ex)
				{
					Logger.Error(ex, "Failed to query process exit code");
					exitCode = ex.NativeErrorCode;
				}

				// Exited is raised on a thread-pool task that is not awaited, so Exhausted
				// completes without waiting for event handlers.
				Task.Run(() =>
				{
					Exited.SafeEmit(this, exitCode);
				});

				return exitCode;
			}
			finally
			{
				process.Dispose();
			}
		}

		/// <summary>
		/// Called by the helper through the controller interface; the helper's state value is cast
		/// to OperationalState by number.
		/// </summary>
		void ITunnelController.NotifyState(TunnelState state)
		{
			Logger.Trace(CultureInfo.InvariantCulture, "State notification ({0})", state);
			StateChanged.SafeInvoke(this, new ValueEventArgs<OperationalState>((OperationalState)state));
		}

		void ITunnelController.NotifyError(TunnelError error)
		{
			Logger.Trace(CultureInfo.InvariantCulture, "Error notification ({0})", error);
			ErrorOccurred.SafeInvoke(this, new ValueEventArgs<OperationalError>((OperationalError)error));
		}

		void ITunnelController.NotifyFin()
		{
			Logger.Trace("Fin notification");
			Fin.SafeInvoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Raised when the helper announces its exit; the actual process end is reported later
		/// through Exited.
		/// </summary>
		void ITunnelController.NotifyExit(Int32 exitCode)
		{
			Logger.Trace("Exit notification");
			Exiting.Emit(this, exitCode);
		}

		/// <summary>
		/// The address bytes become the endpoint and the other side is left as AnyEndPoint. The
		/// protocol byte is cast to ProtocolType, so 6 means Tcp and 17 means Udp.
		/// </summary>
		void ITunnelController.AuditSocketCreate(Byte[] sockAddr, Byte protocol)
		{
			IPEndPoint   endPoint = IPEndPointExtensions.CreateFromBytes(sockAddr);
			ProtocolType ptype    = (ProtocolType)protocol;

			SocketInfo socketInfo = new SocketInfo(endPoint, SocketInfo.AnyEndPoint, ptype);

			Logger.Trace(CultureInfo.InvariantCulture, "{0} socket is created", socketInfo);
			SocketCreated.Emit(this, socketInfo);
		}

		void ITunnelController.AuditSocketClose(Byte[] sockAddr, Byte protocol)
		{
			IPEndPoint   endPoint = IPEndPointExtensions.CreateFromBytes(sockAddr);
			ProtocolType ptype    = (ProtocolType)protocol;

			SocketInfo socketInfo = new SocketInfo(endPoint, SocketInfo.AnyEndPoint, ptype);

			Logger.Trace(CultureInfo.InvariantCulture, "{0} socket is closed", socketInfo);
			SocketClosed.Emit(this, socketInfo);
		}

		/// <summary>
		/// Each counter comes as two 32-bit halves and is joined by ToUInt64.
		/// </summary>
		void ITunnelController.AuditTraffic(TRAFFIC_COUNTERS counters)
		{
			TrafficCounters traffic = new TrafficCounters
			{
				Rx = ToUInt64(counters.RxHi, counters.RxLo),
				Tx = ToUInt64(counters.TxHi, counters.TxLo)
			};

			Logger.Trace(CultureInfo.InvariantCulture, "Traffic notification ({0})", traffic);
			TrafficChanged.Emit(this, traffic);
		}

		/// <summary>
		/// Builds text like "AFVpn(hydra.exe:1234)"; any exception, such as from a disposed handle,
		/// returns its message instead, so this method does not throw for those errors.
		/// </summary>
		public override String ToString()
		{
			try
			{
				ProcessHandle.TryQueryFullImageName(out String fullImageName);
				Int32         id             = ProcessHandle.QueryId();

				return String.Format(CultureInfo.InvariantCulture, "{0}({1}:{2})", nameof( AFVpn ), Path.GetFileName(fullImageName), id);
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		/// <summary>
		/// Every forwarding method below follows the same pattern: check the arguments, call the
		/// helper inside an activation scope, turn ExternalException into ExtProcException, and
		/// send InvalidCastException through TranslateInvalidCastException before rethrowing it.
		/// </summary>
		public void AssignConfiguration(String configuration)
		{
			Check.NotEmpty(configuration, nameof(configuration));

			Logger.Debug("Assigning configuration string.");

			try
			{
				using (ActivateContextForRpcCall(false))
					RpcObj.AssignConfiguration(configuration);
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Failed to assign configuration");
				throw new ExtProcException("Failed to assign configuration.", ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public void AssignInterfaceConfiguration(String localAddress, String remoteAddress, String mask)
		{
			Check.NotEmpty(mask, nameof(mask));
			Check.NotEmpty(remoteAddress, nameof(remoteAddress));
			Check.NotEmpty(localAddress, nameof(localAddress));

			Logger.Debug("Assign interface configuration, local address: {0}, remote address: {1}, mask {2}.", localAddress, remoteAddress, mask);

			try
			{
				using (ActivateContextForRpcCall(false))
					RpcObj.AssignInterfaceConfiguration(localAddress, remoteAddress, mask);
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Failed to assign interface configuration");
				throw new ExtProcException("Failed to assign interface configuration.", ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public void AssignDnsAddress(String address)
		{
			Check.NotEmpty(address, nameof(address));

			Logger.Debug(CultureInfo.InvariantCulture, "Assigning DNS address {0}.", address);

			try
			{
				using (ActivateContextForRpcCall(false))
					RpcObj.AssignDnsAddress(address);
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Assigning DNS address");
				throw new ExtProcException("Assigning DNS address.", ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public String GetConfiguration()
		{
			Logger.Trace("Try get assigned configuration.");
			
			try
			{
				using (ActivateContextForRpcCall(false))
					return RpcObj.DebugGetConfiguration();
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Failed to get assigned configuration.");
				throw new ExtProcException("Failed to get assigned configuration.", ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public void AssignPemCertificate(String certificate)
		{
			Check.NotEmpty(certificate, nameof(certificate));

			Logger.Debug("Assigning PEM certificate");

			try
			{
				using (ActivateContextForRpcCall(false))
					RpcObj.AssignPemCertificate(certificate);
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Failed to assign Certificate");
				throw new ExtProcException("Failed to assign Certificate.", ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public void AssignIsolatedStoragePath(String path)
		{
			Check.NotEmpty(path, nameof(path));

			Logger.Debug(CultureInfo.InvariantCulture, "Assigning isolated storage path '{0}'", path);

			try
			{
				using (ActivateContextForRpcCall(false))
					RpcObj.AssignIsolatedStoragePath(path);
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Failed to assign isolated storage path");
				throw new ExtProcException("Failed to assign isolated storage path.", ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public NetworkDeviceInfo InitNetworkDevice(NetworkDevice networkDevice, String[] supportedAdapters)
		{
			// An HRESULT in the adapter facility becomes a VpnAdapterException carrying the mapped
			// status; any other failure becomes a generic VpnAdapterException.
			VpnAdapterException CreateVpnAdapterException(ExternalException exception)
			{
				if (exception.TryGetHResult(out Int32 value))
				{
					HRESULT hr = new HRESULT(value);
					if (hr.Facility == AdapterError.Facility)
					{
						return new VpnAdapterException(GetAdapterStatus(hr), exception.Message, exception);
					}
				}

				return new VpnAdapterException("Failed to initialize network device", exception);
			}

			if (Logger.IsInfoEnabled)
				Logger.Info(CultureInfo.InvariantCulture, "Initializing network device {0}; supported adapters = ['{1}']", networkDevice, String.Join("', '", supportedAdapters));

			try
			{
				using (ActivateContextForRpcCall(false))
				{
					// Convert.ToInt32 throws OverflowException for an index above Int32.MaxValue.
					// For the virtual index, UInt32.MaxValue is read as no virtual adapter and
					// gives null.
					NETWORK_DEVICE_INFO rpcResult = RpcObj.InitNetworkDevice(networkDevice, supportedAdapters);

					return new NetworkDeviceInfo
					{
						NetDeviceType       = rpcResult.NetDeviceType,
						PrimaryAdapterIndex = Convert.ToInt32(rpcResult.PrimaryAdapterIndex),
						VirtualAdapterIndex = rpcResult.VirtualAdapterIndex == UInt32.MaxValue ? null : (Int32?)Convert.ToInt32(rpcResult.VirtualAdapterIndex)
					};
				}
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Failed to initialize network device");
				throw CreateVpnAdapterException(ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public void EnableIPLeakPreventionPolicy(Boolean enable)
		{
			Logger.Debug(CultureInfo.InvariantCulture, "{0} IP leak prevention policy", enable ? "Enabling" : "Disabling");

			try
			{
				using (ActivateContextForRpcCall(false))
				{
					RpcObj.EnableIPLeakPrevention(enable);
				}
			}
			catch (ExternalException ex)
			{
				String message = String.Format(CultureInfo.InvariantCulture, "Failed to {0} IP leak prevention policy", enable ? "enable" : "disable");

				Logger.Error(ex, message);
				throw new ExtProcException(message, ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public void EnableAuditOutstandingSockets(Boolean enable)
		{
			Logger.Debug(CultureInfo.InvariantCulture, "{0} outstanding sockets audit", enable ? "Enabling" : "Disabling");

			try
			{
				using (ActivateContextForRpcCall(false))
				{
					RpcObj.EnableAuditOutstandingSockets(enable);
				}
			}
			catch (ExternalException ex)
			{
				String message = String.Format(CultureInfo.InvariantCulture, "Failed to {0} outstanding sockets audit", enable ? "enable" : "disable");

				Logger.Error(ex, message);
				throw new ExtProcException(message, ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public void EnableAuditTraffic(Boolean enable)
		{
			Logger.Debug(CultureInfo.InvariantCulture, "{0} traffic audit", enable ? "Enabling" : "Disabling");

			try
			{
				using (ActivateContextForRpcCall(false))
				{
					RpcObj.EnableAuditTraffic(enable);
				}
			}
			catch (ExternalException ex)
			{
				String message = String.Format(CultureInfo.InvariantCulture, "Failed to {0} traffic audit.", enable ? "enable" : "disable");

				Logger.Error(ex, message);
				throw new ExtProcException(message, ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public void EnableDhcp(Boolean enable)
		{
			Logger.Debug(CultureInfo.InvariantCulture, "{0} DHCP", enable ? "Enabling" : "Disabling");

			try
			{
				using (ActivateContextForRpcCall(false))
				{
					RpcObj.EnableDhcp(enable);
				}
			}
			catch (ExternalException ex)
			{
				String message = String.Format(CultureInfo.InvariantCulture, "Failed to {0} DHCP", enable ? "enable" : "disable");

				Logger.Error(ex, message);
				throw new ExtProcException(message, ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public void Start()
		{
			Logger.Info("Starting tunnel");

			try
			{
				using (ActivateContextForRpcCall(false))
					RpcObj.Start();
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Failed to start tunnel");
				throw new ExtProcException("Failed to start tunnel.", ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public ConnectionInfo QueryConnectionInfo()
		{
			if (Logger.IsDebugEnabled)
				Logger.Debug("Querying Connection Info");

			try
			{
				// The query methods open the scope with the flag set to true, unlike the
				// configuration and control calls.
				using (ActivateContextForRpcCall(true))
				{
					CONNECTION_INFO rpcResult = RpcObj.QueryConnectionInfo();

					return new ConnectionInfo()
					{
						Connected = ToDomainInfoCollection(rpcResult.Connected),
						Failed    = ToDomainInfoCollection(rpcResult.Failed)
					};
				}
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Failed to query Connection Info");
				throw new ExtProcException("Failed to query Connection Info", ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public TrafficCounters QueryTrafficCounters()
		{
			if (Logger.IsTraceEnabled)
				Logger.Trace("Querying Traffic Counters");

			try
			{
				using (ActivateContextForRpcCall(true))
				{
					TRAFFIC_COUNTERS rpcResult = RpcObj.QueryTrafficCounters();

					return new TrafficCounters()
					{
						Rx = ToUInt64(rpcResult.RxHi, rpcResult.RxLo),
						Tx = ToUInt64(rpcResult.TxHi, rpcResult.TxLo)
					};
				}
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Failed to query Connection Info");
				throw new ExtProcException("Failed to query Connection Info", ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public SocketInfo[] QueryOutstandingSockets()
		{
			if (Logger.IsDebugEnabled)
				Logger.Debug("Querying Outstanding Sockets");

			try
			{
				using (ActivateContextForRpcCall(true))
				{
					return RpcObj.QueryOutstandingSockets().Select(x => new SocketInfo(IPEndPointExtensions.CreateFromBytes(x.SockAddr), SocketInfo.AnyEndPoint, (ProtocolType)x.Protocol)).ToArray();
				}
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Failed to query Outstanding Sockets");
				throw new ExtProcException("Failed to query Outstanding Sockets", ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		public Guid QuerySessionId()
		{
			if (Logger.IsDebugEnabled)
				Logger.Debug("Querying Session Id");

			try
			{
				using (ActivateContextForRpcCall(true))
				{
					return RpcObj.QuerySessionId();
				}
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Failed to query Session Id");
				throw new ExtProcException("Failed to query Session Id", ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		/// <summary>
		/// The helper creates the socket for this process, identified by its process id, and
		/// returns duplication data that is rebuilt here into a local Socket. The helper's own
		/// handle is remembered so ReleaseProtectedSocket can hand it back.
		/// </summary>
		public Socket CreateProtectedSocket()
		{
			if (Logger.IsDebugEnabled)
				Logger.Debug("Creating protected socket");

			try
			{
				using (ActivateContextForRpcCall(true))
				{
					PROTECTED_SOCKET_INFO rpcResult = RpcObj.CreateProtectedSocket(Process.GetCurrentProcess().Id);

					Socket socket = new Socket(new SocketInformation { ProtocolInformation = rpcResult.ProtocolInfo });

					// If the local handle is already a key, only a warning is logged; the socket
					// is still returned, but a later release finds the earlier entry.
					if (!_protectedSocketsMap.TryAdd(socket.Handle, rpcResult.Handle))
						Logger.Warn(CultureInfo.InvariantCulture, "{0}: Failed to store protected socket information.", nameof(CreateProtectedSocket));

					return socket;
				}
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Failed to create protected socket");
				throw new ExtProcException("Failed to create protected socket", ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		/// <summary>
		/// The mapping is removed before the helper is called, so a release that fails with
		/// ExternalException does not leave the entry in the map.
		/// </summary>
		public void ReleaseProtectedSocket(Socket socket)
		{
			Check.NotNull(socket, nameof(socket));

			if (Logger.IsDebugEnabled)
				Logger.Debug("Releasing protected socket");

			try
			{
				using (ActivateContextForRpcCall(true))
				{
					// A socket the map does not hold has no helper handle to release.
					if (!_protectedSocketsMap.TryRemove(socket.Handle, out UInt32 handle))
						Logger.Warn(CultureInfo.InvariantCulture, "{0}: Failed to retrieve protected socket information.", nameof(ReleaseProtectedSocket));
					else
						RpcObj.ReleaseProtectedSocket(handle);
				}
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Failed to release protected socket");
				throw new ExtProcException("Failed to release protected socket", ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		/// <summary>
		/// Returns the helper's exit code. If the process has already ended, it returns at once.
		/// Otherwise the first caller sends Quit, and every caller then waits on Exhausted.
		/// </summary>
		public async Task<Int32> Stop(Int32 exitCode)
		{
			Logger.Info(CultureInfo.InvariantCulture, "Stopping tunnel with exit code '{0}'", exitCode);

			if (!DisableSwitchToMTA)
				await new SwitchToThreadPool();

			if (ProcessHandle.WaitOne(0))
				return ProcessHandle.QueryExitCode();

			// Concurrent or repeated Stop calls skip Quit and only wait on Exhausted.
			if (Interlocked.CompareExchange(ref _quitPending, 1, 0) == 0)
			{
				try
				{
					using (ActivateContextForRpcCall(false))
						RpcObj.Quit(exitCode);
				}
				catch (ExternalException ex)
				{
					// If Quit fails at the COM level, the process is ended directly, using the
					// failure's HResult as the exit code, so Exhausted can still complete.
					Logger.Error(ex, "Failed to request exit; terminating process");

					try
					{
						ProcessHandle.Terminate(ex.HResult);
					}
					catch (UnauthorizedAccessException exx)
					{
						Logger.Error(exx, "Failed to terminate process (should be already dead)");
					}
				}
				catch (InvalidCastException ex)
				{
					Logger.Fatal(ex, "You must have called this method in a COM apartment with no Proxy/Stub registered");
					// The flag is reset so that a later Stop, made from a correctly set-up
					// apartment, can send Quit again.
					Interlocked.Exchange(ref _quitPending, 0);
					throw new InvalidOperationException("Invalid application configuration.", ex);
				}
			}

			// Exhausted completes only when the process ends, so this wait lasts until Quit or
			// termination takes effect.
			await Exhausted;

			return ProcessHandle.QueryExitCode();
		}

		public Version QueryVersionInfo()
		{
			if (Logger.IsTraceEnabled)
				Logger.Trace("Querying Version Info");

			try
			{
				using (ActivateContextForRpcCall(true))
				{
					UInt16[] productVersion = RpcObj.GetVersionInfo().ProductVersion;

					if (productVersion == null)
						return new Version(0, 0);
					if (productVersion.Length == 1)
						return new Version(productVersion[0], 0);
					if (productVersion.Length == 2)
						return new Version(productVersion[0], productVersion[1]);
					if (productVersion.Length == 3)
						return new Version(productVersion[0], productVersion[1], productVersion[2]);
					if (productVersion.Length >= 4)
						return new Version(productVersion[0], productVersion[1], productVersion[2], productVersion[3]);

					return new Version(0, 0);
				}
			}
			catch (ExternalException ex)
			{
				Logger.Error(ex, "Failed to query Version Info");
				throw new ExtProcException("Failed to query Version Info", ex);
			}
			catch (InvalidCastException ex)
			{
				TranslateInvalidCastException(RpcObj, ex);
				throw;
			}
		}

		/// <summary>
		/// Releases the COM reference and the process handle. The helper process is not stopped
		/// here, and the wait behind Exhausted keeps its own cloned handle.
		/// </summary>
		public void Dispose()
		{
			// The IsComObject check keeps ReleaseComObject from being called on a managed object
			// that is not a COM wrapper.
			if (RpcObj != null && Marshal.IsComObject(RpcObj))
				Marshal.ReleaseComObject(RpcObj);

			if (ProcessHandle != null)
				ProcessHandle.Dispose();
		}

		/// <summary>
		/// Called once by Connect after the helper has accepted this controller.
		/// </summary>
		private void Initialize(ITunnelManager rpcObj, ProcessHandle process, Task processFinished)
		{
			RpcObj        = rpcObj;
			ProcessHandle = process;

			// The exit wait starts only after ProcessHandle is set, so the first Stop call finds
			// both properties ready.
			Exhausted = AsyncWaitForProcessExit(processFinished, process);
		}
	}
}
