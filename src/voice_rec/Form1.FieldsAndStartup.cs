using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace voice_rec
{
    public partial class Form1 : Form
    {
        public static Form1 form1;

        public string iscanclose = "";
        public string iswork = "Y";
        public string localip = "";
        public string nowpath = "";
        public string nowfilenamewithpath = "";
        public string nowprogramname = "";
        public string nowver = "";
        public string nowpcrecname = "";
        public string g_pcname = "";
        public string g_apptell = "";
        public string g_havenet = "";
        public string g_haverobot = "";
        public string g_havewatch = "";
        public string g_exitpass = "";
        public string g_cloudno = "";
        public string g_cloudpass = "";
        public string hurryserverip = "";
        // 手表服务器IP in BZQ_Set points wf_watch_do at the watch server.
        public string watchserverip = "203.0.113.26";
        public string BZQ_TYPE = "";
        public string talkway = "";
        public string nowiserror = "";
        public string nowtalkcom = "";
        public string isneedadjust = "";
        public string recfilepath = "";
        public string robot_roomstate = "";
        public string tts_params = "";

        public int errornum;
        public int errorsticknum;
        public int g_error_xh;
        public int hurrynum;
        public int hurrysticknum;
        public int recfilesaveday;
        public int voiceportnum;
        public int distinguishportnum;
        public int nowroomqty;
        public int threadnum;
        public int talkcount;
        public int livetime;
        public int qterror;
        public long hurrycs;
        public byte m_nowiserror;
        public DateTime qdtime;

        // The sending table of wf_setkfsend / wf_unsetkfsend: room, IP, last send time and count.
        public int[] hurryqty;
        public string[] hurrytime;
        public string[] hurryfh;
        public string[] hurryip;

        // One entry per listening slot, sized by BaseData_Reset.
        public IPEndPoint[] ipLocalPoint;
        public Socket[] mySocket;
        public Thread[] myThread;
        public int[] port;
        public int[] rowxh;
        public int[] portbagqty;
        public int[] samplebz;
        public int[] aud;
        public string[] porttype;
        public string[] isnow;
        public string[] toname;
        public string[] rectalkid;
        public DateTime[] lastdata;

        public string[] sendfile;
        public byte[] recoder_send;
        public byte[] buffer = new byte[1024];

        // The counts and measure words that wf_find_num_unit looks for, and the grammar of wf_set_abnf offers.
        public string[] shopqty = { "一", "二", "三", "四", "五", "六", "七", "八", "九", "两", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
        public string[] shopunit = { "个", "位", "名" };

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 1 when another voice_rec process is running, else 0.
        /// </summary>
        private int CheckReopen()
        {
            Process current = Process.GetCurrentProcess();
            foreach (Process p in Process.GetProcessesByName("voice_rec"))
            {
                if (p.Id != current.Id) return 1;
            }
            // Under Mono another copy is named after the runtime (mono, mono-sgen); its command line names the program.
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id != current.Id && p.ProcessName.StartsWith("mono")
                        && File.ReadAllText("/proc/" + p.Id + "/cmdline").Split('\0').Any(a => Path.GetFileName(a) == "voice_rec.exe")) return 1;
                }
                catch (InvalidOperationException) { }
                catch (IOException) { }
            }
            return 0;
        }

        /// <summary>
        /// Reads the connection string from tortaria.ini beside the program and opens the shared
        /// connection. 0 when it opened; otherwise the user is told and the result is -1.
        /// </summary>
        private int Connect_Database()
        {
            basetool.MastSqlConnect = ExistsProc.RWINI.GetIni("tortaria.ini", "DataBase", "ConnectString", "", 1024);
            if (basetool.MastSqlConnect.IndexOf("Provider=SQLOLEDB;") == 0)
            {
                g_databasetype = "SQL SERVER";
                getdate = "getdate()";
            }
            else
            {
                g_databasetype = "MYSQL";
                getdate = "NOW()";
            }
            g_pcname = Environment.MachineName;
            nowprogramname = Process.GetCurrentProcess().ProcessName.ToLower();
            nowver = Application.ProductVersion;

            if (basetool.wf_sql_init() == 1) return 0;
            MessageBox.Show("数据库连接失败，请检查tortaria.ini的DataBase设置");
            return -1;
        }

        /// <summary>
        /// Every IPv4 address of this machine, loopback included, each followed by ';'.
        /// </summary>
        private string getIPAddress()
        {
            string res = "";
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork) res += ua.Address.ToString() + ";";
                }
            }
            return res;
        }

        /// <summary>
        /// -1 when something already listens on the port, else 0.
        /// </summary>
        private int Test_Port(int testport)
        {
            TcpListener listener = new TcpListener(IPAddress.Any, testport);
            try
            {
                listener.Start();
                listener.Stop();
                return 0;
            }
            catch (SocketException)
            {
                return -1;
            }
        }

        private void writelog(string logstr)
        {
            basetool.wf_writelog(logstr);
        }

        /// <summary>
        /// Deletes the files in recfilepath older than recfilesaveday days; 0 days keeps them all.
        /// </summary>
        private void DeleteOldFile()
        {
            if (recfilesaveday <= 0 || Directory.Exists(recfilepath) == false) return;
            foreach (string oldfile in Directory.GetFiles(recfilepath))
            {
                if (File.GetLastWriteTime(oldfile) < DateTime.Now.AddDays(-recfilesaveday)) File.Delete(oldfile);
            }
        }

        /// <summary>
        /// Lists the devices of bzq_devicedata in dataGridView3, all of them for "" or else that room,
        /// the grid cleared first when isclear is "Y"; comboBox1 gets 全部 and every room.
        /// </summary>
        private void wf_setroom(string room, string isclear)
        {
            if (isclear == "Y") dataGridView3.Rows.Clear();
            string[,] ss = basetool.wf_sqldo_fh("select bzqno,roomname,bzqip,roomno from bzq_devicedata order by roomno", 4);
            string nowroom = comboBox1.Text;
            comboBox1.Items.Clear();
            comboBox1.Items.Add("全部");
            for (int i = 0; i < ss.Length / 4; i++)
            {
                comboBox1.Items.Add(ss[i, 3]);
                if (room == "" || ss[i, 3] == room)
                {
                    dataGridView3.Rows.Add(ss[i, 0], ss[i, 1], ss[i, 2], "等待中...", ss[i, 3]);
                }
            }
            comboBox1.Text = nowroom;
        }

        /// <summary>
        /// Lists the voice files (room_time.pcm) in recfilepath: all of them for "" or 全部, else that room's.
        /// </summary>
        private void wf_getfilelist(string room)
        {
            listBox1.Items.Clear();
            if (Directory.Exists(recfilepath) == false) return;
            string pattern = (room == "" || room == "全部") ? "*.pcm" : room + "_*.pcm";
            foreach (string voicefile in Directory.GetFiles(recfilepath, pattern))
            {
                listBox1.Items.Add(Path.GetFileName(voicefile));
            }
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            wf_getfilelist(comboBox1.Text);
        }

        /// <summary>
        /// Only a close that set iscanclose to "Y" ends the program; any other goes back to the tray.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (iscanclose != "Y")
            {
                e.Cancel = true;
                Form1_DoubleClick(sender, e);
                return;
            }
            iswork = "N";
            hurry_timer.Enabled = false;
            notifyIcon1.Visible = false;
            // The listener threads stay blocked in Accept; as background threads they end with the program.
            if (myThread != null)
            {
                foreach (Thread t in myThread)
                {
                    if (t != null) t.IsBackground = true;
                }
            }
        }
    }
}
