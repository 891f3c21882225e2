using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace voice_rec.Tests
{
    [Collection("program")]
    public class StartTests
    {
        private ProgramFixture p;
        public StartTests(ProgramFixture p) { this.p = p; }

        [Fact]
        public void LoadOpensTheDevicesVoicePortAndListsIt()
        {
            Assert.Throws<SocketException>(() => new TcpListener(IPAddress.Any, 9001).Start());
            Assert.Equal("9001/空闲/接听", p.One("select concat(port,'/',state,'/',stype) from bzq_voiceport where xh=1"));
            Assert.Equal("9101/识别", p.One("select concat(port,'/',stype) from bzq_voiceport where xh=2"));
            DataGridView devices = p.Get<DataGridView>("dataGridView3");
            Assert.Equal(2, devices.Rows.Count);
            Assert.Equal("127.0.0.1", devices.Rows[0].Cells[2].Value);
            Assert.Equal("101", devices.Rows[0].Cells[4].Value);
            Assert.Equal("1", p.One("select count(*) from r_procewatch where pcname='" + Environment.MachineName + "'"));
            Assert.Equal("Y", p.Get<string>("g_apptell"));
        }
    }
}
