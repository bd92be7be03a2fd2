/*
 * Receives image snapshots from transmitters as fragmented UDP on port 7777 and keeps only the
 * newest ones, while passing queued NetInfo items to APManager.SendSnapshot. Init opens the
 * capture and creates the queues, and it must run before Start. Start launches two tasks: one
 * forwards items pushed with PushTx, and one reassembles incoming fragments per source IP into
 * SnapShot objects. FetchNextSnapShot drains the results, and Stop asks both tasks to finish
 * through the shared ExecutionFlag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Threading;

using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Ip;
using PcapDotNet.Packets.Transport;

using System.Threading.Tasks;

namespace BriroNia {
    public class FramesPerSecond {
        public FramesPerSecond() {
            Second = 1;
            Count = 1;
        }
        public int Second { get; set; }

        public int Count { get; set; }


    }
    public class SnapShot {
        public SnapShot() { }
        public string ID { get; set; }

        public byte[] DataBytes { get; set; }

        public Image Image {
            get {
                return Image.FromStream(new MemoryStream(DataBytes));
            }
        }
    }

    public class SnapShotQueue : Queue<SnapShot> {
        internal static object lockObject = new object();
        public new void Enqueue(SnapShot snapshot) {
            bool lockTaken = false;
            try {
                // The lock is static and shared with FetchNextSnapShot; failing to get it within 2
                // s throws TimeoutException to the caller.
                Monitor.TryEnter(lockObject, new TimeSpan(0, 0, 2), ref lockTaken);
                if (!lockTaken) {
                    throw new TimeoutException();
                }

                // Caps the queue at two: older snapshots are discarded so that, after this
                // Enqueue, at most two remain, the oldest first.
                while (this.Count >= 2) {
                    this.Dequeue();
                }

                base.Enqueue(snapshot);
            }
            finally {
                if (lockTaken)
                    Monitor.Exit(lockObject);
            }
        }
    }

    public class BMPInfo {
        public int frameNo;
        public int sequenceNo;
        public List<byte> tempBuff;
    }

    public class SnapShotManager {
        public static FramesPerSecond FPS;
        /// <summary>
        /// 0 before Start, 1 while running, and set to 2 by Stop; each of the two tasks adds 1 when
        /// it exits, so 4 means both have finished.
        /// </summary>
        private static int ExecutionFlag = 0;
        private static SnapShotQueue qSnapShot;
        static Queue<NetInfo> qTxNetInfo;

        public static void Init(string localIP) {
            InitPacketCapture(localIP);
            qTxNetInfo = new Queue<NetInfo>();
            qSnapShot = new SnapShotQueue();
            if (FPS == null) FPS = new FramesPerSecond();
        }

        public static void InitPacketCapture(string localIP) {
            PCapManager.PCapDevice = PCapManager.GetIFDevByIP(localIP);

            PCapManager.InitLocalNetInfo(localIP, PCapManager.PCapDevice);

            PCapManager.OpenIf(PCapManager.PCapDevice, "udp and port 7777 and dst " + localIP);

        }

        public static void PushTx(NetInfo txNetInfo) {
            lock (qTxNetInfo) {
                qTxNetInfo.Enqueue(txNetInfo);
            }
        }

        public static void Stop() {
            ExecutionFlag = 2;
            int exitWait = 0;
            // Waits up to about 1.1 s (11 sleeps of 100 ms) for both tasks to exit, then returns
            // even if they have not.
            while (ExecutionFlag < 4) {
                Thread.Sleep(100);
                if (++exitWait > 10) break;
            }

        }

        public static void Start() {
            ExecutionFlag = 1;
            Task.Factory.StartNew(() => {

                while (ExecutionFlag == 1) {
                    if (qTxNetInfo.Count > 0) {
                        NetInfo txNetInfo;
                        lock (qTxNetInfo) {
                            txNetInfo = qTxNetInfo.Dequeue();
                        }
                        // Entries without a source MAC are discarded, and this continue also skips
                        // the 10 ms sleep.
                        if (string.IsNullOrEmpty(txNetInfo.s_mac)) continue;
                        APManager.SendSnapshot(txNetInfo, FPS.Second, FPS.Count);
                    }
                    Thread.Sleep(10);
                }

                // After Stop, sends once more to every transmitter in AV950.slTxList that has a
                // MAC, passing 1 and 0 instead of the FPS values.
                foreach (AVInfo txInfo in AV950.slTxList.Values) {
                    if (txInfo.mac == "") continue;
                    APManager.SendSnapshot(txInfo, 1, 0);
                }


                Interlocked.Increment(ref ExecutionFlag);
            });

            Dictionary<string, BMPInfo> dictTxBMPInfo = new Dictionary<string, BMPInfo>();

            int counter = 0;
            Task.Factory.StartNew(() => {
                // ExecutionFlag is rechecked only after ReceivePacket returns, so exiting waits
                // for the capture's read timeout or the next packet.
                while (ExecutionFlag == 1) {
                    Packet packet;
                    if (PCapManager.PCapComm.ReceivePacket(out packet) == PcapDotNet.Core.PacketCommunicatorReceiveResult.Ok) {

                        // Fragments are grouped by the sender's IPv4 address, which also becomes
                        // the SnapShot ID.
                        string id = packet.Ethernet.IpV4.Source.ToString();
                        BMPInfo bmpInfo = null;

                        if (dictTxBMPInfo.ContainsKey(id)) {
                            bmpInfo = dictTxBMPInfo[id];
                        }
                        else {
                            bmpInfo = new BMPInfo() { tempBuff = new List<byte>() };
                            bmpInfo.frameNo = bmpInfo.sequenceNo = -1;
                        }


                        byte[] buffer = packet.Ethernet.IpV4.Udp.Payload.ToArray();
                        // Payload layout: a 4-byte header whose bytes 2 and 3 hold a big-endian
                        // sequence number, then image data; header bytes 00 00 01 02 give sequence
                        // 258.
                        if (buffer.Length < 4) continue;
                        int sequenceNo = buffer[2] * 256 + buffer[3];
                        byte[] data = buffer.Skip(4).ToArray();
                        //first!
                        if (sequenceNo == 0) {
                            bmpInfo.tempBuff.Clear();
                        }

                        bmpInfo.tempBuff.AddRange(data);

                        // 0xFFFF marks the last fragment; its data is already appended, and the
                        // buffer stays filled until the next sequence 0 clears it.
                        if (sequenceNo == 0xFFFF) {
                            //last!
                            SnapShot snapshot = new SnapShot() { ID = id, DataBytes = bmpInfo.tempBuff.ToArray() };

                            qSnapShot.Enqueue(snapshot);

                            counter++;

                        }


                        dictTxBMPInfo[id] = bmpInfo;
                        //[16 기존 + 4 매체 = 20] [헤더 8] [데이터 1460] = 1488
                    }

                }

                Interlocked.Increment(ref ExecutionFlag);
            });


        }

        /// <summary>
        /// Returns the oldest retained snapshot, or null when none is queued, taking the same lock
        /// as SnapShotQueue.Enqueue with the same 2 s timeout.
        /// </summary>
        public static SnapShot FetchNextSnapShot() {
            if (qSnapShot.Count > 0) {
                SnapShot snapshot = null;
                bool lockTaken = false;
                try {
                    Monitor.TryEnter(SnapShotQueue.lockObject, new TimeSpan(0, 0, 2), ref lockTaken);
                    if (!lockTaken) {
                        throw new TimeoutException();
                    }
                    snapshot = qSnapShot.Dequeue();
                }
                finally {
                    if (lockTaken)
                        Monitor.Exit(SnapShotQueue.lockObject);
                }
                return snapshot;
            }
            else {
                return null;
            }
        }
    }
}
