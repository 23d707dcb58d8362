using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Extensions;
using Foundation.Common.Networking;
using Foundation.Networking.Sockets;
using JetBrains.Annotations;
using NLog;

namespace Foundation.Networking
{
	[PublicAPI]
	public sealed class TcpPing
	{
		private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// A zero-length payload: the ping measures reachability of the port, with no data for the
		/// remote service to act on.
		/// </summary>
		private static readonly byte[] EmptyBuffer = new byte[0];
		/// <summary>
		/// Used only by the SendAsync overloads; the synchronous Send has no timeout and waits as
		/// long as the socket does.
		/// </summary>
		private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(4);

		/// <summary>
		/// Overloads without a port use this one.
		/// </summary>
		private const int DefaultPort = 80;
		private readonly ISocketFactory _socketFactory;

		/// <summary>
		/// Initializes a new instance of this <see cref="TcpPing"/> with the default socket factory <see cref="DefaultSocketFactory"/>.
		/// </summary>
		public TcpPing()
			: this(new DefaultSocketFactory())
		{
		}

		/// <summary>
		/// Initializes a new instance of this <see cref="TcpPing"/> class with the given socket factory.
		/// </summary>
		/// <param name="socketFactory">An abstraction to create sockets for the <see cref="TcpPing"/> class.</param>
		public TcpPing([NotNull] ISocketFactory socketFactory)
		{
			Check.NotNull(socketFactory, nameof(socketFactory));

			_socketFactory = socketFactory;
		}

		#region Send

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host on the default port. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="host">The remote address to send the packet to.</param>
		/// <returns>The time the request took to complete.</returns>
		public TimeSpan Send([NotNull] string host)
		{
			Check.NotEmpty(host, nameof(host));

			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1})", nameof(Send), host);

