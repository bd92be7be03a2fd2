/*
 * Parses raw device payloads into TFPacketData, AVInfo and AVExtraSetting by reading fixed byte
 * offsets. CheckTFHeader validates the protocol header that UnformatData relies on. UnformatData
 * then splits off the header fields and the message body. The other methods decode device records
 * and settings from byte arrays, and all multi-byte numbers are big-endian.
 */
using System;
using System.Linq;
using System.Text;

namespace BriroNia
{
    public class TFUnformatter
    {
        public static bool CheckTFHeader(byte[] buf)
        {
            int cur = 0;
            // The length check keeps offsets 4 and 5 in range whatever HEADER's length; that pair
            // must be 99 followed by 1, or 96 followed by 2, or the buffer is rejected.
            if (buf == null || buf.Length < Math.Max(ProtocolHandler.CNETICF.HEADER.Length, 6))
            {
                return false;
            }
            for(int i=0; i<ProtocolHandler.CNETICF.HEADER.Length;i++){
                if (buf[i] != ProtocolHandler.CNETICF.HEADER[i]){
                    return false;
                }
            }
            cur += 4;

            if(buf[cur]!=99 || buf[cur+1]!=0x01)	// TX? RX?
		    {
			    if(buf[cur]!=96 || buf[cur+1]!=0x02 )
			    {
				    return false;
			    }
		    }

            return true;
        }

        public static bool UnformatData(ref TFPacketData data)
        {

            byte[] buf = data.payload.ToArray();

            if (!CheckTFHeader(buf))
            {
                return false;
            }
            // 16 bytes is the fixed header read below: offsets 0-5 are checked above and 6-7
            // skipped, then four big-endian 16-bit fields follow, ending with the body length.
            if (buf.Length < 16)
            {
                return false;
            }
            data.signature = "TF6z";

            //cmdversion, previously 2byte.
            int i = 4;
            data.product_id = string.Format("{0:X2}{1:X2}", buf[i], buf[i+1]);
            i += 4;
            
            data.seq_id = buf[i] * 0x100 + buf[i + 1];
		    i+=2;
            data.command_type = (NET_PROTOCOL_CMDTYPE)( buf[i]*0x100 + buf[i+1] );
		    i+=2;
		    data.op_code =(NET_PROTOCOL_OPCODE)( buf[i]*0x100 + buf[i+1] );
		    i+=2;
		    int len=buf[i]*0x100+buf[i+1];
		    i+=2;

            //start here
            if (len > buf.Length - i)
            {
                return false;
            }
            data.msg = new byte[len];
            Array.Copy(buf, i, data.msg, 0, len);

            return true;
        }

        /// <summary>
        /// Fixed layout with no length check, needing at least 32 bytes: version in bytes 0-1,
        /// master receiver IP in 8-11, a 12-byte name at 14-25 decoded with any padding kept, and
        /// the MAC in 26-31.
        /// </summary>
        public static AVInfo UnformatTx_KMU(byte[] buf)
        {
            AVInfo av = new AVInfo(0);
            av.type_id = ProtocolHandler.CNETICF.ID_TX;
            av.ticks = DateTime.Now.Ticks;
            av.status = "1";

            int cur = 0;
            av.version = string.Format("{0:X2}{1:X2}", buf[cur],buf[cur+1]);
            cur += 2;

            av.master_receiver_ip = string.Format("{0:d}.{1:d}.{2:d}.{3:d}", buf[cur+6], buf[cur+7], buf[cur+8], buf[cur+9]);
            cur += 11;
            cur += 1;
            av.name = Encoding.Default.GetString(buf, cur, 12);
            cur += 12;

            av.mac = string.Format("{0:X02}:{1:X02}:{2:X02}:{3:X02}:{4:X02}:{5:X02}", buf[cur], buf[cur + 1], buf[cur + 2], buf[cur + 3], buf[cur + 4], buf[cur + 5]);
            av.sort = av.mac;

            return av;
        }

        /// <summary>
        /// Needs at least 33 bytes: byte 0 is skipped, then MAC in 1-6, IP in 7-10, a 16-byte name
        /// slot, master receiver IP in 27-30 and version in 31-32.
        /// </summary>
        public static AVInfo UnformatTx(byte[] buf)
        {
            AVInfo av = new AVInfo(0);
            av.type_id = ProtocolHandler.CNETICF.ID_TX;
            av.ticks = DateTime.Now.Ticks;
            av.status = "1";

            int cur = 0;
            av.mac = string.Format("{0:X02}:{1:X02}:{2:X02}:{3:X02}:{4:X02}:{5:X02}", buf[cur + 1], buf[cur + 2], buf[cur + 3], buf[cur + 4], buf[cur + 5], buf[cur + 6]);
            av.sort = av.mac;
            av.ip = string.Format("{0:d}.{1:d}.{2:d}.{3:d}", buf[cur + 7], buf[cur + 8], buf[cur + 9], buf[cur + 10]);
            cur += 11;
            // Byte 11 gives the name length: a value of 5 decodes bytes 12-16, and the slot
            // advances 16 bytes regardless.
            av.name = Encoding.Default.GetString(buf, cur + 1, buf[cur]);
            cur += 16;
            av.master_receiver_ip = string.Format("{0:d}.{1:d}.{2:d}.{3:d}", buf[cur], buf[cur + 1], buf[cur + 2], buf[cur + 3]);
            cur += 4;
            av.version = string.Format("{0:X2}{1:X2}", buf[cur], buf[cur + 1]);
            cur += 2;

            return av;
        }

