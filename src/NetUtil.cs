/*
 * Builds UDP datagrams for a device protocol. Each datagram is a 10-byte header from FillHeader, a
 * two-byte opcode, a two-byte body length and the body. Both formatters skip the length field,
 * count body bytes as they write and fill the length in last. CheckHeader tests four bytes of a
 * buffer against a fixed marker, and GetMacAddressString turns a local interface's hardware
 * address into colon-separated hex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace BriroNia
{
    public class NetUtil 
    {

        public const String STATUS_ON = "1";
        public const String STATUS_OFF = "0";
        public const String BEACON_MAC_PREFIX = "00:20:FE";

        public static UdpClient UdpQuery = new UdpClient();
        public static byte[] BroadcastIP = new byte[4];

        public const ushort CMD_PORT = 0xbe31;

        #region UDP Packet Helper Methods

        /// <summary>
        /// Picks the first interface whose Id occurs anywhere in if_id and prints each address byte
        /// as two uppercase hex digits, e.g. 00:1A:2B:3C:4D:5E. If no interface matches, every slot
        /// stays null and String.Join yields ":::::".
        /// </summary>
        public static string GetMacAddressString(string if_id)
        {
            NetworkInterface[] ifaces = NetworkInterface.GetAllNetworkInterfaces();
            String[] mac_octets = new String[6];
            foreach (NetworkInterface iface in ifaces)
            {
                if (if_id.IndexOf(iface.Id) >= 0)
                {
                    byte[] bs = iface.GetPhysicalAddress().GetAddressBytes();
                    for(int i = 0; i < bs.Length; i++)
                    {
                        mac_octets[i] = String.Format("{0:X2}", bs[i]);
                    }
                    break;
                }
            }
            return String.Join(":", mac_octets);
        }
        /// <summary>
        /// Decodes four bytes from startIndex with the system default code page and compares them
        /// exactly. bs must hold at least startIndex + 4 bytes, or GetString throws.
        /// </summary>
        public static bool CheckHeader(byte[] bs, int startIndex)
        {
            String header_value = Encoding.Default.GetString(bs, startIndex, 4);
            if (header_value != "AV9z")
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Writes four fixed marker bytes, two 0xff bytes, two zero bytes and the sequence ID high
        /// byte first. It returns startIndex + 10, the index just past the header, so the caller
        /// can keep writing. Example: sequenceID 0x1234 ends the header with 0x12 0x34.
        /// </summary>
        public static int FillHeader(ref byte[] bs, int startIndex, ushort sequenceID)
        {
            int i = startIndex;
            bs[i++] = 0x41;
            bs[i++] = 0x56;
            bs[i++] = 0x39;
            bs[i++] = 0x7a;
            bs[i++] = 0xff;
            bs[i++] = 0xff;
            bs[i++] = 0;
            bs[i++] = 0;
            bs[i++] = (byte)(sequenceID / 256);
            bs[i++] = (byte)(sequenceID % 256);

            return i;
        }
        /// <summary>
        /// Layout: header (10 bytes), opcode 0x00 0x02, body length (2), a wait flag (1 when
        /// waitForResponse), the source port high byte first (2), then the command bytes, for 17
        /// bytes plus the command. Example: "ls" gives a 19-byte buffer with body length 5, stored
        /// as 0x00 0x05 at offsets 12 and 13. The sequence ID is always 0xffff.
        /// </summary>
        public static byte[] FormatConsoleCommandMessage(ushort sourcePort,
                                                            String command,
                                                            bool waitForResponse = false)
        {
            byte[] bsCmd = Encoding.Default.GetBytes(command);
            byte[] buffer = new byte[17 + bsCmd.Length];
            // 시작 인덱스
            int bufferIndex = FillHeader(ref buffer, 0, 0xffff);
            
            buffer[bufferIndex++] = 0; // opcode = 0x2
            buffer[bufferIndex++] = 2; // send console command


            // Records where the two length bytes go; they are skipped now and written once the
            // body is complete.
            int lengthIndex = bufferIndex;
            int bodyLength = 0;

            bufferIndex += 2;

            if (waitForResponse)
            {
                buffer[bufferIndex++] = 1;
            }
            else
            {
                buffer[bufferIndex++] = 0;
            }
            bodyLength++;

            buffer[bufferIndex++] = (byte)(sourcePort / 256);
            buffer[bufferIndex++] = (byte)(sourcePort % 256);
            bodyLength += 2;

            Array.Copy(bsCmd, 0, buffer, bufferIndex, bsCmd.Length);
            bodyLength += bsCmd.Length;

            buffer[lengthIndex] = (byte)(bodyLength / 256);
            buffer[lengthIndex + 1] = (byte)(bodyLength % 256);

            return buffer;
        }
        /// <summary>
        /// Body: 'T', '*', 'U', the source port (2), a one-byte count of excluded addresses, then
        /// four bytes per address. The buffer is sized for every list entry, but only entries that
        /// parse are written and counted, so skipped ones leave zero bytes at the end. Example: two
        /// entries, one unparsable, give a 28-byte buffer, count 1 and body length 10. A null list
        /// gives 20 bytes with count 0.
        /// </summary>
        public static byte[] FormatDiscoveryMessage(ushort sourcePort, List<String> excludedIPs)
        {
            int excludedIpCount = 0;
            if (excludedIPs != null)
            {
                excludedIpCount = excludedIPs.Count;
            }

            byte[] buffer = new byte[20 + excludedIpCount * 4];
            // 시작 인덱스
            int bufferIndex = FillHeader(ref buffer, 0, 0xffff);

            buffer[bufferIndex++] = 0; // opcode = 0x1
            buffer[bufferIndex++] = 1; // broadcast

            int lengthIndex = bufferIndex;
            int bodyLength = 0;

            bufferIndex += 2;

            buffer[bufferIndex++] = (byte)'T';
            bodyLength++;
            buffer[bufferIndex++] = (byte)'*';
            bodyLength++;
            buffer[bufferIndex++] = (byte)'U';
            bodyLength++;

            buffer[bufferIndex++] = (byte)(sourcePort / 256);
            buffer[bufferIndex++] = (byte)(sourcePort % 256);
            bodyLength += 2;

            int exCountIndex = bufferIndex;
            bufferIndex++; bodyLength++;

            if (excludedIpCount > 0)
            {
                // Reset so the count byte reflects only the addresses actually written, not the
                // list size.
                excludedIpCount = 0;
                foreach (String ip in excludedIPs)
                {
                    IPAddress ipAddr;
                    if (IPAddress.TryParse(ip, out ipAddr))
                    {
                        Array.Copy(ipAddr.GetAddressBytes(), 0, buffer, bufferIndex, 4);
                        
                        bufferIndex += 4;
                        bodyLength += 4;

                        excludedIpCount++;
                    }
                }
            }
            buffer[exCountIndex] = (byte)excludedIpCount;
            buffer[lengthIndex] = (byte)(bodyLength / 256);
            buffer[lengthIndex + 1] = (byte)(bodyLength % 256);

            return buffer;
        }
        #endregion

    }
}
