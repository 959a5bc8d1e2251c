using System;
using System.Windows.Forms;
using Common.Driver;

namespace UpdateMicroWavescan
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
            // This runs once the window closes, even while a background update still runs.
            Communication.CloseAll();
        }
    }
}
