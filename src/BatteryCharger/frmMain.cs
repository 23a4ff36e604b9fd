using System;
using System.Windows.Forms;

namespace BatteryCharger
{
    /// <summary>
    /// The WinForms start of the program. It shows nothing of its own: it runs the WPF
    /// application with PageControl as its window and ends the WinForms loop once that
    /// application has shut down.
    /// </summary>
    public class frmMain : Form
    {
        public frmMain()
        {
            ShowInTaskbar = false;
            Opacity = 0;
            FormBorderStyle = FormBorderStyle.None;
            Shown += doStartProgram;
        }

        public frmMain(string[] args) : this()
        {
        }

        private void doStartProgram(object sender, EventArgs e)
        {
            Hide();
            // Run returns when a page or window calls Application.Current.Shutdown().
            new System.Windows.Application().Run(new PageControl());
            Close();
        }
    }
}
