using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace voice_rec.Tests
{
    /// <summary>The cloud web services, answered by the web stand-in that the program reaches as its proxy.</summary>
    [Collection("program")]
    public class CloudTests
    {
        private ProgramFixture p;
        public CloudTests(ProgramFixture p) { this.p = p; }

        /// <summary>
        /// A missing file reads as empty, so a drained file and a never-written file both compare
        /// equal to "".
        /// </summary>
        private string WebFile(string name) { string path = Path.Combine(p.WebData, name); return File.Exists(path) ? File.ReadAllText(path) : ""; }

        [Fact]
        public void StartUpAccountCheckKeepsOrTurnsOffAppNotices()
        {
            Assert.Equal("Y", p.Get<string>("g_apptell"));

            // The port rows are saved here and rewritten in finally, so whatever the second form's
            // start-up does to bzq_voiceport is undone.
            string[,] ports = p.Rows("select xh,port,state,stype from bzq_voiceport", 4);
            p.Db.wf_sqldo("update n_sysset set cloudpass='wrong'");
            p.Db.wf_sqldo("create table devices_kept as select * from bzq_devicedata");
            p.Db.wf_sqldo("delete from bzq_devicedata");
            try
            {
                // A second Form1 runs the start-up check against the wrong password and an empty
                // device table without touching the fixture's form. Connect_Database must return 0
                // before BaseData_Reset is called.
                Form1 other = new Form1();
                Assert.Equal(0, ProgramFixture.CallOn(other, "Connect_Database"));
                ProgramFixture.CallOn(other, "BaseData_Reset");
                Assert.Equal("N", ProgramFixture.Field("g_apptell").GetValue(other));
            }
            finally
            {
                p.Db.wf_sqldo("update n_sysset set cloudpass='pass1'");
                p.Db.wf_sqldo("insert into bzq_devicedata select * from devices_kept");
                p.Db.wf_sqldo("drop table devices_kept");
                p.Db.wf_sqldo("delete from bzq_voiceport");
                // xh and port go back unquoted and state and stype quoted, in the column order of
                // the select above.
                for (int i = 0; i < ports.GetLength(0); i++)
                    p.Db.wf_sqldo("insert into bzq_voiceport (xh,port,state,stype) values (" + ports[i, 0] + "," + ports[i, 1] + ",'" + ports[i, 2] + "','" + ports[i, 3] + "')");
            }
        }

        [Fact]
        public void RobotMessagesAreDrainedAndTheRoomStateSent()
        {
            // Each line is kind;room;url-prefixed name,url-prefixed value. The first line must
            // come back through the procedure as 服务/101/加钟/1, with the url prefix gone from both
            // parts.
            File.WriteAllText(Path.Combine(p.WebData, "robot", "shop1.txt"), "服务;101;url加钟,url1\n呼叫;102;url茶水,url2\n");
            p.Db.wf_sqldo("delete from robot_roomstate");
            // Ticks make the state unique, so a line left in roomstate.txt by an earlier run
            // cannot satisfy the wait.
            string state = "101:使用中" + DateTime.Now.Ticks;
            p.Db.wf_sqldo("insert into robot_roomstate (roomstate,isnew) values ('" + state + "','Y')");
            // The shop's procedure takes each message; this one keeps what it was given.
            p.Db.wf_sqldo("delete from bzq_log");
            p.Db.wf_sqldo("drop procedure if exists p_robot_messagedo");
            p.Db.wf_sqldo("create procedure p_robot_messagedo(IN room VARCHAR(50), IN name VARCHAR(50), IN kind VARCHAR(50), IN value VARCHAR(50)) insert into bzq_log (descc,dotime) values (concat(kind,'/',room,'/',name,'/',value),NOW())");
            p.Set("g_haverobot", "Y");
            try
            {
                // Drained means the shop's message file has been emptied. The room state must also
                // appear in roomstate.txt, tab-separated after the shop id.
                Assert.True(ProgramFixture.Until(() => WebFile("robot/shop1.txt") == "" && WebFile("roomstate.txt").Contains("shop1\t" + state), 30));
                Assert.Equal("N", p.One("select isnew from robot_roomstate"));
                Assert.Equal("2", p.One("select count(*) from bzq_log where descc in ('服务/101/加钟/1','呼叫/102/茶水/2')"));
            }
            finally
            {
                p.Set("g_haverobot", "N");
                p.Db.wf_sqldo("drop procedure p_robot_messagedo");
            }
        }

        [Fact]
        public void RobotVoiceLibraryIsSpokenAndUploadedWhole()
        {
            string[] names = { "欢迎光临", "请稍等" };
            foreach (string name in names) File.Delete(Path.Combine(p.WebData, "wavlib", name + ".wav"));
            p.Set("g_haverobot", "Y");
            try
            {
                string id = p.Queue("机器人语音库:欢迎");
                Assert.Equal("已发/成功", p.Finished(id));
                foreach (string name in names)
                {
                    string uploaded = Path.Combine(p.WebData, "wavlib", name + ".wav");
                    Assert.True(ProgramFixture.Until(() => File.Exists(uploaded), 60));
                    // Each upload must be byte for byte the file the program wrote under
                    // c:\robot_wavlib.
                    Assert.Equal(File.ReadAllBytes("c:\\robot_wavlib\\" + name + ".wav"), File.ReadAllBytes(uploaded));
                }
                // An empty or header-only WAV would also match its upload; the 80 KB floor rules
                // that out.
                Assert.True(new FileInfo("c:\\robot_wavlib\\欢迎光临.wav").Length > 80 * 1024);

                // With the robot server out of reach, the row is closed as failed.
                IWebProxy proxy = WebRequest.DefaultWebProxy;
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
                try
                {
                    id = p.Queue("机器人语音库:欢迎");
                    Assert.Equal("已发/云端获取数据失败", p.Finished(id));
                }
                finally
                {
                    WebRequest.DefaultWebProxy = proxy;
                }
            }
            finally
            {
                p.Set("g_haverobot", "N");
            }
        }

        [Fact]
        public void AppNoticeIsPushedAndMarkedTold()
        {
            string message = "请到101房" + DateTime.Now.Ticks;
            p.Db.wf_sqldo("insert into n_message_tell (ygh,title,descc,ms,istell) values ('008','加钟','101房','" + message + "','N')");
            string xh = p.One("select max(xh) from n_message_tell");
            // The push must appear in pushes.txt as tab-separated shop id, ygh, title, descc and
            // ms, taken from the inserted row.
            Assert.True(ProgramFixture.Until(() => WebFile("pushes.txt").Contains("shop1\t008\t加钟\t101房\t" + message), 30));
            Assert.Equal("Y", p.One("select istell from n_message_tell where xh=" + xh));
            // g_apptell must still be Y after a successful push.
            Assert.Equal("Y", p.Get<string>("g_apptell"));
        }

        [Fact]
        public void TtsRowGetsItsPhrasesSpokenAndSent()
        {
            foreach (string phrase in new[] { "你好", "再见" }) File.Delete("c:\\bzq_voice\\TTS\\" + phrase + ".wav");
            using (DeviceListener device = new DeviceListener())
            {
                // After the TTS: prefix come two numbers and then the phrases. The 50 and 60 must
                // come back as bytes 6 and 7 of the single 0x2f frame.
                string id = p.Queue("TTS:50,60,你好,再见");
                Assert.Equal("已发/成功", p.Finished(id));
                // With two phrases, two 0x2e frames and later two 0x2c frames are expected. The
                // WAVs deleted above must be written again, each starting with RIFF.
                Assert.Equal(2, device.Wait(0x2e, 2, 60).Count);
                byte[] settings = device.Wait(0x2f).Single();
                Assert.Equal(new byte[] { 50, 60 }, settings.Skip(6).Take(2));
                foreach (string phrase in new[] { "你好", "再见" })
                    Assert.Equal("RIFF", Encoding.ASCII.GetString(File.ReadAllBytes("c:\\bzq_voice\\TTS\\" + phrase + ".wav"), 0, 4));
                Assert.Equal(2, device.Wait(0x2c).Count);
            }
        }
    }
}
