/*
 * Runs the dispatcher's timer work against either SQL Server or MySQL, choosing the SQL dialect
 * from g_databasetype at each step. Each tick of hurry_timer_Tick reconnects the database when
 * needed, syncs robot messages and room states with a cloud web service, relays one watch notice
 * over TCP, and frees rows stuck mid-send. It then calls wf_hurry twice, emergency messages before
 * the rest; wf_hurry hands each accepted bzq_send row to a wf_sendcommand_hurry thread, while
 * rooms with bzq_send_data rows go to wf_senddata threads. The slot arrays hurryfh, hurryip,
 * hurrytime and hurryqty, bounded by nowroomqty, are shared by the tick and wf_hurry to hold back
 * repeat sends to the same room or IP. wf_js_tell builds a binary command frame into a buffer the
 * caller supplies.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Text;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Threading;
using System.Web;
using System.Web.Services;
using RestSharp;
using Newtonsoft.Json;
using System.Drawing.Imaging;
using System.Data.OleDb;
using MySql.Data.MySqlClient;
namespace voice_rec
{
	public partial class Form1 : System.Windows.Forms.Form
	{
	    //对机器人进行同步的处理
		private void wf_robot_do(int robotnum)
		{
		    // Pulls pending robot messages from the cloud web service one call at a time and hands
		    // each to p_robot_messagedo, then pushes at most one new room state back. Nothing runs
		    // unless g_haverobot is "Y", and every failure is swallowed so the calling tick
		    // carries on.
		    if  (g_haverobot!="Y") 
		    {
		        return;
		    }
			
		    // Only a negative argument ends the method here, since robotnum + 1 is at most 0 only
		    // when robotnum is -1 or less; the tick passes 0, which goes on.
		    robotnum=robotnum+1;
		    if  (robotnum<=0) 
		    {
		         return;
		    }
		
		    robotnum=0 ;

		    try 
            {
                string ssql ;
                string url = "http://webservice.cloud.example/service.asmx?WSDL";
                string strName = "Robot_messagedo";
                WebServiceProxy wsp=new WebServiceProxy(url, strName);
                // The same proxy and credential pair serve every call in the loop below.
                string[] arg = new string[] { this.g_cloudno, g_cloudpass };

                string getvalue ;
                // Each pass asks for one message. The loop ends on a reply without OK;, on a
                // payload of three characters or fewer after OK;, or on any exception, so a null
                // reply or one shorter than three characters also ends it through the catch.
                while  (true)
                { 
                    //同步云端消息
                    getvalue = "";
                    // timer1 is switched off before each call; this method never turns it back on.
                    this.timer1.Enabled=false;
                    try 
                    {
                        getvalue = (wsp.ExecuteQuery(strName, arg))as string;
                        // A reply without the OK; prefix writes N into the 有机器人 setting and stops
                        // syncing for this tick.
                        if  (getvalue.Substring(0,3).Equals("OK;")==false ) 
                        {
                            ssql="update bzq_set set setvalue='N' where setitem='有机器人'";
                            basetool.wf_sqldo(ssql);
                            break;
                        }
                        
                        getvalue=getvalue.Substring (3) ;
                        if  (getvalue.Length<=3) 
                        {
                            break;
                        }
                        // Field 2 has its first three characters dropped, the name runs up to the
                        // first comma, and the value starts four characters after that comma.
                        string[] alltype=getvalue.Split(';');
                        string urlnr=alltype[2];
                        // Example: payload "A;101;xyzKey,abcVal" splits into type "A", room "101"
                        // and "xyzKey,abcVal"; dropping three characters leaves "Key,abcVal", the
                        // comma is at 3, so the name is "Key" and the value "Val". Fewer than
                        // three fields, or a value part too short for the four-character skip,
                        // throws and ends the loop.
                        urlnr=urlnr.Substring(3);
                        int xh=urlnr.IndexOf(",");
                        string urlname,urlvalue;
                        // A comma at position 0 counts as no comma, so the whole text becomes the
                        // name and the value is empty.
                        if  (xh>0) 
                        {
                            urlname=urlnr.Substring(0,xh);
                            urlvalue=urlnr.Substring(xh+4);
                        }
                        else {
                            urlname=urlnr;
                            urlvalue="";
                        }

                        // SQL Server runs the procedure with exec, quotes doubled by hand; MySQL
                        // calls it with parameters.
                        if (this.g_databasetype == "SQL SERVER")
                        {
                            ssql = "exec p_robot_messagedo '"+ alltype[1].Replace("'", "''") + "','" +urlname.Replace("'", "''") + "','" + alltype[0].Replace("'", "''") +
                                "','" +urlvalue.Replace("'", "''") + "'";
                            basetool.wf_sqldo(ssql);
                        }
                        else basetool.wf_sqldo_para("call p_robot_messagedo(@room,@name,@type,@value)", new string[,] { { "@room", alltype[1] }, { "@name", urlname }, { "@type", alltype[0] }, { "@value", urlvalue } });
                    } 
                    catch
                    {
                        break;
                    }
                }

                // Only one room state is forwarded per call: the first row still flagged
                // isnew='Y'.
                if ( this.g_databasetype == "SQL SERVER") ssql = "select top 1 roomstate from robot_roomstate where isnew='Y'" ;
                else ssql = "select  roomstate from robot_roomstate where isnew='Y' LIMIT 1";

                try 
                {
                    string[,] tempshuju = basetool.wf_sqldo_fh(ssql, 1);
                    // Length is rows times columns, so 0 means there is no pending state.
                    if (tempshuju.Length>0) 
                    {
                        robot_roomstate=tempshuju[0,0];
                        // Only the row that was read is marked sent; the next tick takes the next one.
                        basetool.wf_sqldo_para("update robot_roomstate set isnew='N',tocloudtime=" + this.getdate + " where isnew='Y' and roomstate=@roomstate", new string[,] { { "@roomstate", robot_roomstate } });

                        url = "http://webservice.cloud.example/service.asmx?WSDL";
                        strName = "Robot_roomstate";
                        WebServiceProxy wsp2=new WebServiceProxy(url, strName);
                        string[] arg2 = new string[] { this.g_cloudno, g_cloudpass ,tempshuju[0,0]};
                        
                        getvalue = "";
                        this.timer1.Enabled=false;
                        try 
                        {
                            getvalue = (wsp2.ExecuteQuery(strName, arg2))as string;
                            // A non-OK reply is appended to textBox4 with no line break. The row
                            // was already flagged sent above, so a failed push is not retried, and
                            // an exception from the call is swallowed.
                            if  (getvalue.Substring(0,3).Equals("OK;")==false ) 
                            {
                                this.textBox4.Text = this.textBox4.Text + "更新机器人房态,出现错误:" + getvalue.Substring(3);
                            }
                        } 
                        catch
                        {
                        }
                       
                    }
                } 
                catch
                {
                }
			     
		    } 
		    catch
		    {
		        
		    }


		}

        /// <summary>
        /// Escapes a value for splicing between single quotes: SQL Server doubles each quote, MySQL
        /// goes through MySqlHelper.EscapeString, and null becomes an empty string.
        /// </summary>
        private string wf_sqlstr(string value)
        {
            if (value == null) return "";
            if (this.g_databasetype == "SQL SERVER") return value.Replace("'", "''");
            return MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Turns text into four hex digits per UTF-16 code unit, high byte first. Example: "Hi"
        /// gives bytes 48 00 and 69 00, written "0048" and "0069", so "00480069". An empty string
        /// gives an empty result.
        /// </summary>
        private string StringToUnicode(string srcText)
        {
            string dest = "";
            char[] ch = srcText.ToCharArray();
            for (int i = 0; i < ch.Length; i++)
            {
                byte[] bt = Encoding.Unicode.GetBytes(ch[i].ToString());

                // Encoding.Unicode is little-endian, so bt[0] is the low byte; writing bt[1] first
                // gives big-endian order.
                dest += bt[1].ToString("X2") + bt[0].ToString("X2");
            }
            return dest;
        }
        /// <summary>
        /// 检查手表是否存在维修信息，将信息发送给手表.
        /// </summary>
        private void wf_watch_do()
		{
		    // Takes one pending notice (istell='N'; on SQL Server the oldest by dotime), frames it
		    // and sends it to the watch server on port 8077. Every failure is swallowed.
		    if  (g_havewatch!="Y") 
		    {
		        return;
		    }
			
		    string ssql;
		    if ( this.g_databasetype == "SQL SERVER") ssql = "select top 1 telldescc,watchid,id from n_bzq_telltomanager where istell='N' order by dotime asc" ;
            else ssql = "select  telldescc,watchid,id from n_bzq_telltomanager where istell='N' LIMIT 1";
            try 
            {
                string[,] tempshuju = basetool.wf_sqldo_fh(ssql, 3);
                if (tempshuju.Length>0) 
                {
                    // robot_roomstate is overwritten here with the notice text.
                    robot_roomstate=tempshuju[0,0];
                    // The row is flagged told before anything is sent, so a failed connection
                    // leaves it told and it is not tried again.
                    ssql = "update n_bzq_telltomanager set istell='Y' where id='" + wf_sqlstr(tempshuju[0,2]) + "'";
                    basetool.wf_sqldo(ssql);
        
                    string temp="[IC*"+tempshuju[0,1] + "*";
                    string temp2 = StringToUnicode(tempshuju[0,0]);
        
                    // The length field counts the hex text plus the eight characters of
                    // "MESSAGE,", in hex padded to four digits. Example: "Hi" gives 8 hex
                    // characters, 16 in all, written "0010", so the frame is
                    // "[IC*<watchid>*0010*MESSAGE,00480069]". Totals above 0xFFFF give more than
                    // four digits.
                    int xh=temp2.Length+8;
                    string lenstr=xh.ToString("X2");
                    while  (lenstr.Length<4) 
                    {
                        lenstr="0"+lenstr;
                    }
                    string sendvalue = temp + lenstr + "*MESSAGE," + temp2 + "]" ;
        
                    Socket client;
                    // The loop runs once, because the try and the catch both end with break.
                    while (true) 
                    {
                        // A watchserverip that does not parse throws outside the inner try and is
                        // swallowed by the method's outer catch.
                        IPEndPoint se = new IPEndPoint(IPAddress.Parse(watchserverip), 8077);
                        client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        try
                        {
                            // The 3-second receive timeout surfaces as a SocketException in the
                            // read loop below, which ends that loop.
                            client.ReceiveTimeout = 3000;//接收超时3秒
                            client.Connect(se);
                            var data = Encoding.UTF8.GetBytes(sendvalue);
                            client.Send(data, SocketFlags.None);
                            Thread.Sleep(10);
                            bool isforbreak = true;
                            int num=0;
        
                            // Allows up to three empty replies, 100 ms apart. A reply whose first
                            // byte is 48 or 49 disconnects and ends the exchange, and 49 also
                            // closes the socket. Disconnecting makes Connected false, which ends
                            // the loop as well.
                            while (isforbreak && client.Connected && num<3 ) 
                            {
        
                                try 
                                {
                                    int intRec = client.Receive(buffer);
                                    if (intRec > 0)
                                    {
                                        if (buffer[0] == 48)
                                        {
                                            client.Disconnect(false);
                                            isforbreak = false;
                                        }
                                        else if (buffer[0] == 49)
                                        {
                                            client.Disconnect(false);
                                            client.Close();
                                            isforbreak = false;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        Thread.Sleep(100);
                                        num=num+1;
                                    }
                                } 
                                catch (SocketException)
                                {
                                    client.Disconnect(false);
                                    // Setting num to 20 puts it past the limit of 3, so the loop
                                    // stops after a socket error.
                                    num=20;
                                }
                            }
                            break;
                        }
                        catch (SocketException ex)
                        {
                            if (client.Connected==true ) client.Disconnect(false);
                            writelog("手表云端链接错误4：" + ex.Message);
                            break;
                        }
                    }
                    // Close runs on both paths; the 49 branch has already closed the socket once.
                    client.Close();
                }
            } 
            catch 
            {
                
            }
		}

	    
        //主响应线程
		private void hurry_timer_Tick(object sender, System.EventArgs e)
		{
		    // Does the main work in order on each tick: reconnect the database if needed, write
		    // the watchdog time, sync robot and watch, read the reminder setting, send voice,
		    // release stalled rows, dispatch emergency then normal bzq_send rows, start room
		    // threads for bzq_send_data, push app messages, age out stale rows and stamp the ini
		    // file. Any exception a step does not catch ends the tick and is shown in label7.
		    string fh,showmessage;
		    showmessage="";
		    int qty=0,i=0,updateqty=0;
			// livetime counts ticks since the last reconnect; past 1200 the connection is recycled
			// even when it is open.
			livetime++ ;

            try
            {
                string ssql;
                
                if (this.g_databasetype == "SQL SERVER")
                {
                    // In practice the body runs at most once per tick. After init livetime is 0,
                    // so the condition holds again only while the connection is still closed, and
                    // then the return ends the tick.
                    while (this.basetool.con.State != System.Data.ConnectionState.Open || livetime > 1200)
                    {
                        basetool.wf_writelog("数据库状态是:" + this.basetool.con.State.ToString());
                        try
                        {
                            try
                            {
                                this.basetool.wf_sql_close();
                            }
                            catch
                            {

                            }
                        }
                        finally
                        {
                            // When wf_sql_init cannot open the connection, the tick ends here and
                            // the next tick tries again, so nothing else runs until the database
                            // is back.
                            livetime = 0;
                            this.basetool.wf_sql_init();
                        }
                        if (this.basetool.con.State != ConnectionState.Open) return;
                    }
                }
                else
                {
                    while (this.basetool.con_mysql.State != System.Data.ConnectionState.Open || livetime > 1200)
                    {
                        basetool.wf_writelog("数据库状态是:" + this.basetool.con_mysql.State.ToString());
                        try
                        {
                            try
                            {
                                this.basetool.wf_sql_close();
                            }
                            catch
                            {

                            }
                        }
                        finally
                        {
                            livetime = 0;
                            this.basetool.wf_sql_init();
                        }
                        if (this.basetool.con_mysql.State != ConnectionState.Open) return;
                    }
                 }

                 // Writes this program's heartbeat time into the r_procewatch row that matches
                 // this PC and program name.
                 ssql = "update  r_procewatch set dogtime=" + this.getdate + " where lower(pcname)=lower('" + this.g_pcname + "') and lower(processbane)='" + this.nowprogramname + "'";
                 basetool.wf_sqldo(ssql);

                 // Passing 0 gets past the negative-argument guard in wf_robot_do.
                 wf_robot_do(0);
                
                 wf_watch_do();
                
		         // A missing setting row throws on settingrow[0, 0] and is swallowed, so
		         // nowiserror and m_nowiserror keep their old values.
		         ssql = "select setvalue from BZQ_Set where setitem='是否提醒状态'";
                 try
                 {
                     string[,] settingrow = basetool.wf_sqldo_fh(ssql, 1);
                     this.nowiserror = settingrow[0, 0];
                     if (this.nowiserror == "Y")
                         this.m_nowiserror = 1;
                     else
                         this.m_nowiserror = 0;

                 }
                 catch
                 {

                 }

                 // SQL Server only: sends at most one requested voice file per tick (top 1) to the
                 // device IP of the target room, then marks it read. There is no local try here,
                 // so a failure ends the tick in the outer catch.
                 if (this.g_databasetype == "SQL SERVER")
                 {
                     ssql = "select top 1 b.bzqip ,a.wavfilename,a.id from bzq_voicemessage a,bzq_devicedata b where a.toroom=b.roomname and a.readstate='请求'";
                     string[,] tempshuju2 = basetool.wf_sqldo_fh(ssql, 3);
                     for (int i3 = 0; i3 < tempshuju2.Length / 3; i3++)
                     {
                         this.wf_sendwav(tempshuju2[i3, 1], tempshuju2[i3, 0]);
                         ssql = "update bzq_voicemessage set readstate='已读' where id=" + tempshuju2[i3, 2];
                         basetool.wf_sqldo(ssql);
                     }
                 }

                 // Rows left 正发 for more than 2 and up to 60 minutes go back to 未发 with a fresh
                 // dotime so they are sent again. The loop repeats the update with no limit and no
                 // pause until it succeeds, showing each exception in label7.
                 bool isforbreak = true;
                 while (isforbreak)
                 {

                     try
                     {
                         if (this.g_databasetype == "SQL SERVER")
                         {
                             ssql = "update  bzq_send_data set sendstate='未发',dotime=" + this.getdate + " where sendstate='正发' and  datediff(mi,dotime," + this.getdate + ")>2 and datediff(mi,dotime," + this.getdate + ")<=60";
                         }
                         else
                         {
                             ssql = "update  bzq_send_data set sendstate='未发',dotime=" + this.getdate + " where sendstate='正发' and  TIMESTAMPDIFF(MINUTE,dotime," + this.getdate + ")>2 and TIMESTAMPDIFF(MINUTE,dotime," + this.getdate + ")<=60";
                         }
                         basetool.wf_sqldo(ssql);
                         isforbreak=false;
                     }
                     catch (Exception ex)
                     {
                         label7.Text = System.DateTime.Now.ToShortTimeString() + " 修改bzq_send_data异常" + ex.ToString();
                         label7.Refresh();
                     }
                 }

                 try
                 {
                     showmessage="";
                     // Each tracked slot's count goes up by one, and its room is listed when the
                     // last hurry time is at least 10 seconds old or the count is still 12 or
                     // less. Times are compared as fixed-width "yyyy-MM-dd HH:mm:ss" strings, so
                     // text order matches time order; e.g. at 12:00:30 the cut-off is 12:00:20, so
                     // a time of 12:00:15 is listed.
                     for (int i3 = 0; i3 < this.nowroomqty; i3++)
                     {
                         this.hurryqty[i3] = this.hurryqty[i3] + 1;
                        if (System.DateTime.Now.AddSeconds(-10).ToString("yyyy-MM-dd HH:mm:ss").CompareTo(this.hurrytime[i3]) >= 0 || this.hurryqty[i3] <= 12)
                        {
                            showmessage = showmessage + this.hurryfh[i3] + ",";
                         }
                     }
                     DateTime dt = System.DateTime.Now;
                     TimeSpan timeSpan = dt.Subtract(qdtime).Duration();
                     // Uptime in whole minutes since qdtime; e.g. 1 day, 2 hours and 5 minutes
                     // gives 1440 + 120 + 5 = 1565.
                     long minutenum = (timeSpan.Days * 1440) + (timeSpan.Hours * 60) + timeSpan.Minutes;
                     label12.Text = dt.ToString("HH:mm") + " 本程序工作了:" + minutenum.ToString() + "分钟；主发了：" + this.hurrycs.ToString() + "次；当前有：" + this.threadnum.ToString() + "个线程工作。 计时:"+this.livetime.ToString() ;
                     label2.Text = "当前正工作的房间:" + showmessage;
                 }
                 catch (Exception ex)
                 {
                     writelog(System.DateTime.Now.ToShortTimeString() + " 修改bzq_send_data异常" + ex.ToString());
                     // A failure here logs and ends the tick before any dispatch.
                     return;
                 }

                // Emergency pass: messages starting 紧急情况 that are unsent, or were sent but
                // reported 远程设备无响应 at least a minute ago, created under 5 minutes ago and retried
                // fewer than 7 times, oldest first. The seven columns must stay in the order
                // wf_hurry reads: room, device number, message, dotime, id, ip, age in seconds.
                if (this.g_databasetype == "SQL SERVER")
                    ssql = "select  isnull(roomno,''),isnull(sbno,0),isnull(sendmessage,''),dotime,id,ip,datediff(ss,dotime,getdate()) from bzq_send where ((isnull(sendstate,'未发')='未发' and datediff(mi,dotime,getdate())<5) or  (isnull(sendstate,'未发')='已发' and datediff(mi,dotime,getdate())<5 and datediff(mi,sendtime,getdate())>=1 and senddesc='远程设备无响应')) and (sendmessage like '紧急情况%') and retrynum<7 order by dotime asc";
                else
                    ssql = "SELECT  roomno,sbno,sendmessage,dotime,id,ip,TIMESTAMPDIFF(SECOND,dotime,NOW()) FROM bzq_send WHERE ((sendstate='未发' AND TIMESTAMPDIFF(MINUTE,dotime,NOW())<5)  OR  (sendstate='已发' AND TIMESTAMPDIFF(MINUTE,dotime,NOW())<5 AND TIMESTAMPDIFF(MINUTE,sendtime,NOW())>=1 AND senddesc='远程设备无响应'))   AND (sendmessage LIKE '紧急情况%') AND retrynum<7 ORDER BY dotime ASC";

                    
                 // "Y" makes wf_hurry clear the tracked-room count and use its 2-second wait rule;
                 // this pass runs before the normal one so emergencies go out first.
                 if( this.wf_hurry(ssql,"Y")==1 )
                 {
                     label7.Text = System.DateTime.Now.ToShortTimeString() + " 发送普通信息";
                     label7.Refresh();
                 }

                 // Normal pass: the same filter for all other messages, plus dotime before now, so
                 // a row whose dotime was pushed forward waits until that time.
                 if (this.g_databasetype == "SQL SERVER") ssql = "select  isnull(roomno,''),isnull(sbno,0),isnull(sendmessage,''),dotime,id,ip,datediff(ss,dotime,getdate()) from bzq_send where dotime<getdate() and ((isnull(sendstate,'未发')='未发' and datediff(mi,dotime,getdate())<5) or  (isnull(sendstate,'未发')='已发' and datediff(mi,dotime,getdate())<5 and datediff(mi,sendtime,getdate())>=1 and senddesc='远程设备无响应')) and (sendmessage not like '紧急情况%') and retrynum<7 order by dotime asc";
                 else ssql = "SELECT  roomno,sbno,sendmessage,dotime,id,ip,TIMESTAMPDIFF(SECOND,dotime,NOW()) FROM bzq_send WHERE dotime<NOW() AND ((sendstate='未发' AND TIMESTAMPDIFF(MINUTE,dotime,NOW())<5) OR  (sendstate='已发' AND TIMESTAMPDIFF(MINUTE,dotime,NOW())<5 AND TIMESTAMPDIFF(MINUTE,sendtime,NOW())>=1 AND senddesc='远程设备无响应')) AND (sendmessage NOT LIKE '紧急情况%') AND retrynum<7 ORDER BY dotime ASC";
                 // With "N", wf_hurry holds back a row whose room or IP was hurried within 4
                 // seconds, until that slot's count reaches 12.
                 wf_hurry(ssql, "N");


                 try
                 {
                     string ip="";

                     //双层线程启动
                     if (this.g_databasetype == "SQL SERVER")
                         ssql = "select  distinct roomno,ip from bzq_send_data where (isnull(sendstate,'未发')='未发' and datediff(mi,dotime,getdate())<5) and datediff(mi,dotime,getdate())>=0";
                     else
                         ssql = "select  distinct roomno,ip from bzq_send_data where (sendstate='未发' and TIMESTAMPDIFF(MINUTE,dotime,NOW())<5) and TIMESTAMPDIFF(MINUTE,dotime,NOW())>=0";
                     // Each distinct room and IP with unsent bzq_send_data from the last 5 minutes
                     // gets one wf_senddata thread, started with the room number, when
                     // wf_checkkfisuse returns "Y". wf_setkfsend runs first, and each start is
                     // followed by a 300 ms pause.
                     string[,] tempshuju = basetool.wf_sqldo_fh(ssql, 2);
                     for (int i2 = 0; i2 < tempshuju.Length / 2; i2++)
                     {
                         qty++;
                         fh = tempshuju[i2, 0];
                         ip = tempshuju[i2, 1];
                         if (wf_checkkfisuse(fh, ip,120) == "Y")
                         {
                             this.wf_setkfsend(fh, ip);
                             System.Threading.Thread thre = new Thread(new ParameterizedThreadStart(wf_senddata));
                             thre.Start(fh);
                             
                             Thread.Sleep(300);
                             updateqty++;
                             this.hurrycs++;
                         }
                         else
                         {
                             // For a room that is not free, dotime on its rows is set to now,
                             // which keeps them inside the 5-minute window for a later tick.
                             if (this.g_databasetype == "SQL SERVER") 
                                 ssql = "update bzq_send_data set dotime=getdate() where (isnull(sendstate,'未发')='未发' and datediff(mi,dotime,getdate())<5) and datediff(mi,dotime,getdate())>=0 and roomno='" + wf_sqlstr(fh) + "' and ip='" + wf_sqlstr(ip) + "'";
                             else ssql = "update bzq_send_data set dotime=NOW() where (sendstate='未发' and TIMESTAMPDIFF(MINUTE,dotime,NOW())<5) and TIMESTAMPDIFF(MINUTE,dotime,NOW())>=0 and roomno='" + wf_sqlstr(fh) + "' and ip='" + wf_sqlstr(ip) + "'";
                             basetool.wf_sqldo(ssql);
                         }
                     }
                 }
                 catch(Exception ex)
                 {
                     this.textBox4.Text=ex.ToString ();
                     writelog(System.DateTime.Now+"异常:"+this.textBox4.Text );
                 }
                  
                 // App pushes: every untold n_message_tell row, oldest first, goes to
                 // App_SendMessage with the cloud number and the columns ygh, title, descc and ms,
                 // in that order.
                 if (g_apptell=="Y")
                 {
                     string url,strName,getvalue;
                     WebServiceProxy wsp;
                     string[] arg;

                     ssql = "select ygh,ms,xh,title,descc from  n_message_tell where istell='N'  order by telltime asc";

                     string[,] tempshuju = basetool.wf_sqldo_fh(ssql, 5);
                     for (i = 0; i < tempshuju.Length / 5; i++)
                     {

                         // The row is marked told before the push. A failed push is only reported
                         // in textBox4 and is not retried.
                         ssql = "update n_message_tell set istell='Y' ,telltime=" + this.getdate + " where ygh='" + wf_sqlstr(tempshuju[i, 0]) + "' and xh= " + tempshuju[i, 2];
                         basetool.wf_sqldo(ssql);

                         try
                         {
                             
                             url = "http://webservice.cloud.example/service.asmx?WSDL";
                             strName = "App_SendMessage";
                             wsp=new WebServiceProxy(url, strName);
                             arg = new string[] { this.g_cloudno, tempshuju[i, 0], tempshuju[i, 3], tempshuju[i, 4], tempshuju[i, 1] };
                             getvalue = "";

                             this.timer1.Enabled=false;
                             try 
                             {
                                 getvalue = (wsp.ExecuteQuery(strName, arg))as string;
                                 // Success is a reply that holds "成功推送".
                                 if (getvalue.IndexOf("成功推送") >= 0)
                                 {
                                 }
                                 else
                                 {
                                     this.textBox4.Text = "工号:" + tempshuju[i, 0] + ";信息:"+tempshuju[i, 1]+  ";推送失败"+ getvalue + "\r\n" + this.textBox4.Text;
                                 }
                             }
                             catch (Exception ex)
                             {
                                 writelog(System.DateTime.Now + "异常:" + ex.Message);
                                 // An exception from the call sets g_apptell to "N", so later
                                 // ticks skip pushes; the remaining rows of this tick are still
                                 // marked and tried.
                                 g_apptell="N";
                             }

                         }
                         catch (Exception ex)
                         {
                             Console.WriteLine(ex.Message);
                             writelog(System.DateTime.Now + "异常:" + ex.Message);
                         }

                     }
                 }

                 // Unsent bzq_send_data rows older than 5 and up to 60 minutes get dotime reset to
                 // now, which brings them back inside the 5-minute window used above; rows past 60
                 // minutes are left as they are.
                 try
                 {
                     if (this.g_databasetype == "SQL SERVER")
                     {
                         ssql = "update  bzq_send_data set dotime=" + this.getdate + " where sendstate='未发' and  datediff(mi,dotime," + this.getdate + ")>5 and datediff(mi,dotime," + this.getdate + ")<=60";

                     }
                     else
                     {
                         ssql = "update  bzq_send_data set dotime=" + this.getdate + " where sendstate='未发' and  TIMESTAMPDIFF(MINUTE,dotime," + this.getdate + ")>5 and TIMESTAMPDIFF(MINUTE,dotime," + this.getdate + ")<=60";
                     }
                     basetool.wf_sqldo(ssql);
                 }
                 catch
                 {
                 }
                 // bzq_send rows stuck at 发送中... for more than 5 and up to 60 minutes return to 未发
                 // with a fresh dotime, so the dispatch queries pick them up again.
                 try
                 {
                     if (this.g_databasetype == "SQL SERVER")
                     {
                         ssql = "update  bzq_send set dotime=" + this.getdate + ",sendstate='未发' where sendstate='已发' and  senddesc='发送中...' and datediff(mi,dotime," + this.getdate + ")>5 and datediff(mi,dotime," + this.getdate + ")<=60";
                     }
                     else
                     {
                         ssql = "update  bzq_send set dotime=" + this.getdate + ",sendstate='未发' where sendstate='已发' and  senddesc='发送中...' and  TIMESTAMPDIFF(MINUTE,dotime," + this.getdate + ")>5 and TIMESTAMPDIFF(MINUTE,dotime," + this.getdate + ")<=60";
                     }
                     basetool.wf_sqldo(ssql);
                 }
                 catch
                 {
                 }



                 try
                 {
                     if (this.g_databasetype == "SQL SERVER")
                     {
                         // Copies the send result text from bzq_send_data, joined on reid, onto
                         // bzq_send rows still showing 发送中... in the same age band.
                         ssql = "update  bzq_send set senddesc=b.senddesc from bzq_send a,bzq_send_data b where a.id=b.reid and a.sendstate='已发' and  a.senddesc='发送中...' and datediff(mi,a.dotime," + this.getdate + ")>5 and datediff(mi,a.dotime," + this.getdate + ")<=60";
                         
                     }
                     basetool.wf_sqldo(ssql);
                 }
                 catch
                 {
                 }


                 // Stamps the time of the last completed tick into tortaria.ini. It is reached
                 // only when no step threw to the outer catch.
                 ExistsProc.RWINI.SetIni("tortaria.ini", "ProcSrv", "PorcLastTime", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                 writelog (System.DateTime.Now.ToShortTimeString() + " 空闲");
                 
             }
             catch( Exception ex)
             {
                 label7.Text = System.DateTime.Now.ToString()+" "+ex.ToString ();
                 label7.Refresh();
             }
		    
		}

	    /// <summary>
	    /// 清除过时的优化前加的记录
	    /// </summary>
	    private void wf_checktimelabel()
	    {
	        // Keeps bzq_hurrytimelabel small. An empty table is dropped, recreated and given one
	        // seed row; otherwise rows whose timelabel text sorts before this time yesterday are
	        // deleted.
	        string ssql;
	        if ( this.g_databasetype == "SQL SERVER") ssql = "select top 1 ip,kfname from bzq_hurrytimelabel ";
            else ssql = "select  ip,kfname from bzq_hurrytimelabel LIMIT 1";


	        // Only the first column is read. A result with no rows is what triggers the rebuild.
	        string[,] tempshuju = this.basetool.wf_sqldo_fh(ssql,1);
	        if  (tempshuju.Length==0) 
	        {
	            ssql="drop table bzq_hurrytimelabel";
                this.basetool.wf_sqldo(ssql);
	            ssql="CREATE TABLE bzq_hurrytimelabel(ip varchar(50)  NULL,kfname varchar(50) null ,timelabel varchar(50) NULL)";
                this.basetool.wf_sqldo(ssql);
	            // The seed's timelabel '123' sorts before any timestamp starting with '2'. So if
	            // it is the only row, the next call deletes it and the call after that rebuilds
	            // the table.
	            ssql="insert into bzq_hurrytimelabel(ip,kfname,timelabel) values ('127.0.0.1','','123')";
	            basetool.wf_sqldo(ssql);
	        }
	        else 
	        {
	            string timevalue;
	            DateTime now = System.DateTime.Now;
	            now=now.AddDays(-1);
	            // The comparison is on text, so it follows time order only for labels stored in
	            // this same fixed-width format.
	            timevalue = now.ToString("yyyy-MM-dd HH:mm:ss");
	            ssql = "delete from bzq_hurrytimelabel where timelabel<'" + timevalue + "'";
	            this.basetool.wf_sqldo(ssql);
	        }
	    }
	    
        
        /*检查发送*/   
		private int wf_hurry(string ssql,string isbj)    //isbj是否是计算qty的
		{
		    // Reads the seven-column rows of ssql, rejects rows with a bad IP, room, device number
		    // or message, and starts one wf_sendcommand_hurry thread per row that passes the room
		    // and device checks; held-back rows get a later dotime. Returns 1 when at least one
		    // thread was started, else 0. The tick passes "Y" with the emergency query.
		    string roomno,descc,sendmessage,senddate,chkip;
		    chkip="";
		    string isok = "Y";
            string strdesc="成功";
		    string id1;
		    string descc1 = "N";
		    int i = 0;
		    int threadqty = 0;
            int seconddate;
            DateTime dqsj=System.DateTime.Now ;
			try
			{
                 string[,] tempshuju = basetool.wf_sqldo_fh(ssql,7);
                 // Length / 7 is the row count.
                 for (int i2 = 0; i2 < tempshuju.Length / 7; i2++)
                 {
                     // The tracked-room count is cleared only when the query returns a row, so
                     // during this pass the slot loop covers only slots added after this point.
                     if (isbj == "Y" && i2 == 0) this.nowroomqty = 0; 
                     

                     isok = "Y";
                     
                     id1 = tempshuju[i2, 4];
                     roomno = tempshuju[i2, 0];
                     descc = tempshuju[i2, 1];
                     sendmessage = tempshuju[i2, 2];
                     senddate = tempshuju[i2, 3];
                     chkip = tempshuju[i2, 5];
                     // The row's own age in seconds, by which a delayed row is pushed back below.
                     seconddate = int.Parse(tempshuju[i2, 6]);
                     i = i + 1;

                     try
                     {
                         if (chkip == "")
                         {
                             isok = "N";
                             strdesc = "无效IP";
                         }
                         else
                         {
                             // Trailing NUL characters are stripped. An IP made only of NULs
                             // shrinks to an empty string, whose Substring throws, and it ends in
                             // the outer catch as 无效IP plus the exception text.
                             while (chkip.Substring(chkip.Length - 1, 1) == "\0")
                             {
                                 chkip = chkip.Substring(0, chkip.Length - 1);
                             }
                             try
                             {
                                 // A part count other than 4 marks the IP invalid, but the loop
                                 // still parses the first four parts, so fewer parts throw and end
                                 // in the catch with the same result.
                                 string[] ipparts = chkip.Split('.');
                                 if (ipparts.Length != 4)
                                 {
                                     isok = "N";
                                     strdesc = "无效IP";
                                 }

                                 for (int i3 = 0; i3 < 4; i3++)
                                 {
                                     // Example: a part of 300 fails this range check, and a part
                                     // that is not a number makes int.Parse throw into the catch.
                                     if (int.Parse(ipparts[i3]) < 0 || int.Parse(ipparts[i3]) > 255)
                                     {
                                         isok = "N";
                                         strdesc = "无效IP";
                                     }
                                 }
                             }
                             catch
                             {
                                 isok = "N";
                                 strdesc = "无效IP";
                             }
                         }
                     }
                     catch (Exception ex)
                     {
                         isok = "N";
                         strdesc = "无效IP:" + ex.ToString(); ;
                     }

                     // The checks run in order and each failure overwrites strdesc, so the stored
                     // reason is the last check that failed. Device number "0" is also what SQL
                     // Server's isnull gives for a missing sbno.
                     if (roomno == "")
                     {
                         isok = "N";
                         strdesc = "无效房号";
                     }
                     if ( descc== "0")
                     {
                         isok = "N";
                         strdesc = "无效设备编号";
                     }
                     if (sendmessage == "")
                     {
                         isok = "N";
                         strdesc = "无效信息发送";
                     }
                  

                     if (isok == "N")
                     {
                         // A rejected row is marked 已发 with the reason. Both dispatch queries
                         // retry 已发 rows only for 远程设备无响应, so the row is not picked again.
                         ssql = "update bzq_send set sendstate='已发',senddesc='" + strdesc + "',sendtime=" + this.getdate + " where id=" + id1;
                         basetool.wf_sqldo(ssql);
                     }
                     else
                     {

                         int dd = 0;
                         int xh = 0;
                         string clx = "Y";

                         // The loop repeats only through waitagain; every other path reaches the
                         // break at its bottom.
                         while (true)
                         {
                             dd = 0;
                             bool waitagain = false;
                             for (; dd < this.nowroomqty; dd++)
                             {
                                 // A slot matches on the same room or the same IP.
                                 if (this.hurryfh[dd] == roomno || hurryip[dd]==chkip)
                                 {
                                     //优化 
                                     if (isbj == "Y")
                                     {
                                         // Emergency mode: a slot hurried within the last 2
                                         // seconds makes the first row sleep 100 ms and go on.
                                         // Later rows sleep 10 ms and rescan, up to 99 rescans
                                         // (about a second), before sending anyway.
                                         if (dqsj.AddSeconds(-2).ToString("yyyy-MM-dd HH:mm:ss").CompareTo(this.hurrytime[dd]) < 0)
                                         {
                                             if (i2 == 0)
                                             {
                                                 //暂时响应
                                                 System.Threading.Thread.Sleep(100);
                                             }
                                             else
                                             {
                                                 //等待响应
                                                 System.Threading.Thread.Sleep(10);
                                                 xh = xh + 1;
                                                 if (xh < 100)
                                                 {
                                                     waitagain = true;
                                                     break;
                                                 }
                                             }
                                         }
                                     }
                                     else
                                     {
                                         //不是计算qty
                                         if (dqsj.AddSeconds(-4).ToString("yyyy-MM-dd HH:mm:ss").CompareTo(this.hurrytime[dd]) < 0 && this.hurryqty[dd] < 12)
                                         {
                                             //如果在4秒内发过信息，就不再发
                                             this.hurryqty[dd] = this.hurryqty[dd] + 1;
                                             clx = "N";
                                             dd = 1000;
                                         }
                                         else
                                         {
                                             //如果大于4秒后就可以发
                                             dd = 1000;
                                         }
                                     }
                                 }
                             }
                             if (waitagain) continue;

                             if (clx == "Y")
                             {
                                 //同一房间也待一个信息发送
                                 try
                                 {

                                     // 优化apk：如果正在发送该设备编号，则也等5秒再发
                                     if (this.g_databasetype=="SQL SERVER") ssql = "select count(id) from bzq_send where sendstate='正发' and sbno=" + descc + " and datediff(mi,dotime,getdate())<2";
                                     else ssql = "select count(id) from bzq_send where sendstate='正发' and sbno=" + descc + " and  TIMESTAMPDIFF(MINUTE,dotime,NOW())<2";
                                     string[,] minshuju = basetool.wf_sqldo_fh(ssql, 1);
                                     if (minshuju.Length > 0)
                                     {
                                         if (int.Parse(minshuju[0, 0]) == 0)
                                         {
                                             clx = "Y";
                                         }
                                         else
                                         {
                                             writelog("存在" + minshuju[0, 0] + "正发，延时。。。");
                                             ssql = "update bzq_send set dotime=" + this.getdate + " where dotime<" + this.getdate + " and id=" + id1;
                                             basetool.wf_sqldo(ssql);
                                             clx = "N";
                                         }
                                     }
                                     else clx = "Y";
                                     if (clx == "Y")
                                     {
                                         // Both dispatch queries read only 未发 and 已发 rows, so
                                         // marking the row 正发 before the thread starts keeps them
                                         // from picking it again.
                                         ssql = "update bzq_send set sendstate='正发' where id=" + id1;
                                         basetool.wf_sqldo(ssql);

                                         Thread erthre = new Thread(new ParameterizedThreadStart(wf_sendcommand_hurry)); 
                                         // The worker receives all its fields in one '&'-joined
                                         // string; the message comes last and may hold '&'.
                                         erthre.Start(id1 + "&" + roomno + "&" + senddate + "&" + descc + "&"+ chkip+ "&" + sendmessage);
                                         // The 100 ms pause spaces the thread starts, and qterror
                                         // goes back to 0 on each start.
                                         System.Threading.Thread.Sleep(100);
                                         threadqty = threadqty + 1;
                                         this.hurrycs=this.hurrycs+1;
                                         descc1 = "Y";
                                         this.qterror = 0;
                                     }
                                 }
                                 catch (Exception ex)
                                 {
                                     textBox4.Text="启动线程失败..."+ex.ToString();
                                     writelog(textBox4.Text);
                                 }
                             }
                             else
                             {
                                 //临时办法：延时等
                                 if(this.g_databasetype=="SQL SERVER") ssql = "update bzq_send set dotime=dateadd(ss,"+seconddate+",dotime) where dotime<getdate() and id=" + id1;
                                 else ssql = "update bzq_send set dotime=DATE_ADD(dotime,INTERVAL " + seconddate + " SECOND) where dotime<NOW() and id=" + id1;
                                 basetool.wf_sqldo(ssql);
                                 writelog ("存在其他问题，延时。。。"+this.nowroomqty.ToString ()+" "+this.qterror.ToString ());
                                 this.qterror = this.qterror + 1;
                                 if (this.qterror > 100)
                                 {
                                     this.nowroomqty = 0;
                                 }
                             }
                             break;
                         }
                     }
                 }
			}
			catch( Exception ex)
			{
			    textBox4.Text=ex.ToString ();
			    writelog(textBox4.Text);
			}
		
		    if (descc1=="Y") 
		    {
		        return 1;
		    }
			else
			{
			    return 0;
			}
		}

	    private int wf_js_tell(string commandselect, long devno, byte[] dz)
		{
		    // Fills dz with one frame for device devno and returns a length. The frame is start
		    // byte 36, device number high then low, command 20, a two-byte length, sequence
		    // lasthurryxh, 255, the command text in Encoding.Default, hour, minute, second, a
		    // checksum, then 42 and 0. dz must hold at least n + 14 bytes, where n is the encoded
		    // byte count.
		    byte js = 0;
		    int next=0;
			int i=0;
			int n = 0;

			dz[0]=36; //开始设定

			// The byte casts keep only the low eight bits, so device numbers of 65536 and up lose
			// their high part; e.g. 70000 gives 17 and 112.
			dz[1]=(byte)(devno/256);
			dz[2]=(byte)(devno%256);
			
			dz[3]=20;//投屏

			dz[4]=0;
			dz[5]=0;
			
			dz[6]=lasthurryxh; //序号
			dz[7]=255; // 保留

			next=8;
			// n is the byte count, which can differ from the character count on multibyte code
			// pages.
			byte[] bytes=System.Text.Encoding.Default.GetBytes(commandselect);
			n=bytes.Length;
			for (i=0;i<n;i++)
			{
			    dz[next]=bytes[i];
			    next=next+1;
			}

			dz[next]=(byte)System.DateTime.Now.Hour;
			dz[next+1]=(byte)System.DateTime.Now.Minute;
			dz[next+2]=(byte)System.DateTime.Now.Second;
			next=next+3;
			
			// The length field is n + 13 and is written only after the command is copied; e.g. a
			// two-byte command gives 0 and 15.
			dz[4]=(byte)((n+8+5)/256);
			dz[5]=(byte)((n+8+5)%256);

			// The checksum is the byte sum of everything written so far, the length field
			// included, wrapping modulo 256, so the length has to be set before this loop.
			for (i=0;i<next;i++)
				js=(byte)(js+dz[i]);

			dz[next]=js;
			dz[next+1]=42;
			dz[next+2]=0;

			next=next+3;
            // For a two-byte command the frame fills bytes 0 to 15 and the method returns 17,
            // which is next + 1.
            return next+1;
		}
	 
	}
}
