/*
 * Tells whether a traced packet was read in or written out.
 */
namespace MQTTnet.Diagnostics.PacketInspection
{
    public enum MqttPacketFlowDirection
    {
        Inbound,
        Outbound
    }
}
