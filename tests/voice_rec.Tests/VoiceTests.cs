/*
 * Plays the part of a device on the voice port that was opened at startup: a TcpClient connects,
 * waits until the port's row shows 占用, writes its blocks, disconnects and waits until the row
 * shows 空闲 again. After that the tests check room 101's .pcm file, the list box and the grid
 * cells. The recognition text methods and the sendfile slot list are called by name on a separate
 * Form1, so the shared form's state is untouched.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace voice_rec.Tests
{
    /// <summary>What a device sends to the voice port that Form1_Load opened, and the recognition text rules.</summary>
    [Collection("program")]
    public class VoiceTests
    {
        private ProgramFixture p;
        public VoiceTests(ProgramFixture p) { this.p = p; }

        /// <summary>
        /// Voice files for room 101 are named 101_*.pcm inside the program's recfilepath folder.
        /// </summary>
        private string[] VoiceFiles() { return Directory.GetFiles(p.Get<string>("recfilepath"), "101_*.pcm"); }

        private void Talk(params byte[][] blocks)
        {
            int port = p.Get<int[]>("port")[0];
            using (TcpClient device = new TcpClient("127.0.0.1", port))
            {
                // Writing starts only once the row reads 占用, which shows the program has taken the
                // connection.
                Assert.True(ProgramFixture.Until(() => p.One("select state from bzq_voiceport where port=" + port) == "占用", 10));
                foreach (byte[] block in blocks)
                {
                    device.GetStream().Write(block, 0, block.Length);
                    Thread.Sleep(200);
                }
            }
            // Callers check files and grids only after the row is back to 空闲.
            Assert.True(ProgramFixture.Until(() => p.One("select state from bzq_voiceport where port=" + port) == "空闲", 10));
        }

        [Fact]
        public void VoicePortKeepsWhatTheDeviceSaidAsTheRoomsVoiceFile()
        {
            // Old files are removed so that Single below finds only the file this call wrote.
            foreach (string old in VoiceFiles()) File.Delete(old);
            // The blocks hold 3, 3000 and 1 bytes, and the 3000-byte block cycles through the byte
            // values 0 to 255.
            byte[][] blocks = { new byte[] { 1, 2, 3 }, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray(), new byte[] { 9 } };
            Talk(blocks);

            string voice = VoiceFiles().Single();
            // The file must hold all the blocks joined in order, 3004 bytes in all.
            Assert.Equal(blocks.SelectMany(b => b), File.ReadAllBytes(voice));
            Assert.Contains(Path.GetFileName(voice), p.Get<ListBox>("listBox1").Items.Cast<string>());
            Assert.Equal("等待中...", p.Get<DataGridView>("dataGridView2").Rows[0].Cells[2].Value);
            Assert.Equal("等待中...", p.Get<DataGridView>("dataGridView3").Rows[0].Cells[3].Value);
        }

        [Fact]
        public void SilentConnectionLeavesNoVoiceFile()
        {
            foreach (string old in VoiceFiles()) File.Delete(old);
            // A connection that sends no blocks must not leave a file behind.
            Talk();
            Assert.Empty(VoiceFiles());
            Assert.Equal("等待中...", p.Get<DataGridView>("dataGridView2").Rows[0].Cells[2].Value);
        }

        [Fact]
        public void RecognitionTextRules()
        {
            Form1 form = new Form1();
            Func<string, string> lunzhong = s => (string)ProgramFixture.CallOn(form, "wf_anlyse_lunzhong", s);
            // Each %-terminated 轮钟 clause comes back starting with 安排, with counts such as 两个
            // turned into 2; these four input clauses give three output clauses.
            Assert.Equal("安排2个女技师足疗%安排一个男技师足疗%安排三个技师%",
                lunzhong("轮钟两个美女做足疗项目%轮钟一个足疗按摩%轮钟一个足疗帅哥%轮钟三位技师%"));

            Func<string, string> dianzhong = s => (string)ProgramFixture.CallOn(form, "wf_anlyse_dianzhong", s);
            Assert.Equal("点钟12技师足疗%点钟3技师%", dianzhong("点钟12做号儿技师做足疗项目%点钟3做%"));
            // Of these three 点钟 clauses, only 点钟8号 comes back, as 点钟8号技师.
            Assert.Equal("点钟8号技师%", dianzhong("点钟12做足疗%点钟8号%点钟9做推拿%"));

            // wf_findkey returns the text that follows the key, or "" when the key is not present.
            Assert.Equal("2个技师", ProgramFixture.CallOn(form, "wf_findkey", "安排2个技师", "安排"));
            Assert.Equal("", ProgramFixture.CallOn(form, "wf_findkey", "安排2个技师", "点钟"));

            string[] list = Enumerable.Repeat("", 1000).ToArray();
            // sendfile is swapped for a 1000-slot array of empty strings so that adds and deletes
            // can be seen in it.
            ProgramFixture.Field("sendfile").SetValue(form, list);
            // An add returns 1 when it fills a slot, 0 for a name already present, and -1 once all
            // 1000 slots are taken.
            Assert.Equal(1, ProgramFixture.CallOn(form, "wf_addsendfile", "a.pcm"));
            Assert.Equal(0, ProgramFixture.CallOn(form, "wf_addsendfile", "a.pcm"));
            ProgramFixture.CallOn(form, "wf_deletesendfile", "a.pcm");
            Assert.DoesNotContain("a.pcm", list);
            for (int i = 0; i < 1000; i++) list[i] = "f" + i;
            Assert.Equal(-1, ProgramFixture.CallOn(form, "wf_addsendfile", "a.pcm"));
        }
    }
}
