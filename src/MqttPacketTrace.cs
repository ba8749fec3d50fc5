/*
 * Turns MQTT packets seen in either direction into trace records and passes them to a
 * caller-supplied sink, optionally with a copy of their raw bytes cut to a size limit. Until
 * Commit runs, records are kept in a pending list under a lock. Commit may replace the options,
 * sets the client id and the committed flag, then replays the pending records under the current
 * byte rules. After that, Publish calls the sink directly. Capture ends when Abandon is called, or
 * when a trace call finds that the configured duration has passed.
 */
using System.Buffers;
using MQTTnet.Diagnostics.PacketInspection;
using MQTTnet.Formatter;
using MQTTnet.Internal;
using MQTTnet.Packets;
using MQTTnet.Protocol;

namespace MQTTnet.Diagnostics.PacketTracing
{
    public sealed class MqttPacketTraceOptions
    {
        /// <summary>
        /// When false, live records carry null RawBytes and IsTruncated false, though Length still
        /// gives the full packet size.
        /// </summary>
        public bool IncludeRawBytes { get; set; } = true;

        /// <summary>
        /// Caps how many raw bytes are kept per record; for example, a 300-byte packet with the
        /// default 256 keeps 256 bytes and is flagged truncated.
        /// </summary>
        public int MaxPacketBytes { get; set; } = 256;

        /// <summary>
        /// Null means no expiry; the clock starts when the options are applied, so passing new
        /// options to Commit restarts it.
        /// </summary>
        public TimeSpan? Duration { get; set; } = TimeSpan.FromMinutes(5);
    }

    public sealed class MqttPacketTracer
    {
        /// <summary>
        /// Called for every emitted record, possibly from several threads at once after Commit.
        /// </summary>
        readonly Action<MqttPacketTraceRecord> _sink;

        /// <summary>
        /// Guards the pending list and the hand-over from buffering to committed delivery.
        /// </summary>
        readonly object _syncRoot = new object();

        /// <summary>
        /// Null until Commit; records buffered earlier get the id only when they are replayed.
        /// </summary>
        string _clientId;
        DateTime? _expiresAtUtc;
        /// <summary>
        /// Volatile because Publish and IsCapturing read these flags without taking the lock.
        /// </summary>
        volatile bool _isCommitted;
        volatile bool _isStopped;

        /// <summary>
        /// Replaced by Commit when it is given options; the trace methods read it without the lock.
        /// </summary>
        MqttPacketTraceOptions _options;

        // Records produced before Commit supplies the client id and enables the sink are
        // buffered here so that none is lost.
        List<MqttPacketTraceRecord> _pendingRecords = [];

        /// <summary>
        /// Applying the options here starts the duration clock at construction time.
        /// </summary>
        public MqttPacketTracer(MqttPacketTraceOptions options, Action<MqttPacketTraceRecord> sink)
        {
            _sink = sink ?? throw new ArgumentNullException(nameof(sink));

            ApplyOptions(options ?? throw new ArgumentNullException(nameof(options)));
        }

        /// <summary>
        /// Turns true from Abandon, or when a trace call notices expiry; it does not flip by itself
        /// at the deadline.
        /// </summary>
        public bool IsStopped => _isStopped;

        /// <summary>
        /// Dropping the pending list means a later Commit has nothing to replay.
        /// </summary>
        public void Abandon()
        {
            lock (_syncRoot)
            {
                _isStopped = true;
                _pendingRecords = null;
            }
        }

        // Enables the sink and attaches the client id once the connection is identified. Buffered
        // records are flushed in order, subject to the same raw-byte and truncation rules as live
        // records.
        public void Commit(string clientId, MqttPacketTraceOptions options = null)
        {
            List<MqttPacketTraceRecord> pending;

            lock (_syncRoot)
            {
                if (options != null)
                {
                    ApplyOptions(options);
                }

                _clientId = clientId;

                // Nulling the list under the lock makes later Publish calls skip buffering and
                // retry on the committed path.
                pending = _pendingRecords;
                _pendingRecords = null;

                _isCommitted = true;
            }

            // Null when Abandon already ran or Commit was called before.
            if (pending is null)
            {
                return;
            }

            // Replay happens outside the lock, so live records from other threads may reach the
            // sink interleaved with replayed ones.
            foreach (var record in pending)
            {
                byte[] rawBytes = null;
                var truncated = false;

                // Replayed records were captured under the options in force at the time; new
                // options can drop their bytes or cut them shorter, but cannot restore bytes
                // already cut.
                if (_options.IncludeRawBytes)
                {
                    rawBytes = Truncate(record.RawBytes, out truncated);
                }

                _sink(
                    new MqttPacketTraceRecord
                    {
                        Timestamp = record.Timestamp,
                        ClientId = clientId,
                        Direction = record.Direction,
                        PacketType = record.PacketType,
                        Topic = record.Topic,
                        QualityOfServiceLevel = record.QualityOfServiceLevel,
                        PacketIdentifier = record.PacketIdentifier,
                        Retain = record.Retain,
                        Dup = record.Dup,
                        Length = record.Length,
                        RawBytes = rawBytes,
                        IsTruncated = record.IsTruncated || truncated
                    });
            }
        }

