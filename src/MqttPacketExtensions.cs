/*
 * Maps a packet object to its control packet name from the MQTT specification by a switch on its
 * runtime type, returning null when no listed type matches.
 */
using MQTTnet.Packets;

namespace MQTTnet.Internal
{
    public static class MqttPacketExtensions
    {
        /// <summary>
        /// The control packet's name as the MQTT specification writes it; null for a packet type it
        /// does not name.
        /// </summary>
        public static string GetRfcName(this MqttPacket packet)
        {
            // Arms are tried top to bottom, so a subclass of a listed packet takes the first
            // matching name; a null packet matches no type pattern and falls to the discard arm,
            // returning null.
            return packet switch
            {
                MqttConnectPacket => "CONNECT",
                MqttConnAckPacket => "CONNACK",
                MqttPublishPacket => "PUBLISH",
                MqttPubAckPacket => "PUBACK",
                MqttPubRecPacket => "PUBREC",
                MqttPubRelPacket => "PUBREL",
                MqttPubCompPacket => "PUBCOMP",
                MqttSubscribePacket => "SUBSCRIBE",
                MqttSubAckPacket => "SUBACK",
                MqttUnsubscribePacket => "UNSUBSCRIBE",
                MqttUnsubAckPacket => "UNSUBACK",
                MqttPingReqPacket => "PINGREQ",
                MqttPingRespPacket => "PINGRESP",
                MqttDisconnectPacket => "DISCONNECT",
                MqttAuthPacket => "AUTH",
                _ => null
            };
        }
    }
}
