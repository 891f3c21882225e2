/*
 * Turns text into WAV files through a speech-synthesis session, and handles the form's tray, exit,
 * settings, download and upload actions. Both synthesis methods follow the same session order:
 * begin, put the text, poll for audio until synthesis is done, end the session. They then write a
 * 44-byte RIFF/WAVE header and the PCM samples to the destination path. Failures are prepended to
 * textBox4 so the newest message is on top, and the methods return 1 on failure and 0 on success.
 * The buttons open the CheckPassword and Set dialogs with the shared basetool, or move a .pgm file
 * over HTTP.
 */
using Microsoft.CSharp;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Management;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using System.Security.Cryptography.X509Certificates;


namespace voice_rec
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        //文本转语音频 的函数
        //src_text：要转换的文本
        private int text_to_speech_32k(string src_text, string des_path, string doparams)
        {//source  destination
            // The old file must go because the output stream below opens in Append mode, and a
            // second header would otherwise be written after the old contents.
            if(File.Exists(des_path))
            {
                File.Delete(des_path);
            }

            // All synthesized audio is gathered into this 100 MiB buffer before writing. Longer
            // audio makes Marshal.Copy throw, since copy_pos would run past the end.
            Byte[] audio_data = new Byte[1024 * 1024 * 100];


            // One-element arrays act as out parameters for the native calls. errorCode is reused
            // by both the begin call and each audio-get call.
            int[] errorCode = new int[1];
            long[] audioLen = new long[1];
            int[] synthStatus = new int[1];

            //启动语音合成会话
            IntPtr sessionID = QTTSSessionBegin(doparams, errorCode);
            if (0 != errorCode[0])
            {
                textBox4.Text = "TTS启动失败, 错误代码:" + errorCode[0] + "\r\n" + textBox4.Text;
                return 1;
            }

            // Later calls take the session id as a string, so the returned pointer is read as an
            // ANSI C string.
            string session_id_str = Marshal.PtrToStringAnsi(sessionID);

            //合成文本，生成语音        
            int ret = QTTSTextPut(session_id_str, src_text, System.Text.Encoding.Default.GetBytes(src_text).Length, null);
            if (0 != ret)
            {
                QTTSSessionEnd(session_id_str, "TextPutError");
                textBox4.Text = "文本上传失败, 错误代码:" + ret + "\r\n" + textBox4.Text;
                return 1;
            }

            int copy_pos = 0;
            while (true)
            {
                // A nonzero error leaves the loop at once, and the check after the loop reports it
                // and ends the session.
                IntPtr AudioPtr = QTTSAudioGet(session_id_str, audioLen, synthStatus, errorCode);
                if (0 != errorCode[0])
                {
                    break;
                }

                //把音频copy到堆栈
                if (audioLen[0] > 0)
                {
                    // Each chunk is appended at copy_pos, so the buffer ends up holding the whole
                    // audio contiguously.
                    Marshal.Copy(AudioPtr, audio_data, copy_pos, (System.Int32)audioLen[0]);
                    copy_pos = copy_pos + (System.Int32)audioLen[0];
                }

                //如果已经合成完毕则退出
                if (2 == synthStatus[0])
                {
                    break;
                }

                //没有合成完则休息150ms然后再继续获取数据
                System.Threading.Thread.Sleep(150);
            }

            if (0 != errorCode[0])
            {
                textBox4.Text = "音频数据获取错误, 错误代码:" + errorCode[0] + "\r\n" + textBox4.Text;
                QTTSSessionEnd(session_id_str, "AudioGetError");
                return 1;
            }

            //把合成未结束的会话结束，如果已经完成，则不需要做此操作
            QTTSSessionEnd(session_id_str, "Normal");

            //数据前移，32k速度变快
            if (copy_pos % 2 != 0) copy_pos--;
            Int32 copy_pos_begin = 0, copy_pos_end = copy_pos-2 ;
            Int16 temp16 = 0;
            // Leading near-silence (|sample| < 10) is skipped. copy_pos_begin stops on the last
            // silent sample, so one quiet sample is kept. Example: samples 0,3,500,400,2,1
            // (copy_pos 12) give begin 2, the sample 3.
            for (Int32 i = 0; i < copy_pos; i=i+2)
            {
                temp16 = BitConverter.ToInt16(audio_data, i);
                if (Math.Abs(temp16)<10) copy_pos_begin = i;
                else {
                    break;
                }
            }
            // This scans back from the last sample the same way. In the example above, end goes 10
            // then 8 and stops at 400. out_len = 8 + 2 - 2 = 8 bytes, which are the samples
            // 3,500,400,2.
            for (Int32 i = (copy_pos-2); i > 0; i = i - 2)
            {
                temp16 = BitConverter.ToInt16(audio_data, i);
                if (Math.Abs(temp16) < 10) copy_pos_end = i;
                else
                {
                    break;
                }
            }
            Int32 out_len = copy_pos_end + 2 - copy_pos_begin;
            // Audio that is silence throughout keeps no samples.
            if (out_len < 0) out_len = 0;

            // The RIFF size written next is data size plus 36. Each kept input sample becomes two
            // output samples, so the data size is out_len * 2 bytes.
            FileStream fs = new FileStream(des_path, FileMode.Append, FileAccess.Write);
            Byte[] byTemp;

            byTemp = System.Text.Encoding.ASCII.GetBytes("RIFF");
            fs.Write(byTemp, 0, 4);
            Int64 lv = out_len * 2+36;
            fs.WriteByte(Convert.ToByte(lv & 0xFF));
            fs.WriteByte(Convert.ToByte((lv >> 8) & 0xFF));
            fs.WriteByte(Convert.ToByte((lv >> 16) & 0xFF));
            fs.WriteByte(Convert.ToByte((lv >> 24) & 0xFF));


            byTemp = System.Text.Encoding.ASCII.GetBytes("WAVEfmt ");
            fs.Write(byTemp, 0, 8);
            // In the standard fmt chunk these are: chunk size 16, format 1 (PCM), 1 channel,
            // sample rate 0x7d00 (32000), byte rate 0xfa00 (64000), block align 2, and 16 bits per
            // sample.
            fs.WriteByte(16);
            fs.WriteByte(0);
            fs.WriteByte(0);
            fs.WriteByte(0);
            fs.WriteByte(1);
            fs.WriteByte(0);
            fs.WriteByte(1);
            fs.WriteByte(0);
            fs.WriteByte(0);
            fs.WriteByte(0x7d);
            fs.WriteByte(0);
            fs.WriteByte(0);
            fs.WriteByte(0);
            fs.WriteByte(0xfa);
            fs.WriteByte(0);
            fs.WriteByte(0);
            fs.WriteByte(2);
            fs.WriteByte(0);
            fs.WriteByte(16);
            fs.WriteByte(0);

            byTemp = System.Text.Encoding.ASCII.GetBytes("data");
            fs.Write(byTemp, 0, 4);
            lv = out_len * 2;
            fs.WriteByte(Convert.ToByte(lv & 0xFF));
            fs.WriteByte(Convert.ToByte((lv >> 8) & 0xFF));
            fs.WriteByte(Convert.ToByte((lv >> 16) & 0xFF));
            fs.WriteByte(Convert.ToByte((lv >> 24) & 0xFF));



            Int32 i_tmp = 0;
            // For each kept sample, the average of the previous sample and this one is written
            // first, then the sample itself. This doubles the sample count. i_tmp starts at 0, so
            // the first inserted value is half the first sample. Example: previous 100, current
            // 300 writes 200 then 300.
            for (Int32 i = copy_pos_begin; i < copy_pos_begin + out_len; i = i + 2)
            {
                Int32 itmp = BitConverter.ToInt16(audio_data, i);
                itmp = (i_tmp + itmp) / 2;
                // The average of two Int16 values always fits in 16 bits, so the two low bytes of
                // the Int32 (little-endian) hold it.
                byTemp = BitConverter.GetBytes(itmp);
                fs.WriteByte(byTemp[0]);
                fs.WriteByte(byTemp[1]);
                
                fs.WriteByte(audio_data[i]);
                fs.WriteByte(audio_data[i + 1]);

                i_tmp = BitConverter.ToInt16(audio_data, i);
            }
            fs.Close();
            return 0;
        }

        /// <summary>
        /// This follows the same session and polling steps as text_to_speech_32k, but writes the
        /// collected bytes unchanged, with no trimming or sample doubling.
        /// </summary>
        private int text_to_speech(string src_text, string des_path, string doparams)
        {

            if (File.Exists(des_path))
            {
                File.Delete(des_path);
            }

            Byte[] audio_data = new Byte[1024 * 1024 * 100];


            int[] errorCode = new int[1];
            long[] audioLen = new long[1];
            int[] synthStatus = new int[1];

            //启动语音合成会话
            IntPtr sessionID = QTTSSessionBegin(doparams, errorCode);
            if (0 != errorCode[0])
            {
                textBox4.Text = "TTS启动失败, 错误代码:" + errorCode[0] + "\r\n" + textBox4.Text;
                return 1;
            }

            string session_id_str = Marshal.PtrToStringAnsi(sessionID);

            //合成文本，生成语音        
            int ret = QTTSTextPut(session_id_str, src_text, System.Text.Encoding.Default.GetBytes(src_text).Length, null);
            if (0 != ret)
            {
                QTTSSessionEnd(session_id_str, "TextPutError");
                textBox4.Text = "文本上传失败, 错误代码:"+ret + "\r\n" + textBox4.Text;
                return 1;
            }

            int copy_pos = 0;
            while (true)
            {
                IntPtr AudioPtr = QTTSAudioGet(session_id_str, audioLen, synthStatus, errorCode);
                if (0 != errorCode[0])
                {
                    break;
                }

                //把音频copy到堆栈
                if (audioLen[0] > 0)
                {
                    Marshal.Copy(AudioPtr, audio_data, copy_pos, (System.Int32)audioLen[0]);
                    copy_pos = copy_pos + (System.Int32)audioLen[0];
                }

                //如果已经合成完毕则退出
                if (2 == synthStatus[0])
                {
                    break;
                }

                //没有合成完则休息150ms然后再继续获取数据
                System.Threading.Thread.Sleep(150);
            }

            if (0 != errorCode[0])
            {
                textBox4.Text = "音频数据获取错误, 错误代码:" + errorCode[0] + "\r\n" + textBox4.Text;
                QTTSSessionEnd(session_id_str, "AudioGetError");
                return 1;
            }



            //把合成未结束的会话结束，如果已经完成，则不需要做此操作
            QTTSSessionEnd(session_id_str, "Normal");


            FileStream fs = new FileStream(des_path, FileMode.Append, FileAccess.Write);
            Byte[] byTemp;

            byTemp = System.Text.Encoding.ASCII.GetBytes("RIFF");
            fs.Write(byTemp, 0, 4);
            // RIFF size is the data length plus the 36 header bytes that follow this field.
            Int64 lv = copy_pos + 36;
            fs.WriteByte(Convert.ToByte(lv & 0xFF));
            fs.WriteByte(Convert.ToByte((lv >> 8) & 0xFF));
            fs.WriteByte(Convert.ToByte((lv >> 16) & 0xFF));
            fs.WriteByte(Convert.ToByte((lv >> 24) & 0xFF));


            byTemp = System.Text.Encoding.ASCII.GetBytes("WAVEfmt ");
            fs.Write(byTemp, 0, 8);
            fs.WriteByte(16);
            fs.WriteByte(0);
            fs.WriteByte(0);
            fs.WriteByte(0);
            fs.WriteByte(1);
            fs.WriteByte(0);
            fs.WriteByte(1);
            fs.WriteByte(0);
            // This field is the sample rate, 0x3e80 (16000). The byte rate is 0x7d00 (32000),
            // followed by block align 2 and 16 bits per sample.
            fs.WriteByte(0x80);
            fs.WriteByte(0x3e);
            fs.WriteByte(0);
            fs.WriteByte(0);
            fs.WriteByte(0);
            fs.WriteByte(0x7d);
            fs.WriteByte(0);
            fs.WriteByte(0);
            fs.WriteByte(2);
            fs.WriteByte(0);
            fs.WriteByte(16);
            fs.WriteByte(0);

            byTemp = System.Text.Encoding.ASCII.GetBytes("data");
            fs.Write(byTemp, 0, 4);
            lv = copy_pos;
            fs.WriteByte(Convert.ToByte(lv & 0xFF));
            fs.WriteByte(Convert.ToByte((lv >> 8) & 0xFF));
            fs.WriteByte(Convert.ToByte((lv >> 16) & 0xFF));
            fs.WriteByte(Convert.ToByte((lv >> 24) & 0xFF));



            // copy_pos may be odd here, since no rounding to whole samples is done in this method.
            fs.Write(audio_data, 0, copy_pos);

            fs.Close();
            return 0;
        }


        /// <summary>
        /// Together with Form1_DoubleClick, this moves the window between the tray icon and a
        /// maximized, taskbar-visible form.
        /// </summary>
        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.Show();
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.ShowInTaskbar = true;
        }

        private void Form1_DoubleClick(object sender, EventArgs e)
        {
            // The form is minimized and removed from the taskbar before it is hidden, so only the
            // notify icon remains.
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.ShowInTaskbar = false;
            this.Hide();
        }
        private void Form1_MaximumSizeChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Designer-style disposal: the container of components is disposed only on an explicit
        /// dispose, and base cleanup always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void button4_Click(object sender, EventArgs e)
        {
            // The dialog gets the shared basetool and the "exit program" open type. The form
            // closes only when the dialog returns Yes.
            CheckPassword dlg = new CheckPassword();
            dlg.basetool = this.basetool;
            dlg.opentype = "退出程序";
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.Yes)
            {
                // iscanclose is set to "Y" before Close, so the flag already holds that value when
                // closing begins.
                this.iscanclose = "Y";
                this.Close();
            }
        }

        private void dataGridView3_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {

        }

        private void button5_Click(object sender, EventArgs e)
        {
            // Settings are edited in the Set dialog with the shared basetool. On Yes, the message
            // tells the user that a restart is needed for them to take effect.
            Set dlg = new Set();
            dlg.basetool = this.basetool;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.Yes)
            {
                MessageBox.Show("设置保存成功了，需要重新启动本软件才能生效!");
            }

        }

        private void button6_Click(object sender, EventArgs e)
        {
            // Both the source and the target are fixed, so each click downloads the same resource
            // to the same local file.
            string realUrl = "https://files.example/wavlib/12121.pgm";
            string targetPath = @"D:\1212.pgm";

            try
            {
                using (WebClient client = new WebClient())
                {
                    // DownloadFile overwrites the target file if it already exists.
                    client.DownloadFile(realUrl, targetPath);
                }
                MessageBox.Show("文件保存在" + targetPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("文件下载失败:" + ex.Message);
            }
        }

        private void button7_Click(object sender, EventArgs e)
        {
            
            // A cancelled dialog returns before any network work is done.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "(*.pgm)|*.pgm";
            if (openFileDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            try
            {
                HttpWebRequest req;
                WebResponse rsp;
                req = (HttpWebRequest)WebRequest.Create("http://files.example/Robot_wavlib.aspx");
                
                req.Method = "POST";
                req.ContentType = "application/json;charset=utf-8";
                // The body is built as three byte parts: a JSON-style head with the file name, the
                // file's raw bytes as read, and a closing quote and brace.
                string Head = "{ \"filename\":\"" + Path.GetFileName(openFileDialog.FileName) + "\",\"data\":\"";
                byte[] bHead = Encoding.UTF8.GetBytes(Head);
                FileStream fRead = new FileStream(openFileDialog.FileName, FileMode.Open);
                byte[] bFile = new byte[fRead.Length];
                // Read may return fewer bytes than the file length, so only the i bytes actually
                // read are copied into b_send and sent.
                int i = fRead.Read(bFile, 0, bFile.Length);
                fRead.Close();
                byte[] b_send = new byte[i];
                Array.Copy(bFile, b_send, i);

                byte[] bLast = Encoding.UTF8.GetBytes("\"}");
                // ContentLength must equal the sum of the three parts written below, or the
                // request stream will reject the writes or the request will be incomplete.
                req.ContentLength = bHead.Length + b_send.Length + bLast.Length;
                Stream newStream = req.GetRequestStream();
                newStream.Write(bHead, 0, bHead.Length);
                newStream.Flush();
                newStream.Write(b_send, 0, b_send.Length);
                newStream.Flush();
                newStream.Write(bLast, 0, bLast.Length);
                newStream.Flush();
                newStream.Close();

                // The server's reply is read as UTF-8 and only printed to the console. It does not
                // change the success message.
                rsp = req.GetResponse();
                StreamReader sr = new StreamReader(rsp.GetResponseStream(), Encoding.GetEncoding("UTF-8"));  //返回值
                Console.Write(sr.ReadToEnd());
                rsp.Close();

                MessageBox.Show("文件成功上传了");
                

            }
            catch (Exception ex)
            {

                // The success box appears only if every step succeeded; a failure is shown too.
                Console.Write("Error: "+ex.ToString()+"\r\n");
                MessageBox.Show("文件上传失败:" + ex.Message);
            }

        }
    }
}
