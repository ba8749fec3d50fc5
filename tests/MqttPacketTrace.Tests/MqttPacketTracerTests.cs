/*
 * Checks MqttPacketTracer by gathering each delivered record in _records and asserting on it. The
 * tests cover the three capture paths, how records describe their packet, holding records until
 * Commit, Abandon, Duration, and cuts at MaxPacketBytes. CreateTracer commits at once unless
 * clientId is null, which the held-record tests rely on. The Publish bytes serve as wire data even
 * where the traced packet object is another type.
 */
using System.Buffers;
using MQTTnet.Diagnostics.PacketInspection;
using MQTTnet.Diagnostics.PacketTracing;
using MQTTnet.Formatter;
using MQTTnet.Packets;
using MQTTnet.Protocol;

namespace MqttPacketTrace.Tests
{
    public sealed class MqttPacketTracerTests
    {
        // PUBLISH at QoS 1 to "t" with packet identifier 5 and payload "x". PublishBuffer hands in
        // the first six bytes as the header part and the last two as the payload, so that a cut can
        // fall inside either.
        static readonly byte[] Publish = [0x32, 0x06, 0x00, 0x01, 0x74, 0x00, 0x05, 0x78];

        readonly List<MqttPacketTraceRecord> _records = [];

        MqttPacketTracer CreateTracer(MqttPacketTraceOptions options = null, string clientId = "client")
        {
            // _records.Add is the delivery callback, so records land in the order the tracer hands
            // them out.
            var tracer = new MqttPacketTracer(options ?? new MqttPacketTraceOptions(), _records.Add);

            if (clientId != null)
            {
                tracer.Commit(clientId);
            }

            return tracer;
        }

        /// <summary>
        /// The cut falls after the 0x00 high byte of packet identifier 5, so the identifier
        /// straddles header and payload.
        /// </summary>
        static MqttPacketBuffer PublishBuffer() => new(new ArraySegment<byte>(Publish, 0, 6), new ReadOnlySequence<byte>(Publish, 6, 2));

        /// <summary>
        /// Builds a two-segment sequence, e.g. split 3 on Publish gives segments of 3 and 5 bytes,
        /// so capture must walk past the first segment.
        /// </summary>
        static ReadOnlySequence<byte> TwoSegments(byte[] bytes, int split)
        {
            var first = new Segment(bytes[..split]);
            var second = first.Append(bytes[split..]);
            // Ending at the second segment's length makes the sequence span every byte of both.
            return new ReadOnlySequence<byte>(first, 0, second, second.Memory.Length);
        }

        static (string, string, MqttQualityOfServiceLevel?, ushort, bool, bool) Describe(MqttPacketTraceRecord record) =>
            (record.PacketType, record.Topic, record.QualityOfServiceLevel, record.PacketIdentifier, record.Retain, record.Dup);

        [Fact]
        public void TraceInbound_FixedHeaderAndBody_RecordsHeaderRemainingLengthAndBody()
        {
            // The 9s around the two-byte body check that only the segment's offset and count are
            // read; the expected 0x02 is rebuilt from that count, while Length 4 comes from the
            // passed total.
            CreateTracer().TraceInbound(new MqttPubAckPacket(), 0x40, new ArraySegment<byte>([9, 0x00, 0x07, 9], 1, 2), 4);

            var record = Assert.Single(_records);
            Assert.Equal([0x40, 0x02, 0x00, 0x07], record.RawBytes);
            Assert.Equal(4, record.Length);
            Assert.Equal(MqttPacketFlowDirection.Inbound, record.Direction);
            Assert.False(record.IsTruncated);
        }

        [Fact]
        public void TraceInbound_MultiSegmentSequence_RecordsAllBytes()
        {
            CreateTracer().TraceInbound(new MqttPublishPacket(), TwoSegments(Publish, 3));

            var record = Assert.Single(_records);
            Assert.Equal(Publish, record.RawBytes);
            Assert.Equal(8, record.Length);
            Assert.Equal(MqttPacketFlowDirection.Inbound, record.Direction);
        }

        [Fact]
        public void TraceOutbound_Buffer_RecordsHeaderThenPayload()
        {
            CreateTracer().TraceOutbound(new MqttPublishPacket(), PublishBuffer());

            var record = Assert.Single(_records);
            Assert.Equal(Publish, record.RawBytes);
            Assert.Equal(8, record.Length);
            Assert.Equal(MqttPacketFlowDirection.Outbound, record.Direction);
        }

