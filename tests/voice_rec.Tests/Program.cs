using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using voice_rec;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace voice_rec.Tests
{
    /// <summary>
    /// The program as Program.Main starts it: Form1 runs its message loop on its own thread, so
    /// Form1_Load, the dispatch timer and the listening ports work as they do for a user.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public Form1 Form;
        public BaseTool Db = new BaseTool();
        public string WebData = Environment.GetEnvironmentVariable("VOICE_REC_WEB") ?? "/tmp/voice_rec/web";

        public ProgramFixture()
        {
            // xunit's domain gives its base folder without the closing '/' that RWINI's paths expect.
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(AppDomain.CurrentDomain);
            if (setup.ApplicationBase.EndsWith("/") == false) setup.ApplicationBase += "/";
            Db.MastSqlConnect = ExistsProc.RWINI.GetIni("tortaria.ini", "DataBase", "ConnectString", "", 1024);
            Db.g_dosql = Path.Combine(Path.GetTempPath(), "voice_rec_tests.log");
            Db.wf_sqldo("delete from r_procewatch");
            Db.wf_sqldo("delete from bzq_send");
            Db.wf_sqldo("delete from bzq_send_data");
            Thread ui = new Thread(() =>
            {
                Form = new Form1();
                Application.Run(Form);
            });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(Until(() => Form != null && Form.IsHandleCreated && Get<string[]>("sendfile") != null, 60));
            Thread.Sleep(500);
        }

        public T Get<T>(string name) { return (T)Field(name).GetValue(Form); }
        public void Set(string name, object value) { Field(name).SetValue(Form, value); }
        public static FieldInfo Field(string name) { return typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }

        public void Ui(Action action) { Form.Invoke(action); }

        /// <summary>Calls a member of Form1 on its own thread, as the program's events do.</summary>
        public object Call(string name, params object[] args) { return Form.Invoke(new Func<object>(() => CallOn(Form, name, args))); }

        public static object CallOn(object target, string name, params object[] args)
        {
            try { return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        public string[,] Rows(string sql, int columns) { return Db.wf_sqldo_fh(sql, columns); }
        public string One(string sql) { string[,] r = Db.wf_sqldo_fh(sql, 1); return r.GetLength(0) == 0 ? null : r[0, 0]; }

        /// <summary>A bzq_send row due now, as the front desk queues them; its id.</summary>
        public string Queue(string message, string ip = "127.0.0.1", string room = "101")
        {
            Form.Invoke(new Action(() => Set("nowroomqty", 0)));
            Db.wf_sqldo_para("insert into bzq_send (sbno,roomno,ip,sendmessage,sendstate,dotime) values (1,@room,@ip,@message,'未发',NOW() - INTERVAL 1 SECOND)",
                new string[,] { { "@room", room }, { "@ip", ip }, { "@message", message } });
            return One("select max(id) from bzq_send");
        }

        /// <summary>Waits for the dispatch timer to finish the row: its sendstate and senddesc.</summary>
        public string Finished(string id, int seconds = 30)
        {
            string state = null;
            Until(() => (state = One("select concat(sendstate,'/',senddesc) from bzq_send where id=" + id)) != "未发/" && !state.StartsWith("正发"), seconds);
            return state;
        }

        public static bool Until(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (done()) return true;
                Thread.Sleep(100);
            }
            return done();
        }

        /// <summary>The open dialog of the given kind, waited for.</summary>
        public static Form Dialog(string typeName)
        {
            Form found = null;
            Until(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName && f.Visible)) != null, 20);
            Assert.NotNull(found);
            return found;
        }

        public void Dispose()
        {
            Form.Invoke(new Action(() =>
            {
                Form.iscanclose = "Y";
                Form.Close();
            }));
        }
    }

    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }

    /// <summary>
    /// Stands for a device on 127.0.0.1: keeps every frame that arrives and answers each with the
    /// byte Answer gives for it; -1 closes the connection without a reply.
    /// </summary>
    public class DeviceListener : IDisposable
    {
        public List<byte[]> Frames = new List<byte[]>();
        public Func<byte[], int> Answer;
        private TcpListener listener;

        public DeviceListener(int port = 8000, int answer = 0x30)
        {
            Answer = frame => answer;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket client = listener.AcceptSocket();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        private void Serve(Socket client)
        {
            byte[] data = new byte[65536];
            try
            {
                client.ReceiveTimeout = 10000;
                int len;
                while ((len = client.Receive(data)) > 0)
                {
                    byte[] frame = data.Take(len).ToArray();
                    lock (Frames) Frames.Add(frame);
                    int answer = Answer(frame);
                    if (answer < 0) break;
                    client.Send(new byte[] { (byte)answer });
                }
            }
            catch (SocketException) { }
            client.Close();
        }

        /// <summary>The frames with the given command byte (index 3), once count of them arrived.</summary>
        public List<byte[]> Wait(byte command, int count = 1, int seconds = 30)
        {
            Func<List<byte[]>> pick = () => { lock (Frames) return Frames.Where(f => f.Length > 3 && f[3] == command).ToList(); };
            ProgramFixture.Until(() => pick().Count >= count, seconds);
            return pick();
        }

        public void Dispose() { listener.Stop(); }
    }
}