			return Send(host, DefaultPort);
		}

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host with a given port. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="host">The remote address to send the packet to.</param>
		/// <param name="port">The port on a remote host to send user data to.</param>
		/// <returns>The time the request took to complete.</returns>
		public TimeSpan Send([NotNull] string host, int port)
		{
			Check.NotEmpty(host, nameof(host));
			// Rejects ports outside the range an IPEndPoint accepts before any lookup or socket
			// work is done.
			Check.InRange(ref port, nameof(port), IPEndPoint.MinPort, IPEndPoint.MaxPort);

			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1},{2})", nameof(Send), host, port);

			// May block on a DNS query; a name that does not resolve throws ArgumentException
			// here, before any socket is created.
			var endPoint = TryCreateIPEndPoint(host, port);

			return Send(endPoint);
		}

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host on the default port. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="host">The IP address of the destination host.</param>
		/// <returns>The time the request took to complete.</returns>
		public TimeSpan Send([NotNull] IPAddress host)
		{
			Check.NotNull(host, nameof(host));

			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1})", nameof(Send), host);

			return Send(host, DefaultPort);
		}

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host on the specific port. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="host">The IP address of the destination host.</param>
		/// <param name="port">The port on a remote host to send user data to.</param>
		/// <returns>The time the request took to complete.</returns>
		public TimeSpan Send([NotNull] IPAddress host, int port)
		{
			Check.NotNull(host, nameof(host));
			Check.InRange(ref port, nameof(port), IPEndPoint.MinPort, IPEndPoint.MaxPort);

			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1},{2})", nameof(Send), host, port);

			var endPoint = new IPEndPoint(host, port);
			return Send(endPoint);
		}

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host on the specific IP end point. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="endPoint">The IP end point of a remote host to send user data to.</param>
		/// <returns>The time the request took to complete.</returns>
		public TimeSpan Send([NotNull] IPEndPoint endPoint)
		{
			Check.NotNull(endPoint, nameof(endPoint));

			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1})", nameof(Send), endPoint);

			var socket = CreateSocket();

			try
			{
				// The stopwatch starts after the socket is created, so socket creation is not part
				// of the reported time.
				var stopwatch = ValueStopwatch.StartNew();

				socket.Connect(endPoint);
				socket.Send(EmptyBuffer, 0, EmptyBuffer.Length, SocketFlags.None);
				socket.Shutdown(SocketShutdown.Both);
				// Disconnect(false) means the socket is not reused; it is released in the finally
				// block.
				socket.Disconnect(false);

				var elapsed = stopwatch.Elapsed;

				Logger.Info(CultureInfo.InvariantCulture, "{0}: Got reply from '{1}' in {2:F3} ms", nameof(Send), endPoint, elapsed.TotalMilliseconds);

				return elapsed;
			}
			catch (Exception e)
			{
				var message = string.Format(CultureInfo.InvariantCulture, "Error occured while waiting for reply from '{0}'.", endPoint);
				Logger.Error(e, CultureInfo.InvariantCulture, "{0}: {1}", nameof(Send), message);
				// Every failure of connect, send or teardown is logged once here and raised as
				// TcpPingException with the original as inner exception.
				throw new TcpPingException(message, e);
			}
			finally
			{
				// Runs on success and failure alike, so each socket taken from the factory is
				// always returned to it.
				FinalizeSocket(socket);
			}
		}
		#endregion

		#region SendAsync

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host with the default timeout. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="host">The remote address to send the packet to.</param>
		/// <returns>The time the request took to complete.</returns>
		public async Task<TimeSpan> SendAsync([NotNull] string host)
		{
			Check.NotEmpty(host, nameof(host));

			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1})", nameof(SendAsync), host);

			return await SendAsync(host, DefaultPort, DefaultTimeout);
		}

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host with a given timeout. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="host">The remote address to send the packet to.</param>
		/// <param name="timeout">The time to wait for a reply.</param>
		/// <returns>The time the request took to complete.</returns>
		public async Task<TimeSpan> SendAsync([NotNull] string host, TimeSpan timeout)
		{
			Check.NotEmpty(host, nameof(host));

			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1},{2})", nameof(SendAsync), host, timeout);

			return await SendAsync(host, DefaultPort, timeout);
		}

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host with a given port and the default timeout. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="host">The remote address to send the packet to.</param>
		/// <param name="port">The port on a remote host to send user data to.</param>
		/// <returns>The time the request took to complete.</returns>
		public async Task<TimeSpan> SendAsync([NotNull] string host, int port)
		{
			Check.NotEmpty(host, nameof(host));
			Check.InRange(ref port, nameof(port), IPEndPoint.MinPort, IPEndPoint.MaxPort);

			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1},{2})", nameof(SendAsync), host, port);

			return await SendAsync(host, port, DefaultTimeout);
		}

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host with a given port and timeout. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="host">The remote address to send the packet to.</param>
		/// <param name="port">The port on a remote host to send user data to.</param>
		/// <param name="timeout">The time to wait for a reply.</param>
		/// <returns>The time the request took to complete.</returns>
		public async Task<TimeSpan> SendAsync([NotNull] string host, int port, TimeSpan timeout)
		{
			Check.NotEmpty(host, nameof(host));
			Check.InRange(ref port, nameof(port), IPEndPoint.MinPort, IPEndPoint.MaxPort);

			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1},{2},{3})", nameof(SendAsync), host, port, timeout);

			// Name resolution is not covered by the timeout; the timeout only bounds connect, send
			// and disconnect.
			var endPoint = await TryCreateIPEndPointAsync(host, port);
			return await SendAsync(endPoint, timeout);
		}

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host on the default port with the default timeout. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="host">The IP address of the destination host.</param>
		/// <returns>The time the request took to complete.</returns>
		public async Task<TimeSpan> SendAsync([NotNull] IPAddress host)
		{
			Check.NotNull(host, nameof(host));

			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1})", nameof(SendAsync), host);

			return await SendAsync(host, DefaultPort, DefaultTimeout);
		}

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host on the default port with a given timeout. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="host">The IP address of the destination host.</param>
		/// <param name="timeout">The time to wait for a reply.</param>
		/// <returns>The time the request took to complete.</returns>
		public async Task<TimeSpan> SendAsync([NotNull] IPAddress host, TimeSpan timeout)
		{
			Check.NotNull(host, nameof(host));

			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1},{2})", nameof(SendAsync), host, timeout);

			return await SendAsync(host, DefaultPort, timeout);
		}

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host on the specific port with the default timeout. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="host">The IP address of the destination host.</param>
		/// <param name="port">The port on a remote host to send user data to.</param>
		/// <returns>The time the request took to complete.</returns>
		public async Task<TimeSpan> SendAsync([NotNull] IPAddress host, int port)
		{
			Check.NotNull(host, nameof(host));
			Check.InRange(ref port, nameof(port), IPEndPoint.MinPort, IPEndPoint.MaxPort);

			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1},{2})", nameof(SendAsync), host, port);

			return await SendAsync(host, port, DefaultTimeout);
		}

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host on the specific port with a given timeout. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="host">The IP address of the destination host.</param>
		/// <param name="port">The port on a remote host to send user data to.</param>
		/// <param name="timeout">The time to wait for a reply.</param>
		/// <returns>The time the request took to complete.</returns>
		public async Task<TimeSpan> SendAsync([NotNull] IPAddress host, int port, TimeSpan timeout)
		{
			Check.NotNull(host, nameof(host));
			Check.InRange(ref port, nameof(port), IPEndPoint.MinPort, IPEndPoint.MaxPort);

			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1},{2},{3})", nameof(SendAsync), host, port, timeout);

			var endPoint = new IPEndPoint(host, port);
			return await SendAsync(endPoint, timeout);
		}

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host with the default timeout. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="endPoint">The IP endpoint of the destination host.</param>
		/// <returns>The time the request took to complete.</returns>
		public async Task<TimeSpan> SendAsync([NotNull] IPEndPoint endPoint)
		{
			Check.NotNull(endPoint, nameof(endPoint));

			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1})", nameof(SendAsync), endPoint);

			return await SendAsync(endPoint, DefaultTimeout);
		}

		/// <summary>
		/// Sends a sequence of bytes over TCP to the host with a given timeout. The host will receive the packet and ignore it.
		/// </summary>
		/// <param name="endPoint">The IP endpoint of the destination host.</param>
		/// <param name="timeout">The time to wait for a reply.</param>
		/// <returns>The time the request took to complete.</returns>
		public async Task<TimeSpan> SendAsync([NotNull] IPEndPoint endPoint, TimeSpan timeout)
		{
			Check.NotNull(endPoint, nameof(endPoint));
			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1}, {2})", nameof(SendAsync), endPoint, timeout);

			var socket = CreateSocket();
			Task connectTask;
			TimeSpan elapsed;

			try
			{
				var sw = ValueStopwatch.StartNew();
				connectTask = ConnectAndSendAsync(socket, endPoint);
				// The delay task is never cancelled, so it keeps running after the connect wins;
				// only the first task to finish decides the outcome. A zero timeout lets the delay
				// finish at once, so only an already completed connect can win.
				var t = await Task.WhenAny(connectTask, Task.Delay(timeout));
				elapsed = sw.Elapsed;
				if (t == connectTask)
				{
					// A faulted or cancelled connect also finishes the race first; awaiting it
					// rethrows its exception so the catch below wraps it in TcpPingException
					// instead of reporting a reply.
					if (t.Status != TaskStatus.RanToCompletion)
					{
						// raise an exception for given task
						await t;
					}

					Logger.Info(CultureInfo.InvariantCulture, "{0}: Got reply from '{1}' in {2:F3} ms", nameof(SendAsync), endPoint, elapsed.TotalMilliseconds);

					return elapsed;
				}
			}
			catch (Exception e)
			{
				var message = string.Format(CultureInfo.InvariantCulture, "Error occured while waiting for reply from '{0}'.", endPoint);
				Logger.Error(e, CultureInfo.InvariantCulture, "{0}: {1}", nameof(SendAsync), message);
				throw new TcpPingException(message, e);
			}
			finally
			{
				FinalizeSocket(socket);
			}

			// Reached only when the delay won: the finally block has already handed the socket
			// back to the factory and disposed it while the connect may still be pending.
			var timeoutMessage = string.Format(CultureInfo.InvariantCulture, "Failed to get reply from '{0}' in {1:F3} ms", endPoint, elapsed.TotalMilliseconds);
			Logger.Info(CultureInfo.InvariantCulture, "{0}: {1}", nameof(SendAsync), timeoutMessage);

			// Observes the abandoned connect task so a later failure, such as the one caused by
			// disposing its socket, is logged rather than left unobserved. This is fire and forget
			// and does not delay the TimeoutException.
			LogConnectFailure(connectTask);

			// A timeout is raised as TimeoutException, not TcpPingException, because it is thrown
			// outside the try block; callers must catch both.
			throw new TimeoutException(timeoutMessage);

			// An async void local function is used so the caller never waits on it; the catch must
			// stay, since an exception escaping an async void method goes unhandled.
			async void LogConnectFailure(Task task)
			{
				try
				{
					await task;
				}
				catch (Exception e)
				{
					Logger.Error(e, "{0}: Failed to connect to '{1}'.", nameof(SendAsync), endPoint);
				}
			}
		}
		#endregion

		/// <summary>
		/// Connects, sends zero bytes, shuts down both directions and disconnects; the elapsed time
		/// therefore covers the whole handshake and teardown, not just the connect. Internal static
		/// so it can be driven directly with any socket.
		/// </summary>
		internal static async Task ConnectAndSendAsync(Socket socket, IPEndPoint endPoint)
		{
			await socket.ConnectAsync(endPoint);
			await socket.SendAsync(EmptyBuffer, 0, EmptyBuffer.Length);
			socket.Shutdown(SocketShutdown.Both);
			await socket.DisconnectAsync(false);
		}

		private Socket CreateSocket()
		{
			return _socketFactory.CreateSocket();
		}

		/// <summary>
		/// Returns the socket to the factory and then disposes it. Any error here is logged and
		/// swallowed so it cannot mask the result or exception of the ping that used the socket.
		/// </summary>
		private void FinalizeSocket(Socket socket)
		{
			try
			{
				_socketFactory.DestroySocket(socket);
				socket.Dispose();
			}
			catch (Exception e)
			{
				Logger.Error(e, CultureInfo.InvariantCulture, "{0}: Failed to finalize socket.", nameof(FinalizeSocket));
			}
		}

		/// <summary>
		/// A literal address is used as is, without a DNS query; anything else is resolved by name.
		/// Throws ArgumentException when resolution returns no address, and that exception is not
		/// wrapped in TcpPingException.
		/// </summary>
		private static IPEndPoint TryCreateIPEndPoint(string host, int port)
		{
			// Resolve by IP first
			if (IPAddress.TryParse(host, out IPAddress ipAddress))
			{
				return new IPEndPoint(ipAddress, port);
			}

			// Resolve by hostname as a fallback.
			ipAddress = GetHostIPAddress(host);
			if (ipAddress != null)
			{
				return new IPEndPoint(ipAddress, port);
			}

			throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Failed to create IP endpoint for the host '{0}' and port '{1}'.",
				host, port));
		}

		/// <summary>
		/// Same rules as TryCreateIPEndPoint, with the DNS lookup done asynchronously. A literal
		/// address completes synchronously, which is why this returns a ValueTask.
		/// </summary>
		private static async ValueTask<IPEndPoint> TryCreateIPEndPointAsync(string host, int port)
		{
			// Resolve by IP first
			if (IPAddress.TryParse(host, out IPAddress ipAddress))
			{
				return new IPEndPoint(ipAddress, port);
			}

			// Resolve by hostname as a fallback.
			ipAddress = await GetHostIPAddressAsync(host);
			if (ipAddress != null)
			{
				return new IPEndPoint(ipAddress, port);
			}

			throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Failed to create IP endpoint for the host '{0}' and port '{1}'.",
				host, port));
		}

		private static IPAddress GetHostIPAddress(string host)
		{
			Check.NotNull(host, nameof(host));
			var addresses = Dns.GetHostAddresses(host);
			if (addresses == null || addresses.Length == 0)
			{
				Logger.Warn(CultureInfo.InvariantCulture, "{0}: Failed to resolve host name '{1}'", nameof(GetHostIPAddress), host);
				return null;
			}
			// When a name resolves to several addresses, one is picked at random, so repeated
			// pings to the same name may reach different machines and report different times.
			return addresses.GetRandomElement();
		}

		private static async Task<IPAddress> GetHostIPAddressAsync(string host)
		{
			Check.NotNull(host, nameof(host));
			var addresses = await Dns.GetHostAddressesAsync(host);
			if (addresses == null || addresses.Length == 0)
			{
				// Logs under the name of the synchronous method so both lookups share one log
				// message.
				Logger.Warn(CultureInfo.InvariantCulture, "{0}: Failed to resolve host name '{1}'", nameof(GetHostIPAddress), host);
				return null;
			}
			return addresses.GetRandomElement();
		}
	}
}
