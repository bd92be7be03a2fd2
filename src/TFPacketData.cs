using System;

using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;

namespace BriroNia
{
    public enum NET_PROTOCOL_CMDTYPE
    {
        CMDTYPE_TF630_TX = 0x0001,
        CMDTYPE_TF600_RX = 0x0002,
        CMDTYPE_TF6x0_OPERATION = 0x0003,
    }

    public enum NET_PROTOCOL_OPCODE
    {
        OPCODE_ECHOTEST = 0x0001,
        OPCODE_REQ_CONNECTEDTABLE = 0x0002,
        OPCODE_UPDATE_DATA = 0x0003,
        OPCODE_TF6x0_DISCOVER_ANNOUNCE = 0x0004,
    }

    /// <summary>
    /// One TF6x0 message with the addresses of the frame that carries it; TFUnformatter fills the
    /// header fields and msg from payload.
    /// </summary>
    public struct TFPacketData
    {
        public MacAddress source_mac;
        public MacAddress dest_mac;
        public IpV4Address source_ip;
        public IpV4Address dest_ip;
        public ushort source_port;
        public ushort dest_port;
        public Datagram payload;

        public string signature;
        public string product_id;
        public int seq_id;
        public NET_PROTOCOL_CMDTYPE command_type;
        public NET_PROTOCOL_OPCODE op_code;
        public byte[] msg;
    }
}
