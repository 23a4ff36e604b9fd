/*
 * Shows a progress bar while ExportToExcelCommand writes a report to an Excel file. exportToExcel
 * attaches this window's three handlers to the command and starts it. The progress handler moves
 * the bar. The end or error handler detaches all three, closes the window and shows a message.
 * Every UI change goes through Dispatcher.Invoke, so the handlers work whichever thread raises
 * them.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using BatteryCharger;

namespace BatteryTester
{
    /// <summary>
    /// ExportToExcelProgressBarWindow.xaml 的互動邏輯
    /// </summary>
    public partial class ExportToExcelProgressBarWindow : Window
    {
        ExportToExcelCommand objExportToExcelCommand = new ExportToExcelCommand();
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x00080000;

        private void onLoadWindow(Object sender, RoutedEventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Removes the WS_SYSMENU bit, so the title bar has no system menu or close button.
            // Unlike the bootloader window, closing is not otherwise blocked.
            SetWindowLong(hwnd, GWL_STYLE, (GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU));
        }


        public ExportToExcelProgressBarWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The handlers are attached before the command starts, and sTmpHtml is passed through
        /// unchanged with the target path.
        /// </summary>
        public void exportToExcel(String sFilePath,String sTmpHtml)
        {
            objExportToExcelCommand.didExportProgressDate += new ExportToExcelCommand.didExportReportToExcelProgress(doExportData);
            objExportToExcelCommand.didEndExportDate += new ExportToExcelCommand.didEndExportReportToExcel(didEndExport);
            objExportToExcelCommand.didErrorExportDate += new ExportToExcelCommand.didErrorExportReportToExcel(didErrorExport);
            objExportToExcelCommand.exportToExcel(sFilePath, sTmpHtml);
        }
        private  void doExportData(int iPercent)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                exportBar.Value = iPercent;
            }));
        }
        private  void didEndExport(Boolean bReceiveStatus)
        {
            // Detaching with new delegate instances works because delegates compare equal by
            // target and method, so no handler stays on the command after the window closes.
            objExportToExcelCommand.didExportProgressDate -= new ExportToExcelCommand.didExportReportToExcelProgress(doExportData);
            objExportToExcelCommand.didEndExportDate -= new ExportToExcelCommand.didEndExportReportToExcel(didEndExport);
            objExportToExcelCommand.didErrorExportDate -= new ExportToExcelCommand.didErrorExportReportToExcel(didErrorExport);
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                Close();
                string messageBoxText;
                string caption;
                //成功提示
                messageBoxText = Translator.getCurrentValue("resExportSucceed");
                caption = Translator.getCurrentValue("resExportSucceedTitle");

                MessageBox.Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }));
        }
        private void didErrorExport(String sMessage)
        {
            objExportToExcelCommand.didExportProgressDate -= new ExportToExcelCommand.didExportReportToExcelProgress(doExportData);
            objExportToExcelCommand.didEndExportDate -= new ExportToExcelCommand.didEndExportReportToExcel(didEndExport);
            objExportToExcelCommand.didErrorExportDate -= new ExportToExcelCommand.didErrorExportReportToExcel(didErrorExport);
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                Close();
                string messageBoxText;
                string caption;
                // The error path uses the no-data caption and the same information icon as
                // success, with the command's message as the text.
                caption = Translator.getCurrentValue("resDeviceNoDataTitle");
                messageBoxText = sMessage;

                MessageBox.Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }));
        }
    }

}
