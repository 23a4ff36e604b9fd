using System.Windows;

namespace BatteryCharger
{
    /// <summary>
    /// Asks before the selected records are printed. didPrint is raised only when the user
    /// confirms; closing the window any other way prints nothing.
    /// </summary>
    public partial class MaskWindow : Window
    {
        public delegate void didConfirmPrint();
        public event didConfirmPrint didPrint;

        public MaskWindow()
        {
            InitializeComponent();
            Title = Translator.getCurrentValue("resPrintTitle");
            txtMessage.Text = Translator.getCurrentValue("resPrintConfirm");
            btnPrint.Content = Translator.getCurrentValue("resPrintOK");
            btnCancel.Content = Translator.getCurrentValue("resPrintCancel");
        }

        private void doPrintClick(object sender, RoutedEventArgs e)
        {
            if (didPrint != null)
            {
                didPrint();
            }
            Close();
        }
    }
}
