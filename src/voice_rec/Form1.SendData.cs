/*
 * Pushes queued configuration data, voice, relay and file commands from the bzq_send and
 * bzq_send_data tables to devices over TCP port 8000, and writes each outcome back to those
 * tables. wf_senddata runs as one worker per room. It takes the oldest pending bzq_send_data row
 * for that room, cuts its text into 128-byte frames, sends each frame over a fresh connection and
 * records the result. When the room's queue is empty it may queue a '重启' row. The
 * wf_sendroomcontrol_* methods build single command frames and pass them to wf_net_senddata, which
 * retries connect, send and receive. File pushes call wf_sendfilebegin, wf_sendfiledata and
 * wf_sendfileover in that order, while wf_sendfile_MINI turns a file into a bzq_send_data row for
 * the worker. Every frame starts with 0x24 and two device bytes, carries a length, a payload and a
 * low-byte additive checksum, and ends with 0x2a and flag bytes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Threading;
using System.Text;
using System.Management;
using System.Security.Cryptography;
using RestSharp;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;
using System.Data;
using System.Data.SqlClient;

namespace voice_rec
{
    public partial class Form1 : Form
    {
        //发送数据线程
        private void wf_senddata(object ss)
        {
            // Scratch counters: i later holds the encoded length modulo the frame size, j indexes
            // the payload copy, and iii is the current chunk length.
            int i = 0;
            int j;
            // Payload bytes per frame. nowlen advances by this stride for each chunk, while nowpos
            // advances by one, so each address value covers one whole chunk.
            int onenettolen = 128;
            int iii;
            long oknum;
            long nowpos = 0;
            long yhjscount = 0;
            long nowlen = 0;
            // lchsenderr is the text written to senddesc. lchsenddata "Y" means the record was
            // abandoned and all of this device's remaining rows get closed. lchsend "N" means the
            // row is rejected before anything is sent.
            string lchsenderr = "成功";
            string lchsenddata = "N";
            string lchsend = "Y";
            string id;
            string roomno = "";
            string devno = "";
            string dataleixing;
            string reid;

            byte[] senddata = new byte[1024];
            byte[] recvdata = new byte[40];
            string[,] s;

            string sql;
            string ip = "";
            string needsenddata;
            string dotime;

            //用于延时发送信息
            string[,] resends;
            // msiderr holds the rejection reason. nowretryi counts failures for the current
            // record. resend set to true makes the do-while send the record again from its first
            // chunk.
            string msiderr = "";
            byte nowretryi = 0;
            bool resend;

            //计数
            Interlocked.Increment(ref threadnum);
            // The room number comes from the thread argument and filters every query. The select
            // reassigns it from the row's roomno column, which the WHERE clause makes equal to it.
            roomno = ss.ToString();


            // Each pass handles one row and then pauses 300 ms. The loop ends when no pending row
            // is left. The abandon path below instead returns from inside the loop and skips the
            // '重启' step after it.
            while (true)
            {
                lchsenderr = "成功";  //发送结果信息
                lchsenddata = "N";    //发送对象 N:发送结束
                lchsend = "Y";
                if (g_databasetype == "SQL SERVER")
                {
                    // Picks the lowest-id '未发' row whose dotime is between now and 50 minutes ago.
                    // Rows scheduled later or older than 50 minutes are skipped. Here a null
                    // sendstate counts as '未发', and a null reid reads as 0.
                    sql = "select top 1 roomno,sbno,senddata,dotime,id,datatype,ip,isnull(reid,0) from bzq_send_data where roomno='" + wf_sqlstr(roomno) + "' and (isnull(sendstate,'未发')='未发' and datediff(mi,dotime,getdate())<50) and datediff(mi,dotime,getdate())>=0 order by id asc";
                }
                else
                {
                    // MySQL form of the same selection. Here a row with a null sendstate does not
                    // match.
                    sql = "select roomno,sbno,senddata,dotime,id,datatype,ip,reid from bzq_send_data where roomno='" + wf_sqlstr(roomno) + "' and (sendstate='未发' and TIMESTAMPDIFF(MINUTE,dotime,NOW())<50) and TIMESTAMPDIFF(MINUTE,dotime,NOW())>=0 order by id asc LIMIT 1";
                }

                // Asks for 8 columns in the select's order. An empty array means no row matched.
                s = basetool.wf_sqldo_fh (sql, 8);

                if (s.Length > 0)
                {
                    id = s[0, 4];
                    roomno = s[0, 0];
                    devno = s[0, 1];
                    needsenddata = s[0, 2];
                    dotime = s[0, 3];
                    dataleixing = s[0, 5];
                    ip = s[0, 6];
                    reid = s[0, 7];
                    wf_setkfsend(roomno, ip);
                    // The row is set to '正发' before sending, so the next select, which looks only
                    // for '未发', cannot pick it again.
                    sql = "update bzq_send_data set sendstate='正发' where id=" + id;
                    basetool.wf_sqldo (sql);
                }
                else
                {
                    break;
                }
                // Each data type maps to a start address. Its low 16 bits go into frame bytes 5
                // and 6 and the part above goes into the high-segment byte. For example, 0x1e060
                // gives bytes 0xe0, 0x60 and a high segment of 1. Any other type is rejected with
                // '无效数据类型'.
                switch (dataleixing)
                {
                    case "报钟器流程数据":
                        nowpos = 0x6140;
                        break;
                    case "服务项目数据":
                        nowpos = 0x6600;
                        break;
                    case "服务类型数据":
                        nowpos = 0x6620;
                        break;
                    case "技师类型数据":
                        nowpos = 0x6640;
                        break;
                    case "商品数据":
                        nowpos = 0x6660;
                        break;
                    case "房间类型数据":
                        nowpos = 0x67a0;
                        break;
                    case "房间数据":
                        nowpos = 0xfe00;
                        break;
                    case "小项目数据":
                        nowpos = 0xffe0;
                        break;
                    case "本机设置数据":
                        nowpos = 0x6120;
                        break;
                    case "功能定制数据":
                        nowpos = 0x6860;
                        break;
                    case "术语定制数据":
                        nowpos = 0x6880;
                        break;
                    case "门牌配对":
                        nowpos = 0x1e060;
                        break;
                    case "房控设置数据":
                        nowpos = 0x1e040;
                        break;
                    default:
                        lchsend = "N";
                        msiderr = "无效数据类型";
                        break;
                }
                // An empty ip rejects the row even when its type is known.
                if (ip == "")
                {
                    lchsend = "N";
                    msiderr = "无效IP";
                }
                if (lchsend == "Y")
                {
                    while (true)
                    {
                        // Strips every trailing '\0' character from the ip before it is parsed.
                        if (ip.Substring(ip.Length - 1, 1) == "\0")
                        {
                            ip = ip.Substring(0, ip.Length - 1);
                        }
                        else
                        {
                            break;
                        }
                    }

                    //判断IP
                    try
                    {
                        // The address must split into exactly four dot-separated parts, each
                        // parsing to 0–255. Fewer parts or non-numeric text throw, and the catch
                        // rejects the row the same way.
                        string[] sips = ip.Split('.');
                        if (sips.Length != 4)
                        {
                            lchsend = "N";
                            msiderr = "无效IP";
                        }
                        for (iii = 0; iii < 4; iii++)
                        {
                            if (int.Parse(sips[iii]) < 0 || int.Parse(sips[iii]) > 255)
                            {
                                lchsend = "N";
                                msiderr = "无效IP";
                            }
                        }
                    }
                    catch
                    {
                        lchsend = "N";
                        msiderr = "无效IP";
                    }
                }//end判断IP

                // A rejected row is closed as '已发' with the reason in senddesc, and so is its
                // parent bzq_send row found through reid. Any exception simply repeats both
                // updates until they go through.
                if (lchsend == "N")
                {
                    while (true)
                    {
                        try
                        {
                            sql = "update bzq_send_data set sendstate='已发',senddesc='" + msiderr + "',sendtime=" + getdate + " where id=" + id;
                            basetool.wf_sqldo (sql);
                            //修改bzq_send
                            sql = "update bzq_send set sendstate='已发',senddesc='" + msiderr + "' where id=" + reid;
                            basetool.wf_sqldo (sql);
                        }
                        catch
                        {
                            continue;
                        }
                        break;
                    }
                    wf_setkfsend(roomno, ip);
                }
                else
                {
                    wf_setkfsend(roomno, ip);

                    #region //正式发送
                    // Read errors and empty replies count together for the record: the third one
                    // ends it.
                    nowretryi = 0;
                    // The body is one full pass over the record. It repeats only when a 0x31 reply
                    // asks for a restart.
                    do
                    {
                        resend = false;
                        // The sbno column is parsed as the device number. Its high and low bytes
                        // fill frame bytes 1 and 2, so 300 becomes 0x01, 0x2c.
                        oknum = Int64.Parse(devno);
                        lasthurryxh++;
                        // A last frame of 1–9 bytes gets ten spaces appended. For example, 261
                        // bytes leaves 5, so the text grows to 271 and the last frame carries 15
                        // bytes. On a restart the check runs again, but the padded remainder is
                        // 11–19, so no second padding is added.
                        i = (Encoding.Default.GetBytes(needsenddata)).Length % onenettolen;
                        if (i != 0 && i < 10)
                        {
                            needsenddata = needsenddata + "          ";
                        }
                        // Frames are cut by encoded byte count, not character count.
                        // Encoding.Default is the system ANSI code page on .NET Framework.
                        byte[] data = Encoding.Default.GetBytes(needsenddata);
                        // nowlen is the byte offset of the current chunk. It moves in the retry
                        // logic below, not in the for header.
                        for (nowlen = 0; nowlen < data.Length; )
                        {
                            // A full chunk is 128 bytes. Only the final chunk can be shorter.
                            if ((nowlen + onenettolen) <= data.Length)
                            {
                                iii = onenettolen;
                            }
                            else
                            {
                                iii = data.Length - (int)nowlen;
                            }

                            yhjscount = 0;
                            // Frame layout: 0x24, device high, device low, 0x01, length, address
                            // high, address low, payload, checksum, 0x2a, high segment, 0.
                            // yhjscount sums every byte before the checksum, and only its low byte
                            // is sent.
                            senddata[0] = 0x24;
                            senddata[1] = (byte)(oknum / 0x100);
                            senddata[2] = (byte)(oknum % 0x100);
                            senddata[3] = 0x01;//hurryxh
                            yhjscount = 0x24 + oknum / 0x100 + oknum % 0x100 + 0x01;

                            // The length counts the two address bytes plus the payload, so a full
                            // chunk gives 130.
                            senddata[4] = (byte)(iii + 0x02);
                            yhjscount = yhjscount + iii + 0x02;
                            senddata[5] = (byte)(nowpos / 0x100);
                            yhjscount = yhjscount + nowpos / 0x100;
                            senddata[6] = (byte)(nowpos % 0x100);
                            yhjscount = yhjscount + nowpos % 0x100;

                            for (j = 0; j < iii; j++)
                            {
                                senddata[j + 7] = data[j + nowlen];
                                yhjscount = yhjscount + data[j + nowlen];
                            }
                            // After the copy loop j equals iii, so the trailer follows the payload
                            // directly. The frame is iii+11 bytes long, at most 139 of the
                            // 1024-byte buffer.
                            senddata[j + 7] = (byte)yhjscount;
                            senddata[j + 8] = 0x2a;//*
                            senddata[j + 9] = (byte)(nowpos / 65536);//高段号
                            senddata[j + 10] = 0;//是否需要返回判断

                            // Every chunk opens its own TCP connection to port 8000, and the Close
                            // after the try releases it.
                            IPEndPoint ipep = new IPEndPoint(IPAddress.Parse(ip), 8000); //把ip和端口转化为IPEndPoint 实例
                            Socket server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);  //创建一个Tcpsocket
                            try
                            {
                                // A reply that does not come within 5 s raises SocketException.
                                // The inner catch treats that as no response.
                                server.ReceiveTimeout = 5000;// 5秒钟接收超时
                                server.Connect(ipep);    //建立连接
                                server.Send(senddata, 0, j + 11, SocketFlags.None);  //发送信息
                                Thread.Sleep(10);
                                try
                                {
                                    int len = server.Receive(recvdata);
                                    if (len > 0)
                                    {
                                        // Only a first byte of 0x31 counts as a device-side read
                                        // error. 0x30 or any other non-empty reply lets the chunk
                                        // count as delivered and the loop moves on.
                                        if (recvdata[0] == 0x30)
                                        {
                                            server.Disconnect(false);
                                        }
                                        else if (recvdata[0] == 0x31)
                                        {
                                            server.Disconnect(false);
                                            writelog("设备" + devno + "读取数据错误" + recvdata[0].ToString() + " " + recvdata[1].ToString());
                                            // The first two 0x31 replies restart the record. The
                                            // third forces nowlen past the end, and the nowretryi
                                            // check below then closes the record as '远程设备无响应'.
                                            nowretryi++;
                                            if (nowretryi < 3)
                                            {
                                                server.Close();
                                                // Leaving the chunk loop with resend set restarts
                                                // the whole record from the first chunk, at its
                                                // first address.
                                                nowpos = nowpos - nowlen / onenettolen;
                                                resend = true;
                                                break;
                                            }
                                            lchsenddata = "Y";
                                            // Pushing nowlen beyond the data length ends the chunk
                                            // loop after the shared failure check.
                                            nowlen = data.Length + 1;
                                        }
                                    }
                                    else
                                    {
                                        // An empty reply adds one to the failure count. The step
                                        // back below is undone by the advance at the end of the
                                        // chunk, so the same chunk goes out again unless this was
                                        // the third failure.
                                        server.Disconnect(false);
                                        Thread.Sleep(100);
                                        nowretryi++;
                                        writelog("设备" + devno + "读取数据：" + len.ToString());
                                        // The chunk was not acknowledged, so it goes out again.
                                        nowpos--;
                                        nowlen = nowlen - onenettolen;
                                    }
                                }
                                catch (SocketException ex1)
                                {
                                    // A receive timeout or socket error sets the count to 20, so
                                    // the check below abandons the record at once without a
                                    // resend.
                                    lchsenderr = "远程设备无响应";
                                    server.Disconnect(false);
                                    writelog("设备" + devno + "链接错误5：" + ex1.Message);
                                    nowretryi = 20;
                                }
                            }
                            catch (SocketException)
                            {
                                // A failed connect or send is handled like a receive failure: no
                                // retry, and the record is abandoned.
                                if (server.Connected) server.Disconnect(false);
                                lchsenderr = "远程设备无响应";
                                nowretryi = 20;
                            }
                            server.Close();
                            // This is the single exit test for every failure path. At three or
                            // more failures it ends the chunk loop; otherwise it advances to the
                            // next address and offset.
                            if (nowretryi >= 3)
                            {
                                lchsenderr = "远程设备无响应";
                                lchsenddata = "Y";
                                nowlen = data.Length + 1;
                            }
                            else
                            {
                                nowpos++;
                                nowlen = nowlen + onenettolen;
                            }
                        }
                    } while (resend);

                    // Abandon path. Every row of this device with id at or above the current one
                    // is closed with the result text, including rows of other data types still
                    // queued. Parent bzq_send rows not already '成功' get retrynum+1 and a dotime
                    // one minute ahead.
                    if (lchsenddata == "Y")
                    {
                        while (true)
                        {
                            try
                            {
                                if (g_databasetype == "SQL SERVER")
                                {
                                    sql = "update bzq_send_data set sendstate='已发',senddesc='" + lchsenderr + "',sendtime=" + getdate + " where sbno=" + oknum + " and id>=" + id;
                                }
                                else
                                {
                                    sql = "update bzq_send_data set sendstate='已发',senddesc='" + lchsenderr + "',sendtime=" + getdate + " where sbno=" + oknum + " and id>=" + id;
                                }

                                basetool.wf_sqldo(sql);

                                if (g_databasetype == "SQL SERVER")
                                {
                                    sql = "update bzq_send set retrynum=retrynum+1,dotime=dateadd(mi,1,getdate()),sendstate='已发',senddesc='" + lchsenderr + "' where senddesc<>'成功' and sbno=" + oknum + " and id in (select reid from bzq_send_data where sbno=" + oknum + " and id>=" + id + " )";
                                }
                                else
                                {
                                    sql = "update bzq_send set retrynum=retrynum+1,dotime=ADDTIME(NOW(),'00:01:00'),sendstate='已发',senddesc='" + lchsenderr + "' where senddesc<>'成功' and sbno=" + oknum + " and id in (select reid from bzq_send_data where sbno=" + oknum + " and id>=" + id + " )";
                                }

                                basetool.wf_sqldo (sql);
                                wf_unsetkfsend(roomno, ip);
                                // The count taken at thread start must be released here, because
                                // this return skips the release at the end of the method.
                                Interlocked.Decrement(ref threadnum);
                                return;
                            }
                            catch
                            {
                                continue;
                            }
                        }
                    }
                    nowretryi++;
                    while(true)
                    {
                        try
                        {
                            // Normal completion closes this row and its parent through reid with
                            // lchsenderr, which stays '成功' unless a failure path changed it.
                            // Failed updates are retried until they succeed.
                            sql = "update bzq_send_data set sendstate='已发',senddesc='" + lchsenderr + "',sendtime=" + getdate + " where id=" + id;
                            basetool.wf_sqldo (sql);
                            //修改bzq_send
                            sql = "update bzq_send set sendstate='已发',senddesc='" + lchsenderr + "' where id=" + reid;
                            basetool.wf_sqldo (sql);
                            wf_unsetkfsend(roomno, ip);
                        }
                        catch
                        {
                            continue;
                        }
                        break;
                    }
                    #endregion
                }
                Thread.Sleep (300);
            }

            // With the queue empty, the room's old '重启' rows are deleted. A new '重启' row is
            // inserted only when the count finds no future-dated bzq_send row for the room that is
            // '未发' or failed with anything but '文件不存在'.
            while(true)
            {
                try
                {
                    //删除旧数据
                    sql = "delete from bzq_send where sendmessage='重启' and roomno='" + wf_sqlstr(roomno) + "'";
                    basetool.wf_sqldo (sql);
                    if (g_databasetype == "SQL SERVER")
                    {
                        sql = "select isnull(count(id),0) from bzq_send where (sendstate='未发' or (senddesc<>'成功' and senddesc<>'文件不存在')) and roomno='" + wf_sqlstr(roomno) + "' and dotime>getdate()";
                    }
                    else
                    {
                        sql = "select isnull(count(id),0) from bzq_send where (sendstate='未发' or (senddesc<>'成功' and senddesc<>'文件不存在')) and roomno='" + wf_sqlstr(roomno) + "' and dotime>NOW()";
                    }
                    resends = basetool.wf_sqldo_fh (sql, 1);
                    if (resends.Length > 0)
                    {
                        if (int.Parse(resends[0, 0]) == 0)
                        {
                            if (g_databasetype == "SQL SERVER")
                            {
                                // The restart row uses devno and ip from the last row this thread
                                // handled. They stay empty if the first select found nothing.
                                sql = "insert into  bzq_send (sbno,sendmessage,dotime,sendstate,roomno,ip) values ('"+ wf_sqlstr(devno) + "','重启',getdate(),'未发','" + wf_sqlstr(roomno) + "','"+wf_sqlstr(ip)+"')";
                            }
                            else
                            {
                                sql = "insert into  bzq_send (sbno,sendmessage,dotime,sendstate,roomno,ip) values ('"+ wf_sqlstr(devno) + "','重启',NOW(),'未发','" + wf_sqlstr(roomno) + "','"+wf_sqlstr(ip)+"')";
                            }

                            basetool.wf_sqldo (sql);
                        }
                    }
                }
                catch
                {
                    continue;
                }
                break;
            }

            // Releases the room and ip and the thread count taken at start, on the path where the
            // queue ran out normally.
            wf_unsetkfsend(roomno, ip);
            Interlocked.Decrement(ref threadnum);
        }

        //tts语音文本发送房间控制
        private int wf_sendroomcontrol_tts(string id, string roomno, string dotime, long devno, string ip, string senddata)
        {
            // senddata has a fixed layout: characters 4–5 are the volume, 7–8 the speed, and
            // everything from index 10 is a comma-separated phrase list. For example, "50" and
            // "05" at those positions give volume 50 and speed 5.
            wf_setkfsend(roomno, ip);

            int volume = int.Parse(senddata.Substring(4, 2));//音量
            int wavspeed = int.Parse(senddata.Substring(7, 2));//语速
            string msgstr = senddata.Substring(10);//信息

            //判断需要加载的语音文件
            senddata = msgstr;
            string[] ss = senddata.Split(',');


            //写日志
            string sql = "update bzq_send set sendstate='已发',senddesc='成功',sendtime=" + getdate + " where id=" + id;

            // The bzq_send row is marked '成功' before any audio is produced or sent, so later
            // problems leave that status unchanged.
            basetool.wf_sqldo(sql);

            // Each phrase needs c:\bzq_voice\TTS\<phrase>.wav. Missing ones are created through
            // wf_tts_baidu before the whole list goes to wf_sendwav_list.
            for (int k = 0; k < ss.Length; k++)
            {
                if (!File.Exists("c:\\bzq_voice\\TTS\\" + ss[k] + ".wav"))
                {
                    wf_tts_baidu(ss[k]);
                }
            }

            wf_sendwav_list(ss, ip, volume, wavspeed);
            return 1;
        }
        //语音文本发送
        private int wf_sendroomcontrol_voice(string id, string roomno, string dotime, long devno, string ip, string senddata)
        {
            // Builds a command 0x2f frame. Characters 3–4 are the volume, 6–7 the speed, and from
            // index 9 comes a comma-separated list of numbers, each sent as one byte starting at
            // data[8].
            byte[] data = new byte[1024];
            int j = 0;

            wf_setkfsend(roomno, ip);

            data[0] = 0x24;
            data[1] = (byte)(devno / 0x100);
            data[2] = (byte)(devno % 0x100);
            data[3] = 0x2f;//命令符2f
            // The checksum seed adds the start byte, both device bytes and the command. Volume,
            // speed, every list value and both length bytes are added afterward, and the low byte
            // is stored.
            j = 0x24 + (int)(devno / 0x100) + (int)(devno % 0x100) + 0x2f; //计算校验码
            data[6] = (byte)int.Parse(senddata.Substring(3, 2));//音量
            j = j + int.Parse(senddata.Substring(3, 2));
            data[7] = (byte)int.Parse(senddata.Substring(6, 2));//语速
            j = j + int.Parse(senddata.Substring(6, 2));
            string voicenamestr = senddata.Substring(9);//说话内容
            string[] ss = voicenamestr.Split(',');
            int i;
            for (i = 0; i < ss.Length; i++)
            {
                data[8 + i] = (byte)int.Parse(ss[i]);
                j = j + int.Parse(ss[i]);
            }
            // After the loop i holds the number of list entries. The length field is entries+10,
            // so two entries give length 12, the checksum at data[10] and a 16-byte frame.
            i += 10;
            data[4] = (byte)(i / 256);
            j = j + (i / 256);
            data[5] = (byte)(i % 256);
            j = j + (i % 256);
            data[8 + i - 10] = (byte)(j % 0x100);
            data[9 + i - 10] = 0x2a;//*
            data[10 + i - 10] = 0x01;//高段号
            data[11 + i - 10] = 0;//是否需要返回判断
            data[12 + i - 10] = 0;
            data[13 + i - 10] = 0;

            // The frame sent is i+4 bytes, which ends at the last zero byte. bzq_send is updated
            // only when wf_net_senddata reports success, but the method returns 1 either way.
            if (wf_net_senddata(ip, data, i + 4, devno.ToString()) > 0)
            {
                string sql = "update bzq_send set sendstate='已发',senddesc='成功',sendtime=" + getdate + " where id=" + id;
                basetool.wf_sqldo (sql);
            }
            return 1;
        }
        //工控板继电器发送房间控制
        private int wf_sendroomcontrol_switch(string id, string roomno, string dotime, long devno, string ip, string senddata)
        {
            // Builds a command 0x30 frame from five-character groups starting at index 3. The two
            // digits at the group start become a byte value, and the digit three places in is
            // stored as its ASCII code. For example, a group "12,1," yields '1' (0x31) followed by
            // 12.
            byte[] data = new byte[1024];
            int j = 0;

            wf_setkfsend(roomno, ip);
            data[0] = 0x24;
            data[1] = (byte)(devno / 0x100);
            data[2] = (byte)(devno % 0x100);
            data[3] = 0x30;
            j = 0;
            int i = 3;
            int k = 6;

            while (i < senddata.Length)
            {
                data[k] = (byte)(int.Parse(senddata.Substring(i + 3, 1)) + 48);
                data[k + 1] = (byte)int.Parse(senddata.Substring(i, 2));
                k = k + 2;
                i = i + 5;
            }
            // The high length byte is always 0 and the low byte is k+2. For two groups k ends at
            // 10, so the length is 12.
            data[4] = 0;
            data[5] = (byte)(k + 2);
            // Unlike the other builders, the checksum is summed directly over data[0] through
            // data[k-1], which includes both length bytes.
            for (i = 0; i < k; i++) j = j + data[i];

            data[k] = (byte)(j % 0x100);//校验码
            data[k + 1] = 0x2a;//*
            // The reply flag comes from m_nowiserror. The frame sent is k+3 bytes, ending at this
            // flag.
            data[k + 2] = m_nowiserror;//是否需要返回判断

            if (wf_net_senddata(ip, data, k + 3, devno.ToString()) > 0)
            {
                string sql = "update bzq_send set sendstate='已发',senddesc='成功',sendtime=" + getdate + " where id=" + id;
                basetool.wf_sqldo (sql);
            }
            return 1;
        }
        //从音频库中发送wav文件
        private int wf_getwavlib(string id, string roomno, string dotime, long devno, string ip, string selectcommand, string needcreatelib)
        {
            // The clip is recfilepath\WAVLIB\<selectcommand>.wav. If it is missing, it is
            // synthesized with text_to_speech; a nonzero result marks the row '云端获取数据失败' and
            // returns 1.
            string wavfileroute = recfilepath + "\\WAVLIB\\" + selectcommand + ".wav";
            string voiceinfo = selectcommand;
            string sql;

            if (!File.Exists(wavfileroute))
            {
                if (text_to_speech(voiceinfo, wavfileroute, tts_params) != 0)
                {

                    sql = "update bzq_send set sendstate='已发',senddesc='" + "云端获取数据失败' where id=" + id.ToString();

                    basetool.wf_sqldo (sql);
                    return 1;
                }
            }

            // With "Y" the clip is copied to the device's 2:\WAVLIB through wf_sendfile; the "文件:"
            // prefix is the three characters wf_sendfile strips. Otherwise it is played through
            // wf_sendwav.
            if (needcreatelib == "Y")
            {
                wf_sendfile(id, roomno, dotime, devno, ip, "文件:" + recfilepath + "\\WAVLIB\\" + voiceinfo + ".wav" + " 2:\\WAVLIB\\" + voiceinfo + ".wav");
            }else wf_sendwav(wavfileroute, ip);
            //写日志 (wf_sendfile writes its own result)
            sql = "update bzq_send set sendstate='已发',senddesc='成功',sendtime=" + getdate + " where id=" + id;
            if (needcreatelib != "Y") basetool.wf_sqldo (sql);
            // wf_setkfsend runs again after the send, and the method returns 0 on both branches.
            wf_setkfsend(roomno, ip);
            return 0;
        }
        //发送文件开始命令2c
        private int wf_sendfilebegin(string id, string roomno, string dotime, long devno, string ip, string tofilename)
        {
            // Command 0x2c announces the target file name. The device bytes are fixed at 0 and 1
            // whatever devno is; devno only reaches wf_net_senddata's log messages.
            byte[] data = new byte[1024];
            int j = 0;
            int k = 0;

            wf_setkfsend(roomno, ip);
            data[0] = 0x24;
            data[1] = 0 / 0x100;
            data[2] = 1 % 0x100;
            data[3] = 0x2c;//命令符
            // 0x51 is the sum of the fixed header bytes: 0x24 + 0 + 1 + 0x2c = 81.
            j = 0x51; //校验初值
            byte[] tofile = Encoding.Default.GetBytes(tofilename); //将目标文件名放入byte【】
            // The length counts the name bytes plus ten, so a 20-byte name gives length 30 and a
            // 31-byte frame. Bytes 6 and 7 are sequence number 0.
            int tfilelen = tofile.Length + 2 + 0x8;

            data[4] = (byte)(tfilelen / 0x100);// 长度 tofile+2+8
            j = j + (tfilelen / 0x100);
            data[5] = (byte)(tfilelen % 0x100);//同上 （tofile+2+8）的低八位
            j = j + (tfilelen % 0x100);
            data[6] = 0 / 0x100;//序号
            j = j + (0 / 0x100);
            data[7] = 0 % 0x100;
            j = j + (0 % 0x100);
            for (k = 0; k < tofile.Length; k++)
            {
                data[8 + k] = tofile[k];
                j = j + tofile[k];
            }
            k = tofile.Length;
            data[8 + k] = (byte)(j % 0x100);
            data[9 + k] = 0x2a;//*
            data[10 + k] = 0;//	是否需要返回判断

            // The reply flag here is 0. The result of wf_net_senddata, 1 or -1, is returned
            // unchanged.
            return wf_net_senddata(ip, data, k + 11, devno.ToString());

        }

        //发送文件数据2d

        private int wf_sendfiledata(string id, string roomno, string dotime, long devno, string ip, string refilename)
        {
            // Sends the file in chunks of up to 500 bytes as command 0x2d frames. Each frame
            // carries a sequence number k in bytes 6 and 7 and asks for a reply check with flag 1.
            byte[] data = new byte[1024];
            int maxlen = 500;

            int j = 0;
            int k = 0;
            int filelen = 0;
            int i;
            int tlen = 0;
            int tpos = 0;
            FileStream fs = null;
            // Retries every second, calling wf_setkfsend each time, until the file opens and is
            // non-empty. There is no other way out of this loop.
            while (true)
            {
                try
                {
                    if (fs != null)
                    {
                        fs.Dispose();
                        fs.Close();
                    }
                    fs = new FileStream(refilename,
                            FileMode.Open, FileAccess.Read, FileShare.Read);
                    filelen = (int)fs.Length;
                }
                catch
                {
                    wf_setkfsend(roomno, ip);
                    Thread.Sleep(1000);
                    continue;
                }
                if (fs != null && filelen != 0)
                {
                    break;
                }
                else
                {
                    wf_setkfsend(roomno, ip);
                    Thread.Sleep(1000);
                }
            }
            // The whole file is read with one Read call, and only the n bytes it reports are sent.
            byte[] bt0 = new byte[filelen];
            int n = fs.Read(bt0, 0, bt0.Length);
            fs.Close();
            while (tpos < n)
            {
                string writelchs = "";
                wf_setkfsend(roomno, ip);
                writelchs = "开始:" + DateTime.Now.ToString();

                data[0] = 0x24;
                data[1] = 0 / 0x100;
                data[2] = 1 % 0x100;
                data[3] = 0x2d;//命令符

                // 0x52 is the header sum 0x24 + 0 + 1 + 0x2d = 82.
                j = 0x52; //校验初值

                // The length is the chunk size plus ten. A 1200-byte file goes out as chunks of
                // 500, 500 and 200 with sequences 0, 1 and 2 and lengths 510, 510 and 210.
                if ((n - tpos) >= maxlen)
                {
                    tlen = maxlen + 2 + 0x8;
                }
                else
                {
                    tlen = ((n - tpos) + (2 + 0x8));
                }
                data[4] = (byte)(tlen / 0x100);// 长度
                j = j + (tlen / 0x100);
                data[5] = (byte)(tlen % 0x100);//同上 的低八位
                j = j + (tlen % 0x100);
                data[6] = (byte)(k / 0x100);//序号
                j = j + (k / 0x100);
                data[7] = (byte)(k % 0x100);
                j = j + (k % 0x100);

                for (i = 0; i < (tlen - 10); i++)
                {
                    data[8 + i] = bt0[tpos + i];
                    j = j + bt0[tpos + i];
                }
                i = tlen - 10;
                data[8 + i] = (byte)(j % 0x100);
                data[9 + i] = 0x2a;//*
                data[10 + i] = 1;//	是否需要返回判断
                writelchs = writelchs + "开始发送：" + DateTime.Now.ToString();
                // The first chunk that fails makes the method return -1 with the rest unsent.
                // Otherwise it returns 1 after the last chunk, with 60 ms between chunks.
                if (wf_net_senddata(ip, data, i + 11, devno.ToString()) < 0) return -1;
                k++;
                tpos = tpos + tlen - 10;
                writelchs = writelchs + "发送完毕：" + DateTime.Now.ToString();
                Thread.Sleep(60);

            }
            return 1;
        }
        //发送结束命令2e
        private int wf_sendfileover(string id, string roomno, string dotime, long devno, string ip, string tofilename)
        {
            // Command 0x2e closes the transfer. It has no payload, a length of 10, sequence 0,
            // reply flag 1 and an 11-byte frame.
            byte[] data = new byte[1024];
            int j = 0;
            int k = 0;

            wf_setkfsend(roomno, ip);
            data[0] = 0x24;
            data[1] = 0 / 0x100;
            data[2] = 1 % 0x100;
            data[3] = 0x2e;//命令符
            // 0x53 is the header sum 0x24 + 0 + 1 + 0x2e = 83.
            j = 0x53; //校验初值
            int tfilelen = 0 + 2 + 0x8;

            data[4] = (byte)(tfilelen / 0x100);// 长度 2+8
            j = j + (tfilelen / 0x100);
            data[5] = (byte)(tfilelen % 0x100);//同上 （2+8）的低八位
            j = j + (tfilelen % 0x100);
            data[6] = (byte)(k / 0x100);//序号
            j = j + (k / 0x100);
            data[7] = (byte)(k % 0x100);
            j = j + (k % 0x100);
            data[8 + k] = (byte)(j % 0x100);
            data[9 + k] = 0x2a;//*
            data[10 + k] = 1;//	是否需要返回判断

            return wf_net_senddata(ip, data, k + 11, devno.ToString());

        }

        //发送文件
        private void wf_sendfile(string id, string roomno, string dotime, long devno, string ip, string commandselect)
        {
            string fromfilename = "";
            string tofilename = "";
            string msgstr;



            // After the first three characters the command is "<source> <target>". It is split at
            // the first space, so everything before that space is the source path.
            commandselect = commandselect.Substring(3);
            int i = commandselect.IndexOf(" ");
            fromfilename = commandselect.Substring(0, i);
            tofilename = commandselect.Substring(i + 1);

            // A missing source file is recorded as '已发' with '文件不存在' and nothing is sent.
            if (!File.Exists(fromfilename))
            {
                msgstr = "update bzq_send set sendstate='已发',senddesc='文件不存在' where id=" + id;
                basetool.wf_sqldo (msgstr);
                return;
            }

            Thread.Sleep(300);
            // The begin, data and end steps must run in this order, with 300 ms before the begin
            // and end steps. Each failure marks the row '失败' with the step's text and stops.
            if (wf_sendfilebegin(id, roomno, dotime, devno, ip, tofilename) < 0)
            {
                msgstr = "update bzq_send set sendstate='失败',senddesc='发送文件头失败',sendtime=" + getdate + " where id=" + id;

                basetool.wf_sqldo (msgstr);
                return;
            }
            textBox4.Text += "文件头OK\r\n";
            int k = wf_sendfiledata(id, roomno, dotime, devno, ip, fromfilename);
            if (k < 0)
            {
                msgstr = "update bzq_send set sendstate='失败',senddesc='发送文件数据段失败',sendtime=" + getdate + " where id=" + id;

                basetool.wf_sqldo (msgstr);
                return;
            }
            Thread.Sleep(300);

            if (wf_sendfileover(id, roomno, dotime, devno, ip, tofilename) < 0)
            {
                msgstr = "update bzq_send set sendstate='失败',senddesc='发送文件结尾失败',sendtime=" + getdate + " where id=" + id;

                basetool.wf_sqldo (msgstr);
                return;
            }


            //写日志
            msgstr = "update bzq_send set sendstate='已发',senddesc='成功',sendtime=" + getdate + " where id=" + id;

            basetool.wf_sqldo (msgstr);
        }

        //mini发送文件
        private void wf_sendfile_MINI(string id, string roomno, string dotime, long devno, string ip, string commandselect)
        {
            string fromfilename = "";
            string tofilename = "";
            string msgstr;



            // Parses "<source> <target>" the same way, but queues the content as a bzq_send_data
            // row for wf_senddata instead of streaming the file.
            commandselect = commandselect.Substring(3);
            int i = commandselect.IndexOf(" ");
            fromfilename = commandselect.Substring(0, i);
            tofilename = commandselect.Substring(i + 1);

            if (!File.Exists(fromfilename))
            {
                msgstr = "update bzq_send set sendstate='已发',senddesc='文件不存在' where id=" + id;
                basetool.wf_sqldo (msgstr);
            }
            else
            {

                Thread.Sleep(300);

                msgstr = "select detailmessage from bzq_send  where id=" + id;
                // A detailmessage of at least three characters is used as the content. Otherwise
                // up to 1 MiB of the file is decoded and every "%\r\n" is collapsed to "%".
                string[,] ss = basetool.wf_sqldo_fh (msgstr, 1);
                string databuf = ss[0, 0];
                string mysenddata = "";


                if (databuf.Length < 3)
                {
                    FileStream fs = new FileStream(fromfilename,
                                              FileMode.Open, FileAccess.Read, FileShare.Read);
                    byte[] bt0 = new byte[1024 * 1024];
                    int n = fs.Read(bt0, 0, 1024 * 1024);
                    fs.Close();

                    mysenddata = Encoding.Default.GetString(bt0, 0, n);
                    mysenddata = mysenddata.Replace("%\r\n", "%");
                }
                else mysenddata = databuf;

                //发送信息并记录远程发送的文件
                string miniDataType = "";
                // Maps the lower-cased target name to a data type that wf_senddata knows. Both
                // 免费商品数据.txt and 服务类型数据.txt map to '服务类型数据'.
                switch (tofilename.ToLower())
                {
                    case "2:\\basedata\\商品数据.txt":
                        miniDataType = "商品数据";
                        break;
                    case "2:\\basedata\\免费商品数据.txt":
                        miniDataType = "服务类型数据";
                        break;
                    case "2:\\basedata\\报钟器设置数据.txt":
                        miniDataType = "报钟器流程数据";
                        break;
                    case "2:\\basedata\\项目数据.txt":
                        miniDataType = "服务项目数据";
                        break;
                    case "2:\\basedata\\服务类型数据.txt":
                        miniDataType = "服务类型数据";
                        break;
                    case "2:\\basedata\\技师类型数据.txt":
                        miniDataType = "技师类型数据";
                        break;
                    case "2:\\basedata\\房间类型数据.txt":
                        miniDataType = "房间类型数据";
                        break;
                    case "2:\\basedata\\房间数据.txt":
                        miniDataType = "房间数据";
                        break;
                    case "2:\\basedata\\小项目数据.txt":
                        miniDataType = "小项目数据";
                        break;
                    case "2:\\basedata\\功能定制1.txt":
                        miniDataType = "功能定制数据";
                        break;
                    case "2:\\basedata\\术语定制1.txt":
                        miniDataType = "术语定制数据";
                        break;
                    case "2:\\basedata\\房控设置数据.txt":
                        miniDataType = "房控设置数据";
                        break;
                    case "2:\\basedata\\本机设置数据.txt":
                        miniDataType = "本机设置数据";
                        break;
                }
                if (miniDataType != "")
                {
                    //删除一些数据
                    string sql = "delete from bzq_send_data where reid=" + id;
                    basetool.wf_sqldo (sql);
                    //发送一条新数据
                    sql = "insert into bzq_send_data (roomno,sbno,senddata,dotime,sendstate,senddesc,datatype,ip,reid) values ('" + wf_sqlstr(roomno) + "'," + devno + ",'" + wf_sqlstr(mysenddata) + "'," + getdate + ",'未发','','" + miniDataType + "','" + wf_sqlstr(ip) + "'," + id + ")";
                    basetool.wf_sqldo (sql);
                    msgstr = "update bzq_send set sendstate='已发',senddesc='发送中...',sendtime=" + getdate + " where id=" + id;
                    basetool.wf_sqldo (msgstr);
                }
                else
                {
                    //写日志
                    msgstr = "update bzq_send set sendstate='已发',senddesc='成功',sendtime=" + getdate + " where id=" + id;

                    basetool.wf_sqldo (msgstr);
                }

                //发送重启
                msgstr = "delete from bzq_send where sendmessage='重启' and roomno='" + wf_sqlstr(roomno) + "'";
                basetool.wf_sqldo (msgstr);

            }
        }

        //发送文件到指定的固件ip
        #region //发送数据到固件
        private int wf_net_senddata(string toip, byte[] dz, int sendlen, string nowdevno)
        {
            // thisretry counts failed tries of every kind: rejected replies, empty replies and
            // socket errors. Three in any mix make the method return -1, and a success resets it
            // to 0.
            int thisretry = 0;
            byte[] chsenddata = new byte[40];
            Socket client = null;
            IPEndPoint serverPoint = null;
            //连接固件
            while (true)
            {
                try
                {
                    serverPoint = new IPEndPoint(IPAddress.Parse(toip), 8000);
                    bool needrop = true;
                    bool reconnect = false;
                    // Each try closes the previous socket, opens a new one with a 6 s receive
                    // timeout, sends sendlen bytes of dz and waits for one reply.
                    while (needrop && thisretry < 3)
                    {
                        try
                        {
                            if (client != null)
                            {
                                client.Disconnect(true);
                                client.Close();
                            }
                            client = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            client.ReceiveTimeout = 6000;// 6秒钟接收超时
                            client.Connect(serverPoint);    //建立连接
                            client.Send(dz, 0, sendlen, SocketFlags.None);  //发送信息
                            int len = client.Receive(chsenddata);

                            if (len > 0)
                            {
                                // A try succeeds when the first byte is 0x30, or when byte 3 is
                                // 0x33, byte 4 is 4 and byte 8 is 0 or 1.
                                if (chsenddata[0] == 0x30 || (chsenddata[3] == 0x33 && (chsenddata[8] == 0 || chsenddata[8] == 1) && chsenddata[4] == 4))
                                {
                                    thisretry = 0;
                                    Thread.Sleep(20);
                                    client.Disconnect(false);
                                    needrop = false;
                                }
                                // Any other reply counts as a failed try.
                                else thisretry++;
                            }
                            else
                            {
                                // An empty reply waits 400 ms and then counts as a failed try.
                                Thread.Sleep(400);
                                thisretry++;

                            }
                        }
                        catch (SocketException ex)
                        {
                            // A socket error discards the socket, waits 200 ms and restarts the
                            // outer loop while fewer than four failures have been counted.
                            writelog("设备" + nowdevno + "链接错误2：" + ex.Message);
                            client.Disconnect(false);
                            client.Close();
                            client = null;
                            thisretry++;
                            Thread.Sleep(200);
                            if (thisretry < 4)//如果判断超过3次，则说明通信不成功
                            {
                                reconnect = true;
                                break;
                            }
                        }
                    }
                    if (reconnect)
                    {
                        continue;
                    }
                }
                catch (SocketException ex1)
                {
                    writelog("设备" + nowdevno + "链接错误1：" + ex1.Message);
                    thisretry++;
                    Thread.Sleep(200);
                    if (thisretry < 4)//如果判断超过3次，则说明通信不成功
                    {
                        continue;
                    }
                    return -1;
                }
                break;
            }
            //写日志文件
            try
            {
                //关闭socket
                client.Disconnect(false);
                client.Close();
                // Reached when the tries ran out without a successful reply. The log says so and
                // -1 is returned, as it is for any exception raised while closing.
                if (thisretry >= 3)
                {
                    writelog("超过3次重试");
                    return -1;
                }
            }
            catch (Exception ex)
            {
                writelog("设备" + nowdevno + "链接错误3：" + ex.Message);
                return -1;
            }
            return 1;
        }
        #endregion
    }
}
