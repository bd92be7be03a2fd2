using System;
using System.Text;
using System.Threading;

using BriroNia;

namespace ProtocolHandler
{
    /// <summary>
    /// Formats the TF6x0 messages sent to the units: the 4-byte signature, the product id of the
    /// type, the command version, a sequence id, the command type, the opcode and the message
    /// length, all big-endian, then the message (as TFUnformatter.UnformatData reads them).
    /// </summary>
    public class CNETICF
    {
        public const int ID_TX = 1;
        public const int ID_RX = 2;

        public static readonly byte[] HEADER = Encoding.ASCII.GetBytes("TF6z");

        const int CMD_VERSION = 1;
        static int seq_id = 0;

        public static int FormatEchoData(ref byte[] buf, int type_id)
        {
            return FormatData(ref buf, type_id, NET_PROTOCOL_CMDTYPE.CMDTYPE_TF630_TX, NET_PROTOCOL_OPCODE.OPCODE_ECHOTEST, 0, null);
        }

        public static int FormatReqConnectedTableData(ref byte[] buf, int type_id)
        {
            return FormatData(ref buf, type_id, NET_PROTOCOL_CMDTYPE.CMDTYPE_TF600_RX, NET_PROTOCOL_OPCODE.OPCODE_REQ_CONNECTEDTABLE, 0, null);
        }

        /// <summary>
        /// The unit tells the update by its length: 49 reads settings, 47 writes them, 15 is a
        /// new name, 4 a new address and 255 zero bytes a reboot.
        /// </summary>
        public static int FormatUpdateData(ref byte[] buf, int type_id, int len, byte[] data)
        {
            NET_PROTOCOL_CMDTYPE command_type = NET_PROTOCOL_CMDTYPE.CMDTYPE_TF630_TX;
            if (type_id == ID_RX)
            {
                command_type = NET_PROTOCOL_CMDTYPE.CMDTYPE_TF600_RX;
            }
            return FormatData(ref buf, type_id, command_type, NET_PROTOCOL_OPCODE.OPCODE_UPDATE_DATA, len, data);
        }

        /// <summary>
        /// Writes one whole message with the first len bytes of data and returns its length.
        /// </summary>
        public static int FormatData(ref byte[] buf, int type_id, NET_PROTOCOL_CMDTYPE command_type, NET_PROTOCOL_OPCODE op_code, int len, byte[] data)
        {
            int i = 0;
            Array.Copy(HEADER, 0, buf, i, HEADER.Length);
            i += HEADER.Length;

            // product id: 0x6301 transmitter, 0x6002 receiver
            buf[i++] = (byte)(type_id == ID_RX ? 0x60 : 0x63);
            buf[i++] = (byte)(type_id == ID_RX ? 0x02 : 0x01);
            i = PutShort(buf, i, CMD_VERSION);
            i = PutShort(buf, i, Interlocked.Increment(ref seq_id));
            i = PutShort(buf, i, (int)command_type);
            i = PutShort(buf, i, (int)op_code);
            i = PutShort(buf, i, len);
            if (len > 0)
            {
                Array.Copy(data, 0, buf, i, len);
            }
            return i + len;
        }

        static int PutShort(byte[] buf, int i, int v)
        {
            buf[i] = (byte)((v >> 8) & 0xff);
            buf[i + 1] = (byte)(v & 0xff);
            return i + 2;
        }
    }
}
