using System;
using System.Windows.Forms;
using TalteNex;

namespace TalteNex_Viewer
{
    static class Program
    {
        /// <summary>
        /// Shows the welcome window; its Start button closes it and the main window opens.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (Intro intro = new Intro())
            {
                intro.ShowDialog();
            }
            Application.Run(new Form1());
        }
    }
}
