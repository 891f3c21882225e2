using System;
using System.Windows.Forms;

namespace voice_rec
{
    /// <summary>
    /// Shows the BZQ_Set rows with their values editable. Saving writes each changed value back and
    /// answers Yes; cancel answers No and writes nothing.
    /// </summary>
    public class Set : Form
    {
        /// <summary>
        /// Must be set before the form is shown, because Set_Load reads the settings through it.
        /// </summary>
        public BaseTool basetool;

        private DataGridView dataGridView1 = new DataGridView();
        private Button button1 = new Button();
        private Button button2 = new Button();

        public Set()
        {
            this.Text = "系统设置";
            this.ClientSize = new System.Drawing.Size(520, 420);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.dataGridView1.SetBounds(12, 12, 496, 360);
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.Columns.Add("setitem", "设置项");
            this.dataGridView1.Columns.Add("setvalue", "设置值");
            this.dataGridView1.Columns[0].ReadOnly = true;
            this.dataGridView1.Columns[0].Width = 200;
            this.dataGridView1.Columns[1].Width = 250;
            this.button1.Text = "保存";
            this.button1.SetBounds(352, 384, 75, 25);
            this.button1.Click += new EventHandler(this.button1_Click);
            this.button2.Text = "取消";
            this.button2.SetBounds(433, 384, 75, 25);
            // A modal dialog closes on this result without running any update.
            this.button2.DialogResult = DialogResult.No;
            this.Controls.AddRange(new Control[] { this.dataGridView1, this.button1, this.button2 });
            this.CancelButton = this.button2;
            this.Load += new EventHandler(this.Set_Load);
        }

        private void Set_Load(object sender, EventArgs e)
        {
            string[,] settings = basetool.wf_sqldo_fh("select setitem,setvalue from BZQ_Set order by setitem", 2);
            // The array holds two strings per row, so Length / 2 is the row count.
            for (int i = 0; i < settings.Length / 2; i++)
            {
                // The value as loaded stays in the row's Tag, so only changed values are written back.
                int row = dataGridView1.Rows.Add(settings[i, 0], settings[i, 1]);
                dataGridView1.Rows[row].Tag = settings[i, 1];
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Commits a cell still being edited. Otherwise its new value would not be in Cells yet
            // and would be skipped.
            dataGridView1.EndEdit();
            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                // A cleared cell is written as an empty string.
                string setvalue = row.Cells[1].Value == null ? "" : row.Cells[1].Value.ToString();
                if (setvalue == (string)row.Tag) continue;
                basetool.wf_sqldo_para("update BZQ_Set set setvalue=@setvalue where setitem=@setitem",
                    new string[,] { { "@setvalue", setvalue }, { "@setitem", row.Cells[0].Value.ToString() } });
            }
            // Set only after every changed row is written; on a modal dialog it closes the form.
            this.DialogResult = DialogResult.Yes;
        }
    }
}
