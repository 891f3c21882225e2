/*
 * Exercises the shared Form1's dispatch timer. Each test writes due rows into bzq_send or
 * bzq_send_data, then reads back the frames a DeviceListener on port 8000 receives and the state
 * the program writes to the row. Frames are checked byte by byte: command at index 3, a length
 * field, a checksum equal to the sum of all earlier bytes modulo 256, and a closing 0x2a. Device
 * behaviour is varied through Answer, whose byte replies to each frame and whose -1 drops the
 * connection.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace voice_rec.Tests
{
    /// <summary>bzq_send and bzq_send_data rows as the running dispatch timer delivers them.</summary>
    [Collection("program")]
    public class DispatchTests
    {
        private ProgramFixture p;
        public DispatchTests(ProgramFixture p) { this.p = p; }

        /// <summary>
        /// Sums the first count bytes modulo 256; for example, 0x24, 0x00, 0x01 give 0x25.
        /// </summary>
        private static int Sum(byte[] frame, int count) { return frame.Take(count).Sum(b => (int)b) % 256; }

        /// <summary>A 商品数据 row of bzq_send_data under a bzq_send row that is being sent; its id.</summary>
        private string QueueData(string data, string ip = "127.0.0.1", string room = "101")
        {
            // nowroomqty is reset on the form's thread before the rows go in, as the fixture's
            // Queue does.
            p.Ui(() => p.Set("nowroomqty", 0));
            string[,] values = { { "@room", room }, { "@ip", ip }, { "@data", data } };
            // The parent starts out already marked 已发 with 发送中...; the data row carries the
            // payload.
            p.Db.wf_sqldo_para("insert into bzq_send (sbno,roomno,ip,sendmessage,sendstate,senddesc,dotime) values (1,@room,@ip,'文件:商品','已发','发送中...',NOW())", values);
            // max(id) over the 文件:商品 parents ties the data row to the parent just inserted, and
            // the one-second-old dotime makes the row due at once.
            p.Db.wf_sqldo_para("insert into bzq_send_data (reid,sbno,roomno,ip,datatype,senddata,sendstate,dotime) select max(id),1,@room,@ip,'商品数据',@data,'未发',NOW() - INTERVAL 1 SECOND from bzq_send where sendmessage='文件:商品'", values);
            return p.One("select max(id) from bzq_send_data");
        }

        private string DataState(string id) { return p.One("select concat(sendstate,'/',senddesc) from bzq_send_data where id=" + id); }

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
                // The frame is a fixed header in bytes 0-7, then 你好 as four GBK bytes at 8-11, the
                // checksum at 15 and 0x2a at 16.
                Assert.Equal(new byte[] { 0x24, 0, 1, 0x11, 0, 17, 0, 0xff }, frame.Take(8));
                Assert.Equal(Encoding.GetEncoding("GBK").GetBytes("你好"), frame.Skip(8).Take(4));
                Assert.Equal(Sum(frame, 15), frame[15]);
                Assert.Equal(0x2a, frame[16]);
                // A sent info row also adds one bzq_hurrytimelabel row for room 101; the wait
                // allows for it arriving after the row is marked sent.
                Assert.True(ProgramFixture.Until(() => p.One("select count(*) from bzq_hurrytimelabel where kfname='101'") == (labels + 1).ToString(), 5));
            }
        }

        [Fact]
        public void SilentDeviceAndEmptyIpEndTheRow()
        {
            string id = p.Queue("信息:无人");
            // With no listener at all, the row must end with retrynum 1.
            Assert.Equal("已发/远程设备无响应", p.Finished(id));
            Assert.Equal("1", p.One("select retrynum from bzq_send where id=" + id));
            using (DeviceListener device = new DeviceListener(answer: 0x31))
            {
                // A device that keeps refusing the frame, or closes without a reply, ends the row after three tries.
                id = p.Queue("信息:拒收");
                Assert.Equal("已发/远程设备无响应", p.Finished(id));
                // Replying 0x31 to every frame must produce exactly three frames before the row
                // ends.
                Assert.Equal(3, device.Frames.Count);
                device.Answer = frame => -1;
                id = p.Queue("信息:不答");
                Assert.Equal("已发/远程设备无响应", p.Finished(id));
            }
            id = p.Queue("信息:无人", ip: "");
            Assert.Equal("已发/无效IP", p.Finished(id));
            // 256 is out of range for an IPv4 octet, so this address must be rejected just like
            // the empty one.
            id = p.Queue("信息:无人", ip: "127.0.0.256");
            Assert.Equal("已发/无效IP", p.Finished(id));
            // A bzq_send_data row with a bad address must end the same way.
            id = QueueData("A", ip: "127.0.0.256", room: "109");
            Assert.True(ProgramFixture.Until(() => DataState(id) == "已发/无效IP", 30));
        }

        [Fact]
        public void SendDataRowGoesOutInChunksAtItsAddress()
        {
            using (DeviceListener device = new DeviceListener())
            {
                string dataid = QueueData(new string('A', 300));
                string reid = p.One("select reid from bzq_send_data where id=" + dataid);
                Assert.True(ProgramFixture.Until(() => DataState(dataid) == "已发/成功", 30));
                var chunks = device.Wait(0x01, 3);
                // 300 bytes go out as chunks of 128, 128 and 44. Byte 4 holds the payload length
                // plus 2, and bytes 5-6 hold a number that rises from 0x6660 by one per chunk.
                Assert.Equal(new[] { 128, 128, 44 }, chunks.Select(c => c[4] - 2));
                Assert.Equal(new[] { 0x6660, 0x6661, 0x6662 }, chunks.Select(c => c[5] * 256 + c[6]));
                foreach (byte[] c in chunks)
                {
                    int len = c[4] - 2;
                    // The payload starts at byte 7, so in the 44-byte chunk the checksum sits at
                    // 51 and 0x2a at 52.
                    Assert.Equal(Sum(c, 7 + len), c[7 + len]);
                    Assert.Equal(0x2a, c[8 + len]);
                }
                // Once the data row is sent, the parent bzq_send row must be marked 已发/成功 as well.
                Assert.Equal("已发/成功", p.One("select concat(sendstate,'/',senddesc) from bzq_send where id=" + reid));
            }
        }

        [Fact]
        public void SendDataChunkThatFailsGoesAgainToItsAddress()
        {
            using (DeviceListener device = new DeviceListener())
            {
                // The second chunk gets a read error (the record starts again), then no reply (the chunk goes again).
                int n = 0;
                int[] script = { 0x30, 0x31, 0x30, -1 };
                // Only 0x01 frames consume the script, in order; after it runs out, and for any
                // other command, the reply is 0x30.
                device.Answer = frame => frame[3] == 0x01 && n < script.Length ? script[n++] : 0x30;
                string id = QueueData(new string('A', 300));
                Assert.True(ProgramFixture.Until(() => DataState(id) == "已发/成功", 30));
                // Trace: 6660 gets 0x30; 6661 gets 0x31 and the record restarts at 6660 (0x30);
                // 6661 is then dropped with -1 and goes again; finally 6661 and 6662 both get
                // 0x30.
                Assert.Equal(new[] { 0x6660, 0x6661, 0x6660, 0x6661, 0x6661, 0x6662 }, device.Wait(0x01, 6).Select(c => c[5] * 256 + c[6]));

                // A device that cannot read the record ends it after the third try.
                device.Answer = frame => 0x31;
                id = QueueData(new string('B', 300));
                Assert.True(ProgramFixture.Until(() => DataState(id) == "已发/远程设备无响应", 30));
                // Nine 0x01 frames have arrived in all; the last three are the first chunk, tried
                // three times before the row ends.
                Assert.Equal(new[] { 0x6660, 0x6660, 0x6660 }, device.Wait(0x01, 9).Skip(6).Select(c => c[5] * 256 + c[6]));
            }
        }

        [Fact]
        public void DispatchWaitsForADatabaseThatCannotBeReached()
        {
            BaseTool db = p.Form.basetool;
            // The working connection string is kept so finally can restore it, after which the
            // connection must reopen within ten seconds.
            string good = db.MastSqlConnect;
            ProgramFixture.Until(() => p.Get<int>("threadnum") == 0, 10);
            try
            {
                // The next tick opens the connection again (livetime past 1200), to a server that is not there.
                db.MastSqlConnect = good.Replace("Port=3306", "Port=1");
                p.Set("livetime", 1201);
                Thread.Sleep(3000);
                // A posted empty action must still run within five seconds, so the failed connect
                // must not be holding the form's thread.
                Assert.True(p.Form.BeginInvoke(new Action(() => { })).AsyncWaitHandle.WaitOne(5000));
                Assert.NotEqual(ConnectionState.Open, db.con_mysql.State);
            }
            finally
            {
                db.MastSqlConnect = good;
            }
            Assert.True(ProgramFixture.Until(() => db.con_mysql.State == ConnectionState.Open, 10));
        }

        [Fact]
        public void FileRowForAMiniDeviceQueuesItsText()
        {
            string file = Path.Combine(Path.GetTempPath(), "voice_rec_goods.txt");
            // GBK bytes with a CRLF between two lines; the data row must hold both lines joined
            // without it.
            File.WriteAllBytes(file, Encoding.GetEncoding("GBK").GetBytes("商品A%\r\n商品B%"));
            // Under BZQ_11 the 文件: row must turn into a 商品数据 bzq_send_data row; BZQ_10 is set back
            // in finally.
            p.Set("BZQ_TYPE", "BZQ_11");
            try
            {
                using (DeviceListener device = new DeviceListener())
                {
                    string id = p.Queue("文件:" + file + " 2:\\basedata\\商品数据.txt");
                    // The parent stays 发送中... while its data row goes out, and the first chunk,
                    // 0x6660, must reach the device.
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
            // The stored setdata bytes, written in hex, are what the device must receive
            // unchanged.
            p.Db.wf_sqldo("insert into air_control_lib (airtype,workcode,wind,temperature,isopen,setdata) values ('格力','制冷',1,'26','Y',X'2400013A0102030405')");
            using (DeviceListener device = new DeviceListener())
            {
                // The fields must select the inserted row: brand, mode, 适中 for wind 1, temperature
                // 26, and 运行 for isopen Y.
                string id = p.Queue("空调:格力;制冷;适中;26;运行");
                Assert.Equal("已发/成功", p.Finished(id));
                Assert.Equal(new byte[] { 0x24, 0, 1, 0x3a, 1, 2, 3, 4, 5 }, device.Wait(0x3a).Single());
            }
        }

        [Fact]
        public void WatchNoticeReachesTheWatchServer()
        {
            // The watch server is a listener on port 8077 that replies with the character '0'.
            using (DeviceListener watch = new DeviceListener(8077, (byte)'0'))
            {
                p.Db.wf_sqldo("insert into n_bzq_telltomanager (watchid,telldescc,istell,dotime) values ('w1','ab','N',NOW())");
                string id = p.One("select max(id) from n_bzq_telltomanager");
                Assert.True(ProgramFixture.Until(() => watch.Frames.Count > 0, 20));
                // The text ab appears as 0061 and 0062, the UTF-16 code units of its letters in
                // hex.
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
                // For 12号, n is 4: two ASCII digits plus two GBK bytes for 号. The frame is then 19
                // bytes, bytes 4-5 hold 17, the checksum is at 15 and 0x2a at 16.
                int n = Encoding.GetEncoding("GBK").GetBytes("12号").Length;
                Assert.Equal(n + 15, notice.Length);
                Assert.Equal(n + 13, notice[4] * 256 + notice[5]);
                Assert.Equal(Sum(notice, n + 11), notice[n + 11]);
                Assert.Equal(0x2a, notice[n + 12]);

                id = p.Queue("催钟[15]:101");
                Assert.Equal("已发/成功", p.Finished(id));
                byte[] hurry = device.Wait(0x11).Single();
                // The checksum sits at the frame length minus 4, with 0x2a right after it, and
                // byte 4 must hold that position minus 5.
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
