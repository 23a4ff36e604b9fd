using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BatteryCharger
{
    /// <summary>
    /// The first page: download the tester's results, upload a battery database, view the reports
    /// and update the tester's firmware. PageControl refreshes it on every detection poll, and every
    /// page's back button returns to it.
    /// </summary>
    public partial class MainWindow : UserControl
    {
        /// <summary>
        /// Set while a firmware update runs; BootloaderProgressBarWindow clears it when the update
        /// ends or fails.
        /// </summary>
        public Boolean bDoingBootloader = false;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The firmware update is offered only while a tester is detected. Nothing changes while an
        /// update runs, because the tester drops off and comes back during it.
        /// </summary>
        public void doHandleUI()
        {
            if (bDoingBootloader)
            {
                return;
            }
            Boolean bDetected = DeviceCommand.Command.emDeviceType != DeviceCommand.DEVICE_TYPE.NONE;
            btnUpdatePage.IsEnabled = bDetected;
            btnUpdatePage.Opacity = bDetected ? 1.0 : 0.3;
        }

        /// <summary>
        /// While an update runs, detection pauses and the upload and report pages are dimmed.
        /// </summary>
        private void doSetUpdating(Boolean bUpdating)
        {
            bDoingBootloader = bUpdating;
            DeviceCommand.Command.isUpdating = bUpdating;
            btnRenewPage.IsEnabled = !bUpdating;
            btnRenewPage.Opacity = bUpdating ? 0.3 : 1.0;
            btnViewPage.IsEnabled = !bUpdating;
            btnViewPage.Opacity = bUpdating ? 0.3 : 1.0;
        }

        private void gotoRecievePage(object sender, MouseButtonEventArgs e)
        {
            Switcher.Switch(new RecieveBatteryDataWindow(RecieveBatteryDataWindow.CONTROL_TYPE.RECIEVE));
        }

        private void gotoRenewPage(object sender, MouseButtonEventArgs e)
        {
            Switcher.Switch(new RecieveBatteryDataWindow(RecieveBatteryDataWindow.CONTROL_TYPE.RENEW));
        }

        private void gotoViewPage(object sender, MouseButtonEventArgs e)
        {
            Switcher.Switch(new ViewBatteryDataWindow());
        }

        /// <summary>
        /// Lets the user choose the firmware file and hands it to the progress window, which
        /// unpacks it and runs the update. Upload and report pages stay dimmed until the window's
        /// end or error handler enables them again.
        /// </summary>
        private void doUpdateFirmware(object sender, MouseButtonEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = Translator.getCurrentValue("resChooeseTitle");
                ofd.Filter = Constance.IMPORT_BIN_FILE_EXT;
                ofd.FilterIndex = 1;
                if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                doSetUpdating(true);
                BootloaderProgressBarWindow objProgressBarWindow = new BootloaderProgressBarWindow(this);
                objProgressBarWindow.Show();
                try
                {
                    objProgressBarWindow.ExtractZipFile(ofd.FileName);
                }
                catch (Exception ex)
                {
                    // A file that is no firmware archive fails before the update starts, so the
                    // window is put away and the program can be used and closed again.
                    Logger.e(ex.Message);
                    objProgressBarWindow.Hide();
                    PageControl.pageControlCloseDisable = false;
                    doSetUpdating(false);
                    MessageBox.Show(ex.Message, Translator.getCurrentValue("resBootloaderFailTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
