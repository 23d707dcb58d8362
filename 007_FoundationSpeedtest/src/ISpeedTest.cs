using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Foundation.Speedtest
{
    /// <summary>
    /// One kind of speed test: it lists the servers near this machine and runs a test against one
    /// of them, reporting partial results as it goes. Failures come as SpeedtestException.
    /// </summary>
    public interface ISpeedTest
    {
        SpeedtestCapabilities Capabilities { get; }

        /// <summary>The server to pass when the caller has not chosen one: the test picks its own.</summary>
        ISpeedtestServer DefaultServer { get; }

        Task<IReadOnlyCollection<ISpeedtestServer>> GetClosestServers();

        Task<ISpeedtestResult> RunSpeedTest(ISpeedtestServer server, IProgress<ISpeedtestResult> progress, CancellationToken cancellationToken);
    }

    /// <summary>What a test measures besides download and upload speed, and whether it lists servers.</summary>
    [Flags]
    public enum SpeedtestCapabilities
    {
        None = 0,
        Ping = 1,
        Jitter = 2,
        PacketLoss = 4,
        Servers = 8,
    }

    public interface ISpeedtestServer
    {
        string Name { get; }

        string Location { get; set; }

        string Country { get; }
    }

    /// <summary>
    /// A partial (progress) or final result. A phase not measured yet is null.
    /// </summary>
    public interface ISpeedtestResult
    {
        string SpeedTestServiceName { get; }

        string Id { get; }

        bool IsFinal { get; }

        ISpeedtestServer Server { get; }

        ISpeedTestPingResult Ping { get; }

        ISpeedTestSpeedResult Download { get; }

        ISpeedTestSpeedResult Upload { get; }

        string ExternalIp { get; }

        string InternetServiceProvider { get; }

        double PacketLoss { get; }
    }

    /// <summary>Latency and jitter in milliseconds.</summary>
    public interface ISpeedTestPingResult
    {
        double Jitter { get; }

        double Latency { get; }
    }

    /// <summary>Bandwidth in bytes per second and the bytes moved.</summary>
    public interface ISpeedTestSpeedResult
    {
        long Bandwidth { get; }

        long Bytes { get; }
    }
}