        /// <summary>
        /// Shares the MAC, IP and name slot layout with UnformatTx, then reads a receiver-specific
        /// tail; the whole layout needs at least 94 bytes.
        /// </summary>
        public static AVInfo UnformatRx(byte[] buf)
        {
            AVInfo av = new AVInfo(0);
            av.type_id = ProtocolHandler.CNETICF.ID_RX;
            av.ticks = DateTime.Now.Ticks;
            av.status = "1";

            int cur = 0;
            av.mac = string.Format("{0:X02}:{1:X02}:{2:X02}:{3:X02}:{4:X02}:{5:X02}", buf[cur + 1], buf[cur + 2], buf[cur + 3], buf[cur + 4], buf[cur + 5], buf[cur + 6]);
            av.ip = string.Format("{0:d}.{1:d}.{2:d}.{3:d}", buf[cur + 7], buf[cur + 8], buf[cur + 9], buf[cur + 10]);
            cur += 11;

            av.name = Encoding.Default.GetString(buf, cur + 1, buf[cur]);
            cur += 16;

            av.rx_sort = av.name + av.ip;

            av.master_receiver = (buf[cur] == 0x02) ? 1 : 0;
            cur += 1;

            // A zero first octet of the linked transmitter IP (byte 34) means no link, and both tx
            // fields then get zero values instead of bytes 28-37.
            if (buf[cur + 6] != 0)
            {
                av.tx_mac = string.Format("{0:X02}:{1:X02}:{2:X02}:{3:X02}:{4:X02}:{5:X02}", buf[cur], buf[cur + 1], buf[cur + 2], buf[cur + 3], buf[cur + 4], buf[cur + 5]);
                av.tx_ip = string.Format("{0:d}.{1:d}.{2:d}.{3:d}", buf[cur + 6], buf[cur + 7], buf[cur + 8], buf[cur + 9]);
            }
            else
            {
                av.tx_ip = "0.0.0.0";
                av.tx_mac = "00:00:00:00:00:00";
            }
            cur += 50;
            av.lcd_onoff = buf[cur];
            cur += 1;
            // Big-endian port written as decimal text: 0x1F, 0x90 gives "8080".
            av.audio_port = string.Format("{0:d}", buf[cur] * 0x100 + buf[cur + 1]);
            cur += 2;

            cur += 2;

            av.conn_method = buf[cur];
            cur += 1;

            // Copies into arrays that AVInfo's constructor must already have allocated with room
            // for 4 bytes.
            Array.Copy(buf, cur, av.default_target_tx_ip_1, 0, 4);
            cur += 4;

            Array.Copy(buf, cur, av.default_target_tx_ip_2, 0, 4);
            cur += 4;

            av.version = string.Format("{0:X2}{1:X2}", buf[cur], buf[cur + 1]);
            cur += 2;

            cur += 1;

            return av;
        }

		public static void ExtractExtraSetting(int type_id, byte[] buf, ref AVExtraSetting setting)
		{
			// Settings begin only after a 00 00 FF marker; otherwise setting is returned
			// unchanged.
			if(buf[0]!=0 || buf[1]!=0 || buf[2]!=0xFF)
			{
				return;	
			}

            int i = 3;

            // Offsets are relative to i = 3, so gateway is read from bytes 15-18 and netmask from
            // 19-22 for every type.
            int cur = i + 12;
            setting.gateway = string.Format("{0:d}.{1:d}.{2:d}.{3:d}", buf[cur], buf[cur + 1], buf[cur + 2], buf[cur + 3]);
            cur += 4;
            setting.netmask = string.Format("{0:d}.{1:d}.{2:d}.{3:d}", buf[cur], buf[cur + 1], buf[cur + 2], buf[cur + 3]);

            // TX and RX devices keep different fields at different offsets; other type ids get
            // only gateway and netmask.
            if (type_id == ProtocolHandler.CNETICF.ID_TX)
			{
                cur = i + 248;
				// baud rate
				if(buf[cur] > 6){
					setting.baudrate = 2;
				}
				else {
					setting.baudrate = buf[cur];
				}

				//illegal baudrate prevention.
                cur = i + 31;
				setting.is_unicast = buf[cur];

                cur = i + 211;
				setting.bandwidth = buf[cur];

                cur = i + 236;
				setting.allowed_idle_mins=buf[cur];
			}
			else if(type_id == ProtocolHandler.CNETICF.ID_RX)
			{
                cur = i + 46;
                setting.refresh_mode = buf[cur];

                cur = i + 42;
				setting.hotkey = buf[cur];

                cur = i + 219;
				setting.ir_in = buf[cur];

                cur = i + 223;
				setting.mic_in = buf[cur];
			}
		}	//~setsetting
        
    }
}
