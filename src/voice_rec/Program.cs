using System;
using System.Windows.Forms;

namespace voice_rec
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Application.Run returns when Form1 closes, which ends the program.
            Application.Run(new Form1());
        }
    }
}
