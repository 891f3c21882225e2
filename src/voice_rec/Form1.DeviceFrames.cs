/*
 * Builds binary command frames for networked devices, pushes air-conditioner settings looked up in
 * the database, picks unused per-second timestamps and uploads recorded files over HTTP. The four
 * frame builders share one layout: a 0x24 start byte, a two-byte device number, a command code, a
 * two-byte length, the lasthurryxh byte, 0xFF, the text payload, the current hour, minute and
 * second, a one-byte additive checksum, then 0x2A and 0. Database work goes through basetool, and
 * g_databasetype picks the SQL dialect.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Media;
using System.Text;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Net.Configuration;
using System.Management;

namespace voice_rec {
    public partial class Form1 : Form {
        /// <summary>
        /// Shared by every method here for running SQL and reading results back as strings or
        /// bytes.
        /// </summary>
        public BaseTool basetool = new BaseTool();
        string[] filename = new string[1];
        public string getdate;
        /// <summary>
        /// Compared with "SQL SERVER" to choose TOP 1 over LIMIT 1; any other value takes the LIMIT
        /// form.
        /// </summary>
        public string g_databasetype;
        /// <summary>
        /// Copied unchanged into byte 6 of every frame built below, so it must be set before a
        /// frame is built.
        /// </summary>
        public byte lasthurryxh;


        /// <summary>
        /// Fills dz with a command 0x15 frame and returns the payload byte count plus 15. The
        /// caller's buffer needs room for the payload plus 14 bytes.
        /// </summary>
        private int wf_js_state(string commandselect, long devno, byte[] dz) {
            byte checksum = 0;
            int f = 0;
            int i = 0;
            int index = 0;
            dz[0] = 0x24;
            // Device number is split big-endian, so 300 becomes 1 and 44; numbers above 65535 lose
            // their high bits in the byte cast.
            dz[1] = (byte)(devno / 256);
            dz[2] = (byte)(devno % 256);
            dz[3] = 0x15;
            dz[4] = 0;
            dz[5] = 0;
            dz[6] = lasthurryxh;
            dz[7] = 0xFF;
            f = 8;
            // Encoding.Default is the system ANSI code page on .NET Framework, so the payload
            // length depends on the machine's locale.
            byte[] bytes = Encoding.Default.GetBytes(commandselect);
            index = bytes.Length;

            for (int k = 0; k < index; k++) {
                dz[f] = bytes[k];
                f++;
            }

            dz[f] = (byte)DateTime.Now.Hour;
            dz[f + 1] = (byte)DateTime.Now.Minute;
            dz[f + 2] = (byte)DateTime.Now.Second;
            f = f + 3;
            // Length field is payload plus 13: a 4-byte command gives 17, so dz[4]=0 and dz[5]=17.
            // It is written before the checksum loop so the checksum covers it.
            dz[4] = (byte)((index + 8 + 5) / 256);
            dz[5] = (byte)((index + 8 + 5) % 256);
            i = 0;
            while (i < f) {
                // Byte addition wraps modulo 256 and covers everything from the 0x24 start byte
                // through the seconds byte.
                checksum += dz[i];
                i++;
            }

            dz[f] = checksum;
            dz[f + 1] = 0x2A;
            dz[f + 2] = 0;
            f = f + 3;
            return f + 1;
        }

        /// <summary>
        /// Same layout as wf_js_state, with command code 0x16.
        /// </summary>
        private int wf_drink_tell(string commandselect, long devno, byte[] dz) {
            byte checksum = 0;
            int f = 0;
            int i = 0;
            int index = 0;
            dz[0] = 0x24;
            dz[1] = (byte)(devno / 256);
            dz[2] = (byte)(devno % 256);
            dz[3] = 0x16;
            dz[4] = 0;
            dz[5] = 0;
            dz[6] = lasthurryxh;
            dz[7] = 0xFF;
            f = 8;
            byte[] bytes = Encoding.Default.GetBytes(commandselect);
            index = bytes.Length;

            for (int k = 0; k < index; k++) {
                dz[f] = bytes[k];
                f++;
            }

            dz[f] = (byte)DateTime.Now.Hour;
            dz[f + 1] = (byte)DateTime.Now.Minute;
            dz[f + 2] = (byte)DateTime.Now.Second;
            f = f + 3;
            dz[4] = (byte)((index + 8 + 5) / 256);
            dz[5] = (byte)((index + 8 + 5) % 256);
            i = 0;
            while (i < f) {
                checksum += dz[i];
                i++;
            }

            dz[f] = checksum;
            dz[f + 1] = 0x2A;
            dz[f + 2] = 0;
            f = f + 3;
            return f + 1;
        }

        /// <summary>
        /// Same layout as wf_js_state, with command code 0x17.
        /// </summary>
        private int wf_send_voiceport(string commandselect, long devno, byte[] dz) {
            byte checksum = 0;
            int f = 0;
            int i = 0;
            int index = 0;
            dz[0] = 0x24;
            dz[1] = (byte)(devno / 256);
            dz[2] = (byte)(devno % 256);
            dz[3] = 0x17;
            dz[4] = 0;
            dz[5] = 0;
            dz[6] = lasthurryxh;
            dz[7] = 0xFF;
            f = 8;
            byte[] bytes = Encoding.Default.GetBytes(commandselect);
            index = bytes.Length;

            for (int k = 0; k < index; k++) {
                dz[f] = bytes[k];
                f++;
            }

            dz[f] = (byte)DateTime.Now.Hour;
            dz[f + 1] = (byte)DateTime.Now.Minute;
            dz[f + 2] = (byte)DateTime.Now.Second;
            f = f + 3;
            dz[4] = (byte)((index + 8 + 5) / 256);
            dz[5] = (byte)((index + 8 + 5) % 256);
            i = 0;
            while (i < f) {
                checksum += dz[i];
                i++;
            }

            dz[f] = checksum;
            dz[f + 1] = 0x2A;
            dz[f + 2] = 0;
            f = f + 3;
            return f + 1;
        }

        /// <summary>
        /// Same layout as wf_js_state, with command code 0x18.
        /// </summary>
        private int wf_send_distinguishport(string commandselect, long devno, byte[] dz) {
            byte checksum = 0;
            int f = 0;
            int i = 0;
            int index = 0;
            dz[0] = 0x24;
            dz[1] = (byte)(devno / 256);
            dz[2] = (byte)(devno % 256);
            dz[3] = 0x18;
            dz[4] = 0;
            dz[5] = 0;
            dz[6] = lasthurryxh;
            dz[7] = 0xFF;
            f = 8;

            byte[] bytes = Encoding.Default.GetBytes(commandselect);
            index = bytes.Length;

            for (int k = 0; k < index; k++) {
                dz[f] = bytes[k];
                f++;
            }

            dz[f] = (byte)DateTime.Now.Hour;
            dz[f + 1] = (byte)DateTime.Now.Minute;
            dz[f + 2] = (byte)DateTime.Now.Second;
            f = f + 3;
            dz[4] = (byte)((index + 8 + 5) / 256);
            dz[5] = (byte)((index + 8 + 5) % 256);
            i = 0;
            while (i < f) {
                checksum += dz[i];
                i++;
            }

            dz[f] = checksum;
            dz[f + 1] = 0x2A;
            dz[f + 2] = 0;
            f = f + 3;
            return f + 1;
        }

        /// <summary>
        /// Reads a semicolon-separated setting, looks up the stored control bytes for that
        /// air-conditioner type and sends them to ip. It then marks the bzq_send row with this id
        /// as sent, and always returns 0.
        /// </summary>
        private int wf_send_aircontrol(string id, string roomno, string dotime, long devno, string ip, string commandselect) {
            string str = commandselect;
            // At least five fields are indexed: type, work code, wind level, temperature and
            // running state, in that order.
            string[] parts = str.Split(new string[] { ";" }, StringSplitOptions.None);
            string sql_select;
            string wind = "0";
            // Only "运行" selects the open-state lookup keyed on all four settings; any other state
            // matches just the type with isopen 'N'.
            if (parts[4]=="运行") { 
                switch (parts[2]) {
                    case "最小": wind = "0"; break;
                    case "适中": wind = "1"; break;
                    // A wind text other than these three keeps the default "0".
                    case "最大": wind = "2"; break;
                }
                sql_select = "SELECT setdata from air_control_lib where airtype='" + wf_sqlstr(parts[0]) + "'" + " and workcode='" + wf_sqlstr(parts[1]) + "'" + " and wind=" + wind + " and temperature='" + wf_sqlstr(parts[3]) + "'" + " and isopen ='Y'";
            } else {
                sql_select = "SELECT setdata from air_control_lib where airtype='" + wf_sqlstr(parts[0]) + "'" +  " and isopen ='N'";
            }


            byte[] returnbyte;
            // The first column comes back as raw bytes and is sent as-is with the "100" argument.
            returnbyte = basetool.wf_sqldo_fhbyte(sql_select);
            int len = returnbyte.Length;
            wf_net_senddata(ip, returnbyte, len, "100");
            // getdate is concatenated without quotes, so it must already be a valid SQL expression
            // for the database in use.
            string sql_update = "update bzq_send set sendstate='已发',senddesc='成功',sendtime=" + getdate + " where id='" + wf_sqlstr(id) + "'";
            basetool.wf_sqldo(sql_update);
            return 0;
        }

        // 根据语音服务器设置时间戳
        private DateTime wf_gettimelabel(string ip, string kfname) {
            DateTime mydate = DateTime.Now;
            string timelabel = mydate.ToString("yyyy-MM-dd HH:mm:ss");
            string sql_select;
            if (g_databasetype == "SQL SERVER") {
                sql_select = "select top 1 ip from bzq_hurrytimelabel where ip='" + wf_sqlstr(ip) + "' and kfname='" + wf_sqlstr(kfname) + "' and timelabel='" + timelabel + "'";
            }else { 
                sql_select = "select  ip from bzq_hurrytimelabel where ip='" + wf_sqlstr(ip) + "' and kfname='" + wf_sqlstr(kfname) + "' and timelabel='" + timelabel + "' LIMIT 1";
            }

            // The query is rebuilt each pass because the label changes.
            while (basetool.wf_sqldo_fh(sql_select,1).Length > 0) {
                mydate=mydate.AddSeconds(1);
                timelabel = mydate.ToString("yyyy-MM-dd HH:mm:ss");
                if (g_databasetype == "SQL SERVER") {
                    sql_select = "select top 1 ip from bzq_hurrytimelabel where ip='" + wf_sqlstr(ip) + "' and kfname='" + wf_sqlstr(kfname) + "' and timelabel='" + timelabel + "'";
                } else {
                    sql_select = "select  ip from bzq_hurrytimelabel where ip='" + wf_sqlstr(ip) + "' and kfname='" + wf_sqlstr(kfname) + "' and timelabel='" + timelabel + "' LIMIT 1";
                }
            }
            return mydate;
        }


        /// <summary>
        /// Posts the file from c:\robot_wavlib as a JSON-shaped body of filename and data. The
        /// response text or any exception is written to the console, and no error reaches the
        /// caller.
        /// </summary>
        private void wf_upload_file(string filename) {

            try {
                WebRequest wreq = WebRequest.Create("http://upload.example/Robot_wavlib.aspx");
                wreq.Method = "POST";
                wreq.ContentType = "application/json;charset=utf-8";
                string s = "{ \"filename\":\""+ filename + "\",\"data\":\"";
                byte[] a = Encoding.UTF8.GetBytes(s);
                // Only the first Read call's byte count is kept, so st may be shorter than the
                // file.
                FileStream fs = new FileStream("c:\\robot_wavlib\\"+filename, FileMode.Open); //可读写的流  
                byte[] buffer = new byte[fs.Length];
                int b = fs.Read(buffer, 0, buffer.Length); //读出字节流  
                fs.Close();
                byte[] st = new byte[b];
                Array.Copy(buffer, st, b);
                byte[] d = Encoding.UTF8.GetBytes("\"}");
                // The content length is the sum of the three pieces and is set before
                // GetRequestStream, which needs it fixed before any bytes are written.
                wreq.ContentLength = a.Length+st.Length+d.Length;

                Stream stream = wreq.GetRequestStream();
                stream.Write(a, 0, a.Length);
                stream.Flush();


                // The file bytes are written unchanged between the quotes of the data field.
                stream.Write(st, 0, st.Length);
                stream.Flush();

                stream.Write(d, 0, d.Length);
                stream.Flush();
                stream.Close();
                WebResponse wrsp = wreq.GetResponse();
                StreamReader sReader = new StreamReader(wrsp.GetResponseStream(), Encoding.GetEncoding("UTF-8"));
                Console.Write(sReader.ReadToEnd());
                wrsp.Close();
            } catch (Exception e) {
                Console.Write("Error: " + e.ToString() + "\r\n");
            }
        }

    }
}
