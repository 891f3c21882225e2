/*
 * Turns one queued bzq_send row into an action for a room device. The row arrives as six
 * '&'-separated fields: row id, room number, room IP, device code, target IP and a message whose
 * leading prefix picks the action. Some prefixes go to other handlers. A robot prefix fetches a
 * voice-library list over HTTP and synthesises the files. The rest are packed into a frame that
 * starts with 0x24 and carries a length, a time stamp, an additive checksum and a 0x2A trailer;
 * that frame is sent with wf_net_senddata and the outcome is written back to the row. Alongside
 * this, parallel arrays counted by nowroomqty record which rooms or IPs were recently sent to:
 * wf_setkfsend stamps or adds an entry, wf_unsetkfsend removes one and wf_checkkfisuse asks
 * whether one falls inside a time window.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using RestSharp;
using System.Net.NetworkInformation;
using MySql.Data.MySqlClient;
using System.Management;
using Newtonsoft.Json;
using System.Runtime;
using Microsoft.Win32;
namespace voice_rec
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Takes the whole request as one object and works on ss.ToString(). Results go only to the
        /// database, the log, the shared room table and the device; nothing is returned to the
        /// caller.
        /// </summary>
        private void wf_sendcommand_hurry(object ss)
        {

            int a = 0;
            int j = 0;
            int b;
            long kfcode = 0;
            // errmsg and isError decide, after the try block, whether the row is closed as failed
            // instead of the frame being sent.
            string errmsg = "成功";
            string isError = "N";
            // f ends up as the byte count handed to wf_net_senddata; it stays 0 when no branch
            // sets it.
            int f = 0;
            int e = 0;
            int g = 0;
            byte tempb = 0;
            // tempv is a byte, so the += in every checksum loop already wraps modulo 256; the
            // later % 256 leaves the value unchanged.
            byte tempv = 0;
            // A new array is all zeros, so any byte a builder skips is 0, including the byte just
            // past each trailer, which is sent because f is one more than the bytes written.
            byte[] sendvalue = new byte[4096];
            // The split yields at most six parts, so any further '&' stays inside voicedata. Fewer
            // than six parts makes the indexing below throw before anything is recorded. Example:
            // "17&A08&ipA&123&ipB&点名" gives row 17, room A08, device 123 and the message 点名.
            string[] parmlist = ss.ToString().Split(new string[] { "&" }, 6, StringSplitOptions.None);
            string pk_settaskwav = parmlist[0];
            string roomno = parmlist[1];
            string roomip = parmlist[2];
            string kfcodestr = parmlist[3];
            string kfip = parmlist[4];
            string voicedata = parmlist[5];
            // The label is taken for every message, even on the robot branch that never uses it.
            // The frames that stamp nowtime, and the bzq_hurrytimelabel row written after a
            // delivery, share this one value; the other frames stamp DateTime.Now.
            DateTime nowtime = wf_gettimelabel(kfip, roomno);
            // Runs only when g_haverobot is "Y". Otherwise a message with this prefix matches none
            // of the later prefixes and goes on to the device branch. The prefix is seven
            // characters long, so Substring(7) leaves just the library name, which is posted with
            // g_cloudno.
            if (voicedata.IndexOf("机器人语音库:") == 0 && g_haverobot == "Y")
            {
                string jsondata = JsonConvert.SerializeObject(new { custno = g_cloudno, wavlib = voicedata.Substring(7) });
                // The JSON body is logged before the request is made.
                writelog(jsondata);

                string url = @"http://robot.example/Robot_wavlib.aspx";

                // 封装请求对象
                WebRequest request = WebRequest.Create(url);
                // 设置请求的方式
                request.Method = "POST";
                // 设置发送的内容
                byte[] bs = Encoding.UTF8.GetBytes(jsondata);
                // 设置请求的编码格式
                request.ContentType = "application/json";
                // 设置请求的长度
                request.ContentLength = bs.Length;
                string str;
                // Only WebException is caught here, which is what GetRequestStream and GetResponse
                // raise for connection failures and for error HTTP status codes; any other
                // exception leaves the method.
                try
                {
                    // 有写入流对象，可以把内容写入到请求的服务器中
                    Stream requestStream = request.GetRequestStream();
                    // 写入请求的服务器中，Post请求的传输是通过请求体来传输的
                    requestStream.Write(bs, 0, bs.Length);
                    // 关闭流对象
                    requestStream.Close();
                    // 发送请求，获取响应对象
                    WebResponse response = request.GetResponse();
                    // 有读取流对象，可以读取服务器返回的数据
                    StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8"));
                    // 读取返回的数据
                    str = reader.ReadToEnd();
                    reader.Close();
                    response.Close();
                }
                catch (WebException ex)
                {
                    // The robot server could not be reached: the row is closed as failed.
                    writelog("机器人语音库获取失败:" + ex.Message);
                    basetool.wf_sqldo_para("update bzq_send set sendstate='已发',senddesc='云端获取数据失败',sendtime=" + getdate + " where id=@id", new string[,] { { "@id", pk_settaskwav } });
                    return;
                }
                // The row is marked successful as soon as the list arrives, before any file is
                // synthesised or uploaded, so nothing in the loop below changes the row.
                basetool.wf_sqldo("update bzq_send set sendstate='已发',senddesc='成功',sendtime=" + getdate + " where id='" + MySqlHelper.EscapeString(pk_settaskwav) + "'");
                // The reply is read as a comma-separated list of names. Example: "hello,welcome"
                // produces c:\robot_wavlib\hello.wav and c:\robot_wavlib\welcome.wav.
                string[] stemp = str.Split(',');
                a = 0;
                while (a < stemp.Length)
                {
                    string retstr = "c:\\robot_wavlib\\" + stemp[a] + ".wav";

                    // Names of ten characters or more are skipped without a log entry.
                    if (stemp[a].Length < 10)
                    {
                        // Synthesis with tts_params comes before the upload of the same file name;
                        // each name is handled in turn on this thread.
                        text_to_speech_32k(stemp[a], retstr, tts_params);
                        wf_upload_file(stemp[a] + ".wav");
                    }
                    a++;
                }

            }
            else
            {

                // threadnum is raised only on this branch and is lowered again on the way out of
                // each return, error or send path below; the robot branch never touches it.
                Interlocked.Increment(ref threadnum);
                // Stamps the room before the frame is built, except for 信息:, 空调: and, on BZQ_11
                // stations, 文件:. Those still reach wf_setkfsend or wf_unsetkfsend when their
                // branch finishes.
                if (voicedata.IndexOf("信息:") != 0 && voicedata.IndexOf("空调:") != 0)
                {
                    if (!(voicedata.IndexOf("文件:") == 0 && BZQ_TYPE == "BZQ_11"))
                    {
                        wf_setkfsend(roomno, kfip);
                    }
                }
                // Everything from parsing the device code to building the frame is guarded. A
                // non-numeric kfcodestr, a malformed message, an index past the message bytes or
                // an exception from a delegated handler all end in the isError path instead of
                // leaving the method.
                try
                {
                    // kfcode goes into bytes 1 and 2 as high and low byte, so values of 65536 and
                    // above lose their upper bits in the casts. Example: 300 gives 1 and 44.
                    kfcode = long.Parse(kfcodestr);
                    // Sequence value for byte 5 of the 0x11, 0x12 and 0x13 frames. It advances for
                    // every message that gets this far, including those handed to other handlers.
                    lasthurryxh++;
                    // From here through 文件:, and again for 空调:, the message goes to a handler that
                    // is given the row id and both addresses. Each of these branches returns at
                    // once after lowering threadnum, so it never reaches the shared send below.
                    if (voicedata.IndexOf("声电:") == 0)
                    {
                        wf_sendroomcontrol_voice(pk_settaskwav, roomno, roomip, kfcode, kfip, voicedata);
                        Interlocked.Decrement(ref threadnum);
                        wf_setkfsend(roomno, kfip);
                        return;
                    }
                    if (voicedata.IndexOf("TTS:") == 0)
                    {
                        wf_sendroomcontrol_tts(pk_settaskwav, roomno, roomip, kfcode, kfip, voicedata);
                        Interlocked.Decrement(ref threadnum);
                        wf_setkfsend(roomno, kfip);
                        return;
                    }
                    if (voicedata.IndexOf("房控:") == 0)
                    {
                        wf_sendroomcontrol_switch(pk_settaskwav, roomno, roomip, kfcode, kfip, voicedata);
                        Interlocked.Decrement(ref threadnum);
                        wf_setkfsend(roomno, kfip);
                        return;
                    }
                    // 语音库: is four characters and 语音: three, so both pass only the text after the
                    // colon; the last argument is "Y" for the library form and "N" for the plain
                    // one.
                    if (voicedata.IndexOf("语音库:") == 0)
                    {
                        wf_getwavlib(pk_settaskwav, roomno, roomip, kfcode, kfip, voicedata.Substring(4), "Y");
                        Interlocked.Decrement(ref threadnum);
                        wf_setkfsend(roomno, kfip);
                        return;
                    }
                    if (voicedata.IndexOf("语音:") == 0)
                    {
                        wf_getwavlib(pk_settaskwav, roomno, roomip, kfcode, kfip, voicedata.Substring(3), "N");
                        Interlocked.Decrement(ref threadnum);
                        wf_setkfsend(roomno, kfip);
                        return;
                    }
                    // BZQ_10 stations use wf_sendfile and keep the room stamped. Every other
                    // station type uses wf_sendfile_MINI and drops the room from the table
                    // afterwards.
                    if (voicedata.IndexOf("文件:") == 0)
                    {
                        if (BZQ_TYPE == "BZQ_10")
                        {
                            wf_sendfile(pk_settaskwav, roomno, roomip, kfcode, kfip, voicedata);
                            wf_setkfsend(roomno, kfip);
                        }
                        else
                        {
                            wf_sendfile_MINI(pk_settaskwav, roomno, roomip, kfcode, kfip, voicedata);
                            wf_unsetkfsend(roomno, kfip);
                        }
                        Interlocked.Decrement(ref threadnum);
                        return;
                    }
                    // These five prefixes are each five characters long. The helper is given the
                    // shared buffer and the device code, and the count it returns becomes f for
                    // the send below.
                    if (voicedata.IndexOf("技师通知:") == 0)
                    {
                        f = wf_js_tell(voicedata.Substring(5), kfcode, sendvalue);
                    }
                    if (voicedata.IndexOf("技师排钟:") == 0)
                    {
                        f = wf_js_state(voicedata.Substring(5), kfcode, sendvalue);
                    }
                    if (voicedata.IndexOf("水吧通知:") == 0)
                    {
                        f = wf_drink_tell(voicedata.Substring(5), kfcode, sendvalue);
                    }
                    if (voicedata.IndexOf("总台端口:") == 0)
                    {
                        f = wf_send_voiceport(voicedata.Substring(5), kfcode, sendvalue);
                    }
                    if (voicedata.IndexOf("识别端口:") == 0)
                    {
                        f = wf_send_distinguishport(voicedata.Substring(5), kfcode, sendvalue);
                    }
                    // 空调: is three characters, so only the text after the colon is passed on.
                    if (voicedata.IndexOf("空调:") == 0)
                    {
                        wf_send_aircontrol(pk_settaskwav, roomno, roomip, kfcode, kfip, voicedata.Substring(3));
                        Interlocked.Decrement(ref threadnum);
                        wf_setkfsend(roomno, kfip);
                        return;
                    }
                    // Layout shared by the builders below: 0x24, device code high and low, command
                    // byte, length byte (bytes from index 5 to the end of the time stamp), payload
                    // from index 5, hour-minute-second, then the checksum of every earlier byte,
                    // 0x2A and m_nowiserror. For this hang-up frame (command 0x13) the time is
                    // written twice at 6-11, so j is 12, the length byte is 7, the trailer fills
                    // 12-14 and f is 16.
                    if (voicedata.IndexOf("挂断对讲") == 0)
                    {
                        sendvalue[0] = 0x24;
                        sendvalue[1] = (byte)(kfcode / 256);
                        sendvalue[2] = (byte)(kfcode % 256);
                        sendvalue[3] = 0x13;
                        sendvalue[5] = lasthurryxh;
                        j = 6;
                        sendvalue[j] = (byte)System.DateTime.Now.Hour;
                        sendvalue[j + 1] = (byte)System.DateTime.Now.Minute;
                        sendvalue[j + 2] = (byte)System.DateTime.Now.Second;
                        j += 3;
                        sendvalue[j] = (byte)System.DateTime.Now.Hour;
                        sendvalue[j + 1] = (byte)System.DateTime.Now.Minute;
                        sendvalue[j + 2] = (byte)System.DateTime.Now.Second;
                        j += 3;
                        sendvalue[4] = (byte)(j - 5);
                        // tempv starts at 0 and at most one builder runs per message, so the sum
                        // covers only this frame.
                        for (a = 0; a < j; a++)
                            tempv += sendvalue[a];
                        sendvalue[j] = (byte)(tempv % 256);
                        sendvalue[j + 1] = 0x2A;
                        sendvalue[j + 2] = m_nowiserror;
                        j += 3;
                        f = (j + 1);
                    }
                    // Intercom frame, command 0x12. Reading starts at encoded byte 5, just past
                    // 对讲: when the system code page stores each Chinese character in two bytes.
                    // Four decimal numbers ended by '.' or ':' become bytes 6-9. The number up to
                    // ';' becomes a big-endian 16-bit value in bytes 10-11, and every byte after
                    // ';' is copied unchanged.
                    if (voicedata.IndexOf("对讲:") == 0)
                    {
                        sendvalue[0] = 0x24;
                        sendvalue[1] = (byte)(kfcode / 256);
                        sendvalue[2] = (byte)(kfcode % 256);
                        sendvalue[3] = 0x12;
                        sendvalue[4] = 0x00;
                        sendvalue[5] = lasthurryxh;
                        // The first parsed number overwrites this byte, because j starts at 6.
                        sendvalue[6] = 0xFF;
                        j = 6;
                        a = 5;
                        byte[] chararr1 = Encoding.Default.GetBytes(voicedata);
                        b = chararr1.Length;
                        // Each number is built digit by digit inside its byte, so a part above 255
                        // wraps; a missing '.' or ':' runs past the end of the array and lands in
                        // the catch.
                        for (int k = 0; k < 4; k++)
                        {
                            sendvalue[j] = 0;
                            while (chararr1[a] != '.' && chararr1[a] != ':')
                            {
                                sendvalue[j] = (byte)(sendvalue[j] * 10 + (byte)(chararr1[a] - '0'));
                                a++;
                            }
                            j++;
                            a++;
                        }
                        //端口
                        while (chararr1[a] != ';')
                        {
                            // Example: "8000;" gives e = 8000, stored as 31 and 64 because 8000 =
                            // 31 × 256 + 64.
                            e = (e * 10 + chararr1[a] - '0');
                            a++;
                        }
                        sendvalue[j] = (byte)(e / 256);
                        sendvalue[j + 1] = (byte)(e % 256);
                        j += 2;
                        a++;
                        while (a < b)
                        {
                            sendvalue[j] = chararr1[a];
                            a++;
                            j++;
                        }
                        sendvalue[j] = (byte)System.DateTime.Now.Hour;
                        sendvalue[j + 1] = (byte)System.DateTime.Now.Minute;
                        sendvalue[j + 2] = (byte)System.DateTime.Now.Second;
                        j += 3;
                        sendvalue[4] = (byte)(j - 5);
                        for (a = 0; a < j; a++)
                            tempv += sendvalue[a];
                        // The sum is stored without % 256, which gives the same value because
                        // tempv is a byte; this frame ends with 0 instead of m_nowiserror.
                        sendvalue[j] = tempv;
                        sendvalue[j + 1] = 0x2A;
                        sendvalue[j + 2] = 0;
                        j += 3;
                        f = (j + 1);
                    }
                    if (voicedata.IndexOf("语音:") == 0)
                    {
                        byte[] chararr1 = Encoding.Default.GetBytes(voicedata.Substring(3));
                        sendvalue[0] = 0x24;
                        sendvalue[1] = (byte)(kfcode / 256);
                        sendvalue[2] = (byte)(kfcode % 256);
                        sendvalue[3] = 0x11;
                        sendvalue[5] = lasthurryxh;
                        j = 6;
                        sendvalue[j] = 255;
                        sendvalue[j + 1] = 0x09;
                        j += 2;
                        a = 0;
                        while (a < chararr1.Length)
                        {
                            if (chararr1[a] == 0x09)
                            {
                                sendvalue[j] = (byte)(chararr1[a + 1] - 1);
                                a++;
                                j++;
                            }
                            a++;
                        }
                        sendvalue[j] = 0x25;
                        j++;
                        sendvalue[j] = 100;
                        sendvalue[j + 1] = 100;
                        sendvalue[j + 2] = 100;
                        j += 3;
                        sendvalue[j] = (byte)(System.DateTime.Now.Hour);
                        sendvalue[j + 1] = (byte)(System.DateTime.Now.Minute);
                        sendvalue[j + 2] = (byte)(System.DateTime.Now.Second);
                        j += 3;
                        sendvalue[4] = (byte)(j - 5);
                        for (a = 0; a < j; a++)
                            tempv += sendvalue[a];
                        sendvalue[j] = (byte)(tempv % 256);
                        sendvalue[j + 1] = 0x2A;
                        sendvalue[j + 2] = m_nowiserror;
                        j += 3;
                        f = (j + 1);
                    }
                    // Roll-call frame: the payload is 0, 0, 0 and the time is the wf_gettimelabel
                    // label, not the clock. As with the hang-up frame, j reaches 12, the length
                    // byte is 7 and f is 16.
                    if (voicedata.IndexOf("点名") == 0)
                    {
                        sendvalue[0] = 0x24;
                        sendvalue[1] = (byte)(kfcode / 256);
                        sendvalue[2] = (byte)(kfcode % 256);
                        sendvalue[3] = 0x11;
                        sendvalue[5] = lasthurryxh;
                        j = 6;
                        sendvalue[j] = 0;
                        sendvalue[j + 1] = 0;
                        sendvalue[j + 2] = 0;
                        j += 3;
                        
                        sendvalue[j] = (byte)(nowtime.Hour);
                        sendvalue[j + 1] = (byte)(nowtime.Minute);
                        sendvalue[j + 2] = (byte)(nowtime.Second);
                        j += 3;
                        sendvalue[4] = (byte)(j - 5);
                        for (a = 0; a < j; a++)
                            tempv += sendvalue[a];
                        sendvalue[j] = (byte)(tempv % 256);
                        sendvalue[j + 1] = 0x2A;
                        sendvalue[j + 2] = m_nowiserror;
                        j += 3;
                        f = (j + 1);
                    }
                    // Restart frame: the same shape with the payload 70, 70, 70. After a delivery,
                    // 重启 is one of the prefixes that removes the room from the table.
                    if (voicedata.IndexOf("重启") == 0)
                    {
                        a += 5;
                        sendvalue[0] = 0x24;
                        sendvalue[1] = (byte)(kfcode / 256);
                        sendvalue[2] = (byte)(kfcode % 256);
                        sendvalue[3] = 0x11;
                        sendvalue[5] = lasthurryxh;
                        j = 6;
                        sendvalue[j] = 70;
                        sendvalue[j + 1] = 70;
                        sendvalue[j + 2] = 70;
                        j += 3;
                        sendvalue[j] = (byte)(nowtime.Hour);
                        sendvalue[j + 1] = (byte)(nowtime.Minute);
                        sendvalue[j + 2] = (byte)(nowtime.Second);
                        j += 3;
                        sendvalue[4] = (byte)(j - 5);
                        for (a = 0; a < j; a++)
                            tempv += sendvalue[a];
                        sendvalue[j] = (byte)(tempv % 256);
                        sendvalue[j + 1] = 0x2A;
                        sendvalue[j + 2] = m_nowiserror;
                        j += 3;
                        f = (j + 1);
                    }
                    // Emergency. A BZQ_10 station is sent the voice message 欢迎光临 instead, because
                    // Substring(3) drops 语音:. A BZQ_11 station gets command 0x22 with no sequence
                    // byte, and any other station type gets command 0x11. Both frame forms repeat
                    // one three-byte group errornum times; with errornum 0 only the time stamp is
                    // left.
                    if (voicedata.IndexOf("紧急情况") == 0)
                    {
                        //该基站无此功能，所以转为语音播放
                        if (BZQ_TYPE=="BZQ_10")
                        {
                            voicedata = "语音:欢迎光临";
                            wf_getwavlib(pk_settaskwav, roomno, roomip, kfcode, kfip, voicedata.Substring(3), "N");
                            Interlocked.Decrement(ref threadnum);
                            wf_setkfsend(roomno, kfip);
                            return;
                        }
                        //添加灯控指令
                        if (BZQ_TYPE=="BZQ_11")
                        {
                            //紧急广播指令
                            sendvalue[0] = 0x24;
                            sendvalue[1] = (byte)(kfcode / 256);
                            sendvalue[2] = (byte)(kfcode % 256);
                            sendvalue[3] = 0x22;
                            // Groups start right at index 5. Example with errornum 2: groups at
                            // 5-10, time at 11-13, j = 14, length byte 9, f = 18.
                            a = 5;
                            for (int k = 0; k < errornum; k++)
                            {
                                sendvalue[a] = 9;
                                sendvalue[a + 1] = (byte)(g_error_xh);
                                sendvalue[a + 2] = (byte)(errorsticknum);
                                a += 3;
                            }
                            j = a;
                            sendvalue[j] = (byte)(nowtime.Hour);
                            sendvalue[j + 1] = (byte)(nowtime.Minute);
                            sendvalue[j + 2] = (byte)(nowtime.Second);
                            j += 3;
                            sendvalue[4] = (byte)(j - 5);

                            for (a = 0; a < j; a++)
                                tempv += sendvalue[a];
                            sendvalue[j] = (byte)(tempv % 256);
                            sendvalue[j + 1] = 0x2A;
                            sendvalue[j + 2] = m_nowiserror;
                            j += 3;
                            f = (j + 1);
                        }
                        else
                        {
                            sendvalue[0] = 0x24;
                            sendvalue[1] = (byte)(kfcode / 256);
                            sendvalue[2] = (byte)(kfcode % 256);
                            sendvalue[3] = 0x11;
                            sendvalue[5] = lasthurryxh;
                            // Here byte 5 holds the sequence, so groups start at 6. Example with
                            // errornum 2: groups at 6-11, time at 12-14, j = 15, length byte 10, f
                            // = 19.
                            a = 6;
                            for (int k = 0; k < errornum; k++)
                            {
                                sendvalue[a] = (byte)(errorsticknum);
                                sendvalue[a + 1] = 21;
                                sendvalue[a + 2] = 22;
                                a += 3;
                            }
                            j = a;
                            sendvalue[j] = (byte)(nowtime.Hour);
                            sendvalue[j + 1] = (byte)(nowtime.Minute);
                            sendvalue[j + 2] = (byte)(nowtime.Second);
                            j += 3;
                            sendvalue[4] = (byte)(j - 5);

                            for (a = 0; a < j; a++)
                                tempv += sendvalue[a];
                            sendvalue[j] = (byte)(tempv % 256);
                            sendvalue[j + 1] = 0x2A;
                            sendvalue[j + 2] = m_nowiserror;
                            j += 3;
                            f = (j + 1);

                        }
                        
                    }
                    // Plain voice frame. 纯语音: is four characters. The payload is hurrynum copies
                    // of hurrysticknum followed by every encoded text byte minus one, then five
                    // 100s and the clock time. Example: hurrynum 2 and a 3-byte text fill 6-13,
                    // the 100s fill 14-18 and the time 19-21, so j = 22, the length is 17 and f =
                    // 26.
                    if (voicedata.IndexOf("纯语音:") == 0)
                    {
                        byte[] chararr1 = Encoding.Default.GetBytes(voicedata.Substring(4));
                        sendvalue[0] = 0x24;
                        sendvalue[1] = (byte)(kfcode / 256);
                        sendvalue[2] = (byte)(kfcode % 256);
                        sendvalue[3] = 0x11;
                        sendvalue[5] = lasthurryxh;
                        j = 6;
                        for (int k = 0; k < hurrynum; k++)
                        {
                            sendvalue[j] = (byte)(hurrysticknum);
                            j++;
                            a = 0;
                            while (a < chararr1.Length)
                            {
                                // A 0 byte minus one becomes 255 through the byte cast.
                                sendvalue[j] = (byte)(chararr1[a] - 1);
                                j++;
                                a++;
                            }
                        }
                        sendvalue[j] = 100;
                        sendvalue[j + 1] = 100;
                        sendvalue[j + 2] = 100;
                        sendvalue[j + 3] = 100;
                        sendvalue[j + 4] = 100;
                        j += 5;
                        sendvalue[j] = (byte)(System.DateTime.Now.Hour);
                        sendvalue[j + 1] = (byte)(System.DateTime.Now.Minute);
                        sendvalue[j + 2] = (byte)(System.DateTime.Now.Second);
                        j += 3;
                        sendvalue[4] = (byte)(j - 5);
                        for (a = 0; a < j; a++)
                            tempv += sendvalue[a];
                        sendvalue[j] = (byte)(tempv % 256);
                        sendvalue[j + 1] = 0x2A;
                        sendvalue[j + 2] = m_nowiserror;
                        j += 3;
                        f = (j + 1);
                    }
                    // Hurry frame. The text is read from encoded byte 5 up to the first space or
                    // the end, once per repetition; g keeps the start so each pass re-reads it,
                    // and e is the write index. Each repetition writes hurrysticknum, 10, the
                    // coded text, 100, 12, 13. Example: "催钟:8,A" with hurrynum 1 gives
                    // hurrysticknum, 10, 8, 100, 165, 100, 12, 13 at 6-13, the time at 14-16,
                    // length 12 and f = 21.
                    if (voicedata.IndexOf("催钟:") == 0)
                    {
                        a = 5;
                        sendvalue[0] = 0x24;
                        sendvalue[1] = (byte)(kfcode / 256);
                        sendvalue[2] = (byte)(kfcode % 256);
                        sendvalue[3] = 0x11;
                        sendvalue[5] = lasthurryxh;
                        e = 6;
                        g = a;
                        byte[] chararr1 = Encoding.Default.GetBytes(voicedata);
                        b = chararr1.Length;
                        for (int k = 0; k < hurrynum; k++)
                        {
                            a = g;
                            sendvalue[e] = (byte)(hurrysticknum);
                            e++;
                            sendvalue[e] = 10;
                            e++;
                            // ',' becomes 100, an ASCII digit becomes its value, and any other
                            // byte becomes byte + 100 wrapped to a byte, so 'A' (65) becomes 165.
                            while ((a < b) && (chararr1[a] != ' '))
                            {
                                if ((chararr1[a] & 0xFF) == ',')
                                    sendvalue[e] = 100;
                                else
                                {
                                    if (((chararr1[a] & 0xFF) <= '9') && ((chararr1[a] & 0xFF) >= '0'))
                                        sendvalue[e] = ((byte)((chararr1[a] & 0xFF) - '0'));
                                    else
                                        sendvalue[e] = ((byte)((chararr1[a] & 0xFF) + 100));
                                }
                                a++;
                                e++;
                            }
                            sendvalue[e] = 100;
                            e++;
                            sendvalue[e] = 12;
                            sendvalue[e + 1] = 13;
                            e += 2;
                        }
                        // When 秒后返回 appears after at least one character, the code appends 60 and
                        // then the ASCII code of the character just before it. Convert.ToByte
                        // parses that character as a number, so "3秒后返回" appends 60 and 51, and a
                        // non-digit there throws into the catch.
                        g = (voicedata.IndexOf("秒后返回"));
                        if (g > 0)
                        {
                            sendvalue[e] = 60;
                            e++;
                            sendvalue[e] = (byte)(Convert.ToByte(voicedata.Substring(g - 1, 1)) + '0');
                            e++;
                        }
                        j = e;
                        sendvalue[j] = (byte)(nowtime.Hour);
                        sendvalue[j + 1] = (byte)(nowtime.Minute);
                        sendvalue[j + 2] = (byte)(nowtime.Second);
                        j += 3;
                        sendvalue[4] = (byte)(j - 5);
                        for (a = 0; a < j; a++)
                            tempv += sendvalue[a];
                        sendvalue[j] = (byte)(tempv % 256);
                        sendvalue[j + 1] = 0x2A;
                        sendvalue[j + 2] = m_nowiserror;
                        j += 3;
                        f = (j + 1);
                    }
                    // Bracketed hurry. Content starts at encoded byte 5, and a leading '-' sets
                    // minus and is skipped. The scan stops at ']'. g is the first content byte, f
                    // becomes the last, and a then skips ']' and one more byte, so the coded text
                    // starts two bytes after ']'.
                    if (voicedata.IndexOf("催钟[") == 0)
                    {
                        int minus = 0;
                        byte[] chararr1 = Encoding.Default.GetBytes(voicedata);
                        b = chararr1.Length;
                        a = 5;
                        if ((chararr1[a] & 0xff) == '-')
                        {
                            minus = 1;
                            a++;
                        }
                        g = a;
                        while ((chararr1[a] & 0xff) != ']' && a < b)
                        {
                            a++;
                        }
                        if ((chararr1[a] & 0xff) == ']')
                        {
                            // Example: "催钟[25]:8" with hurrynum 1. Content is at 5-6, ']' at 7 and
                            // the text at 9. The payload is hurrysticknum, 10, 8, 100, 2, 24, 5,
                            // 15, 23, 13, the time lands at 16-18, the length is 14 and f = 23.
                            f = a - 1;
                            a += 2;
                            // tempb holds the content start as a byte so every repetition can
                            // re-read the number, while e holds the text start.
                            tempb = (byte)g;
                            sendvalue[0] = 0x24;
                            sendvalue[1] = (byte)(kfcode / 256);
                            sendvalue[2] = (byte)(kfcode % 256);
                            sendvalue[3] = 0x11;
                            sendvalue[5] = lasthurryxh;
                            j = 6;
                            e = a;
                            for (int k = 0; k < hurrynum; k++)
                            {
                                g = tempb;
                                a = e;
                                sendvalue[j] = (byte)(hurrysticknum);
                                j++;
                                sendvalue[j] = 10;
                                j++;
                                while ((a < b) && (chararr1[a] != ' '))
                                {
                                    if ((chararr1[a] & 0xFF) == ',')
                                        sendvalue[j] = 100;
                                    else
                                    {
                                        if (((chararr1[a] & 0xFF) <= '9') && ((chararr1[a] & 0xFF) >= '0'))
                                            sendvalue[j] = ((byte)((chararr1[a] & 0xFF) - '0'));
                                        else
                                            sendvalue[j] = ((byte)((chararr1[a] & 0xFF) + 100));
                                    }
                                    a++;
                                    j++;
                                }
                                sendvalue[j] = 100;
                                // With '-', the 100 is followed by 12 and 14, the digits and a
                                // closing 15. Without '-', a first content byte 'N' gives 97;
                                // otherwise the digits are followed by 15, 23 and 13.
                                if (minus == 1)
                                {
                                    sendvalue[j + 1] = 12;
                                    sendvalue[j + 2] = 14;
                                    j += 3;
                                    // Zero digits are skipped. A nonzero digit two places from the
                                    // end is followed by 25 and one place from the end by 24.
                                    // Example: content 105 gives 1, 25, 5 and content 25 gives 2,
                                    // 24, 5.
                                    while (!(g > f))
                                    {
                                        if ((chararr1[g] & 0xFF) != '0')
                                        {
                                            sendvalue[j] = ((byte)((chararr1[g] & 0xFF) - '0'));
                                            if ((f - g) == 1)
                                            {
                                                j++;
                                                sendvalue[j] = (24);
                                            }
                                            if ((f - g) == 2)
                                            {
                                                j++;
                                                sendvalue[j] = (25);
                                            }
                                            j++;
                                        }
                                        g++;
                                    }
                                    sendvalue[j] = 15;
                                    j += 1;
                                }
                                else
                                {
                                    // Moving j by one keeps the 100 written just above.
                                    j += 1;
                                    if ((chararr1[g] & 0xFF) == 'N')
                                    {
                                        sendvalue[j] = 97;
                                        j += 1;
                                    }
                                    else
                                    {
                                        while (!(g > f))
                                        {
                                            if ((chararr1[g] & 0xFF) != '0')
                                            {
                                                sendvalue[j] = ((byte)((chararr1[g] & 0xFF) - '0'));
                                                if ((f - g) == 1)
                                                {
                                                    j++;
                                                    sendvalue[j] = (24);
                                                }
                                                if ((f - g) == 2)
                                                {
                                                    j++;
                                                    sendvalue[j] = (25);
                                                }
                                                j++;
                                            }
                                            g++;
                                        }
                                        sendvalue[j] = 15;
                                        sendvalue[j + 1] = 23;
                                        sendvalue[j + 2] = 13;
                                        j += 3;
                                    }
                                }
                            }
                            // Same 秒后返回 suffix as the 催钟: frame, written at j before the time
                            // stamp.
                            g = (voicedata.IndexOf("秒后返回"));
                            if (g > 0)
                            {
                                sendvalue[j] = 60;
                                j++;
                                sendvalue[j] = (byte)(Convert.ToByte(voicedata.Substring(g - 1, 1)) + '0');
                                j++;
                            }
                            // e takes over as the frame's write index. f, used above as the
                            // content end, is replaced by the send length at the end of this
                            // branch.
                            e = j;
                            sendvalue[e] = (byte)(nowtime.Hour);
                            sendvalue[e + 1] = (byte)(nowtime.Minute);
                            sendvalue[e + 2] = (byte)(nowtime.Second);
                            e += 3;
                            sendvalue[4] = (byte)(e - 5);
                            for (a = 0; a < e; a++)
                                tempv += sendvalue[a];
                            sendvalue[e] = (byte)(tempv % 256);
                            sendvalue[e + 1] = 0x2A;
                            sendvalue[e + 2] = m_nowiserror;
                            e += 3;
                        }
                        else
                        {
                            isError = "Y";
                            errmsg = "格式不正确";
                        }
                        // On the format-error path e keeps its earlier value, but isError is
                        // already "Y", so this f is never used for sending.
                        f = (e + 1);

                    }
                    // Light-control frame with no sequence byte. Bytes 6 and 7 are 0x00 and 0xFD
                    // and the text is copied raw from index 8. Bytes 4 and 5 hold a big-endian
                    // length of j + 2, taken after the time stamp. Three zero bytes follow the
                    // trailer.
                    if (voicedata.IndexOf("灯控:") == 0)
                    {
                        a = 5;
                        sendvalue[0] = 0x24;
                        sendvalue[1] = (byte)(kfcode / 256);
                        sendvalue[2] = (byte)(kfcode % 256);
                        sendvalue[3] = 0x11;
                        sendvalue[6] = 0x00;
                        sendvalue[7] = 0xfd;
                        j = 8;
                        byte[] chararr1 = Encoding.Default.GetBytes(voicedata);
                        b = chararr1.Length;
                        while (a < b)
                        {
                            sendvalue[j] = chararr1[a];
                            a++;
                            j++;
                        }
                        sendvalue[j] = (byte)(nowtime.Hour);
                        sendvalue[j + 1] = (byte)(nowtime.Minute);
                        sendvalue[j + 2] = (byte)(nowtime.Second);
                        j += 3;
                        // Example: 10 text bytes put the time at 18-20, so j = 21 and the length
                        // field is 0, 23. The trailer fills 21-23 and the zeros 24-26, so j = 27
                        // and f = 28.
                        sendvalue[4] = (byte)((j + 2) / 256);
                        sendvalue[5] = (byte)((j + 2) % 256);
                        for (a = 0; a < j; a++)
                            tempv += sendvalue[a];
                        sendvalue[j] = (byte)(tempv % 256);
                        sendvalue[j + 1] = 0x2A;
                        sendvalue[j + 2] = m_nowiserror;
                        j += 3;
                        sendvalue[j] = (0x00);
                        sendvalue[j + 1] = (0x00);
                        sendvalue[j + 2] = (0x00);
                        j += 3;

                        // At this point j is the text length + 17, so more than 233 text bytes
                        // fails the row. The whole frame is still written into the 4096-byte
                        // buffer first.
                        if (j > 250)
                        {
                            isError = "Y";
                            errmsg = "字串超过限制长度";
                        }
                        f = (j + 1);
                    }
                    // Message frame: the same layout as 灯控: with 0xFF in byte 7 and the same
                    // 233-byte text limit. It skips the early room stamp and, after a delivery, is
                    // removed from the room table.
                    if (voicedata.IndexOf("信息:") == 0)
                    {
                        a = 5;
                        sendvalue[0] = 0x24;
                        sendvalue[1] = (byte)(kfcode / 256);
                        sendvalue[2] = (byte)(kfcode % 256);
                        sendvalue[3] = 0x11;
                        sendvalue[6] = 0x00;
                        sendvalue[7] = 0xff;
                        j = 8;
                        byte[] chararr1 = Encoding.Default.GetBytes(voicedata);
                        b = chararr1.Length;
                        while (a < b)
                        {
                            sendvalue[j] = chararr1[a];
                            a++;
                            j++;
                        }
                        sendvalue[j] = (byte)(nowtime.Hour);
                        sendvalue[j + 1] = (byte)(nowtime.Minute);
                        sendvalue[j + 2] = (byte)(nowtime.Second);
                        j += 3;
                        sendvalue[4] = (byte)((j + 2) / 256);
                        sendvalue[5] = (byte)((j + 2) % 256);
                        for (a = 0; a < j; a++)
                            tempv += sendvalue[a];
                        sendvalue[j] = (byte)(tempv % 256);
                        sendvalue[j + 1] = 0x2A;
                        sendvalue[j + 2] = m_nowiserror;
                        j += 3;
                        sendvalue[j] = (0x00);
                        sendvalue[j + 1] = (0x00);
                        sendvalue[j + 2] = (0x00);
                        j += 3;
                        if (j > 250)
                        {
                            isError = "Y";
                            errmsg = "字串超过限制长度";
                        }
                        f = (j + 1);
                    }
                    // Door-plate frame: command 0x22, 10 in byte 5 instead of a sequence, text
                    // from 6 and a one-byte length. Here j is the text length + 12, so more than
                    // 238 bytes fails. A failed 门牌: row is set back to 未发 rather than closed.
                    if (voicedata.IndexOf("门牌:") == 0)
                    {
                        a = 5;
                        sendvalue[0] = 0x24;
                        sendvalue[1] = (byte)(kfcode / 256);
                        sendvalue[2] = (byte)(kfcode % 256);
                        sendvalue[3] = 0x22;
                        sendvalue[5] = 10;
                        j = 6;
                        byte[] chararr1 = Encoding.Default.GetBytes(voicedata);
                        b = chararr1.Length;
                        while (a < b)
                        {
                            sendvalue[j] = chararr1[a];
                            a++;
                            j++;
                        }
                        sendvalue[j] = (byte)(nowtime.Hour);
                        sendvalue[j + 1] = (byte)(nowtime.Minute);
                        sendvalue[j + 2] = (byte)(nowtime.Second);
                        j += 3;
                        sendvalue[4] = (byte)(j - 5);

                        for (a = 0; a < j; a++)
                            tempv += sendvalue[a];
                        sendvalue[j] = (byte)(tempv % 256);
                        sendvalue[j + 1] = 0x2A;
                        sendvalue[j + 2] = m_nowiserror;
                        j += 3;
                        if (j > 250)
                        {
                            isError = "Y";
                            errmsg = "字串超过限制长度";
                        }
                        f = (j + 1);
                    }
                    // Switch frame: like 门牌: but with a fixed 51 in byte 6, text from 7 and the
                    // clock time instead of the label. Here j is the text length + 13, so the
                    // limit is 237 bytes.
                    if (voicedata.IndexOf("开关:") == 0)
                    {
                        a = 5;
                        sendvalue[0] = 0x24;
                        sendvalue[1] = (byte)(kfcode / 256);
                        sendvalue[2] = (byte)(kfcode % 256);
                        sendvalue[3] = 0x22;
                        sendvalue[5] = (10);
                        sendvalue[6] = (51);
                        j = 7;
                        byte[] chararr1 = Encoding.Default.GetBytes(voicedata);
                        b = chararr1.Length;
                        while (a < b)
                        {
                            sendvalue[j] = chararr1[a];
                            a++;
                            j++;
                        }
                        sendvalue[j] = (byte)(System.DateTime.Now.Hour);
                        sendvalue[j + 1] = (byte)(System.DateTime.Now.Minute);
                        sendvalue[j + 2] = (byte)(System.DateTime.Now.Second);
                        j += 3;
                        sendvalue[4] = (byte)(j - 5);
                        for (a = 0; a < j; a++)
                            tempv += sendvalue[a];
                        sendvalue[j] = (byte)(tempv % 256);
                        sendvalue[j + 1] = 0x2A;
                        sendvalue[j + 2] = m_nowiserror;
                        j += 3;
                        if (j > 250)
                        {
                            isError = "Y";
                            errmsg = "字串超过限制长度";
                        }
                        f = (j + 1);
                    }
                    // Main-screen frame. On BZQ_10 and BZQ_11 it has the 灯控: layout with 0xFE in
                    // byte 7 and no length check; b + 8 equals j + 2 there because the text starts
                    // at byte 5, so j = 8 + (b - 5) + 3. Other station types use command 0x11 with
                    // 0x00 and 0xFE at 5 and 6, text from 7, a one-byte length and a 237-byte
                    // limit.
                    if (voicedata.IndexOf("主屏:") == 0)
                    {
                        a = 5;
                        byte[] chararr1 = Encoding.Default.GetBytes(voicedata);
                        b = chararr1.Length;
                        //用17命令
                        if (BZQ_TYPE == "BZQ_10" || BZQ_TYPE == "BZQ_11")
                        {
                            sendvalue[0] = 0x24;
                            sendvalue[1] = (byte)(kfcode / 256);
                            sendvalue[2] = (byte)(kfcode % 256);
                            sendvalue[3] = 0x11;
                            sendvalue[6] = 0x00;
                            sendvalue[7] = 0xfe;
                            j = 8;
                            while (a < b)
                            {
                                sendvalue[j] = chararr1[a];
                                a++;
                                j++;
                            }
                            sendvalue[j] = (byte)(nowtime.Hour);
                            sendvalue[j + 1] = (byte)(nowtime.Minute);
                            sendvalue[j + 2] = (byte)(nowtime.Second);
                            j += 3;
                            sendvalue[4] = (byte)((b + 8) / 256);
                            sendvalue[5] = (byte)((b + 8) % 256);
                            for (a = 0; a < j; a++)
                                tempv += sendvalue[a];
                            sendvalue[j] = (byte)(tempv % 256);
                            sendvalue[j + 1] = 0x2A;
                            sendvalue[j + 2] = m_nowiserror;
                            j += 3;
                            f = (j + 1);
                        }
                        else
                        {
                            sendvalue[0] = 0x24;
                            sendvalue[1] = (byte)(kfcode / 256);
                            sendvalue[2] = (byte)(kfcode % 256);
                            sendvalue[3] = 0x11;
                            sendvalue[5] = 0x00;
                            sendvalue[6] = 0xfe;
                            j = 7;
                            while (a < b)
                            {
                                sendvalue[j] = chararr1[a];
                                a++;
                                j++;
                            }
                            sendvalue[j] = (byte)(nowtime.Hour);
                            sendvalue[j + 1] = (byte)(nowtime.Minute);
                            sendvalue[j + 2] = (byte)(nowtime.Second);
                            j += 3;
                            sendvalue[4] = (byte)(j - 5);
                            for (a = 0; a < j; a++)
                                tempv += sendvalue[a];
                            sendvalue[j] = (byte)(tempv % 256);
                            sendvalue[j + 1] = 0x2A;
                            sendvalue[j + 2] = m_nowiserror;
                            j += 3;
                            if (j > 250)
                            {
                                isError = "Y";
                                errmsg = "字串超过限制长度";
                            }
                            f = (j + 1);
                        }

                    }
                }
                catch (Exception err)
                {
                    // errmsg keeps the full exception text, which is escaped into senddesc below.
                    isError = "Y";
                    errmsg = "无效字符串：" + err.ToString();
                }
                // An unmatched prefix raises no error and leaves f at 0, and that is the length
                // passed to wf_net_senddata.
                if (isError == "Y")
                {
                    string strsha = "";
                    // A failed 门牌: row goes back to 未发 with a new dotime, so it stays pending. Any
                    // other failure closes the row as 已发 with errmsg as its description.
                    if (voicedata.IndexOf("门牌:") == 0)
                    {
                        strsha = "update bzq_send set sendstate='未发',dotime=" + getdate + " where id='" + MySqlHelper.EscapeString(pk_settaskwav) + "'";
                    }
                    else
                    {
                        strsha = "update bzq_send set sendstate='已发',senddesc='" + MySqlHelper.EscapeString(errmsg) + "',sendtime=" + getdate + " where id='" + MySqlHelper.EscapeString(pk_settaskwav) + "'";
                    }
                    basetool.wf_sqldo(strsha);
                    // On failure the room is stamped rather than removed.
                    wf_setkfsend(roomno, kfip);
                    Interlocked.Decrement(ref threadnum);

                }
                else
                {
                    
                    // Only a return value of 1 counts as delivered. Anything else records 远程设备无响应
                    // and adds one to retrynum.
                    if (wf_net_senddata(kfip, sendvalue, f, kfcode.ToString()) == 1)
                    {
                        //成功的先执行，没必要翻过来了吧，时间无所谓
                        string strsha = "update bzq_send set sendstate='已发',senddesc='成功',sendtime=" + getdate + " where id='" + MySqlHelper.EscapeString(pk_settaskwav) + "'";
                        basetool.wf_sqldo(strsha);
                        //在主屏通知时，把应发送的设定指令都全部设置成过期，这样就不用发送了
                        if (voicedata.IndexOf("主屏:") == 0)
                        {
                            // Affects only rows for this device (sbno = kfcode) that are not yet
                            // 已发, whose message starts with 主屏: and whose id is lower than this
                            // row's.
                            strsha = "update bzq_send set sendstate='已发',senddesc='过期',sendtime=" + getdate + " where sbno=" + kfcode + @" and sendstate <>'已发' and sendmessage like '主屏:%' and id<'" + MySqlHelper.EscapeString(pk_settaskwav) + "'";
                            basetool.wf_sqldo(strsha);
                        }
                        // Stores nowtime, the label wf_gettimelabel gave at the start, together
                        // with the target IP and the room.
                        strsha = "insert into bzq_hurrytimelabel(ip,kfname,timelabel) values ('" + MySqlHelper.EscapeString(kfip) + "','" + MySqlHelper.EscapeString(roomno) + "','" + nowtime.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                        basetool.wf_sqldo(strsha);
                        // These five prefixes drop the room from the table after a delivery; every
                        // other delivered message stamps it again.
                        if (voicedata.IndexOf("紧急情况") == 0 || voicedata.IndexOf("信息:") == 0 || voicedata.IndexOf("门牌:") == 0 || voicedata.IndexOf("主屏:") == 0 || voicedata.IndexOf("重启") == 0)
                        {
                            wf_unsetkfsend(roomno, kfip);
                        }
                        else
                            wf_setkfsend(roomno, kfip);
                    }
                    else
                    {
                        string strsha1 = "update bzq_send set sendstate='已发',senddesc='远程设备无响应',retrynum=retrynum+1,sendtime=" + getdate + " where id='" + MySqlHelper.EscapeString(pk_settaskwav) + "'";
                        basetool.wf_sqldo(strsha1);
                        wf_setkfsend(roomno, kfip);
                    }
                    // One decrement covers both outcomes of the send.
                    Interlocked.Decrement(ref threadnum);
                }
            }
        }
        /// <summary>
        /// Callers pass the target IP as roomip. The first entry whose room or IP matches gets the
        /// current time and a zero count. With no match, a new entry is appended while fewer than
        /// 450 are in use; when the table is full, nothing is recorded.
        /// </summary>
        private void wf_setkfsend(string roomno, string roomip)
        {
            string strfound;
            int h = 0;
            strfound = "N";
            // An exception during the scan restarts it, with no limit on the attempts.
            while (true)
            {
                try
                {
                    for (h = 0; h < nowroomqty; h++)
                    {
                        // The match is on room or IP, so a second room on the same IP finds and
                        // stamps the first room's entry.
                        if (hurryfh[h] == roomno || hurryip[h] == roomip)
                        {
                            strfound = "Y";
                            break;
                        }
                    }
                }
                catch
                {
                    continue;
                }
                break;
            }
            if (strfound == "Y")
            {//只是发送后对发送条数清零，因为是存在的数据，下一次发送才从上次发送的时间标记后开始对流水表中查询
                int i = 0;
                // At most three attempts: after the third exception the loop breaks without
                // writing.
                while (true)
                {
                    try
                    {
                        //此时这个时间是实际发送成功的时间
                        hurrytime[h] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        hurryqty[h] = 0;
                    }
                    catch
                    {
                        i++;
                        if (i < 3)
                            continue;
                    }
                    break;
                    
                }


            }
            else
            {
                int i = 0;
                while (true)
                {
                    try
                    {
                        // nowroomqty grows only after all four arrays have been written at the
                        // same index, so the parallel entries stay aligned.
                        if (nowroomqty < 450)
                        {
                            hurryqty[nowroomqty] = 0;
                            hurryfh[nowroomqty] = roomno;
                            hurryip[nowroomqty] = roomip;
                            hurrytime[nowroomqty] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            nowroomqty++;
                        }
                    }
                    catch
                    {
                        i++;
                        if (i < 3)
                            continue;
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// "Y" when neither the room nor the IP stands in the sending table with a time within the
        /// last seconds, else "N".
        /// </summary>
        private string wf_checkkfisuse(string roomno, string roomip, int seconds)
        {
            // Times are kept as fixed-width yyyy-MM-dd HH:mm:ss strings, so comparing the strings
            // follows time order. Example: seconds 30 at 10:00:30 gives a limit of 10:00:00. An
            // entry stamped 10:00:10 compares greater and yields "N", but one stamped exactly
            // 10:00:00 does not.
            string limit = System.DateTime.Now.AddSeconds(-seconds).ToString("yyyy-MM-dd HH:mm:ss");
            for (int h = 0; h < nowroomqty; h++)
            {
                if ((hurryfh[h] == roomno || hurryip[h] == roomip) && limit.CompareTo(hurrytime[h]) < 0)
                    return "N";
            }
            return "Y";
        }
        /// <summary>
        /// Removes every entry whose room and IP both match, which is stricter than the room-or-IP
        /// match of wf_setkfsend. Each removal moves the last entry into the freed slot and shrinks
        /// nowroomqty.
        /// </summary>
        private void wf_unsetkfsend(string roomno, string roomip)
        {
            int h = 0;
            string strfound;
            strfound = "Y";
            // A pass that removes something forces another pass, because the entry moved into slot
            // h is not checked again once the for loop moves on. The loop ends after a pass that
            // finds nothing; an exception also forces another pass.
            while (strfound == "Y")
            {
                strfound = "N";
                try
                {
                    for (h = 0; h < nowroomqty; h++)
                    {
                        if (hurryfh[h] == roomno && hurryip[h] == roomip)
                        {
                            strfound = "Y";
                            //从有数据的最后一个点保留最后一条，覆盖当前最后一条的数据
                            if (h == nowroomqty - 1)
                            {
                                // The last slot only needs clearing; hurrytime is left as is
                                // because the slot now lies outside the count.
                                hurryfh[h] = "";
                                hurryip[h] = "";
                                hurryqty[h] = 0;
                                nowroomqty--;
                            }
                            else
                            {
                                // Example: with entries A, B, C, removing A leaves C, B and
                                // nowroomqty drops from 3 to 2.
                                hurryfh[h] = hurryfh[nowroomqty - 1];
                                hurryip[h] = hurryip[nowroomqty - 1];
                                hurrytime[h] = hurrytime[nowroomqty - 1];
                                hurryqty[h] = hurryqty[nowroomqty - 1];
                                nowroomqty--;
                            }
                        }
                    }
                }
                catch
                {
                    strfound = "Y";
                }
            }
        }
    }
}