        [Fact]
        public void Record_DescribesItsPacket()
        {
            var tracer = CreateTracer();
            var bytes = new ReadOnlySequence<byte>(Publish);

            // All three records get the same bytes, so the descriptive fields can only come from
            // the packet objects.
            tracer.TraceInbound(
                new MqttPublishPacket
                {
                    Topic = "t", QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce, PacketIdentifier = 5, Retain = true, Dup = true
                },
                bytes);
            tracer.TraceInbound(new MqttSubAckPacket { PacketIdentifier = 7 }, bytes);
            tracer.TraceInbound(new MqttPingReqPacket(), bytes);

            Assert.Equal(("PUBLISH", "t", MqttQualityOfServiceLevel.ExactlyOnce, (ushort)5, true, true), Describe(_records[0]));
            // SUBACK keeps its packet identifier but has no topic or QoS; PINGREQ has no
            // identifier, so it reads 0.
            Assert.Equal(("SUBACK", null, null, (ushort)7, false, false), Describe(_records[1]));
            Assert.Equal(("PINGREQ", null, null, (ushort)0, false, false), Describe(_records[2]));
        }

        [Fact]
        public void Commit_FlushesHeldRecordsInOrderWithClientId_ThenDeliversDirectly()
        {
            var tracer = CreateTracer(clientId: null);
            tracer.TraceInbound(new MqttConnectPacket(), new ReadOnlySequence<byte>(Publish));
            tracer.TraceOutbound(new MqttConnAckPacket(), PublishBuffer());
            Assert.Empty(_records);

            tracer.Commit("c1");
            tracer.TraceInbound(new MqttPingReqPacket(), new ReadOnlySequence<byte>(Publish));

            // Held records come out in trace order and before anything traced after Commit, all
            // stamped with the committed client id.
            Assert.Equal(["CONNECT", "CONNACK", "PINGREQ"], _records.Select(r => r.PacketType));
            Assert.All(_records, r => Assert.Equal("c1", r.ClientId));
        }

        [Fact]
        public void Abandon_DropsHeldAndLaterRecords()
        {
            var tracer = CreateTracer(clientId: null);
            tracer.TraceInbound(new MqttConnectPacket(), new ReadOnlySequence<byte>(Publish));

            // Abandon drops the held CONNECT record, and the later trace and Commit must not bring
            // capture back.
            tracer.Abandon();
            tracer.TraceInbound(new MqttPingReqPacket(), new ReadOnlySequence<byte>(Publish));
            tracer.Commit("c1");

            // Abandon after Commit, while a trace is already past the capturing check.
            var committed = CreateTracer();
            committed.TraceInbound(new MqttPingReqPacket(), new ReadOnlySequence<byte>(new AbandoningMemory(committed).Memory));

            Assert.Empty(_records);
            Assert.True(tracer.IsStopped);
        }

        [Fact]
        public void Duration_StopsCaptureOnceRunOut_NullNeverStops_AndCommitDoesNotRestart()
        {
            // A null Duration keeps capturing: the record arrives and the tracer stays running.
            var endless = CreateTracer(new MqttPacketTraceOptions { Duration = null });
            endless.TraceInbound(new MqttPingReqPacket(), new ReadOnlySequence<byte>(Publish));
            Assert.Single(_records);
            Assert.False(endless.IsStopped);

            _records.Clear();
            // A negative Duration has already run out, so the first trace stops the tracer and
            // delivers nothing, as the empty-list check below confirms.
            var expired = CreateTracer(new MqttPacketTraceOptions { Duration = TimeSpan.FromSeconds(-1) });
            expired.TraceInbound(new MqttPingReqPacket(), new ReadOnlySequence<byte>(Publish));
            Assert.True(expired.IsStopped);

            // New options at Commit with an hour-long Duration don't restart a stopped tracer.
            expired.Commit("client", new MqttPacketTraceOptions { Duration = TimeSpan.FromHours(1) });
            expired.TraceInbound(new MqttPingReqPacket(), new ReadOnlySequence<byte>(Publish));
            Assert.Empty(_records);
            Assert.True(expired.IsStopped);
        }

        [Fact]
        public void EachCapturePath_CutsRawBytesToMaxPacketBytes()
        {
            var tracer = CreateTracer(new MqttPacketTraceOptions { MaxPacketBytes = 3 });
            // MaxPacketBytes 3 cuts each path at a different spot: after the rebuilt header and
            // first body byte here, across the segment boundary at 2, and inside the six-byte
            // header part.
            tracer.TraceInbound(new MqttPubAckPacket(), 0x40, new ArraySegment<byte>([0x00, 0x07]), 4);
            tracer.TraceInbound(new MqttPublishPacket(), TwoSegments(Publish, 2));
            tracer.TraceOutbound(new MqttPublishPacket(), PublishBuffer());

            Assert.Equal([0x40, 0x02, 0x00], _records[0].RawBytes);
            Assert.Equal(Publish[..3], _records[1].RawBytes);
            Assert.Equal(Publish[..3], _records[2].RawBytes);
            Assert.All(_records, r => Assert.True(r.IsTruncated));

            _records.Clear();
            var payloadCut = CreateTracer(new MqttPacketTraceOptions { MaxPacketBytes = 7 });
            // With 7 the cut passes the header part and keeps one payload byte, 0x05, so
            // truncation reaches into the payload too.
            payloadCut.TraceOutbound(new MqttPublishPacket(), PublishBuffer());

            Assert.Equal(Publish[..7], _records[0].RawBytes);
            Assert.True(_records[0].IsTruncated);
        }

