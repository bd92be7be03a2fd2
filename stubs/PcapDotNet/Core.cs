// Replaces PcapDotNet for this library: live devices and capture, with only the members the
// library calls. Capture and injection go through SharpPcap over the system's libpcap.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace PcapDotNet.Core
{
    [Flags]
    public enum PacketDeviceOpenAttributes
    {
        None = 0,
        Promiscuous = 1
    }

    public enum PacketCommunicatorReceiveResult
    {
        Ok,
        Timeout
    }

    /// <summary>An interface address; prints with its family in front, as "Internet 127.0.0.1".</summary>
    public class SocketAddress
    {
        readonly System.Net.IPAddress _address;

        internal SocketAddress(System.Net.IPAddress address)
        {
            _address = address;
        }

        public override string ToString()
        {
            string family = _address.AddressFamily == AddressFamily.InterNetworkV6 ? "Internet6" : "Internet";
            return family + " " + _address;
        }
    }

    public class DeviceAddress
    {
        internal DeviceAddress(SocketAddress address)
        {
            Address = address;
        }

        public SocketAddress Address { get; private set; }
    }

    public abstract class PacketDevice
    {
        public abstract PacketCommunicator Open(int snapshotLength, PacketDeviceOpenAttributes attributes, int readTimeout);
    }

    public sealed class LivePacketDevice : PacketDevice
    {
        internal readonly PcapInterface Interface;

        LivePacketDevice(PcapInterface pcapInterface)
        {
            Interface = pcapInterface;
        }

        public static ReadOnlyCollection<LivePacketDevice> AllLocalMachine
        {
            get { return PcapInterface.GetAllPcapInterfaces().Select(i => new LivePacketDevice(i)).ToList().AsReadOnly(); }
        }

        public string Name
        {
            get { return Interface.Name; }
        }

        public ReadOnlyCollection<DeviceAddress> Addresses
        {
            get
            {
                return Interface.Addresses
                    .Where(a => a.Addr != null && a.Addr.type == Sockaddr.AddressTypes.AF_INET_AF_INET6)
                    .Select(a => new DeviceAddress(new SocketAddress(a.Addr.ipAddress)))
                    .ToList().AsReadOnly();
            }
        }

        /// <summary>Each call opens a handle of its own on the interface.</summary>
        public override PacketCommunicator Open(int snapshotLength, PacketDeviceOpenAttributes attributes, int readTimeout)
        {
            var device = new LibPcapLiveDevice(Interface);
            DeviceModes mode = DeviceModes.MaxResponsiveness;
            if ((attributes & PacketDeviceOpenAttributes.Promiscuous) != 0)
            {
                mode |= DeviceModes.Promiscuous;
            }
            device.Open(new DeviceConfiguration { Mode = mode, ReadTimeout = readTimeout, Snaplen = snapshotLength });
            return new PacketCommunicator(device);
        }
    }

    public sealed class BerkeleyPacketFilter : IDisposable
    {
        internal readonly string Expression;

        internal BerkeleyPacketFilter(string expression)
        {
            Expression = expression;
        }

        /// <summary>
        /// This stub has nothing to free, because the filter is only its text and libpcap compiles
        /// it when SetFilter assigns it. PcapDotNet's filter holds a compiled program, which its
        /// Dispose releases.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class PacketCommunicator
    {
        readonly LibPcapLiveDevice _device;

        internal PacketCommunicator(LibPcapLiveDevice device)
        {
            _device = device;
        }

        public BerkeleyPacketFilter CreateFilter(string filterValue)
        {
            string error;
            if (!PcapDevice.CheckFilter(filterValue, out error))
            {
                throw new ArgumentException(error, "filterValue");
            }
            return new BerkeleyPacketFilter(filterValue);
        }

        public void SetFilter(BerkeleyPacketFilter filter)
        {
            _device.Filter = filter.Expression;
        }

        public void SendPacket(Packet packet)
        {
            _device.SendPacket(packet.Buffer);
        }

        /// <summary>Ok with the next captured frame, or Timeout with null after the read timeout.</summary>
        public PacketCommunicatorReceiveResult ReceivePacket(out Packet packet)
        {
            PacketCapture capture;
            // Every status other than PacketRead, a read error included, comes back here as
            // Timeout with a null packet. PcapDotNet has more results than Ok and Timeout and
            // raises an exception on a read error.
            if (_device.GetNextPacket(out capture) == GetPacketStatus.PacketRead)
            {
                packet = new Packet(capture.GetPacket().Data);
                return PacketCommunicatorReceiveResult.Ok;
            }
            packet = null;
            return PacketCommunicatorReceiveResult.Timeout;
        }
    }
}

namespace PcapDotNet.Core.Extensions
{
    public static class LivePacketDeviceExtensions
    {
        /// <summary>The interface's hardware address, all zeros where it has none (as lo).</summary>
        public static MacAddress GetMacAddress(this LivePacketDevice device)
        {
            var mac = device.Interface.MacAddress;
            return new MacAddress(mac == null ? new byte[0] : mac.GetAddressBytes());
        }
    }
}
