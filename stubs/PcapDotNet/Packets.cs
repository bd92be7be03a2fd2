// Replaces PcapDotNet for this library: its packet types, with only the members the library
// calls. Frames are built and parsed by PacketDotNet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using PcapDotNet.Base;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Transport;

namespace PcapDotNet.Base
{
    /// <summary>A 48-bit unsigned value, as a MAC address holds.</summary>
    public struct UInt48
    {
        readonly ulong _value;

        UInt48(ulong value)
        {
            _value = value & 0xFFFFFFFFFFFFUL;
        }

        public static explicit operator UInt48(ulong value)
        {
            return new UInt48(value);
        }

        public static implicit operator ulong(UInt48 value)
        {
            return value._value;
        }
    }
}

namespace PcapDotNet.Packets
{
    /// <summary>A run of bytes; enumerable so that LINQ can copy it out.</summary>
    public class Datagram : IEnumerable<byte>
    {
        readonly byte[] _buffer;
        readonly int _offset;
        readonly int _length;

        public Datagram(byte[] buffer) : this(buffer, 0, buffer.Length)
        {
        }

        public Datagram(byte[] buffer, int offset, int length)
        {
            _buffer = buffer;
            _offset = offset;
            _length = length;
        }

        public IEnumerator<byte> GetEnumerator()
        {
            for (int i = 0; i < _length; i++)
            {
                yield return _buffer[_offset + i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>One whole frame, as captured or as built.</summary>
    public class Packet
    {
        internal readonly byte[] Buffer;
        EthernetDatagram _ethernet;

        internal Packet(byte[] data)
        {
            Buffer = data;
        }

        public EthernetDatagram Ethernet
        {
            get
            {
                if (_ethernet == null)
                {
                    _ethernet = new EthernetDatagram(
                        PacketDotNet.Packet.ParsePacket(PacketDotNet.LinkLayers.Ethernet, Buffer) as PacketDotNet.EthernetPacket);
                }
                return _ethernet;
            }
        }
    }

    public abstract class Layer
    {
    }

    public class PayloadLayer : Layer
    {
        public Datagram Data { get; set; }
    }

    /// <summary>Stacks Ethernet, IPv4, UDP and payload layers into one frame.</summary>
    public class PacketBuilder
    {
        readonly Layer[] _layers;

        public PacketBuilder(params Layer[] layers)
        {
            _layers = layers;
        }

        /// <summary>Builds an Ethernet / IPv4 / UDP frame around the payload layer's data.</summary>
        public Packet Build(DateTime timestamp)
        {
            // Only the first Ethernet, IPv4 and UDP layers are used, whatever their order, and
            // First throws when one of them is missing, so unlike PcapDotNet no other layer kinds
            // can be built. The timestamp argument is ignored, and the packet built carries no
            // time.
            EthernetLayer eth = _layers.OfType<EthernetLayer>().First();
            IpV4Layer ip = _layers.OfType<IpV4Layer>().First();
            UdpLayer udp = _layers.OfType<UdpLayer>().First();
            PayloadLayer payload = _layers.OfType<PayloadLayer>().FirstOrDefault();

            PacketDotNet.EthernetType etherType = eth.EtherType == EthernetType.None ? PacketDotNet.EthernetType.IPv4 : (PacketDotNet.EthernetType)eth.EtherType;
            var ethPacket = new PacketDotNet.EthernetPacket(eth.Source.ToPhysicalAddress(), eth.Destination.ToPhysicalAddress(), etherType);
            var ipPacket = new PacketDotNet.IPv4Packet(ip.Source.ToIPAddress(), ip.CurrentDestination.ToIPAddress());
            ipPacket.TimeToLive = ip.Ttl;
            ipPacket.TypeOfService = ip.TypeOfService;
            ipPacket.Id = ip.Identification;
            // The layer's Fragmentation and Options are never read: fragment fields are always
            // zero and no IPv4 options are written, where PcapDotNet writes what the layer holds.
            ipPacket.FragmentFlags = 0;
            ipPacket.FragmentOffset = 0;
            ipPacket.Protocol = ip.Protocol.HasValue ? (PacketDotNet.ProtocolType)ip.Protocol.Value : PacketDotNet.ProtocolType.Udp;
            var udpPacket = new PacketDotNet.UdpPacket(udp.SourcePort, udp.DestinationPort);
            ethPacket.PayloadPacket = ipPacket;
            ipPacket.PayloadPacket = udpPacket;
            udpPacket.PayloadData = payload == null ? new byte[0] : payload.Data.ToArray();
            udpPacket.UpdateCalculatedValues();
            ipPacket.UpdateCalculatedValues();

            if (udp.Checksum.HasValue)
            {
                udpPacket.Checksum = udp.Checksum.Value;
            }
            else if (udp.CalculateChecksumValue)
            {
                udpPacket.UpdateUdpChecksum();
            }
            if (ip.HeaderChecksum.HasValue)
            {
                ipPacket.Checksum = ip.HeaderChecksum.Value;
            }
            else
            {
                ipPacket.UpdateIPChecksum();
            }
            return new Packet(ethPacket.Bytes);
        }
    }
}

namespace PcapDotNet.Packets.Ethernet
{
    public enum EthernetType : ushort
    {
        /// <summary>Taken from the next layer.</summary>
        None = 0
    }

    public struct MacAddress
    {
        readonly ulong _value;

        public MacAddress(UInt48 value)
        {
            _value = value;
        }

        public MacAddress(string address)
        {
            _value = 0;
            foreach (string part in address.Split(':'))
            {
                _value = (_value << 8) | Convert.ToByte(part, 16);
            }
        }

        internal MacAddress(byte[] bytes)
        {
            _value = 0;
            foreach (byte b in bytes)
            {
                _value = (_value << 8) | b;
            }
        }

        public UInt48 ToValue()
        {
            return (UInt48)_value;
        }

        internal PhysicalAddress ToPhysicalAddress()
        {
            byte[] bytes = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                bytes[i] = (byte)(_value >> (8 * (5 - i)));
            }
            return new PhysicalAddress(bytes);
        }

        public override string ToString()
        {
            return BitConverter.ToString(ToPhysicalAddress().GetAddressBytes()).Replace('-', ':');
        }
    }

    public class EthernetLayer : Layer
    {
        public MacAddress Source { get; set; }
        public MacAddress Destination { get; set; }
        public EthernetType EtherType { get; set; }
    }

    /// <summary>The Ethernet view of a captured frame.</summary>
    public class EthernetDatagram
    {
        readonly PacketDotNet.EthernetPacket _packet;

        internal EthernetDatagram(PacketDotNet.EthernetPacket packet)
        {
            _packet = packet;
        }

        public MacAddress Source
        {
            get { return new MacAddress(_packet.SourceHardwareAddress.GetAddressBytes()); }
        }

        public MacAddress Destination
        {
            get { return new MacAddress(_packet.DestinationHardwareAddress.GetAddressBytes()); }
        }

        public IpV4Datagram IpV4
        {
            get { return new IpV4Datagram(_packet == null ? null : _packet.PayloadPacket as PacketDotNet.IPv4Packet); }
        }
    }
}

namespace PcapDotNet.Packets.Ip
{
    public enum IpV4Protocol : byte
    {
        Udp = 17
    }
}

namespace PcapDotNet.Packets.IpV4
{
    using PcapDotNet.Packets.Ip;

    public struct IpV4Address
    {
        readonly uint _value;

        public IpV4Address(uint value)
        {
            _value = value;
        }

        public IpV4Address(string value)
        {
            byte[] bytes = IPAddress.Parse(value).GetAddressBytes();
            _value = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }

        public uint ToValue()
        {
            return _value;
        }

        internal IPAddress ToIPAddress()
        {
            return new IPAddress(new byte[] { (byte)(_value >> 24), (byte)(_value >> 16), (byte)(_value >> 8), (byte)_value });
        }

        public override string ToString()
        {
            return ToIPAddress().ToString();
        }
    }

    public struct IpV4Fragmentation
    {
        public static readonly IpV4Fragmentation None = new IpV4Fragmentation();
    }

    public class IpV4Options
    {
        public static readonly IpV4Options None = new IpV4Options();
    }

    public class IpV4Layer : Layer
    {
        public IpV4Address Source { get; set; }
        public IpV4Address CurrentDestination { get; set; }
        public IpV4Fragmentation Fragmentation { get; set; }
        /// <summary>Null: computed.</summary>
        public ushort? HeaderChecksum { get; set; }
        public ushort Identification { get; set; }
        public IpV4Options Options { get; set; }
        /// <summary>Null: taken from the next layer.</summary>
        public IpV4Protocol? Protocol { get; set; }
        public byte Ttl { get; set; }
        public byte TypeOfService { get; set; }
    }

    /// <summary>The IPv4 view of a captured frame; its addresses read 0.0.0.0 when the frame is not IPv4.</summary>
    public class IpV4Datagram
    {
        readonly PacketDotNet.IPv4Packet _packet;

        internal IpV4Datagram(PacketDotNet.IPv4Packet packet)
        {
            _packet = packet;
        }

        public IpV4Address Source
        {
            get { return ToAddress(_packet == null ? null : _packet.SourceAddress); }
        }

        public IpV4Address Destination
        {
            get { return ToAddress(_packet == null ? null : _packet.DestinationAddress); }
        }

        /// <summary>Null when the datagram is not UDP.</summary>
        public UdpDatagram Udp
        {
            get
            {
                var udp = _packet == null ? null : _packet.PayloadPacket as PacketDotNet.UdpPacket;
                return udp == null ? null : new UdpDatagram(udp);
            }
        }

        static IpV4Address ToAddress(IPAddress address)
        {
            return address == null ? new IpV4Address(0u) : new IpV4Address(address.ToString());
        }
    }
}

namespace PcapDotNet.Packets.Transport
{
    public class UdpLayer : Layer
    {
        public ushort SourcePort { get; set; }
        public ushort DestinationPort { get; set; }
        /// <summary>Null: computed when CalculateChecksumValue is set, else left 0.</summary>
        public ushort? Checksum { get; set; }
        public bool CalculateChecksumValue { get; set; }
    }

    public class UdpDatagram
    {
        readonly PacketDotNet.UdpPacket _packet;

        internal UdpDatagram(PacketDotNet.UdpPacket packet)
        {
            _packet = packet;
        }

        public ushort SourcePort
        {
            get { return _packet.SourcePort; }
        }

        public ushort DestinationPort
        {
            get { return _packet.DestinationPort; }
        }

        /// <summary>The bytes after the 8-byte header, up to the length the header gives.</summary>
        public Datagram Payload
        {
            get
            {
                byte[] bytes = _packet.Bytes;
                int end = Math.Min(bytes.Length, Math.Max(8, (int)_packet.Length));
                return new Datagram(bytes, 8, end - 8);
            }
        }
    }
}
