using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using RestSharp;

namespace voice_rec
{
    public partial class Form1 : Form
    {
        #region "语音合成引擎"
        [DllImport("msc")]
        private static extern int MSPLogin(string usr, string pwd, string loginparams);
        [DllImport("msc")]
        private static extern IntPtr QTTSSessionBegin(string sessionparams, int[] errorCode);
        [DllImport("msc")]
        private static extern int QTTSTextPut(string sessionID, string textString, int textLen, string putparams);
        [DllImport("msc")]
        private static extern IntPtr QTTSAudioGet(string sessionID, long[] audioLen, int[] synthStatus, int[] errorCode);
        [DllImport("msc")]
        private static extern int QTTSSessionEnd(string sessionID, string hints);
        #endregion

        /// <summary>
        /// Has the device at ip play a WAV file: begin, data and end frames to its play target
        /// 2:\PLAY.WAV. 1 when all three went through, else -1.
        /// </summary>
        private int wf_sendwav(string wavfile, string ip)
        {
            string tofilename = "2:\\PLAY.WAV";
            if (File.Exists(wavfile) == false) return -1;
            if (wf_sendfilebegin("", "", "", 1, ip, tofilename) < 0) return -1;
            if (wf_sendfiledata("", "", "", 1, ip, wavfile) < 0) return -1;
            return wf_sendfileover("", "", "", 1, ip, tofilename);
        }

        /// <summary>
        /// Sends the listed TTS files (c:\bzq_voice\TTS\name.wav) to the device in order, after a 0x2f
        /// frame carrying the volume and speed in bytes 6 and 7.
        /// </summary>
        private int wf_sendwav_list(string[] names, string ip, int volume, int wavspeed)
        {
            byte[] data = new byte[14];
            data[0] = 0x24;
            data[1] = 0;
            data[2] = 1;
            data[3] = 0x2f;
            data[5] = 10;
            data[6] = (byte)volume;
            data[7] = (byte)wavspeed;
            int j = 0;
            for (int i = 0; i < 8; i++) j = j + data[i];
            data[8] = (byte)(j % 0x100);
            data[9] = 0x2a;
            data[10] = 0x01;
            if (wf_net_senddata(ip, data, data.Length, "1") < 0) return -1;
            for (int k = 0; k < names.Length; k++)
            {
                if (wf_sendwav("c:\\bzq_voice\\TTS\\" + names[k] + ".wav", ip) < 0) return -1;
            }
            return 1;
        }

        /// <summary>
        /// Writes the grammar that the recognition program in voicerec_do reads: orders of a count,
        /// a measure word and a staff word, as wf_anlyse_lunzhong and wf_find_num_unit parse them.
        /// </summary>
        private void wf_set_abnf()
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "voicerec_do");
            Directory.CreateDirectory(dir);
            string abnf = "#ABNF 1.0 UTF-8;\nlanguage zh-CN;\nmode voice;\n\nroot $main;\n"
                + "$main = $order<1-9>;\n"
                + "$order = $lead $qty $unit $staff;\n"
                + "$lead = 轮钟|安排;\n"
                + "$qty = " + string.Join("|", shopqty) + ";\n"
                + "$unit = " + string.Join("|", shopunit) + ";\n"
                + "$staff = 技师|男技师|女技师|靓女|美女|帅哥|靓仔;\n";
            File.WriteAllText(Path.Combine(dir, "rec.abnf"), abnf, new UTF8Encoding(false));
        }

        /// <summary>
        /// Gets the speech of text from the online speech service and keeps it as
        /// c:\bzq_voice\TTS\text.wav, the name wf_sendroomcontrol_tts looks for.
        /// </summary>
        private void wf_tts_baidu(string text)
        {
            RestClient client = new RestClient("http://tts.example");
            RestRequest request = new RestRequest("text2audio", Method.POST);
            request.AddParameter("tex", text);
            request.AddParameter("aue", "wav");
            IRestResponse response = client.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                writelog("在线语音合成失败:" + text + " " + response.StatusCode + " " + response.ErrorMessage);
                return;
            }
            Directory.CreateDirectory("c:\\bzq_voice\\TTS");
            File.WriteAllBytes("c:\\bzq_voice\\TTS\\" + text + ".wav", response.RawBytes);
        }
    }
}
