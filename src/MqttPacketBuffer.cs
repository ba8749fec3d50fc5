using System.Buffers;

namespace MQTTnet.Formatter
{
    /// <summary>
    /// An encoded outbound packet: the header part, followed on the wire by the payload.
    /// </summary>
    public readonly struct MqttPacketBuffer
    {
        public MqttPacketBuffer(ArraySegment<byte> packet, ReadOnlySequence<byte> payload)
        {
            Packet = packet;
            Payload = payload;
            Length = packet.Count + (int)payload.Length;
        }

        public int Length { get; }

        public ArraySegment<byte> Packet { get; }

        public ReadOnlySequence<byte> Payload { get; }
    }
}