        /// <summary>
        /// Used when the packet is held as its fixed-header byte plus body; totalLength is the full
        /// wire size and becomes the record's Length and the base for the cap.
        /// </summary>
        public void TraceInbound(MqttPacket packet, byte fixedHeader, ArraySegment<byte> body, int totalLength)
        {
            if (!IsCapturing())
            {
                return;
            }

            byte[] rawBytes = null;
            var truncated = false;

            if (_options.IncludeRawBytes)
            {
                rawBytes = CaptureFromParts(fixedHeader, body, totalLength, out truncated);
            }

            Publish(packet, MqttPacketFlowDirection.Inbound, totalLength, rawBytes, truncated);
        }

        public void TraceInbound(MqttPacket packet, in ReadOnlySequence<byte> rawPacket)
        {
            if (!IsCapturing())
            {
                return;
            }

            // The sequence length is narrowed to int for the record and the byte cap.
            var length = (int)rawPacket.Length;
            byte[] rawBytes = null;
            var truncated = false;

            if (_options.IncludeRawBytes)
            {
                var capturedLength = Math.Min(length, _options.MaxPacketBytes);
                truncated = capturedLength < length;

                rawBytes = new byte[capturedLength];
                rawPacket.Slice(0, capturedLength).CopyTo(rawBytes);
            }

            Publish(packet, MqttPacketFlowDirection.Inbound, length, rawBytes, truncated);
        }

        /// <summary>
        /// The buffer holds the packet in two parts, so the capture copies from Packet first and
        /// fills the rest from Payload. For example, a buffer reporting 405 bytes with a 5-byte
        /// Packet segment and a 256 cap takes 5 bytes plus 251 payload bytes and is flagged
        /// truncated.
        /// </summary>
        public void TraceOutbound(MqttPacket packet, in MqttPacketBuffer buffer)
        {
            if (!IsCapturing())
            {
                return;
            }

            var length = buffer.Length;
            byte[] rawBytes = null;
            var truncated = false;

            if (_options.IncludeRawBytes)
            {
                var capturedLength = Math.Min(length, _options.MaxPacketBytes);
                truncated = capturedLength < length;

                rawBytes = new byte[capturedLength];

                var packetSegment = buffer.Packet;
                var headerLength = Math.Min(packetSegment.Count, capturedLength);
                packetSegment.AsSpan(0, headerLength).CopyTo(rawBytes);

                if (headerLength < capturedLength)
                {
                    buffer.Payload.Slice(0, capturedLength - headerLength).CopyTo(rawBytes.AsSpan(headerLength));
                }
            }

            Publish(packet, MqttPacketFlowDirection.Outbound, length, rawBytes, truncated);
        }

        /// <summary>
        /// Rebuilds the wire form from its parts: the header byte, the remaining length as 7-bit
        /// groups with the high bit marking continuation, then the body, all clipped to the cap. A
        /// 321-byte body encodes as 193 then 2, because 321 = 2 × 128 + 65 and 65 | 128 = 193.
        /// </summary>
        byte[] CaptureFromParts(byte fixedHeader, ArraySegment<byte> body, int totalLength, out bool isTruncated)
        {
            var capturedLength = Math.Min(totalLength, _options.MaxPacketBytes);
            isTruncated = capturedLength < totalLength;

            var rawBytes = new byte[capturedLength];

            var written = 0;
            WriteCapturedByte(rawBytes, ref written, fixedHeader);

            // Remaining length: the reassembled value is not stored, so the remaining-length field
            // is re-encoded from the body length. For well-formed packets this is byte-identical to
            // the original encoding.
            var remaining = body.Count;
            do
            {
                var encoded = (byte)(remaining % 128);
                remaining /= 128;

                if (remaining > 0)
                {
                    encoded |= 128;
                }

                WriteCapturedByte(rawBytes, ref written, encoded);
            } while (remaining > 0);

            // written keeps counting past the array end, so this check stops the copy when the
            // header alone filled the cap.
            if (written < rawBytes.Length && body.Count > 0)
            {
                var bodyBytesToCopy = Math.Min(body.Count, rawBytes.Length - written);
                body.AsSpan(0, bodyBytesToCopy).CopyTo(rawBytes.AsSpan(written));
            }

            return rawBytes;
        }

        void ApplyOptions(MqttPacketTraceOptions options)
        {
            _options = options;
            _expiresAtUtc = options.Duration is { } duration ? DateTime.UtcNow + duration : null;
        }

