using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace voice_rec
{
    public partial class Form1 : Form
    {
        #region "接收设备语音"
        /// <summary>
        /// Takes in what a device sends to its voice (接听) or recognition (识别) port until the
        /// device closes or the receive timeout passes. A 接听 slot's data becomes the voice file
        /// room_yyyyMMddHHmmss.pcm in recfilepath; a 识别 slot's file stays for the recognition program.
        /// </summary>
        private void ReceiveMessage(object clientSocket)
        {
            Socket client = (Socket)clientSocket;
            int slot = Array.IndexOf(port, ((IPEndPoint)client.LocalEndPoint).Port);
            byte[] data = new byte[4096];
            portbagqty[slot] = 0;
            try
            {
                int len = client.Receive(data);
                while (len > 0)
                {
                    using (FileStream fs = new FileStream(filename[slot], FileMode.Append, FileAccess.Write))
                    {
                        fs.Write(data, 0, len);
                    }
                    portbagqty[slot]++;
                    lastdata[slot] = DateTime.Now;
                    len = client.Receive(data);
                }
            }
            catch (SocketException ex)
            {
                writelog("端口" + port[slot] + "接收结束:" + ex.Message);
            }
            client.Close();

            // The grids and the file list are changed on the form's own thread.
            Invoke((MethodInvoker)delegate
            {
                if (porttype[slot] == "接听" && File.Exists(filename[slot]))
                {
                    string room = dataGridView3.Rows[rowxh[slot]].Cells[4].Value.ToString();
                    File.Move(filename[slot], Path.Combine(recfilepath, room + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pcm"));
                    wf_getfilelist(comboBox1.Text);
                }

                dataGridView2.Rows[slot].Cells[2].Value = "等待中...";
                dataGridView2.Rows[slot].Cells[2].Style.ForeColor = Color.Black;
                dataGridView3.Rows[rowxh[slot]].Cells[3].Value = "等待中...";
                dataGridView3.Rows[rowxh[slot]].Cells[3].Style.ForeColor = Color.Black;
            });
            basetool.wf_sqldo_para("update bzq_voiceport set state='空闲' where port=@port", new string[,] { { "@port", port[slot].ToString() } });
        }
        #endregion
    }
}
