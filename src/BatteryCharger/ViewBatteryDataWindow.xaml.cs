/*
 * Shows which battery tester reports are stored on disk and lets the user open, import or browse
 * them. A report button is enabled at full opacity when its file exists under
 * Constance.BATTERYTESTER_SAVE_FOLDER. Three shared mouse handlers swap each button's localized
 * image between its normal, hover and pressed states. Clicking a report button opens a
 * ViewBatteryDataDetailWindow with a TestType value and a reference to this control. Importing
 * runs on a worker thread that reports progress through a static event on
 * DeviceDataConverter.TestType and sends every UI change back through the Dispatcher; teardown
 * aborts that thread and removes the progress handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Forms;
using System.IO;
using HtmlAgilityPack;
using System.Security.Cryptography;
using WPFLocalizeExtension.Extensions;

namespace BatteryCharger
{
    public partial class ViewBatteryDataWindow : System.Windows.Controls.UserControl, ISwitchable
    {
        /// <summary>
        /// Worker thread of the most recent import started by doImportList. It is null before the
        /// first import and after each teardown; a finished import leaves its reference set until
        /// then.
        /// </summary>
        Thread mImportThread = null;

        /// <summary>
        /// Wires the same three handlers to all nine image buttons. The handlers tell the buttons
        /// apart by comparing sender by reference, so a new button must be wired here and also
        /// given a branch in each handler.
        /// </summary>
        public ViewBatteryDataWindow()
        {
            // InitializeComponent must run first, because the button fields used below are
            // assigned from the XAML it loads.
            InitializeComponent();
            // Subscribing to ShutdownStarted lets an import thread that is still running be
            // aborted when the application's dispatcher shuts down.
            this.Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;

            btnImport.MouseEnter += new System.Windows.Input.MouseEventHandler(btnMouseEnter);
            btnImport.MouseLeave += new System.Windows.Input.MouseEventHandler(btnMouseLeave);
            btnImport.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            btnGoBack.MouseEnter += new System.Windows.Input.MouseEventHandler(btnMouseEnter);
            btnGoBack.MouseLeave += new System.Windows.Input.MouseEventHandler(btnMouseLeave);
            btnGoBack.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            btnBTReport.MouseEnter += new System.Windows.Input.MouseEventHandler(btnMouseEnter);
            btnBTReport.MouseLeave += new System.Windows.Input.MouseEventHandler(btnMouseLeave);
            btnBTReport.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            btnEVReport.MouseEnter += new System.Windows.Input.MouseEventHandler(btnMouseEnter);
            btnEVReport.MouseLeave += new System.Windows.Input.MouseEventHandler(btnMouseLeave);
            btnEVReport.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            btnHDReport.MouseEnter += new System.Windows.Input.MouseEventHandler(btnMouseEnter);
            btnHDReport.MouseLeave += new System.Windows.Input.MouseEventHandler(btnMouseLeave);
            btnHDReport.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            btnSYSReport.MouseEnter += new System.Windows.Input.MouseEventHandler(btnMouseEnter);
            btnSYSReport.MouseLeave += new System.Windows.Input.MouseEventHandler(btnMouseLeave);
            btnSYSReport.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            btnSSReport.MouseEnter += new System.Windows.Input.MouseEventHandler(btnMouseEnter);
            btnSSReport.MouseLeave += new System.Windows.Input.MouseEventHandler(btnMouseLeave);
            btnSSReport.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            btnIRReport.MouseEnter += new System.Windows.Input.MouseEventHandler(btnMouseEnter);
            btnIRReport.MouseLeave += new System.Windows.Input.MouseEventHandler(btnMouseLeave);
            btnIRReport.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            btnIN_VEHICLE_TESTReport.MouseEnter += new System.Windows.Input.MouseEventHandler(btnMouseEnter);
            btnIN_VEHICLE_TESTReport.MouseLeave += new System.Windows.Input.MouseEventHandler(btnMouseLeave);
            btnIN_VEHICLE_TESTReport.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);
        }

        #region ButtonEvent
        /// <summary>
        /// Swaps the hovered button's image to its _hover resource. Each branch compares sender by
        /// reference against one button field; the ifs are independent, but a sender can match at
        /// most one of them. SetBinding ties Image.SourceProperty to a localized resource key
        /// instead of assigning a fixed image, so the picture follows the active culture. Any
        /// exception raised while building the binding is logged with Logger.e, and the image stays
        /// as it was.
        /// </summary>
        private void btnMouseEnter(object sender, EventArgs e)
        {
            try
            {
                if (sender == btnGoBack)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:btn_back_hover")).SetBinding(btnGoBack, Image.SourceProperty);
                }
                if (sender == btnImport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:btn_importList_hover")).SetBinding(btnImport, Image.SourceProperty);
                }
                if (sender == btnBTReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_battery1_hover")).SetBinding(btnBTReport, Image.SourceProperty);
                }
                if (sender == btnEVReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_battery02_hover")).SetBinding(btnEVReport, Image.SourceProperty);
                }
                if (sender == btnHDReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_battery03_hover")).SetBinding(btnHDReport, Image.SourceProperty);
                }
                if (sender == btnSYSReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:System_Test_hover")).SetBinding(btnSYSReport, Image.SourceProperty);
                }
                if (sender == btnSSReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_battery_tmp_hover")).SetBinding(btnSSReport, Image.SourceProperty);
                }
                if (sender == btnIRReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_ir_test_hover")).SetBinding(btnIRReport, Image.SourceProperty);
                }
                if (sender == btnIN_VEHICLE_TESTReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:In_Vehicle_Test_hover")).SetBinding(btnIN_VEHICLE_TESTReport, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }
        }

        /// <summary>
        /// Restores the resource key that has no suffix, which undoes both the _hover image from
        /// btnMouseEnter and the _msover image from btnMouseDown. For example, pressing btnImport
        /// and dragging off it goes from btn_importList_msover to btn_importList.
        /// </summary>
        private void btnMouseLeave(object sender, EventArgs e)
        {
            try
            {
                if (sender == btnGoBack)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:btn_back")).SetBinding(btnGoBack, Image.SourceProperty);
                }
                if (sender == btnImport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:btn_importList")).SetBinding(btnImport, Image.SourceProperty);
                }
                if (sender == btnBTReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_battery1")).SetBinding(btnBTReport, Image.SourceProperty);
                }
                if (sender == btnEVReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_battery02")).SetBinding(btnEVReport, Image.SourceProperty);
                }
                if (sender == btnHDReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_battery03")).SetBinding(btnHDReport, Image.SourceProperty);
                }
                if (sender == btnSYSReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:System_Test")).SetBinding(btnSYSReport, Image.SourceProperty);
                }
                if (sender == btnSSReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_battery_tmp")).SetBinding(btnSSReport, Image.SourceProperty);
                }
                if (sender == btnIRReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_ir_test")).SetBinding(btnIRReport, Image.SourceProperty);
                }
                if (sender == btnIN_VEHICLE_TESTReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:In_Vehicle_Test")).SetBinding(btnIN_VEHICLE_TESTReport, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }
        }

        /// <summary>
        /// Shows the _msover variant of the pressed button. The parameter is typed MouseEventArgs,
        /// and the MouseButtonEventHandler in the constructor can still bind to it because
        /// MouseButtonEventArgs derives from that type.
        /// </summary>
        private void btnMouseDown(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                if (sender == btnGoBack)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:btn_back_msover")).SetBinding(btnGoBack, Image.SourceProperty);
                }
                if (sender == btnImport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:btn_importList_msover")).SetBinding(btnImport, Image.SourceProperty);
                }
                if (sender == btnBTReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_battery1_msover")).SetBinding(btnBTReport, Image.SourceProperty);
                }
                if (sender == btnEVReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_battery02_msover")).SetBinding(btnEVReport, Image.SourceProperty);
                }
                if (sender == btnHDReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_battery03_msover")).SetBinding(btnHDReport, Image.SourceProperty);
                }
                if (sender == btnSYSReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:System_Test_msover")).SetBinding(btnSYSReport, Image.SourceProperty);
                }
                if (sender == btnSSReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_battery_tmp_msover")).SetBinding(btnSSReport, Image.SourceProperty);
                }
                if (sender == btnIRReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:icon_list_ir_test_msover")).SetBinding(btnIRReport, Image.SourceProperty);
                }
                if (sender == btnIN_VEHICLE_TESTReport)
                {
                    (new LocImageExtension("ResourceAssembly:ResTexts:In_Vehicle_Test_msover")).SetBinding(btnIN_VEHICLE_TESTReport, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }
        }

        /// <summary>
        /// Navigates back by passing the main window page held in Switcher.pageSwitcher to
        /// Switcher.Switch.
        /// </summary>
        private void goBackMainWidnow(object sender, RoutedEventArgs e)
        {
            Switcher.Switch(Switcher.pageSwitcher.uiMainWindow);
        }
        #endregion


        #region Initial or Switch Window
        /// <summary>
        /// Enables each report button whose file is present, checking six files. Each path is built
        /// by plain concatenation of BATTERYTESTER_SAVE_FOLDER and a file name, so the folder
        /// constant must end with a path separator. This method only ever enables: a button whose
        /// file is missing keeps whatever IsEnabled and Opacity it already had.
        /// </summary>
        private void onLoadWindow(object sender, RoutedEventArgs e)
        {
            // Opacity 1 goes with IsEnabled true as the active look; doCheckFileExists uses 0.3
            // for the disabled look.
            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_BT_REPORT_FILE_NAME))
            {
                this.btnBTReport.IsEnabled = true;
                this.btnBTReport.Opacity = 1;
            }

            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_SYSTEM_REPORT_FILE_NAME))
            {
                this.btnSYSReport.IsEnabled = true;
                this.btnSYSReport.Opacity = 1;
            }

            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_EV_REPORT_FILE_NAME))
            {
                this.btnEVReport.IsEnabled = true;
                this.btnEVReport.Opacity = 1;
            }

            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_SS_REPORT_FILE_NAME))
            {
                this.btnSSReport.IsEnabled = true;
                this.btnSSReport.Opacity = 1;
            }

            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_IR_REPORT_FILE_NAME))
            {
                this.btnIRReport.IsEnabled = true;
                this.btnIRReport.Opacity = 1;
            }

            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_IN_VEHICLE_TEST_REPORT_FILE_NAME))
            {
                this.btnIN_VEHICLE_TESTReport.IsEnabled = true;
                this.btnIN_VEHICLE_TESTReport.Opacity = 1;
            }  
        }

        /// <summary>
        /// Resets the same six buttons in both directions. A present file gives IsEnabled true and
        /// Opacity 1, and a missing one gives IsEnabled false and Opacity 0.3. Because it can also
        /// disable, calling it after report files are deleted dims the matching buttons, which
        /// onLoadWindow and the import callback never do.
        /// </summary>
        public void doCheckFileExists()
        {
            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_BT_REPORT_FILE_NAME))
            {
                this.btnBTReport.IsEnabled = true;
                this.btnBTReport.Opacity = 1;
            }
            else
            {
                this.btnBTReport.IsEnabled = false;
                this.btnBTReport.Opacity = 0.3;
            }

            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_SYSTEM_REPORT_FILE_NAME))
            {
                this.btnSYSReport.IsEnabled = true;
                this.btnSYSReport.Opacity = 1;
            }
            else
            {
                this.btnSYSReport.IsEnabled = false;
                this.btnSYSReport.Opacity = 0.3;
            }

            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_EV_REPORT_FILE_NAME))
            {
                this.btnEVReport.IsEnabled = true;
                this.btnEVReport.Opacity = 1;
            }
            else
            {
                this.btnEVReport.IsEnabled = false;
                this.btnEVReport.Opacity = 0.3;
            }

            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_SS_REPORT_FILE_NAME))
            {
                this.btnSSReport.IsEnabled = true;
                this.btnSSReport.Opacity = 1;
            }
            else
            {
                this.btnSSReport.IsEnabled = false;
                this.btnSSReport.Opacity = 0.3;
            }

            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_IR_REPORT_FILE_NAME))
            {
                this.btnIRReport.IsEnabled = true;
                this.btnIRReport.Opacity = 1;
            }
            else
            {
                this.btnIRReport.IsEnabled = false;
                this.btnIRReport.Opacity = 0.3;
            }

            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_IN_VEHICLE_TEST_REPORT_FILE_NAME))
            {
                this.btnIN_VEHICLE_TESTReport.IsEnabled = true;
                this.btnIN_VEHICLE_TESTReport.Opacity = 1;
            }
            else
            {
                this.btnIN_VEHICLE_TESTReport.IsEnabled = false;
                this.btnIN_VEHICLE_TESTReport.Opacity = 0.3;
            }
        }
        #endregion


        #region View Result Window
        /// <summary>
        /// Opens a detail window for the battery test report and hands this control to it through
        /// uiControl. Show opens the window modeless, so several detail windows can be open at
        /// once. Failures in the constructor or in Show are written to the console, not to Logger.
        /// </summary>
        private void gotoViewBTReportWindow(object sender, RoutedEventArgs e)
        {
            try
            {
                ViewBatteryDataDetailWindow formview = new ViewBatteryDataDetailWindow(BatteryCharger.DeviceDataConverter.TestType.batteryTest);
                formview.Title = "Battery Tester-Battery Test";
                formview.uiControl = this;
                formview.Show();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the battery test viewer, but with TestType.systemTest and its own title.
        /// </summary>
        private void gotoViewSYSReportWindow(object sender, RoutedEventArgs e)
        {
            try
            { 
                ViewBatteryDataDetailWindow formview = new ViewBatteryDataDetailWindow(BatteryCharger.DeviceDataConverter.TestType.systemTest);
                formview.Title = "Battery Tester-System Test";
                formview.uiControl = this;
                formview.Show();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Uses TestType.batteryTest with the start stop title. Unlike the viewers above it has no
        /// try block, so an exception from the constructor or from Show propagates out of the click
        /// handler.
        /// </summary>
        private void gotoViewSSReportWindow(object sender, RoutedEventArgs e)
        {
            ViewBatteryDataDetailWindow formview = new ViewBatteryDataDetailWindow(BatteryCharger.DeviceDataConverter.TestType.batteryTest);
            formview.uiControl = this;
            formview.Title = "Battery Tester-Start Stop Test";
            formview.Show();
        }

        /// <summary>
        /// Same unguarded flow as the start stop viewer, with TestType.batteryTest and the IR
        /// title.
        /// </summary>
        private void gotoViewIRReportWindow(object sender, RoutedEventArgs e)
        {
            ViewBatteryDataDetailWindow formview = new ViewBatteryDataDetailWindow(BatteryCharger.DeviceDataConverter.TestType.batteryTest);
            formview.uiControl = this;
            formview.Title = "Battery Tester-IR Test";
            formview.Show();
        }

        /// <summary>
        /// Shows the window only when formview.canUse() returns true, with this control as
        /// uiControl. Otherwise clearMutex is called on the window and the reference is dropped, so
        /// nothing is displayed. No Title is set in this handler.
        /// </summary>
        private void gotoViewEVReportWindow(object sender, RoutedEventArgs e)
        {
            try
            {
                ViewBatteryDataDetailWindow formview = new ViewBatteryDataDetailWindow(BatteryCharger.DeviceDataConverter.TestType.batteryTest);
                if (formview.canUse())
                {
                    formview.uiControl = this;
                    formview.Show();
                }
                else
                {
                    formview.clearMutex();
                    formview = null;
                }
            }
            catch (Exception exc)
            {
                System.Console.WriteLine(exc.Message);
            }
        }

        /// <summary>
        /// Opens the detail window for TestType.inVehicleTest. Together with the system test
        /// viewer, it is one of only two handlers that pass a TestType other than batteryTest.
        /// </summary>
        private void gotoViewIN_VEHICLE_TESTReportWindow(object sender, RoutedEventArgs e)
        {
            try
            {
                ViewBatteryDataDetailWindow formview = new ViewBatteryDataDetailWindow(BatteryCharger.DeviceDataConverter.TestType.inVehicleTest);
                formview.Title = "Battery Tester-In Vehicle Test";
                formview.uiControl = this;
                formview.Show();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        #endregion


        #region Import and Export from File
        /// <summary>
        /// Progress callback that is subscribed to the static didProcessImportData event while an
        /// import runs. Invoke runs the update on the UI thread whatever thread raises the event,
        /// which WPF requires because a control can only be changed by the thread that owns it.
        /// Invoke is synchronous, so the caller waits until the bar has been updated.
        /// </summary>
        private void didProcessData(int iPercent)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(() =>
                    {
                        ImageTransmissionBar.Value = iPercent;
                    }));
        }

        /// <summary>
        /// Lets the user pick an import file in a Windows Forms OpenFileDialog filtered by
        /// Constance.IMPORT_EXPORT_FILE_EXT, then runs the import on a new thread so the UI keeps
        /// responding. Cancelling the dialog leaves everything as it was. The using block disposes
        /// the dialog when the handler returns.
        /// </summary>
        private void doImportList(object sender, RoutedEventArgs e)
        {
            using (OpenFileDialog objOpenDialog = new OpenFileDialog())
            {
                objOpenDialog.Title = Translator.getCurrentValue("resChooeseTitle");        //Choose file to import data.
                objOpenDialog.Filter = Constance.IMPORT_EXPORT_FILE_EXT;
                objOpenDialog.FilterIndex = 1;

                if (objOpenDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The mask is shown on the UI thread before the worker starts, and only the
                    // worker hides it again.
                    ImportMask.Visibility = Visibility.Visible;
                    // These catch clauses cover only the creation and start of the thread. The
                    // lambda body runs later on the worker and is not inside them.
                    try
                    {
                        mImportThread = new Thread(() =>
                        {
                            // Subscribes before the import starts, so progress reaches the bar
                            // from its first report. The removal at the end uses a new delegate
                            // instance, which still matches because delegates with the same target
                            // and method compare equal.
                            DeviceDataConverter.TestType.didProcessImportData += new DeviceDataConverter.TestType.didProcessImport(didProcessData);
                            // The result is compared as a string: SUCCEED means success,
                            // FORMAT_NO_SUPPORT means an unsupported format, and any other value
                            // is treated as a general failure.
                            string strError = DeviceDataConverter.TestType.importReportByString(objOpenDialog.FileName);
                            if (strError == "SUCCEED")
                            {
                                // On success the buttons are only enabled, never disabled, in the
                                // same way as onLoadWindow, so reports that existed before the
                                // import stay available. The message box is modal and Invoke is
                                // synchronous, so the worker waits here until the user closes the
                                // box.
                                this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(() =>
                                {
                                    if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_BT_REPORT_FILE_NAME))
                                    {
                                        this.btnBTReport.IsEnabled = true;
                                        this.btnBTReport.Opacity = 1;
                                    }

                                    if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_SYSTEM_REPORT_FILE_NAME))
                                    {
                                        this.btnSYSReport.IsEnabled = true;
                                        this.btnSYSReport.Opacity = 1;
                                    }

                                    if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_EV_REPORT_FILE_NAME))
                                    {
                                        this.btnEVReport.IsEnabled = true;
                                        this.btnEVReport.Opacity = 1;
                                    }

                                    if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_SS_REPORT_FILE_NAME))
                                    {
                                        this.btnSSReport.IsEnabled = true;
                                        this.btnSSReport.Opacity = 1;
                                    }

                                    if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_IR_REPORT_FILE_NAME))
                                    {
                                        this.btnIRReport.IsEnabled = true;
                                        this.btnIRReport.Opacity = 1;
                                    }

                                    if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_IN_VEHICLE_TEST_REPORT_FILE_NAME))
                                    {
                                        this.btnIN_VEHICLE_TESTReport.IsEnabled = true;
                                        this.btnIN_VEHICLE_TESTReport.Opacity = 1;
                                    }
                                    System.Windows.MessageBox.Show(Translator.getCurrentValue("resImportSucceed"), Translator.getCurrentValue("resImportNotice"), MessageBoxButton.OK, MessageBoxImage.Information);      //Import Succeed!
                                }));
                            }
                            else if (strError == "FORMAT_NO_SUPPORT")
                            {
                                this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(() =>
                                {
                                    System.Windows.MessageBox.Show(Translator.getCurrentValue("resImportFormatError"), Translator.getCurrentValue("resImportError"), MessageBoxButton.OK, MessageBoxImage.Error);      //Unsupport file format.
                                }));
                            }
                            else
                            {
                                this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(() =>
                                {
                                    System.Windows.MessageBox.Show(Translator.getCurrentValue("resImportFailed"), Translator.getCurrentValue("resImportError"), MessageBoxButton.OK, MessageBoxImage.Error);     //Import Failed!
                                }));
                            }
                            // Runs only after the result message box has been closed, so the mask
                            // stays up until the user dismisses the result.
                            this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(() =>
                            {
                                ImportMask.Visibility = Visibility.Hidden;
                            }));
                            // Removes the progress handler when the import ends normally. If the
                            // thread is aborted before this line, the teardown handlers remove the
                            // handler instead.
                            DeviceDataConverter.TestType.didProcessImportData -= new DeviceDataConverter.TestType.didProcessImport(didProcessData);
                        });
                        mImportThread.Start();
                    }
                    catch (ThreadAbortException ex)
                    {
                        Logger.e(ex.Message);
                    }

                    catch (Exception ex)
                    {
                        Logger.e(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Passes the path returned by Functions.createAppCopyFolder to Process.Start, which opens
        /// a folder path in the shell's file browser.
        /// </summary>
        private void doOpenFileFolder(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Functions.createAppCopyFolder());
        }
        #endregion


        /// <summary>
        /// Member of ISwitchable; this page takes no state, so the argument is ignored.
        /// </summary>
        public void UtilizeState(object state)
        {
        }


        #region Destroy Window
        /// <summary>
        /// Runs when the dispatcher that owns this control starts shutting down. Abort raises
        /// ThreadAbortException inside the worker, which ends the import at whatever step it has
        /// reached.
        /// </summary>
        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            try
            {
                // The null check makes this do nothing when no import has been started. Clearing
                // the field afterwards keeps a second teardown call from aborting the same thread
                // again.
                if (mImportThread != null)
                {
                    mImportThread.Abort();
                    mImportThread = null;
                }
                // An aborted import never reaches its own removal of the progress handler.
                DeviceDataConverter.TestType.didProcessImportData -= new DeviceDataConverter.TestType.didProcessImport(didProcessData);
            }
            catch (ThreadAbortException ex)
            {
                Logger.e(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
            }
        }

        /// <summary>
        /// Repeats the teardown done by Dispatcher_ShutdownStarted. Removing a handler that is not
        /// subscribed has no effect, so running both handlers, in either order, leaves the event
        /// without this control's handler.
        /// </summary>
        private void doWindowUnload(object sender, RoutedEventArgs e)
        {
            try
            {
                if (mImportThread != null)
                {
                    mImportThread.Abort();
                    mImportThread = null;
                }
                // An aborted import never reaches its own removal of the progress handler.
                DeviceDataConverter.TestType.didProcessImportData -= new DeviceDataConverter.TestType.didProcessImport(didProcessData);
            }
            catch (ThreadAbortException ex)
            {
                Logger.e(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
            }
        }
        #endregion
    }
}
