using System;
using System.Globalization;
using Foundation.Annotations;

namespace Foundation.Speedtest.Bing
{
    /// <summary>
    /// Builds the results of one Bing CLI run from its output values: PING in milliseconds,
    /// DOWNLOAD and UPLOAD in megabits per second (decimal point, invariant culture), turned into
    /// bytes per second. Reset starts a new partial result, Complete a final one; both keep the
    /// server, the IP address and the run's id.
    /// </summary>
    internal sealed class ResultBuilder
    {
        private readonly ISpeedtestServer _server;
        private readonly string _id = Guid.NewGuid().ToString("N");
        private string _ipAddress;
        private BingResult _result;

        public ResultBuilder(ISpeedtestServer server)
        {
            _server = Check.NotNull(server, nameof(server));
            _result = NewResult(isFinal: false);
        }

        public ISpeedtestResult Result => _result;

        public ResultBuilder WithIPAddress(string value)
        {
            _ipAddress = _result.ExternalIp = value;
            return this;
        }

        public ResultBuilder Reset()
        {
            _result = NewResult(isFinal: false);
            return this;
        }

        public ResultBuilder Complete()
        {
            _result = NewResult(isFinal: true);
            return this;
        }

        public ResultBuilder WithPing(string value)
        {
            _result.Ping = new BingPing(Parse(value, "PING"));
            return this;
        }

        public ResultBuilder WithDownload(string value)
        {
            _result.Download = new BingSpeed(ToBytesPerSecond(Parse(value, "DOWNLOAD")));
            return this;
        }

        public ResultBuilder WithUpload(string value)
        {
            _result.Upload = new BingSpeed(ToBytesPerSecond(Parse(value, "UPLOAD")));
            return this;
        }

        private BingResult NewResult(bool isFinal) => new BingResult
        {
            Id = _id,
            IsFinal = isFinal,
            Server = _server,
            ExternalIp = _ipAddress,
        };

        private static double Parse(string value, string state)
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || number < 0 || double.IsInfinity(number))
            {
                throw new SpeedtestException($"Unexpected {state} value: {value}");
            }

            return number;
        }

        private static long ToBytesPerSecond(double megabitsPerSecond) => (long)(megabitsPerSecond * 1000000 / 8);

        private sealed class BingResult : ISpeedtestResult
        {
            public string SpeedTestServiceName => "bing";

            public string Id { get; set; }

            public bool IsFinal { get; set; }

            public ISpeedtestServer Server { get; set; }

            public ISpeedTestPingResult Ping { get; set; }

            public ISpeedTestSpeedResult Download { get; set; }

            public ISpeedTestSpeedResult Upload { get; set; }

            public string ExternalIp { get; set; }

            public string InternetServiceProvider => null;

            public double PacketLoss => 0;
        }

        private sealed class BingPing : ISpeedTestPingResult
        {
            public BingPing(double latency)
            {
                Latency = latency;
            }

            public double Jitter => 0;

            public double Latency { get; }
        }

        private sealed class BingSpeed : ISpeedTestSpeedResult
        {
            public BingSpeed(long bandwidth)
            {
                Bandwidth = bandwidth;
            }

            public long Bandwidth { get; }

            // The CLI prints speeds only, no byte counts.
            public long Bytes => 0;
        }
    }
}