        /// <summary>
        /// Returns the same array when it fits; otherwise the range slice makes a new, shorter
        /// array.
        /// </summary>
        byte[] Truncate(byte[] rawBytes, out bool wasTruncated)
        {
            if (rawBytes is null || rawBytes.Length <= _options.MaxPacketBytes)
            {
                wasTruncated = false;
                return rawBytes;
            }

            wasTruncated = true;
            return rawBytes[.._options.MaxPacketBytes];
        }

        /// <summary>
        /// Expiry is checked lazily here and sets the stop flag permanently.
        /// </summary>
        bool IsCapturing()
        {
            if (_isStopped)
            {
                return false;
            }

            if (_expiresAtUtc is { } expiresAtUtc && DateTime.UtcNow > expiresAtUtc)
            {
                _isStopped = true;
                return false;
            }

            return true;
        }

        void Publish(MqttPacket packet, MqttPacketFlowDirection direction, int length, byte[] rawBytes, bool isTruncated)
        {
            // Non-publish packets leave topic and QoS null and the flags false.
            Describe(packet, out var topic, out var qosLevel, out var packetIdentifier, out var retain, out var dup);

            // Read before the client id, so that a record sent as committed carries the id Commit set.
            var isCommitted = _isCommitted;

            var record = new MqttPacketTraceRecord
            {
                Timestamp = DateTime.UtcNow,
                ClientId = _clientId,
                Direction = direction,
                PacketType = packet?.GetRfcName(),
                Topic = topic,
                QualityOfServiceLevel = qosLevel,
                PacketIdentifier = packetIdentifier,
                Retain = retain,
                Dup = dup,
                Length = length,
                RawBytes = rawBytes,
                IsTruncated = isTruncated
            };

            // Once committed, records go straight to the sink without taking the lock, so the sink
            // may be called concurrently from several threads; none is sent once the trace is stopped.
            if (isCommitted)
            {
                if (!_isStopped)
                {
                    _sink(record);
                }

                return;
            }

            // Before Commit, records are buffered; the lock ensures that Commit has either taken
            // the record or has already nulled the list.
            lock (_syncRoot)
            {
                if (_pendingRecords != null)
                {
                    _pendingRecords.Add(record);
                    return;
                }
            }

            // The buffer was released while the packet was being processed, after the client id was
            // read: unless the trace has been stopped, Commit has set the committed flag under the
            // lock, so publishing again takes the committed path with the client id.
            if (!_isStopped)
            {
                // The retry builds a new record, so its timestamp is taken again.
                Publish(packet, direction, length, rawBytes, isTruncated);
            }
        }

        /// <summary>
        /// Only publish packets supply topic, QoS, retain and dup; other packets with an identifier
        /// supply just the identifier, and the rest keep the defaults.
        /// </summary>
        static void Describe(MqttPacket packet, out string topic, out MqttQualityOfServiceLevel? qualityOfServiceLevel, out ushort packetIdentifier, out bool retain, out bool dup)
        {
            topic = null;
            qualityOfServiceLevel = null;
            packetIdentifier = 0;
            retain = false;
            dup = false;

            if (packet is MqttPublishPacket publishPacket)
            {
                topic = publishPacket.Topic;
                qualityOfServiceLevel = publishPacket.QualityOfServiceLevel;
                packetIdentifier = publishPacket.PacketIdentifier;
                retain = publishPacket.Retain;
                dup = publishPacket.Dup;
            }
            else if (packet is MqttPacketWithIdentifier identifierPacket)
            {
                packetIdentifier = identifierPacket.PacketIdentifier;
            }
        }

        /// <summary>
        /// Counts every byte, even ones that do not fit, so the caller knows how far the encoded
        /// header really reached.
        /// </summary>
        static void WriteCapturedByte(byte[] target, ref int written, byte value)
        {
            if (written < target.Length)
            {
                target[written] = value;
            }

            written++;
        }
    }

    /// <summary>
    /// Init-only snapshot of one traced packet; RawBytes may be null or shorter than Length.
    /// </summary>
    public sealed class MqttPacketTraceRecord
    {
        public string ClientId { get; init; }

        public bool Dup { get; init; }

        /// <summary>
        /// Also set when a replayed record was cut under the options in force when it was captured.
        /// </summary>
        public bool IsTruncated { get; init; }

        public int Length { get; init; }

        /// <summary>
        /// Zero when the packet carries no identifier.
        /// </summary>
        public ushort PacketIdentifier { get; init; }

        /// <summary>
        /// Null when the traced packet was null.
        /// </summary>
        public string PacketType { get; init; }

        public MqttQualityOfServiceLevel? QualityOfServiceLevel { get; init; }

        public byte[] RawBytes { get; init; }

        public bool Retain { get; init; }

        public MqttPacketFlowDirection Direction { get; init; }

        public DateTime Timestamp { get; init; }

        public string Topic { get; init; }
    }
}
