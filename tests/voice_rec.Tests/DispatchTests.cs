using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace voice_rec.Tests
{
    /// <summary>bzq_send and bzq_send_data rows as the running dispatch timer delivers them.</summary>
    [Collection("program")]
    public class DispatchTests
    {
        private ProgramFixture p;
        public DispatchTests(ProgramFixture p) { this.p = p; }

        private static int Sum(byte[] frame, int count) { return frame.Take(count).Sum(b => (int)b) % 256; }

        [Fact]
        public void InfoRowReachesTheDeviceAsItsFrame()
        {
            using (DeviceListener device = new DeviceListener())
            {
                // An earlier test's send thread may still be adding its label after its row was marked sent.
                ProgramFixture.Until(() => p.Get<int>("threadnum") == 0, 10);
                int labels = int.Parse(p.One("select count(*) from bzq_hurrytimelabel where kfname='101'"));
                string id = p.Queue("信息:你好");
                Assert.Equal("已发/成功", p.Finished(id));
                byte[] frame = device.Wait(0x11).Single();
                Assert.Equal(new byte[] { 0x24, 0, 1, 0x11, 0, 17, 0, 0xff }, frame.Take(8));
                Assert.Equal(Encoding.GetEncoding("GBK").GetBytes("你好"), frame.Skip(8).Take(4));
                Assert.Equal(Sum(frame, 15), frame[15]);
                Assert.Equal(0x2a, frame[16]);
                Assert.True(ProgramFixture.Until(() => p.One("select count(*) from bzq_hurrytimelabel where kfname='101'") == (labels + 1).ToString(), 5));
            }
        }

        [Fact]
        public void SilentDeviceAndEmptyIpEndTheRow()
        {
            string id = p.Queue("信息:无人");
            Assert.Equal("已发/远程设备无响应", p.Finished(id));
            Assert.Equal("1", p.One("select retrynum from bzq_send where id=" + id));
            id = p.Queue("信息:无人", ip: "");
            Assert.Equal("已发/无效IP", p.Finished(id));
        }

        [Fact]
        public void SendDataRowGoesOutInChunksAtItsAddress()
        {
            using (DeviceListener device = new DeviceListener())
            {
                string reid = p.Queue("文件:商品");
                p.Db.wf_sqldo("update bzq_send set sendstate='已发',senddesc='发送中...' where id=" + reid);
                string data = new string('A', 300);
                p.Db.wf_sqldo("insert into bzq_send_data (reid,sbno,roomno,ip,datatype,senddata,sendstate,dotime) values (" + reid + ",1,'101','127.0.0.1','商品数据','" + data + "','未发',NOW() - INTERVAL 1 SECOND)");
                string dataid = p.One("select max(id) from bzq_send_data");
                Assert.True(ProgramFixture.Until(() => p.One("select concat(sendstate,'/',senddesc) from bzq_send_data where id=" + dataid) == "已发/成功", 30));
                var chunks = device.Wait(0x01, 3);
                Assert.Equal(new[] { 128, 128, 44 }, chunks.Select(c => c[4] - 2));
                Assert.Equal(new[] { 0x6660, 0x6661, 0x6662 }, chunks.Select(c => c[5] * 256 + c[6]));
                foreach (byte[] c in chunks)
                {
                    int len = c[4] - 2;
                    Assert.Equal(Sum(c, 7 + len), c[7 + len]);
                    Assert.Equal(0x2a, c[8 + len]);
                }
                Assert.Equal("已发/成功", p.One("select concat(sendstate,'/',senddesc) from bzq_send where id=" + reid));
            }
        }

        [Fact]
        public void FileRowForAMiniDeviceQueuesItsText()
        {
            string file = Path.Combine(Path.GetTempPath(), "voice_rec_goods.txt");
            File.WriteAllBytes(file, Encoding.GetEncoding("GBK").GetBytes("商品A%\r\n商品B%"));
            p.Set("BZQ_TYPE", "BZQ_11");
            try
            {
                using (DeviceListener device = new DeviceListener())
                {
                    string id = p.Queue("文件:" + file + " 2:\\basedata\\商品数据.txt");
                    Assert.Equal("已发/发送中...", p.Finished(id));
                    Assert.Equal("商品数据/商品A%商品B%", p.One("select concat(datatype,'/',senddata) from bzq_send_data where reid=" + id));
                    byte[] chunk = device.Wait(0x01).Single();
                    Assert.Equal(0x6660, chunk[5] * 256 + chunk[6]);
                }
            }
            finally
            {
                p.Set("BZQ_TYPE", "BZQ_10");
            }
        }

        [Fact]
        public void AirConditionerRowSendsTheStoredBytes()
        {
            p.Db.wf_sqldo("delete from air_control_lib");
            p.Db.wf_sqldo("insert into air_control_lib (airtype,workcode,wind,temperature,isopen,setdata) values ('格力','制冷',1,'26','Y',X'2400013A0102030405')");
            using (DeviceListener device = new DeviceListener())
            {
                string id = p.Queue("空调:格力;制冷;适中;26;运行");
                Assert.Equal("已发/成功", p.Finished(id));
                Assert.Equal(new byte[] { 0x24, 0, 1, 0x3a, 1, 2, 3, 4, 5 }, device.Wait(0x3a).Single());
            }
        }

        [Fact]
        public void WatchNoticeReachesTheWatchServer()
        {
            using (DeviceListener watch = new DeviceListener(8077, (byte)'0'))
            {
                p.Db.wf_sqldo("insert into n_bzq_telltomanager (watchid,telldescc,istell,dotime) values ('w1','ab','N',NOW())");
                string id = p.One("select max(id) from n_bzq_telltomanager");
                Assert.True(ProgramFixture.Until(() => watch.Frames.Count > 0, 20));
                Assert.Equal("[IC*w1*0010*MESSAGE,00610062]", Encoding.UTF8.GetString(watch.Frames[0]));
                Assert.Equal("Y", p.One("select istell from n_bzq_telltomanager where id=" + id));
            }
        }

        [Fact]
        public void HurryAndStaffNoticeFramesCarryTheirLengthAndChecksum()
        {
            using (DeviceListener device = new DeviceListener())
            {
                string id = p.Queue("技师通知:12号");
                Assert.Equal("已发/成功", p.Finished(id));
                byte[] notice = device.Wait(0x14).Single();
                int n = Encoding.GetEncoding("GBK").GetBytes("12号").Length;
                Assert.Equal(n + 15, notice.Length);
                Assert.Equal(n + 13, notice[4] * 256 + notice[5]);
                Assert.Equal(Sum(notice, n + 11), notice[n + 11]);
                Assert.Equal(0x2a, notice[n + 12]);

                id = p.Queue("催钟[15]:101");
                Assert.Equal("已发/成功", p.Finished(id));
                byte[] hurry = device.Wait(0x11).Single();
                int end = hurry.Length - 4;
                Assert.Equal(end - 5, hurry[4]);
                Assert.Equal(Sum(hurry, end), hurry[end]);
                Assert.Equal(0x2a, hurry[end + 1]);
                // Twice (催钟次数 2): blink count, 10, room 1 0 1, 100, then 1 ten 5 minutes.
                Assert.Equal(new byte[] { 103, 10, 1, 0, 1, 100, 1, 24, 5, 15, 23, 13 }, hurry.Skip(6).Take(12));
            }
        }
    }
}
