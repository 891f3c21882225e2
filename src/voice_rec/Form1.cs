/*
 * Runs a voice intercom receiver inside a Windows form. Form1_Load stops early if CheckReopen
 * returns 1 or Connect_Database fails. Otherwise it reads the local IP list and calls
 * BaseData_Reset, which loads settings from BZQ_Set, copies some of them into the registry and
 * opens one listening TCP socket per device slot. Each slot has its own ListenClientConnect
 * thread: it accepts connections, marks the slot busy in the grids and in BZQ_VoicePort, and
 * passes each connection to a ReceiveMessage thread. Per-slot state lives in parallel arrays
 * indexed by slot number, and dataGridView2 row i belongs to slot i. A shared sendfile list holds
 * file names, and the wf_anlyse_* helpers turn text into '%'-separated order strings.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Management;
using System.Media;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Services;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using RestSharp;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Diagnostics;





namespace voice_rec
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Stops each running process whose name contains "voice_rec_do", then starts nowpath +
        /// voicerec_do\voice_rec_do.exe minimised, with its own folder as the working directory. A
        /// process that cannot be killed or has already exited is logged to the console, and the
        /// loop moves on. The kill loop runs before the existence check, so the copies it finds are
        /// stopped even when the executable is missing.
        /// </summary>
        public void wf_check_program_rec()
        {
            string xrCode = "voice_rec_do";
            Process myProcess;

            Process[] myProcesses = Process.GetProcesses();
            for (int i = 0; i < myProcesses.Length; i++)
            {
                myProcess = myProcesses[i];

                try
                {
                    // Under Mono the name is read now, and a process that has exited meanwhile throws.
                    if (myProcess.ProcessName.Contains(xrCode) == false) continue;

                    myProcess.Kill();
                    // WaitForExit holds the loop until the killed process is gone, so the copy
                    // started below does not overlap with it.
                    myProcess.WaitForExit();
                }
                catch (Win32Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                catch (InvalidOperationException ex)
                {
                    Console.WriteLine(ex.Message);
                }

            }
            ProcessStartInfo startinfo = new ProcessStartInfo();


            if (File.Exists(nowpath + "voicerec_do\\voice_rec_do.exe") == false)
            {
                // The message is prepended so the newest entry stays at the top of the textBox4
                // log, and nothing is started.
                textBox4.Text = "识别程序不存在:" + nowpath + "voicerec_do\\voice_rec_do.exe" + "\r\n" + textBox4.Text;
                return;


            }

            startinfo.FileName = nowpath + "voicerec_do\\voice_rec_do.exe";
            startinfo.WorkingDirectory = nowpath + "voicerec_do\\";
            startinfo.UseShellExecute = true;
            startinfo.WindowStyle = ProcessWindowStyle.Minimized;

            try
            {
                Process.Start(startinfo);

            }
            catch (Win32Exception ex)
            {
                textBox4.Text = ex.Message + "\r\n" + textBox4.Text;
            }
        }
        /// <summary>
        /// Reads the machine UUID from the WMI class Win32_ComputerSystemProduct. If several
        /// objects come back, the last one's UUID is returned; if none come back, the result is
        /// null. Each ManagementObject is disposed after its value is read.
        /// </summary>
        public String wf_GetUUid()
        {
        
            string strCPUID = null;
            SelectQuery SQ = new SelectQuery("select * from Win32_ComputerSystemProduct");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(SQ))
            { 
                foreach (ManagementObject mo in searcher.Get())
                {
                    using (mo)
                    {
                        strCPUID = mo["UUID"].ToString();
                    }
                }
            }
            return strCPUID;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit between quotes in the SQL strings built
        /// below; for example it's becomes it''s. A null value is returned as null.
        /// </summary>
        private static string wf_sqlvalue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Loads settings and opens the listening sockets. It must run after Connect_Database and
        /// after localip is set, because it queries the database and splits localip into entries.
        /// </summary>
        public void BaseData_Reset()
        {

            string ssql = "";
            string getfrontip = "";
            string Path = Assembly.GetExecutingAssembly().GetName().CodeBase;
            if (Path.ToLower().IndexOf("file:///") >= 0)
            {
                Path = Path.Substring(8, Path.Length - 8);
            }

            nowfilenamewithpath = Path;
            // nowpath is the path minus its last 13 characters, with backslashes. Later code
            // appends folder names straight onto nowpath without adding a separator.
            nowpath = Path.Substring(0, Path.Length - 13);
            nowpath = nowpath.Replace("/", "\\");

            textBox4.Text = "当前路径:" + Path.Substring(0, Path.Length - 13) + "\r\n" + textBox4.Text;
            // The full program path, still with forward slashes, is saved in BZQ_Set before the
            // other settings are read.
            ssql = "update BZQ_Set set setvalue='" + wf_sqlvalue(Path) + "'  where setitem='报钟器对讲接收程序路径'";
            basetool.wf_sqldo(ssql);
            RegistryKey Curkey = Registry.CurrentUser;
            RegistryKey key;
            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise. If it throws,
                // the form is closed and no setting is loaded.
                key = Curkey.CreateSubKey(@"Software\Microsoft\bzq");
            }
            catch
            {
                MessageBox.Show("注册表CurrentUser\\Software\\Microsoft\\bzq无效，请检查");
                this.Close();
                return;
            }

            ssql = "select setitem,setvalue from BZQ_Set";

            // wf_sqldo_fh is asked for two columns, so ss.Length / 2 is the row count, and each
            // row is an item name followed by its value.
            string[,] ss = basetool.wf_sqldo_fh(ssql, 2);

            for (int i = 0; i < ss.Length / 2; i++)
            {

                // Rows are matched by item name. Unknown names are ignored, and for a repeated
                // name the last row read wins. The numeric settings use int.Parse, which throws on
                // a non-numeric value.
                switch (ss[i, 0])
                {
                    case "是否具备APP通知功能":
                        // Only "Y" is copied, so any other value leaves g_apptell as it was.
                        if (ss[i, 1] == "Y") g_apptell = ss[i, 1];
                        break;
                    case "启用云功能":
                        g_havenet = ss[i, 1];
                        break;
                    case "退出密码":
                        g_exitpass = ss[i, 1];
                        break;
                    case "语音发音类型":
                        // Letters A to E each pick a voice_name for tts_params. All five keep the
                        // same encoding, sample rate, speed, volume and pitch, and any other
                        // letter leaves tts_params unchanged.
                        switch (ss[i, 1])
                        {
                            case "A":
                                tts_params = "voice_name = xiaoyan, text_encoding = gb2312, sample_rate = 16000, speed = 50, volume = 50, pitch = 50, rdn = 2";

                                break;
                            case "B":
                                tts_params = "voice_name = aisjiuxu, text_encoding = gb2312, sample_rate = 16000, speed = 50, volume = 50, pitch = 50, rdn = 2";

                                break;
                            case "C":
                                tts_params = "voice_name = aisxping, text_encoding = gb2312, sample_rate = 16000, speed = 50, volume = 50, pitch = 50, rdn = 2";

                                break;
                            case "D":
                                tts_params = "voice_name = aisjinger, text_encoding = gb2312, sample_rate = 16000, speed = 50, volume = 50, pitch = 50, rdn = 2";

                                break;
                            case "E":
                                tts_params = "voice_name = aisbabyxu, text_encoding = gb2312, sample_rate = 16000, speed = 50, volume = 50, pitch = 50, rdn = 2";

                                break;
                        }

                        break;
                    case "有机器人":
                        g_haverobot = ss[i, 1];
                        break;
                    case "有电话手表":
                        g_havewatch = ss[i, 1];
                        break;
                    case "催钟服务器IP":
                        hurryserverip = ss[i, 1];
                        break;
                    case "手表服务器IP":
                        watchserverip = ss[i, 1];
                        break;
                    case "报警次数":
                        errornum = int.Parse(ss[i, 1]);
                        // The value is also written to the registry key as a string. The same is
                        // done for the two flash counts, the hurry count and the reminder flag, so
                        // the registry holds the values as read here, before the +100 added
                        // further down.
                        key.SetValue("报警次数", errornum.ToString());
                        break;
                    case "报警播放语音序号":
                        g_error_xh = int.Parse(ss[i, 1]);
                        break;
                    case "对讲方式":
                        talkway = ss[i, 1];
                        break;
                    case "报钟器类型":
                        BZQ_TYPE = ss[i, 1];
                        // This log line is appended at the end rather than prepended.
                        textBox4.Text += "报钟器类型:" + BZQ_TYPE + "\r\n";
                        break;
                    case "报警闪灯次数":
                        errorsticknum = int.Parse(ss[i, 1]);
                        key.SetValue("报警闪灯次数", errorsticknum.ToString());
                        break;
                    case "催钟次数":
                        hurrynum = int.Parse(ss[i, 1]);
                        key.SetValue("催钟次数", hurrynum.ToString());
                        break;
                    case "催钟闪灯次数":
                        hurrysticknum = int.Parse(ss[i, 1]);
                        key.SetValue("催钟闪灯次数", hurrysticknum.ToString());
                        break;
                    case "是否提醒状态":
                        nowiserror = ss[i, 1];
                        key.SetValue("是否提醒状态", nowiserror);
                        break;
                    case "对讲机串口号":
                        nowtalkcom = ss[i, 1];
                        // A port name of COM0 disables button2.
                        if (nowtalkcom == "COM0") button2.Enabled = false;
                        break;
                    case "是否需要语音校准":
                        isneedadjust = ss[i, 1];
                        break;
                    case "语音文件保存路径":
                        recfilepath = ss[i, 1];
                        // A trailing backslash is removed so that "\\WAVLIB" and "\\bzq_" can be
                        // appended; for example D:\rec\ becomes D:\rec, which gives D:\rec\WAVLIB.
                        // Both folders are created if they are missing.
                        if (recfilepath.Substring(recfilepath.Length - 1, 1) == "\\")
                        {
                            recfilepath = recfilepath.Substring(0, recfilepath.Length - 1);
                        }
                        if (Directory.Exists(recfilepath) == false) Directory.CreateDirectory(recfilepath);
                        if (Directory.Exists(recfilepath + "\\WAVLIB") == false) Directory.CreateDirectory(recfilepath + "\\WAVLIB");
                        break;
                    case "语音文件保存天数":
                        recfilesaveday = int.Parse(ss[i, 1]);
                        break;
                    case "值守方式":
                        comboBox2.Text = ss[i, 1];
                        break;
                }
            }
            // Flush writes the registry values out before the key and its parent are closed.
            key.Flush();
            key.Close();
            Curkey.Close();

            // A zero here means no alarm voice number was read, or the stored value was 0. The
            // field then falls back to 32, and a row with that value is inserted into bzq_set.
            if (g_error_xh == 0)
            {
                g_error_xh = 32;
                ssql = "insert into bzq_set (setitem,setvalue) values ('报警播放语音序号',32)";
                basetool.wf_sqldo(ssql);
            }

            // Robot or app notification needs the cloud account from n_sysset, which is checked
            // through the web service method getClientIp. A failure at any step sets g_apptell to
            // "N". timer1 is disabled before the call and is not re-enabled in this method.
            if (g_haverobot == "Y" || g_apptell == "Y")
            {
                ssql = "Select cloudno,cloudpass from  n_sysset";
                string[,] ss1 = basetool.wf_sqldo_fh(ssql, 2);

                // With no n_sysset row, app notification is turned off without calling the
                // service.
                if (ss1.Length > 0)
                {
                    g_cloudno = ss1[0, 0];
                    g_cloudpass = ss1[0, 1];
                    string url = "http://webservice.example/service.asmx?WSDL";
                    String method = "getClientIp";
                    WebServiceProxy wsp = new WebServiceProxy(url, method);

                    string[] myparams = { g_cloudno, g_cloudpass };
                    string res = "";

                    timer1.Enabled = false;
                    try
                    {
                        res = (string)wsp.ExecuteQuery(method, myparams);
                        // The first three characters of the reply decide the outcome. "OK;", "IP;"
                        // and "ZZ;" count as a valid account; anything else logs the text after
                        // the prefix. A reply shorter than three characters throws here and is
                        // handled by the catch below.
                        if ((res.Substring(0, 3).Equals("OK;")) || (res.Substring(0, 3).Equals("IP;") || res.Substring(0, 3).Equals("ZZ;")))
                        {
                            //正确云账户应用IP注册应用
                        }
                        else
                        {
                            g_apptell = "N";
                            textBox4.Text += "由于云账户设置错误,出现错误:" + res.Substring(3) + "\r\n目前无法启用APP通知功能\r\n";
                        }
                    }
                    catch (Exception er)
                    {
                        MessageBox.Show(er.ToString());
                        g_apptell = "N";
                    }
                }
                else
                {
                    g_apptell = "N";
                }
            }

            // m_nowiserror holds the reminder flag as 1 for "Y" and 0 for any other value.
            if (nowiserror == "Y")
                m_nowiserror = 1;
            else
                m_nowiserror = 0;
            // Both flash counts are raised by 100 in memory only; for example a stored 3 becomes
            // 103 here while the registry keeps "3".
            hurrysticknum = hurrysticknum + 100;
            errorsticknum = errorsticknum + 100;

            // qdtime is set to the load time, and each of the four hurry arrays has room for 500
            // entries.
            qdtime = System.DateTime.Now;
            hurryqty = new int[500];
            hurrytime = new string[500];
            hurryfh = new string[500];
            hurryip = new string[500];
            DeleteOldFile();
            // Counts the slots. For each non-empty entry of the ';'-separated localip, devices
            // whose frontip equals that entry are added to voiceportnum, and the entry is kept in
            // getfrontip, so a later match replaces an earlier one. An entry equal to
            // hurryserverip adds every device to distinguishportnum. Example: localip "A;B;" with
            // 3 devices on A, hurryserverip B and 8 devices in all gives 3 + 8 = 11 slots.
            ssql = "select count(roomno) from bzq_devicedata";
            string[,] ss11 = basetool.wf_sqldo_fh(ssql, 1);
            if (ss11.Length > 0)
            {
                int allsbqty = int.Parse(ss11[0, 0]);
                string[] arrStr = localip.Split(';');


                // Both counters restart from zero on each call, so a call recounts rather than
                // adding to old totals.
                voiceportnum = 0;
                distinguishportnum = 0;
                for (int j = 0; j < arrStr.Length; j++)
                {
                    if (arrStr[j] != "")
                    {
                        // The SQL Server branch wraps frontip in isnull; the other branch compares
                        // it directly.
                        if (g_databasetype == "SQL SERVER")
                            ssql = "select count(roomno) from bzq_devicedata where isnull(frontip,'')='" + wf_sqlvalue(arrStr[j]) + "'";
                        else
                            ssql = "select count(roomno) from bzq_devicedata where frontip='" + wf_sqlvalue(arrStr[j]) + "'";
                        string[,] ss2 = basetool.wf_sqldo_fh(ssql, 1);
                        if (ss2.Length > 0)
                        {
                            if (int.Parse(ss2[0, 0]) > 0)
                            {
                                voiceportnum = voiceportnum + int.Parse(ss2[0, 0]);
                                getfrontip = arrStr[j];
                            }
                        }
                    }
                    if (arrStr[j] == hurryserverip)
                        distinguishportnum = distinguishportnum + allsbqty;
                }

                // All per-slot arrays share this length, and an index into them is a slot number.
                // Voice slots are filled first, then recognition slots.
                ipLocalPoint = new IPEndPoint[voiceportnum + distinguishportnum];
                mySocket = new Socket[voiceportnum + distinguishportnum];
                myThread = new Thread[voiceportnum + distinguishportnum];

                port = new int[voiceportnum + distinguishportnum];
                rowxh = new int[voiceportnum + distinguishportnum];
                portbagqty = new int[voiceportnum + distinguishportnum];
                porttype = new string[voiceportnum + distinguishportnum];
                lastdata = new DateTime[voiceportnum + distinguishportnum];
                isnow = new string[voiceportnum + distinguishportnum];
                toname = new string[voiceportnum + distinguishportnum];
                filename = new string[voiceportnum + distinguishportnum];
                rectalkid = new string[voiceportnum + distinguishportnum];
                samplebz = new int[voiceportnum + distinguishportnum];
                aud = new int[voiceportnum + distinguishportnum];
                // BZQ_VoicePort is emptied and then refilled with one row per slot that binds.
                ssql = "delete from BZQ_VoicePort";
                basetool.wf_sqldo(ssql);

                // j1 is the next slot to fill and advances only after a successful bind, so
                // working slots occupy 0 to j1-1 in order. port1 gives out ascending ports from
                // 9000 to devices with no stored port. port2 gives out descending ports from 9999
                // when a port fails Test_Port. Both counters carry over into the recognition pass.
                int j1 = 0;
                int port1 = 9000;
                int port2 = 9999;
                // The voice grid is cleared so that its rows are added in slot order below,
                // keeping row index equal to slot number.
                dataGridView2.Rows.Clear();
                int res1 = 0;
                if (voiceportnum > 0)
                {
                    if (g_databasetype == "SQL SERVER")
                        ssql = "select roomno,isnull(frontport,0),bzqno,bzqip from bzq_devicedata where frontip='" + wf_sqlvalue(getfrontip) + "'";
                    else
                        ssql = "select roomno,frontport,bzqno,bzqip from bzq_devicedata where frontip='" + wf_sqlvalue(getfrontip) + "'";
                    // Only the devices of getfrontip are read here. The four columns are room,
                    // front port (0 when unset), device number and device IP.
                    string[,] ss1 = basetool.wf_sqldo_fh(ssql, 4);
                    for (int j11 = 0; j11 < ss1.Length / 4; j11++)
                    {
                        string operate1 = "N";
                        // A stored port is reused. A value of 0 means none, so the next port1
                        // value is taken and the change must be written back.
                        if (ss1[j11, 1] != "0") res1 = int.Parse(ss1[j11, 1]);
                        else
                        {
                            res1 = port1;
                            operate1 = "Y";
                            port1 += 1;
                        }
                        // A negative Test_Port result rejects the port. port2 is then walked down
                        // until a port passes, and port2 is lowered once more so the next fallback
                        // skips it. Example: 9000 rejected, 9999 rejected and 9998 accepted gives
                        // res1 = 9998 and port2 = 9997.
                        if (Test_Port(res1) < 0)
                        {
                            operate1 = "Y";
                            res1 = port2;
                            while (Test_Port(res1) < 0)
                            {
                                port2--;
                                res1 = port2;
                            }
                            port2 = port2 - 1;

                        }

                        //先修改每个设备的端口信息，wf

                        if (operate1 == "Y" && BZQ_TYPE == "BZQ_10")
                        {

                            // When a port was newly assigned and the type is BZQ_10, the device
                            // row gets the new frontport. A bzq_send row marked unsent ('未发') then
                            // carries "总台端口:ip:port%" to the device. For other types the new port
                            // is used only locally.
                            basetool.wf_sqldo("update bzq_devicedata set frontport=" + res1.ToString() + " where roomno='" + wf_sqlvalue(ss1[j11, 0]) + "'");

                            ssql = " insert into bzq_send (sbno,sendmessage,sendstate,dotime,roomno,ip) values (" + ss1[j11, 2] + ",'总台端口:" + wf_sqlvalue(getfrontip) + ":" + res1.ToString() + "%','未发'," + getdate + ",'" + wf_sqlvalue(ss1[j11, 0]) + "','" + wf_sqlvalue(ss1[j11, 3]) + "') ";


                            basetool.wf_sqldo(ssql);

                        }
                        try
                        {

                            // Each slot listens on every IPv4 interface, with a listen backlog of
                            // 10000.
                            ipLocalPoint[j1] = new IPEndPoint(IPAddress.Any, res1);
                            mySocket[j1] = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            mySocket[j1].Bind(ipLocalPoint[j1]);
                            port[j1] = res1;
                            porttype[j1] = "接听";
                            mySocket[j1].Listen(10000);
                        }
                        catch (Exception)
                        {
                            // A failed bind or listen skips the device without advancing j1. The
                            // next device reuses the same slot index, and no thread, port row or
                            // grid row is created for the skipped one.
                            mySocket[j1].Dispose();
                            mySocket[j1].Close();
                            continue;
                        }
                        // Each slot gets its own listener thread, started with its slot number as
                        // the argument.
                        myThread[j1] = new Thread(new ParameterizedThreadStart(ListenClientConnect));
                        myThread[j1].Start(j1);
                        // The port row stores the 1-based slot number xh and starts idle ('空闲')
                        // with type '接听'.
                        ssql = " insert into BZQ_VoicePort(xh,port,state,stype,descc,begintime) values (" + (j1 + 1).ToString() + "," + res1 + ",'空闲','接听','',"+getdate+")";
                        basetool.wf_sqldo(ssql);
                        dataGridView2.Rows.Add(res1.ToString(), "接听", "等待中...");
                        j1++;

                    }
                }

                if (distinguishportnum > 0)
                {

                    // Recognition pass: every device is read, using the port column instead of
                    // frontport, so each device gets a second slot when a localip entry equals
                    // hurryserverip.
                    if (g_databasetype == "SQL SERVER")
                        ssql = "select roomno,isnull(port,0),bzqno,bzqip from bzq_devicedata ";
                    else
                        ssql = "select roomno,port,bzqno,bzqip from bzq_devicedata ";
                    string[,] ss1 = basetool.wf_sqldo_fh(ssql, 4);
                    for (int j11 = 0; j11 < ss1.Length / 4; j11++)
                    {
                        string operate1 = "N";
                        // Ports are chosen as in the voice pass, with port1 and port2 continuing
                        // from where that pass left them.
                        if (ss1[j11, 1] != "0") res1 = int.Parse(ss1[j11, 1]);
                        else
                        {
                            res1 = port1;
                            operate1 = "Y";
                            port1 += 1;
                        }
                        if (Test_Port(res1) < 0)
                        {
                            operate1 = "Y";
                            res1 = port2;
                            while (Test_Port(res1) < 0)
                            {
                                port2--;
                                res1 = port2;
                            }
                            port2 = port2 - 1;

                        }

                        // For a newly assigned port on BZQ_10, the device is told its recognition
                        // port as "识别端口:hurryserverip:port%".
                        if (operate1 == "Y" && BZQ_TYPE == "BZQ_10")
                        {

                            basetool.wf_sqldo("update bzq_devicedata set port=" + res1.ToString() + " where roomno='" + wf_sqlvalue(ss1[j11, 0]) + "'");

                            ssql = " insert into bzq_send (sbno,sendmessage,sendstate,dotime,roomno,ip) values (" + ss1[j11, 2] + ",'识别端口:" + wf_sqlvalue(hurryserverip) + ":" + res1.ToString() + "%','未发'," + getdate + ",'" + wf_sqlvalue(ss1[j11, 0]) + "','" + wf_sqlvalue(ss1[j11, 3]) + "') ";


                            basetool.wf_sqldo(ssql);

                        }
                        try
                        {
                            {

                                ipLocalPoint[j1] = new IPEndPoint(IPAddress.Any, res1);
                                mySocket[j1] = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                                mySocket[j1].Bind(ipLocalPoint[j1]);
                                port[j1] = res1;
                                // These slots are typed '识别' in porttype, in BZQ_VoicePort and in
                                // the grid.
                                porttype[j1] = "识别";
                                mySocket[j1].Listen(10000);
                            }
                        }
                        catch (Exception)
                        {
                            // As in the voice pass, a slot whose bind fails is skipped.
                            mySocket[j1].Dispose();
                            mySocket[j1].Close();
                            continue;
                        }
                        myThread[j1] = new Thread(new ParameterizedThreadStart(ListenClientConnect));
                        myThread[j1].Start(j1);
                        ssql = " insert into BZQ_VoicePort (xh,port,state,stype,descc,begintime) values (" + (j1 + 1).ToString() + "," + res1 + ",'空闲','识别','',"+getdate+")";
                        basetool.wf_sqldo(ssql);
                        dataGridView2.Rows.Add(res1.ToString(), "识别", "等待中...");
                        j1++;

                    }
                }


            }

            // The program registers itself in r_procewatch for this PC and program name only when
            // no such row exists yet, with candeadtime 20 and the current time as dogtime.
            if (g_databasetype == "SQL SERVER")
                ssql = "select isnull(count(pcname),0) from r_procewatch where pcname='" + wf_sqlvalue(g_pcname) + "' and lower(processbane)='" + wf_sqlvalue(nowprogramname) + "'";
            else
                ssql = "select count(pcname) from r_procewatch where pcname='" + wf_sqlvalue(g_pcname) + "' and lower(processbane)='" + wf_sqlvalue(nowprogramname) + "'";
            string[,] ss3 = basetool.wf_sqldo_fh(ssql, 1);
            // Relies on the count query returning one row.
            if (ss3[0, 0] == "0")
            {
                ssql = "insert into  r_procewatch (pcname,processbane,filename,candeadtime,dogtime) values ('" + wf_sqlvalue(g_pcname) + "','" + wf_sqlvalue(nowprogramname) + "','" + wf_sqlvalue(nowfilenamewithpath) + "',20," + getdate + ")";
                basetool.wf_sqldo(ssql);
            }
            // The 1004-byte recoder_send buffer is allocated here, once per call.
            recoder_send = new byte[1004];
        }
        /// <summary>
        /// Startup order matters. basetool must exist before any database call, the database must
        /// be connected before BaseData_Reset, and localip must be set before BaseData_Reset splits
        /// it. The per-slot arrays are created by BaseData_Reset, so the loops below that fill them
        /// must come after it.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {

            basetool = new BaseTool();

            #region "防止重复打开"
            // A result of 1 from CheckReopen, or a nonzero result from Connect_Database, sets
            // iscanclose to "Y" and closes the form before anything else loads.
            if (CheckReopen() == 1)
            {
                this.iscanclose = "Y";
                this.Close();
                return;
            }
            #endregion "防止重复打开"

            #region "数据库连接"
            int res = Connect_Database();
            if (res != 0)
            {
                this.iscanclose = "Y";
                this.Close();
                return;
            }
            #endregion "数据库连接"

            form1 = this;

            getIPAddress();

            comboBox1.Text = "全部";
            // localip feeds the label, the slot count in BaseData_Reset and the hurry-server test
            // below.
            localip = getIPAddress();
            label1.Text = "当前本机IP：" + localip;
            BaseData_Reset();

            wf_getfilelist("");

            // Each slot starts with an empty talk id and a last-data time of now.
            for (int i = 0; i < voiceportnum + distinguishportnum; i++)
            {
                rectalkid[i] = "";
                lastdata[i] = DateTime.Now;
            }
            // pcrec.pcm lives in the recording folder set by BaseData_Reset.
            nowpcrecname = recfilepath + "\\pcrec.pcm";

            // Turns off the cross-thread check, because the send threads update the text box
            // directly.
            Control.CheckForIllegalCrossThreadCalls = false;

            for (int i = 0; i < voiceportnum + distinguishportnum; i++)
            {
                // Each slot has a file recfilepath\bzq_<slot>, for example D:\rec\bzq_2 for slot
                // 2, and any existing file is deleted at load.
                filename[i] = recfilepath + "\\bzq_" + i.ToString();
                if (File.Exists(filename[i])) File.Delete(filename[i]);
            }

            // The image is loaded from the program's base directory, and Image.FromFile throws if
            // kdxf.bmp is missing.
            pictureBox1.Image = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kdxf.bmp"));

            wf_setroom("", "Y");

            // The trailing ';' in the search stops hurryserverip from matching an entry that only
            // starts with it. Only on a matching PC does the hurry timer run. With the cloud
            // setting "是" (yes, rather than "Y" as elsewhere), it logs in through MSPLogin, calls
            // wf_set_abnf and restarts voice_rec_do.exe. A failed login is shown in a message box,
            // but the later steps still run.
            if (hurryserverip != "" && localip.IndexOf(hurryserverip + ";") >= 0)
            {
                hurry_timer.Enabled = true;
                if (g_havenet == "是")
                {
                    pictureBox1.Visible = false;
                    res = MSPLogin("YOUR_USERNAME", "YOUR_PASSWORD", "appid = YOUR_APP_ID, work_dir = .");
                      if (res != 0)
                    {
                        MessageBox.Show("登录云语音失败,失败代码:" + res);
                    }
                    wf_set_abnf();
                    wf_check_program_rec();

                }
                else
                {
                    pictureBox1.Visible = false;
                }

            }

            // sendfile holds 1000 names, and each entry must start as "" because wf_addsendfile
            // treats "" as a free entry.
            sendfile = new string[1000];
            for (int j = 0; j < sendfile.Length; j++)
            {
                sendfile[j] = "";
            }
            wf_checktimelabel();
            textBox4.Text = textBox4.Text + "当前程序版本:" + nowver + "\r\n";
            string ssql;

            // Rows older than 24*60 minutes (one day) are purged from bzq_send and bzq_send_data,
            // and log rows older than 24*60*10 minutes (ten days) from the log table. The SQL
            // Server branch uses datediff and getdate(); the other branch uses TIMESTAMPDIFF and
            // NOW().
            if (g_databasetype == "SQL SERVER")
                ssql = "delete from bzq_send where datediff(mi,dotime,getdate())>24*60";
            else
                ssql = "delete from bzq_send where TIMESTAMPDIFF(MINUTE,dotime,NOW())>24*60";
            basetool.wf_sqldo(ssql);

            if (g_databasetype == "SQL SERVER")
                ssql = "delete from bzq_send_data where datediff(mi,dotime,getdate())>24*60";
            else
                ssql = "delete from bzq_send_data where TIMESTAMPDIFF(MINUTE,dotime,NOW())>24*60";
            basetool.wf_sqldo(ssql);

            if (g_databasetype == "SQL SERVER")
                ssql = "delete from bzq_log where datediff(mi,dotime,getdate())>24*60*10";
            else
                ssql = "delete from BZQ_Log where TIMESTAMPDIFF(MINUTE,dotime,NOW())>24*60*10";
            basetool.wf_sqldo(ssql);

            // The form finishes loading hidden, minimised and out of the taskbar, leaving only the
            // tray icon.
            Hide();
            this.WindowState = FormWindowState.Minimized;
            this.ShowInTaskbar = false;
            this.notifyIcon1.Visible = true;
        }

        #region "转发语音文件处理"

        /// <summary>
        /// 增加语音文件处理列表
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public int
        wf_addsendfile(string filename)
        {
            // Returns 0 if filename is already listed, 1 after placing it in the first "" entry,
            // and -1 when all entries are taken. The whole list is checked for a duplicate before
            // a free entry is used. Passing "" returns 0, because the first free entry counts as a
            // match.
            int j = 0;
            for (j = 0; j < sendfile.Length; j++)
            {
                if (sendfile[j] == filename)
                {
                    return 0;
                }
            }
            for (j = 0; j < sendfile.Length; j++)
            {
                if (sendfile[j] == "")
                {
                    sendfile[j] = filename;
                    return 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// 删除语音文件处理列表
        /// </summary>
        /// <param name="filename"></param>
        public void wf_deletesendfile(string filename)
        {
            // Clears only the first entry equal to filename, turning it back into a free ""; an
            // unlisted name changes nothing.
            for (int j = 0; j < sendfile.Length; j++)
            {
                if (sendfile[j] == filename)
                {
                    sendfile[j] = "";
                    return;
                }
            }
        }
        #endregion
        #region "监听客户端连接"
        /// <summary>
        /// 监听客户端连接
        /// </summary>
        /// <param name="xh"></param>
        private void ListenClientConnect(object xh)
        {

            // xh is the slot number passed to Thread.Start. The slot's packet count and sample
            // flag are reset before the first accept.
            int slot = int.Parse(xh.ToString());
            portbagqty[slot] = 0;
            samplebz[slot] = 0;
            // iswork is tested only between connections, because Accept blocks until a client
            // connects.
            while (iswork == "Y")
            {
                Socket connSocket = mySocket[slot].Accept();
                // The added slot number makes each slot's timeout differ by a few milliseconds.
                connSocket.ReceiveTimeout = 60000 + slot;
                IPEndPoint remoteEP = (IPEndPoint)connSocket.RemoteEndPoint;
                string getip = "";
                string getroom = "";

                // In dataGridView3, column 2 holds a device IP, column 4 its room and column 3 its
                // status. rowxh[slot] records the matched row for this slot.
                getip = remoteEP.Address.ToString();
                // Count - 1 leaves out the grid's blank new-entry row. A client IP that is not in
                // the grid leaves getroom empty and rowxh unchanged. The grids are changed on the
                // form's own thread, one listener at a time.
                Invoke((MethodInvoker)delegate
                {
                    for (int j = 0; j < dataGridView3.Rows.Count - 1; j++)
                    {
                        if (dataGridView3.Rows[j].Cells[2].Value.ToString() == getip)
                        {
                            getroom = dataGridView3.Rows[j].Cells[4].Value.ToString();
                            dataGridView3.Rows[j].Cells[3].Value = "接收中...";
                            dataGridView3.Rows[j].Cells[3].Style.ForeColor = Color.Red;
                            dataGridView3.Refresh();
                            rowxh[slot] = j;
                            break;
                        }
                    }

                    // This grid row is the slot's own, since rows were added in slot order.
                    dataGridView2.Rows[slot].Cells[2].Value = "接收中...";
                    dataGridView2.Rows[slot].Cells[2].Style.ForeColor = Color.Red;
                    dataGridView2.Refresh();
                });
                try
                {
                    string ssql;
                    // Marks the port occupied ('占用') with the caller's IP and room, finding the
                    // row by the port number shown in the slot's grid row. Any failure is
                    // swallowed, so the connection is still served.
                    ssql = "update bzq_voiceport set state='占用',begintime=" + getdate + ",fromip='" + wf_sqlvalue(getip) + "',fromroom='" + wf_sqlvalue(getroom) + "' where port=" + dataGridView2.Rows[slot].Cells[0].Value.ToString();
                    basetool.wf_sqldo(ssql);
                }
                catch
                {
                }



                // Each accepted connection gets its own ReceiveMessage thread, so this listener
                // returns to Accept at once. talkcount is raised with Interlocked because several
                // listener threads change it.
                Thread receiveThread = new Thread(new ParameterizedThreadStart(ReceiveMessage));
                receiveThread.Start(connSocket);
                Interlocked.Increment(ref talkcount);
            }
        }
        #endregion
        #region "分析轮钟语音"
        /// <summary>
        /// 分析轮钟语音
        /// </summary>
        /// <param name="restring"></param>
        /// <returns></returns>
        public string wf_anlyse_lunzhong(string restring)
        {

            // Spaces are removed, the slang words for women and men are mapped to 女技师 and 男技师, and
            // the text is split on '%'. Each fragment yields "安排<count>个<staff word><project>%",
            // or nothing when no staff word is found. Example: "安排两个女技师做足疗项目" gives "安排2个女技师足疗%".
            string res = "";
            string shopname;
            string operate = "N";

            restring = restring.Replace(" ", "");
            restring = restring.Replace("靓女", "女技师");
            restring = restring.Replace("美女", "女技师");
            restring = restring.Replace("帅哥", "男技师");
            restring = restring.Replace("靓仔", "男技师");
            string str = restring;
            string[] sArr = str.Split('%');
            foreach (string i in sArr)
            {
                shopname = "安排";
                str = i.Trim();
                if (str == "")
                    continue;
                // The fragment's first two characters are dropped, and the next character is the
                // count. 两 becomes 2 and any other character is kept as is, so 一 stays 一. The
                // count and the character after it are then dropped as well, so the fragment needs
                // at least four characters or Substring throws.
                str = str.Substring(2).Trim();
                if (str.Substring(0, 1) == "两")
                {
                    shopname = shopname + "2个";
                }
                else
                {
                    shopname = shopname + str.Substring(0, 1) + "个";
                }
                str = str.Substring(2);
                operate = "N";
                // A fragment too short for a staff word is skipped below.
                if (str.Length >= 2 && str.Substring(0, 2) == "技师")
                {
                    str = str.Substring(2);
                    shopname = shopname + "技师";
                    operate = "Y";
                }
                else if (str.Length >= 3 && str.Substring(0, 3) == "男技师")
                {
                    str = str.Substring(3);
                    shopname = shopname + "男技师";
                    operate = "Y";
                }
                else if (str.Length >= 3 && str.Substring(0, 3) == "女技师")
                {
                    str = str.Substring(3);
                    shopname = shopname + "女技师";
                    operate = "Y";
                }
                // After a leading staff word, an optional 做 and a trailing 项目 are stripped, and
                // what is left is the project; for example "女技师做足疗项目" leaves 足疗.
                if (operate == "Y")
                {
                    if (str == "")
                    {
                        res = res + shopname + "%";
                        continue;
                    }
                    if (str.Substring(0, 1) == "做")
                        str = str.Substring(1);
                    if (str.Length >= 2 && str.IndexOf("项目") == str.Length - 2)
                    {
                        str = str.Substring(0, str.Length - 2);
                    }
                    shopname = shopname + str;
                    res = res + shopname + "%";
                }
                else
                {
                    // Otherwise the staff word is searched for inside the text, and only what
                    // comes before it becomes the project; for example "足疗男技师" gives 男技师足疗. Each
                    // search needs an index above 0, and 男技师 and 女技师 are tried before plain 技师.
                    int jb = str.IndexOf("男技师");
                    if (jb > 0)
                    {
                        shopname = shopname + "男技师";
                        str = str.Substring(0, jb);
                        shopname = shopname + str;
                        res = res + shopname + "%";
                    }
                    else
                    {
                        jb = str.IndexOf("女技师");
                        if (jb > 0)
                        {
                            shopname = shopname + "女技师";
                            str = str.Substring(0, jb);
                            shopname = shopname + str;
                            res = res + shopname + "%";
                        }
                        else
                        {
                            jb = str.IndexOf("技师");
                            if (jb > 0)
                            {

                                shopname = shopname + "技师";
                                str = str.Substring(0, jb);
                                shopname = shopname + str;
                                res = res + shopname + "%";
                            }
                        }
                    }
                }

            }
            return res;
        }
        /// <summary>
        /// 分析钟语音
        /// </summary>
        /// <param name="restring"></param>
        /// <returns></returns>
        public string wf_anlyse_dianzhong(string restring)
        {

            // Splits on '%' and builds "<first two characters><text before 做>技师<project>%" for
            // each fragment. A leading 号, 儿, 技师 and 做 are stripped in that order. The project ends
            // before 项目 when 项目 appears after its first character. Example: "点钟12做足疗项目" gives
            // "点钟12技师足疗%".
            string res = "";
            string shopname;


            restring = restring.Replace(" ", "");
            string str = restring;
            string[] sArr = str.Split('%');
            foreach (string i in sArr)
            {

                str = i.Trim();
                if (str == "")
                    continue;
                shopname = str.Substring(0, 2);
                str = str.Substring(2).Trim();
                int dw = str.IndexOf("做");
                // A fragment without 做 returns at once as "<text>技师%". Anything built from earlier
                // fragments is dropped, and later fragments are not read.
                if (dw < 0)
                {
                    shopname += str;
                    return shopname + "技师%";
                }
                shopname = shopname + str.Substring(0, dw);
                str = str.Substring(dw + 1);
                shopname += "技师";
                if (str == "")
                {
                    res = res + shopname + "%";
                    continue;
                }
                if (str.Substring(0, 1) == "号")
                    str = str.Substring(1);
                if (str == "")
                {
                    res = res + shopname + "%";
                    continue;
                }
                if (str.Substring(0, 1) == "儿")
                    str = str.Substring(1);
                if (str == "")
                {
                    res = res + shopname + "%";
                    continue;
                }
                if (str.Length >= 2 && str.Substring(0, 2) == "技师")
                    str = str.Substring(2);
                if (str == "")
                {
                    res = res + shopname + "%";
                    continue;
                }
                if (str.Substring(0, 1) == "做")
                    str = str.Substring(1);
                if (str == "")
                {
                    res = res + shopname + "%";
                    continue;
                }
                dw = str.IndexOf("项目");
                if (dw > 0)
                {
                    shopname += str.Substring(0, dw);
                }
                else
                {
                    shopname += str;
                }
                res = res + shopname + "%";
            }
            return res;
        }

        /// <summary>
        /// Returns the text after the first occurrence of findkey, or "" when findkey is absent;
        /// for example ("房间8808", "房间") gives "8808". An empty findkey matches at index 0 and
        /// returns the whole string.
        /// </summary>
        public string wf_findkey(string ress, string findkey)
        {

            int j = ress.IndexOf(findkey);
            if (j < 0) return "";
            else return ress.Substring(j + findkey.Length);
        }
        /// <summary>
        /// Lists the positions where a character found in shopqty is followed by one found in
        /// shopunit, comparing one-character strings. For example, with 两 in shopqty and 个 in
        /// shopunit, "安排两个" gives [2]. intpos holds ten positions, so an eleventh match throws.
        /// Text shorter than two characters yields an empty array.
        /// </summary>
        private int[] wf_find_num_unit(string t_command)
        {
            int[] intpos = new int[10];
            int res1 = 0;
            for (int i = 0; i < t_command.Length - 1; i++)
            {

                string t_result1 = t_command.Substring(i, 1);
                string t_unit = t_command.Substring(i + 1, 1);
                string operate = "N";
                int j = 0;
                for (j = 0; j < shopqty.Length; j++)
                {
                    if (shopqty[j] == t_result1)
                    {
                        operate = "Y";
                        break;
                    }
                }
                if (operate == "Y")
                {
                    operate = "N";
                    for (j = 0; j < shopunit.Length; j++)
                    {
                        if (shopunit[j] == t_unit)
                        {
                            operate = "Y";
                            break;
                        }
                    }

                }
                if (operate == "Y")
                {
                    intpos[res1] = i;
                    res1++;
                }

            }
            // The matches are copied into an array of exactly the count found, so callers can use
            // its Length.
            int[] ress = new int[res1];
            for (int i = 0; i < res1; i++)
            {
                ress[i] = intpos[i];
            }
            return ress;

        }
        #endregion
    }
}
