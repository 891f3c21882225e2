/*
 * Tests the startup and support code of the voice_rec program against one running instance shared
 * through the "program" collection. The tests read its private fields and call its private methods
 * by name, then check the database rows, registry keys, ini values and sockets those calls touch.
 * Tests that change shared state, such as the ini connect string or hurry_timer, put it back in
 * finally blocks so that later tests in the collection still meet a working program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace voice_rec.Tests
{
    /// <summary>
    /// Every class in this collection shares one ProgramFixture, and xUnit does not run tests of
    /// one collection in parallel.
    /// </summary>
    [Collection("program")]
    public class StartTests
    {
        private ProgramFixture p;
        public StartTests(ProgramFixture p) { this.p = p; }

        [Fact]
        public void LoadOpensTheDevicesVoicePortAndListsIt()
        {
            // The sample device asks for ports 9001 and 9101; a port still taken gets a free one instead.
            int[] ports = p.Get<int[]>("port");
            // The device row for room 101 must record the two ports that were actually opened,
            // written as frontport/port.
            Assert.Equal(p.One("select concat(frontport,'/',port) from bzq_devicedata where roomno='101'"), ports[0] + "/" + ports[1]);
            // Binding the first port a second time throws because the program's listener already
            // holds it.
            Assert.Throws<SocketException>(() => new TcpListener(IPAddress.Any, ports[0]).Start());
            // Voice port 1 starts as 空闲 with type 接听, and port 2 is the 识别 port.
            Assert.Equal(ports[0] + "/空闲/接听", p.One("select concat(port,'/',state,'/',stype) from bzq_voiceport where xh=1"));
            Assert.Equal(ports[1] + "/识别", p.One("select concat(port,'/',stype) from bzq_voiceport where xh=2"));
            DataGridView devices = p.Get<DataGridView>("dataGridView3");
            Assert.Equal(2, devices.Rows.Count);
            Assert.Equal("127.0.0.1", devices.Rows[0].Cells[2].Value);
            Assert.Equal("101", devices.Rows[0].Cells[4].Value);
            // The running program has registered itself exactly once in r_procewatch under this
            // machine name and its own program name.
            Assert.Equal("1", p.One("select count(*) from r_procewatch where pcname='" + Environment.MachineName + "' and processbane='" + p.Get<string>("nowprogramname") + "'"));
        }

        [Fact]
        public void ConnectDatabaseFailsWhenTheServerCannotBeReached()
        {
            string good = ExistsProc.RWINI.GetIni("tortaria.ini", "DataBase", "ConnectString", "", 1024);
            p.Ui(() => p.Get<System.Windows.Forms.Timer>("hurry_timer").Enabled = false);
            object result = null;
            try
            {
                // The Replace only changes anything if the stored string contains "Port=3306";
                // moving to port 1 makes the server unreachable.
                ExistsProc.RWINI.SetIni("tortaria.ini", "DataBase", "ConnectString", good.Replace("Port=3306", "Port=1"));
                // Connect_Database runs on its own thread because it opens a message box that
                // blocks the call; the test finds that dialog by its form name and closes it on
                // the dialog's own thread through Invoke.
                Thread t = new Thread(() => result = ProgramFixture.CallOn(new Form1(), "Connect_Database"));
                t.Start();
                Form box = ProgramFixture.Dialog("MessageBoxForm");
                box.Invoke(new Action(box.Close));
                // If the call hangs, the join gives up after 20 seconds and result stays null, so
                // the assert fails instead of the test hanging.
                t.Join(20000);
            }
            finally
            {
                // The good string is written back even when no dialog was found, so other tests
                // can still connect.
                ExistsProc.RWINI.SetIni("tortaria.ini", "DataBase", "ConnectString", good);
                p.Ui(() => p.Get<System.Windows.Forms.Timer>("hurry_timer").Enabled = true);
            }
            Assert.Equal(-1, result);
        }

        [Fact]
        public void ConnectDatabaseOnAFirstRunMakesTheRegistryKey()
        {
            // Passing false lets the delete succeed whether or not the key exists, so either way
            // the call below sees a first run.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\bzq", false);
            // A fresh Form1 keeps the shared form untouched; 0 is the success result, in contrast
            // to -1 in the test above.
            Assert.Equal(0, ProgramFixture.CallOn(new Form1(), "Connect_Database"));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\bzq"));
        }

        [Fact]
        public void CheckReopenFindsACopyRunningInAnotherProcess()
        {
            // With only the shared instance running, CheckReopen reports 0.
            Assert.Equal(0, p.Call("CheckReopen"));
            // Starts a second copy of voice_rec.exe under mono from the test output folder.
            Process copy = Process.Start(new ProcessStartInfo("mono", "voice_rec.exe") { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false });
            try
            {
                // The copy needs time to start, so CheckReopen is retried through Until, with 10
                // as its limit, until it returns 1.
                Assert.True(ProgramFixture.Until(() => (int)p.Call("CheckReopen") == 1, 10));
            }
            finally
            {
                // The copy is killed in finally so it does not outlive a failing assert.
                copy.Kill();
                copy.WaitForExit();
            }
        }

        [Fact]
        public void TrayHandlersShowAndHideTheForm()
        {
            // Double-clicking the tray icon shows the form and puts it in the taskbar;
            // double-clicking the form hides both again, which leaves the shared form hidden.
            p.Call("notifyIcon1_MouseDoubleClick", null, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
            Assert.True(p.Form.Visible);
            Assert.True(p.Form.ShowInTaskbar);
            p.Call("Form1_DoubleClick", null, EventArgs.Empty);
            Assert.False(p.Form.Visible);
            Assert.False(p.Form.ShowInTaskbar);
        }

        [Fact]
        public void BaseToolTrimsRowsLogsFailuresAndCallsProcedures()
        {
            BaseTool db = p.Db;
            db.wf_sqldo("delete from bzq_log");
            db.wf_sqldo("insert into bzq_log (descc,dotime) values ('a',NOW()),('b',NOW()),('c',NOW())");
            // The result is rows by columns, here 3 by 2, and ordering by id puts the last insert,
            // "c", at rows[2,0].
            string[,] rows = db.wf_sqldo_fh("select descc,id from bzq_log order by id", 2);
            Assert.Equal(3, rows.GetLength(0));
            Assert.Equal(2, rows.GetLength(1));
            Assert.Equal("c", rows[2, 0]);

            // A failing query returns an empty array rather than throwing, and its SQL text ends
            // up in the file named by g_dosql.
            Assert.Equal(0, db.wf_sqldo_fh("select nosuchcolumn from bzq_log", 1).GetLength(0));
            Assert.Contains("select nosuchcolumn from bzq_log", File.ReadAllText(db.g_dosql));

            db.wf_sqldo("drop procedure if exists p_test_echo");
            db.wf_sqldo("create procedure p_test_echo(IN v VARCHAR(20)) select concat('got:', v)");
            // With "Y" the value the procedure selects comes back as a string; with "N" the result
            // is "".
            Assert.Equal("got:x", db.wf_sqldo_procedure("p_test_echo", new string[,] { { "@v", "x" } }, "Y"));
            Assert.Equal("", db.wf_sqldo_procedure("p_test_echo", new string[,] { { "@v", "x" } }, "N"));
            db.wf_sqldo("drop procedure p_test_echo");
        }

        [Fact]
        public void IniValuesAreWrittenAndReadBack()
        {
            string name = "voice_rec_test.ini";
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + name);
            ExistsProc.RWINI.SetIni(name, "DataBase", "ConnectString", "第一");
            ExistsProc.RWINI.SetIni(name, "ProcSrv", "PorcLastTime", "2026-01-01 00:00:00");
            // Writing the same key again makes the later value the one that is read back.
            ExistsProc.RWINI.SetIni(name, "DataBase", "ConnectString", "第二");
            Assert.Equal("第二", ExistsProc.RWINI.GetIni(name, "DataBase", "ConnectString", ""));
            Assert.Equal("2026-01-01 00:00:00", ExistsProc.RWINI.GetIni(name, "ProcSrv", "PorcLastTime", ""));
            // A missing key returns the default that the caller passes in.
            Assert.Equal("无", ExistsProc.RWINI.GetIni(name, "ProcSrv", "Missing", "无"));
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + name);
        }
    }
}
