/*
 * Collects the fragments of one WebSocket text message in a memory stream until the last fragment
 * arrives, then parses them as JSON into MeasurementData.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Foundation.Speedtest.Mlab.Api
{
    internal sealed class MeasurementMessageDeserializer : IDisposable
    {
        private readonly JsonSerializer _serializer;

        private MemoryStream? _memoryStream;

        public MeasurementMessageDeserializer()
        {
            _serializer = new JsonSerializer();
        }

        /// <summary>
        /// Returns null while notComplete is true. The caller's buffer is reused for later
        /// receives, so each fragment is copied into the stream before it returns.
        /// </summary>
        public MeasurementData? Deserialize(ArraySegment<byte> buffer, bool notComplete)
        {
            (_memoryStream ??= new MemoryStream()).Write(buffer.Array!, buffer.Offset, buffer.Count);

            if (notComplete)
            {
                return null;
            }

            try
            {
                _memoryStream.Seek(0, SeekOrigin.Begin);

                using var streamReader = new StreamReader(_memoryStream, Encoding.ASCII);
                using var jsonTextReader = new JsonTextReader(streamReader);

                return _serializer.Deserialize<MeasurementData>(jsonTextReader);
            }
            catch (JsonException exception)
            {
                throw new SpeedtestException(exception.Message, exception);
            }
            finally
            {
                // Runs on success and on error alike, so the next message starts with an empty
                // stream.
                _memoryStream.Dispose();
                _memoryStream = null;
            }
        }

        public void Dispose()
        {
            _memoryStream?.Dispose();
        }
    }
}
