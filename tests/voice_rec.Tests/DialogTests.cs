/*
 * Drives the program's modal dialogs through their own controls. A dialog is opened with
 * BeginInvoke so the test thread stays free, found by type name among Application.OpenForms, then
 * filled in and clicked through Invoke on the dialog's thread. The exit-password test runs a
 * separate Form1 on its own message loop, because closing the fixture's shared form would end the
 * program for every later test.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace voice_rec.Tests
{
    /// <summary>The exit password and the settings dialog, as button4_Click and button5_Click open them.</summary>
    [Collection("program")]
    public class DialogTests
    {
        private ProgramFixture p;
        public DialogTests(ProgramFixture p) { this.p = p; }

        /// <summary>
        /// Single fails the test unless the dialog has exactly one TextBox and one 确定 button.
        /// </summary>
        private static void Type(Form dialog, string password)
        {
            dialog.Invoke(new Action(() =>
            {
                dialog.Controls.OfType<TextBox>().Single().Text = password;
                dialog.Controls.OfType<Button>().Single(b => b.Text == "确定").PerformClick();
            }));
        }

        [Fact]
        public void OnlyTheExitPasswordClosesTheProgram()
        {
            Form1 program = null;
            Thread ui = new Thread(() =>
            {
                program = new Form1();
                Application.Run(program);
            }) { IsBackground = true };
            ui.Start();
            Assert.True(ProgramFixture.Until(() => program != null && program.IsHandleCreated, 10));
            program.BeginInvoke(new Action(() => ProgramFixture.CallOn(program, "button4_Click", null, EventArgs.Empty)));

            Form dialog = ProgramFixture.Dialog("CheckPassword");
            // Reads the single label's text on the dialog thread, where the result of each
            // password attempt is shown.
            Func<string> said = () => (string)dialog.Invoke(new Func<string>(() => dialog.Controls.OfType<Label>().Single().Text));
            Type(dialog, "");
            Assert.Equal("请输入密码", said());
            Type(dialog, "1234");
            Assert.Equal("密码错误", said());
            // The pause gives a wrong password time to close anything it might close; the dialog
            // and the program must both still be up afterwards.
            Thread.Sleep(300);
            Assert.True(dialog.Visible);
            Assert.False(program.IsDisposed);
            Type(dialog, "8888");
            Assert.True(ProgramFixture.Until(() => program.IsDisposed, 10));
            // As in Program.Main, the message loop ends with the form: a loop left running crashed Mono in XFilterEvent.
            Assert.True(ui.Join(10000));
        }

        [Fact]
        public void ClosingWithoutThePasswordKeepsItRunningHidden()
        {
            // The tray double click comes first, then Close on the form's thread. With iscanclose
            // unset, the form must survive hidden, with iswork still Y.
            p.Call("notifyIcon1_MouseDoubleClick", null, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
            p.Ui(() => p.Form.Close());
            Assert.False(p.Form.IsDisposed);
            Assert.False(p.Form.Visible);
            Assert.Equal("Y", p.Get<string>("iswork"));
        }

        private Form OpenSettings()
        {
            // BeginInvoke rather than Invoke: the settings dialog is modal, and Invoke would block
            // here until it closed.
            p.Form.BeginInvoke(new Action(() => ProgramFixture.CallOn(p.Form, "button5_Click", null, EventArgs.Empty)));
            Form dialog = ProgramFixture.Dialog("Set");
            // Waits until the grid has rows, so Edit can find the setting's row.
            Assert.True(ProgramFixture.Until(() => dialog.Controls.OfType<DataGridView>().Single().Rows.Count > 0, 10));
            return dialog;
        }

        private static void Edit(Form dialog, string item, string value, string button)
        {
            dialog.Invoke(new Action(() =>
            {
                DataGridView grid = dialog.Controls.OfType<DataGridView>().Single();
                // The row is matched on its first cell, the setting's name, and the new value goes
                // into the second cell.
                grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == item).Cells[1].Value = value;
                dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            }));
        }

        [Fact]
        public void SettingsSaveTheEditedValueAndCancelSavesNothing()
        {
            // Every other setting is captured first, so the test can show that the save writes
            // only the edited row.
            string[,] before = p.Rows("select setitem,setvalue from bzq_set where setitem<>'语音文件保存天数' order by setitem", 2);
            try
            {
                Edit(OpenSettings(), "语音文件保存天数", "31", "保存");
                Form saved = ProgramFixture.Dialog("MessageBoxForm");
                // The message box shown by the save is closed before the next settings dialog is
                // opened.
                saved.Invoke(new Action(saved.Close));
                Assert.Equal("31", p.One("select setvalue from bzq_set where setitem='语音文件保存天数'"));
                Assert.Equal(before, p.Rows("select setitem,setvalue from bzq_set where setitem<>'语音文件保存天数' order by setitem", 2));

                Edit(OpenSettings(), "语音文件保存天数", "45", "取消");
                // Cancel must close the dialog and leave 31 stored, not 45.
                Assert.True(ProgramFixture.Until(() => Application.OpenForms.Cast<Form>().All(f => f.GetType().Name != "Set"), 10));
                Assert.Equal("31", p.One("select setvalue from bzq_set where setitem='语音文件保存天数'"));
            }
            finally
            {
                // Puts the setting back to 30, however far the test got.
                p.Db.wf_sqldo("update bzq_set set setvalue='30' where setitem='语音文件保存天数'");
            }
        }
    }
}