        [Fact]
        public void TraceInbound_FixedHeaderAndBody_ReencodesLongRemainingLength()
        {
            // 321 = 2 × 128 + 65, so the remaining length takes two bytes, 0xC1 (65 | 0x80) and
            // 0x02, and the total is 1 + 2 + 321 = 324.
            var body = Enumerable.Range(0, 321).Select(i => (byte)i).ToArray();

            CreateTracer(new MqttPacketTraceOptions { MaxPacketBytes = 400 }).TraceInbound(new MqttPublishPacket(), 0x30, body, 324);
            // A limit of 2 cuts between the two remaining-length bytes, leaving only 0x30 and
            // 0xC1.
            CreateTracer(new MqttPacketTraceOptions { MaxPacketBytes = 2 }).TraceInbound(new MqttPublishPacket(), 0x30, body, 324);

            Assert.Equal([0x30, 0xC1, 0x02, .. body], _records[0].RawBytes);
            Assert.False(_records[0].IsTruncated);
            Assert.Equal([0x30, 0xC1], _records[1].RawBytes);
            Assert.True(_records[1].IsTruncated);
        }

        [Fact]
        public void IncludeRawBytesOff_RecordsNoBytesAndNoCut()
        {
            // With IncludeRawBytes off no bytes are kept, so even a one-byte limit marks nothing
            // truncated, while Length still reports the full packet size.
            var tracer = CreateTracer(new MqttPacketTraceOptions { IncludeRawBytes = false, MaxPacketBytes = 1 });
            tracer.TraceInbound(new MqttPubAckPacket(), 0x40, new ArraySegment<byte>([0x00, 0x07]), 4);
            tracer.TraceInbound(new MqttPublishPacket(), new ReadOnlySequence<byte>(Publish));
            tracer.TraceOutbound(new MqttPublishPacket(), PublishBuffer());

            Assert.Equal(3, _records.Count);
            Assert.All(_records, r => Assert.Null(r.RawBytes));
            Assert.All(_records, r => Assert.False(r.IsTruncated));
            Assert.Equal([4, 8, 8], _records.Select(r => r.Length));
        }

        [Fact]
        public void Commit_OptionsApplyToHeldRecords_AndSecondCommitDeliversNothing()
        {
            var cut = CreateTracer(clientId: null);
            cut.TraceInbound(new MqttPublishPacket(), new ReadOnlySequence<byte>(Publish));
            // Options passed to Commit apply to records already held, so this one is cut to 2
            // bytes though it was traced under defaults.
            cut.Commit("c1", new MqttPacketTraceOptions { MaxPacketBytes = 2 });

            var record = Assert.Single(_records);
            Assert.Equal(Publish[..2], record.RawBytes);
            Assert.True(record.IsTruncated);

            cut.Commit("c2");
            Assert.Single(_records);

            _records.Clear();
            var off = CreateTracer(clientId: null);
            off.TraceInbound(new MqttPublishPacket(), new ReadOnlySequence<byte>(Publish));
            // Turning IncludeRawBytes off at Commit strips bytes from a held record captured with
            // defaults.
            off.Commit("c1", new MqttPacketTraceOptions { IncludeRawBytes = false });

            Assert.Null(Assert.Single(_records).RawBytes);
        }

        // Abandons the tracer when the traced bytes are read, that is, after the capturing check.
        sealed class AbandoningMemory(MqttPacketTracer tracer) : MemoryManager<byte>
        {
            public override Memory<byte> Memory => CreateMemory(Publish.Length);

            public override Span<byte> GetSpan()
            {
                tracer.Abandon();
                return Publish;
            }

            /// <summary>
            /// Only the span read is expected; any attempt to pin would throw and fail the test.
            /// </summary>
            public override MemoryHandle Pin(int elementIndex = 0) => throw new NotSupportedException();

            public override void Unpin()
            {
            }

            protected override void Dispose(bool disposing)
            {
            }
        }

        sealed class Segment : ReadOnlySequenceSegment<byte>
        {
            public Segment(byte[] bytes) => Memory = bytes;

            public Segment Append(byte[] bytes)
            {
                // RunningIndex must be the previous segment's start plus its length, since
                // ReadOnlySequence uses it to compute positions and length across segments.
                var next = new Segment(bytes) { RunningIndex = RunningIndex + Memory.Length };
                Next = next;
                return next;
            }
        }
    }
}
