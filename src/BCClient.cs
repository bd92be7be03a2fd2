/*
 * Sends text commands over UDP to devices at NetUtil.CMD_PORT. Unless constructed with noQuery
 * set, it also listens on its own ephemeral port for their replies. A background thread started
 * from init collects each reply, cuts it down to the text after the first '=', and stores it per
 * sender IP under this client's tag. Callers send a command, then poll GetRespData by IP and tag,
 * while a shared Mutex serialises the store between the receive thread and callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace BriroNia
{
    public class BCClient : UdpClient
    {
        /// <summary>
        /// ip, 클라이언트 별 tag->respdata
        /// </summary>
        Dictionary<string, Dictionary<string, string>> dictRespData;
        /// <summary>
        /// Key under which every reply received by this instance is stored; constructors without a
        /// tag use an empty string.
        /// </summary>
        string tag;
        Mutex mx;
        bool noQuery;

        public BCClient()
        {
            this.tag = "";
            init();
        }

        public BCClient(bool noQuery)
        {
            this.tag = "";
            this.noQuery = noQuery;
            init();
        }

        public BCClient(string tag, bool noQuery=false)
        {
            this.tag = tag;
            this.noQuery = noQuery;
            init();
        }

        private void init()
        {
            mx = new Mutex();
            dictRespData = new Dictionary<string, Dictionary<string, string>>();
            if (!noQuery)
            {
                // Binding to port 0 lets the system pick a free local port, and commands are then
                // sent from this same socket, so replies addressed to their source port arrive
                // here.
                Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                Thread qth = new Thread(Recv);
                qth.IsBackground = true;
                qth.Start();
            }
        }

        public void SendCommand(string ip, string cmd)
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(ip), NetUtil.CMD_PORT);
            byte[] arrCmd = Encoding.Default.GetBytes(cmd);

            try{
                this.Send(arrCmd, arrCmd.Length, ep);
            }
            catch (Exception ex){
                Logger.ToLog(ip+":"+ ex.ToString());
            }

        }

        private void Recv()
        {
            // Waits for the bind in init to show up as a LocalEndPoint, checking every 100 ms;
            // after 31 sleeps (about 3.1 s) the thread returns and no replies are collected.
            int localEpWaitTime = 0;
            while (true)
            {
                if (this.Client.LocalEndPoint != null)
                {
                    break;
                }
                if (localEpWaitTime++ > 30)
                {
                    return;
                }
                Thread.Sleep(100);
            }

            IPEndPoint ansep = new IPEndPoint(IPAddress.Any, 0);
            while (Client != null)
            {
                try
                {
                    // Poll waits at most 0.8 s (its argument is in microseconds), so the loop
                    // wakes regularly to recheck Client instead of blocking inside Receive.
                    if (Client.Poll(800000, SelectMode.SelectRead))
                    {
                        byte[] arrResp = this.Receive(ref ansep);
                        string ip = ansep.Address.ToString();
                        string resp = Encoding.Default.GetString(arrResp);
                        // Keeps only the part after the first '=': "VER=1.2" stores "1.2", "A=B=C"
                        // stores "B=C", and a reply with no '=' such as "OK" is stored whole; an
                        // empty datagram leaves arrKV empty, so the indexing throws and the catch
                        // below logs it and keeps listening.
                        string[] arrKV = resp.Split(new char[]{'='}, 2, StringSplitOptions.RemoveEmptyEntries);
                        resp = arrKV.Length == 2 ? arrKV[1] : arrKV[0];
                        SetRespData(ip, tag, resp);
                    }
                }
                catch(Exception ex)
                {
                    Logger.ToLog(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Returns string.Empty until a reply from ip has been stored under tag; a later reply
        /// overwrites the earlier one in SetRespData.
        /// </summary>
        public string GetRespData(string ip, string tag)
        {
            string ret = string.Empty;
            mx.WaitOne();
            if(dictRespData.ContainsKey(ip))
            {
                Dictionary<string, string> tmpData = dictRespData[ip];
                if(tmpData.ContainsKey(tag))
                    ret = tmpData[tag];
            }
            mx.ReleaseMutex();
            return ret;
        }

        public void SetRespData(string ip, string tag, string resp)
        {
            mx.WaitOne();
            Dictionary<string,string> tmpData = null;
            if(dictRespData.ContainsKey(ip))
            {
                tmpData=dictRespData[ip];
                if(tmpData.ContainsKey(tag))
                    tmpData[tag] = resp;
                else
                    tmpData.Add(tag, resp);

                dictRespData[ip] = tmpData;
            }
            else
            {
                tmpData = new Dictionary<string, string>();
                tmpData.Add(tag, resp);
                dictRespData.Add(ip, tmpData);
            }
            mx.ReleaseMutex();
        }
    }
}
