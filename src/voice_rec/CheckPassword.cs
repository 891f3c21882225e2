using System;
using System.Windows.Forms;

namespace voice_rec
{
    /// <summary>
    /// Asks for the exit password (退出密码 of BZQ_Set, loaded into Form1.g_exitpass). Answers Yes
    /// only for that password; a wrong or empty one is refused and the dialog stays open.
    /// </summary>
    public class CheckPassword : Form
    {
        public BaseTool basetool;
        public string opentype = "";

        private TextBox textBox1 = new TextBox();
        private Label label1 = new Label();
        private Button button1 = new Button();
        private Button button2 = new Button();

        public CheckPassword()
        {
            this.Text = "密码验证";
            this.ClientSize = new System.Drawing.Size(260, 110);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.textBox1.PasswordChar = '*';
            this.textBox1.SetBounds(12, 12, 236, 20);
            this.label1.SetBounds(12, 40, 236, 20);
            this.button1.Text = "确定";
            this.button1.SetBounds(92, 72, 75, 25);
            this.button1.Click += new EventHandler(this.button1_Click);
            this.button2.Text = "取消";
            this.button2.SetBounds(173, 72, 75, 25);
            this.button2.DialogResult = DialogResult.Cancel;
            this.Controls.AddRange(new Control[] { this.textBox1, this.label1, this.button1, this.button2 });
            this.AcceptButton = this.button1;
            this.CancelButton = this.button2;
            this.Load += new EventHandler(this.CheckPassword_Load);
        }

        private void CheckPassword_Load(object sender, EventArgs e)
        {
            this.Text = opentype + " - 请输入密码";
        }

        private void button1_Click(object sender, EventArgs e)
        {
            if (textBox1.Text == "")
            {
                label1.Text = "请输入密码";
                textBox1.Focus();
                return;
            }
            if (textBox1.Text != Form1.form1.g_exitpass)
            {
                label1.Text = "密码错误";
                textBox1.Text = "";
                textBox1.Focus();
                return;
            }
            this.DialogResult = DialogResult.Yes;
        }
    }
}
