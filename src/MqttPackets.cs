/*
 * Packet model types holding just the fields a trace record describes: MqttPublishPacket adds
 * topic, QoS and the retain and dup flags, and every type under MqttPacketWithIdentifier carries a
 * packet identifier. The rest are empty classes whose type alone names the control packet, which
 * the tests expect as a record's PacketType, such as SUBACK for MqttSubAckPacket.
 */
using MQTTnet.Protocol;

namespace MQTTnet.Packets
{
    public abstract class MqttPacket
    {
    }

    public abstract class MqttPacketWithIdentifier : MqttPacket
    {
        /// <summary>
        /// Two bytes on the wire, so 0 to 65535; packets outside this hierarchy, such as PINGREQ,
        /// get a record identifier of 0.
        /// </summary>
        public ushort PacketIdentifier { get; set; }
    }

    public sealed class MqttPublishPacket : MqttPacketWithIdentifier
    {
        public bool Dup { get; set; }

        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }

        public bool Retain { get; set; }

        public string Topic { get; set; }
    }

    public sealed class MqttConnectPacket : MqttPacket
    {
    }

    public sealed class MqttConnAckPacket : MqttPacket
    {
    }

    public sealed class MqttPubAckPacket : MqttPacketWithIdentifier
    {
    }

    public sealed class MqttPubRecPacket : MqttPacketWithIdentifier
    {
    }

    public sealed class MqttPubRelPacket : MqttPacketWithIdentifier
    {
    }

    public sealed class MqttPubCompPacket : MqttPacketWithIdentifier
    {
    }

    public sealed class MqttSubscribePacket : MqttPacketWithIdentifier
    {
    }

    public sealed class MqttSubAckPacket : MqttPacketWithIdentifier
    {
    }

    public sealed class MqttUnsubscribePacket : MqttPacketWithIdentifier
    {
    }

    public sealed class MqttUnsubAckPacket : MqttPacketWithIdentifier
    {
    }

    public sealed class MqttPingReqPacket : MqttPacket
    {
    }

    public sealed class MqttPingRespPacket : MqttPacket
    {
    }

    public sealed class MqttDisconnectPacket : MqttPacket
    {
    }

    public sealed class MqttAuthPacket : MqttPacket
    {
    }
}
