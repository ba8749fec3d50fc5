using System.Buffers;
using System.Text;
using MQTTnet.Diagnostics.PacketTracing;
using MQTTnet.Formatter;
using MQTTnet.Packets;
using MQTTnet.Protocol;

// Plays the part of a connection's reader and writer: each packet is handed to the tracer together
// with the bytes that carried it.
var options = new MqttPacketTraceOptions { MaxPacketBytes = 16 };
var tracer = new MqttPacketTracer(
    options,
    record => Console.WriteLine(
        $"{record.Direction} client={record.ClientId} {record.PacketType} topic={record.Topic} " +
        $"qos={record.QualityOfServiceLevel} id={record.PacketIdentifier} retain={record.Retain} dup={record.Dup} " +
        $"length={record.Length} raw={Convert.ToHexString(record.RawBytes)} truncated={record.IsTruncated}"));

// CONNECT (MQTT 3.1.1, clean session, keep alive 60 s, client id "c1"): fixed header 0x10, then the
// body that follows the remaining-length byte. It is held until Commit names the client.
byte[] connectBody = [0x00, 0x04, (byte)'M', (byte)'Q', (byte)'T', (byte)'T', 0x04, 0x02, 0x00, 0x3C, 0x00, 0x02, (byte)'c', (byte)'1'];
tracer.TraceInbound(new MqttConnectPacket(), 0x10, connectBody, 2 + connectBody.Length);
tracer.Commit("c1");

// PUBLISH at QoS 1 to "a/b" with packet identifier 1 and payload "hi", read as one byte sequence.
byte[] publish = [0x32, 0x09, 0x00, 0x03, (byte)'a', (byte)'/', (byte)'b', 0x00, 0x01, (byte)'h', (byte)'i'];
tracer.TraceInbound(
    new MqttPublishPacket { Topic = "a/b", QualityOfServiceLevel = MqttQualityOfServiceLevel.AtLeastOnce, PacketIdentifier = 1 },
    new ReadOnlySequence<byte>(publish));

// PUBACK for packet identifier 1: all header, no payload.
tracer.TraceOutbound(new MqttPubAckPacket { PacketIdentifier = 1 }, new MqttPacketBuffer(new byte[] { 0x40, 0x02, 0x00, 0x01 }, ReadOnlySequence<byte>.Empty));

// PUBLISH at QoS 0 whose payload runs past MaxPacketBytes, so its record is cut to 16 bytes.
var payload = Encoding.UTF8.GetBytes("a payload longer than the limit");
byte[] header = [0x30, (byte)(5 + payload.Length), 0x00, 0x03, (byte)'a', (byte)'/', (byte)'b'];
tracer.TraceOutbound(new MqttPublishPacket { Topic = "a/b" }, new MqttPacketBuffer(header, new ReadOnlySequence<byte>(payload)));
