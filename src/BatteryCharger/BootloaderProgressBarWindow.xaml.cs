/*
 * Drives a firmware update from a password-protected zip. ExtractZipFile unpacks the .bin entries
 * and picks the main program and an optional flash-data file. DoChangeToBootloadMode then wires
 * this window's handlers to a BootloaderCommand and starts it. The command runs on its own thread,
 * so every handler reaches the UI through Dispatcher.Invoke. The user cannot close the window
 * meanwhile: the system menu is removed on load, and Window_Closing cancels any close until the
 * end or error handler clears CloseDisable. Those handlers restore the device type, the update
 * flags and the main window's buttons.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;

namespace BatteryCharger
{
    /// <summary>
    /// BootloaderProgressBarWindow.xaml 的互動邏輯
    /// </summary>
    public partial class BootloaderProgressBarWindow : Window
    {
        /// <summary>
        /// Win32 calls used only in onLoadWindow to edit the window style bits.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x00080000;
        /// <summary>
        /// While this is true, Window_Closing cancels every close. Only the end and error handlers
        /// clear it, just before they call Close.
        /// </summary>
        private Boolean CloseDisable = true;     // 避免win7 系統每次關閉時一定會出錯

        /// <summary>
        /// The main window whose bDoingBootloader flag and page buttons are restored at the end.
        /// The constructor replaces this instance with the caller's window.
        /// </summary>
        private MainWindow mMainWindow = new MainWindow();

        private void onLoadWindow(Object sender, RoutedEventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Clears only the WS_SYSMENU bit of the current style, which removes the title bar's
            // system menu and close button.
            SetWindowLong(hwnd, GWL_STYLE, (GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU));
            titleName.Content = Translator.getCurrentValue("resBootloaderWindowTitle");
        }

        BootloaderCommand objBootloaderCommand = new BootloaderCommand();


        public BootloaderProgressBarWindow(MainWindow mw)
        {
            PageControl.pageControlCloseDisable = true;      //進入韌體升級後，關閉整個程式關閉的功能
            InitializeComponent();
            mMainWindow = mw;
        }

        public void ExtractZipFile(string objOpenFilePath)
        {
            string unpackDirectory = Constance.BATTERYTESTER_SAVE_FOLDER;
            unpackDirectory = Path.GetFullPath(unpackDirectory);
            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(objOpenFilePath))
            {
                zip.Password = Constance.ZIP_Password;
                int extractCount = 0;
                String mainfilepath = "";
                String flashfilepath = "";
                // Only entries ending in .bin, in any case, are considered. The key-name and "FLS"
                // tests below are case-sensitive.
                foreach (Ionic.Zip.ZipEntry e in zip)
                {
                    if (e.FileName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                    {
                        string realFullPath = Path.GetFullPath(Path.Combine(unpackDirectory, e.FileName));
                        // An entry whose combined full path does not start with the unpack folder
                        // is skipped, for example a name beginning with "..\".
                        if (realFullPath.StartsWith(unpackDirectory, StringComparison.Ordinal))
                        {
                            try
                            {
                                // Entries containing the key name and "FLS" are flash data, and
                                // other key-name entries are the main program. If several match,
                                // the last one extracted wins, and extractCount counts them all.
                                if (e.FileName.Contains(Constance.ZIP_KEY_NAME) && e.FileName.Contains("FLS"))
                                {
                                    e.Extract(unpackDirectory, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                                    flashfilepath = realFullPath;
                                    extractCount++;
                                }
                                else if (e.FileName.Contains(Constance.ZIP_KEY_NAME) && !e.FileName.Contains("FLS"))
                                {
                                    e.Extract(unpackDirectory, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                                    mainfilepath = realFullPath;
                                    extractCount++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // An entry that fails to extract is shown in a message box and
                                // skipped, and the loop moves on to the next entry.
                                MessageBox.Show(ex.Message);
                            }
                        }
                    }
                }
                // A main program is required. Without one, the error handler closes the window and
                // reports that no file was found, even if a flash-data file was extracted.
                if (extractCount == 0 || mainfilepath == "")
                {
                    didErrorExport(Translator.getCurrentValue("resCannotFindAnyFile"));
                }
                else
                {
                    DoChangeToBootloadMode(mainfilepath, flashfilepath);
                }
            }

        }

        /// <summary>
        /// All four handlers are attached before the start, because the command reads the bar
        /// through didGetProgressEvent without a null check. The call returns at once.
        /// </summary>
        public void DoChangeToBootloadMode(string mainProgramFilePath, string flashFilePath)
        {
            objBootloaderCommand.didGetProgressEvent += new BootloaderCommand.didGetProgress(doGetBarPercentValue);
            objBootloaderCommand.didBootloaderModeProgress += new BootloaderCommand.didChangeToBootloaderModeProgress(doExportData);
            objBootloaderCommand.didEndBootloaderMode += new BootloaderCommand.didEndChangeToBootloaderMode(didEndExport);
            objBootloaderCommand.didErrorBootloaderMode += new BootloaderCommand.didErrorChangeToBootloaderMode(didErrorExport);
            objBootloaderCommand.ChangeToBootloadMode(mainProgramFilePath, flashFilePath);
        }
        /// <summary>
        /// 取得bar上的值
        /// </summary>
        private int doGetBarPercentValue()
        {
            // Dispatcher.Invoke runs synchronously, so percent already holds the bar's value when
            // it is returned to the worker thread.
            int percent = 0;
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                percent = (int)exportBar.Value;
            }));
            return percent;
        }

        /// <summary>
        /// 更新bar的值
        /// </summary>
        /// <param name="iPercent"></param>
        private void doExportData(int iPercent)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                exportBar.Value = iPercent;
            }));
        }
        /// <summary>
        /// 切換bootlader成功
        /// </summary>
        /// <param name="bReceiveStatus"></param>
        private void didEndExport(Boolean bReceiveStatus)
        {
            // Removing a handler with a new delegate works because delegates compare equal by
            // target and method. didGetProgressEvent stays attached.
            DeviceCommand.Command.emDeviceType = DeviceCommand.DEVICE_TYPE.READWRITE;
            objBootloaderCommand.didBootloaderModeProgress -= new BootloaderCommand.didChangeToBootloaderModeProgress(doExportData);
            objBootloaderCommand.didEndBootloaderMode -= new BootloaderCommand.didEndChangeToBootloaderMode(didEndExport);
            objBootloaderCommand.didErrorBootloaderMode -= new BootloaderCommand.didErrorChangeToBootloaderMode(didErrorExport);
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                // CloseDisable must be cleared first, or Window_Closing would cancel this Close.
                CloseDisable = false;
                Close();
                string messageBoxText;
                string caption;
                //成功提示
                caption = Translator.getCurrentValue("resBootloaderMSGTitle");
                messageBoxText = Translator.getCurrentValue("resBootloaderReturnValue_0");

                MessageBox.Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                // Clears both update flags and re-enables the renew and view buttons at full
                // opacity, so the main window is usable again.
                DeviceCommand.Command.isUpdating = false;
                mMainWindow.bDoingBootloader = false;
                mMainWindow.btnRenewPage.IsEnabled = true;
                mMainWindow.btnRenewPage.Opacity = 1.0;
                mMainWindow.btnViewPage.IsEnabled = true;
                mMainWindow.btnViewPage.Opacity = 1.0;
            }));
        }
        /// <summary>
        /// 切換bootlader時發生錯誤
        /// </summary>
        /// <param name="sMessage"></param>
        private void didErrorExport(String sMessage)
        {
            // Same teardown as didEndExport, but with the failure caption and the given text.
            // ExtractZipFile also calls it directly, from the UI side, when no main program is
            // found.
            DeviceCommand.Command.emDeviceType = DeviceCommand.DEVICE_TYPE.READWRITE;
            objBootloaderCommand.didBootloaderModeProgress -= new BootloaderCommand.didChangeToBootloaderModeProgress(doExportData);
            objBootloaderCommand.didEndBootloaderMode -= new BootloaderCommand.didEndChangeToBootloaderMode(didEndExport);
            objBootloaderCommand.didErrorBootloaderMode -= new BootloaderCommand.didErrorChangeToBootloaderMode(didErrorExport);
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                CloseDisable = false;
                Close();
                string messageBoxText;
                string caption;
                caption = Translator.getCurrentValue("resBootloaderFailTitle");
                messageBoxText = sMessage;

                MessageBox.Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Error);
                DeviceCommand.Command.isUpdating = false;
                mMainWindow.bDoingBootloader = false;
                mMainWindow.btnRenewPage.IsEnabled = true;
                mMainWindow.btnRenewPage.Opacity = 1.0;
                mMainWindow.btnViewPage.IsEnabled = true;
                mMainWindow.btnViewPage.Opacity = 1.0;
            }));
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (CloseDisable)
            {
                e.Cancel = true;
            }
            else
            {
                // A real close re-enables the whole-program close that the constructor disabled.
                PageControl.pageControlCloseDisable = false;
            }
        }
    }

}
