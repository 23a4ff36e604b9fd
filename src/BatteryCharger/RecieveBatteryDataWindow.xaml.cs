/*
 * A WPF screen that either downloads test data from a connected battery tester or sends a
 * decrypted file back to it, depending on the mode passed to the constructor. When the screen
 * loads, a background thread polls the shared device command object. It polls every 500 ms while
 * no device is found and every 1000 ms once one answers, and it marshals each result to the UI
 * thread, which locks or unlocks the start buttons. Pressing start shows a progress bar,
 * subscribes completion, error, empty and progress handlers on the command object, and begins the
 * transfer. Each final handler removes those subscriptions, restores the buttons and reports
 * through a message box. Unloading the screen or shutting down the dispatcher disposes the command
 * object and aborts every worker thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Permissions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace BatteryCharger
{
    public partial class RecieveBatteryDataWindow : UserControl, ISwitchable
    {
        /// <summary>
        /// Selects the screen mode. It decides which start button, title image and illustration are
        /// shown, and which set of transfer handlers runs.
        /// </summary>
        public enum CONTROL_TYPE
        {
            /// <summary>
            /// Download mode: the device's test data is fetched and the user is then offered the
            /// option to erase it.
            /// </summary>
            RECIEVE = 1,
            /// <summary>
            /// Upload mode: a file chosen by the user is decrypted and sent to the device. A device
            /// whose type is READ is turned away in this mode.
            /// </summary>
            RENEW = 2,
        }

        /// <summary>
        /// Fixed at construction. It is read again when buttons are unlocked and when the start
        /// button is restored after a transfer.
        /// </summary>
        private CONTROL_TYPE emType;
        /// <summary>
        /// The polling thread. It is started in onLoadWindow, runs doDetection until it is aborted,
        /// and is cleared on unload or shutdown.
        /// </summary>
        private Thread objDetectionDeviceThread = null;
        /// <summary>
        /// The progress animation thread. It is non-null only between doStartTrasmissionImageShow
        /// and doEndTrasmissionImageShow.
        /// </summary>
        private Thread objTransmissionDataThread = null;
        /// <summary>
        /// The connecting-animation thread. doWillConnectedImageShow starts it, and the next
        /// detection result aborts it in didFinishedDetection.
        /// </summary>
        private Thread objConnectedDeviceThread = null;
        /// <summary>
        /// The one device command object used by the polling thread, both transfer paths and the
        /// erase step. Event subscriptions on it are added for each transfer and removed by
        /// whichever final handler runs. It is disposed and set to null on unload or shutdown.
        /// </summary>
        private DeviceCommand.Command objDeviceCommand = new DeviceCommand.Command();


        /// <summary>
        /// The constructor configures the screen for the given mode. The back button always gets
        /// the hover and press handlers. Only the start button of the active mode gets them; the
        /// other start button is hidden and never rebinds its image.
        /// </summary>
        public RecieveBatteryDataWindow(CONTROL_TYPE emType)
        {
            InitializeComponent();
            // Subscribing to the dispatcher's shutdown releases the command object and threads
            // even if the screen is never unloaded. unLoadWindow removes this subscription.
            this.Dispatcher.ShutdownStarted += new System.EventHandler(Dispatcher_ShutdownStarted);
            btnGoBack.MouseEnter += new MouseEventHandler(btnMouseEnter);
            btnGoBack.MouseLeave += new MouseEventHandler(btnMouseLeave);
            btnGoBack.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            this.emType = emType;
            // Download mode hides the renew button and the notice bar, and shows the get-data
            // title and connection illustration. Upload mode does the reverse with its own images.
            if (emType == CONTROL_TYPE.RECIEVE)
            {
                startRenewButton.Visibility = Visibility.Hidden;
                ImageNoticeBar.Visibility = Visibility.Hidden;
                startReceiveButton.MouseEnter += new MouseEventHandler(btnMouseEnter);
                startReceiveButton.MouseLeave += new MouseEventHandler(btnMouseLeave);
                startReceiveButton.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);
                new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:title_getBatterData").SetBinding(headImage, Image.SourceProperty);
                new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:ill_connect").SetBinding(canReceiveDataImage, Image.SourceProperty);
            }
            else
            {
                startReceiveButton.Visibility = Visibility.Hidden;
                ImageNoticeBar.Visibility = Visibility.Visible;
                startRenewButton.MouseEnter += new MouseEventHandler(btnMouseEnter);
                startRenewButton.MouseLeave += new MouseEventHandler(btnMouseLeave);
                startRenewButton.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);
                new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:title_renewBatteryDatabase").SetBinding(headImage, Image.SourceProperty);
                new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:ill_connect_02").SetBinding(canReceiveDataImage, Image.SourceProperty);
            }
        }

        #region Event
        /// <summary>
        /// Compares the sender by reference with each of the three image buttons and rebinds the
        /// matching one to its hover image. A sender that matches none of them changes nothing.
        /// Exceptions are logged so that a failed image lookup does not escape the mouse event.
        /// </summary>
        private void btnMouseEnter(object sender, EventArgs e)
        {
            try
            {
                if (sender == btnGoBack)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_back_hover").SetBinding(btnGoBack, Image.SourceProperty);
                }
                if (sender == startReceiveButton)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_start_hover").SetBinding(startReceiveButton, Image.SourceProperty);
                }
                if (sender == startRenewButton)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_choose_hover").SetBinding(startRenewButton, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }
        }

        /// <summary>
        /// The counterpart of btnMouseEnter. It rebinds the button that the pointer left to its
        /// normal image, which also undoes the pressed image set by btnMouseDown.
        /// </summary>
        private void btnMouseLeave(object sender, EventArgs e)
        {
            try
            {
                if (sender == btnGoBack)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_back").SetBinding(btnGoBack, Image.SourceProperty);
                }
                if (sender == startReceiveButton)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_start").SetBinding(startReceiveButton, Image.SourceProperty);
                }
                if (sender == startRenewButton)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_choose").SetBinding(startRenewButton, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }
        }

        /// <summary>
        /// Shows the pressed image for the button under the pointer. The image stays until the
        /// pointer leaves and btnMouseLeave restores the normal one.
        /// </summary>
        private void btnMouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                if (sender == btnGoBack)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_back_msover").SetBinding(btnGoBack, Image.SourceProperty);
                }
                if (sender == startReceiveButton)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_start_msover").SetBinding(startReceiveButton, Image.SourceProperty);
                }
                if (sender == startRenewButton)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_choose_msover").SetBinding(startRenewButton, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }
        }

        /// <summary>
        /// Starts in the locked state, so neither start button can be pressed before the first poll
        /// reports a device. Then it launches the polling thread. Each load creates a fresh thread,
        /// and unload aborts it.
        /// </summary>
        private void onLoadWindow(object sender, RoutedEventArgs e)
        {
            try
            {
                doLockReceiveDataButton();
                objDetectionDeviceThread = new Thread(new ThreadStart(doDetection));
                objDetectionDeviceThread.Start();
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
            }
        }

        /// <summary>
        /// Puts the screen into the no-device state. Both start buttons are disabled and dimmed to
        /// 0.3 opacity, the error illustration and border are shown, and the connecting bar is
        /// hidden. It runs on the UI thread, either directly from onLoadWindow or through
        /// didFinishedDetection.
        /// </summary>
        private void doLockReceiveDataButton()
        {
            try
            {
                ImageConnectedBar.Visibility = Visibility.Hidden;
                startReceiveButton.IsEnabled = false;
                startReceiveButton.Opacity = 0.3;
                startRenewButton.IsEnabled = false;
                startRenewButton.Opacity = 0.3;
                new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:ill_connect_error").SetBinding(canReceiveDataImage, Image.SourceProperty);
                new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:d_error").SetBinding(canReceiveDataBorderImage, Image.SourceProperty);
                #region 以下的判定只會發生在 BT2100 型號
                // If the command object reports that a transfer had already started when the
                // device was lost, the screen does not return to the locked state. Instead it
                // kills every process with the tester's process name and shuts the whole
                // application down.
                if (objDeviceCommand.isStartTransmiss)
                {
                    System.Diagnostics.Process[] processes = Process.GetProcessesByName("BatteryTester_BT2100");
                    foreach (var p in processes)
                    {
                        p.Kill();
                    }
                    Application.Current.Shutdown();
                }
                #endregion
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
            }
        }

        /// <summary>
        /// Returns to the ready state. Both start buttons are re-enabled at full opacity, the
        /// illustration for the current mode is restored, and the normal border is shown. It runs
        /// on every poll that finds a device, so reapplying the same state each second is expected.
        /// </summary>
        private void doUnlockReceiveDataButton()
        {
            try
            {
                startReceiveButton.IsEnabled = true;
                startReceiveButton.Opacity = 1;
                startRenewButton.IsEnabled = true;
                startRenewButton.Opacity = 1;

                if (emType == CONTROL_TYPE.RECIEVE)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:ill_connect").SetBinding(canReceiveDataImage, Image.SourceProperty);
                }
                else
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:ill_connect_02").SetBinding(canReceiveDataImage, Image.SourceProperty);
                }
                new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:d").SetBinding(canReceiveDataBorderImage, Image.SourceProperty);
                ImageConnectedBar.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
            }
        }

        /// <summary>
        /// Must run on the UI thread. It hides both start buttons, shows the transfer text and
        /// progress bar, and starts the animation thread that doEndTrasmissionImageShow later
        /// aborts.
        /// </summary>
        private void doStartTrasmissionImageShow()
        {
            startReceiveButton.Visibility = Visibility.Hidden;
            startRenewButton.Visibility = Visibility.Hidden;
            ImageTransmissionText.Visibility = Visibility.Visible;
            ImageTransmissionBar.Visibility = Visibility.Visible;
            objTransmissionDataThread = new Thread(new ThreadStart(doSwitchImage));
            objTransmissionDataThread.Start();
        }

        /// <summary>
        /// Shows only the active mode's start button again and hides the transfer widgets. It
        /// expects objTransmissionDataThread to hold the thread started by
        /// doStartTrasmissionImageShow, because it aborts that thread and then clears the field.
        /// </summary>
        private void doEndTrasmissionImageShow()
        {
            if (emType == CONTROL_TYPE.RECIEVE)
            {
                startReceiveButton.Visibility = Visibility.Visible;
            }
            else
            {
                startRenewButton.Visibility = Visibility.Visible;
            }
            ImageTransmissionText.Visibility = Visibility.Hidden;
            ImageTransmissionBar.Visibility = Visibility.Hidden;
            objTransmissionDataThread.Abort();
            objTransmissionDataThread = null;
        }

        /// <summary>
        /// Returns to the main page. didFinishedDetection calls it with null arguments, so it does
        /// not use them.
        /// </summary>
        private void goBackMainWidnow(object sender, RoutedEventArgs e)
        {
            Switcher.Switch(Switcher.pageSwitcher.uiMainWindow);
        }

        /// <summary>
        /// Runs on the UI thread through Dispatcher.Invoke from doDetection. It first stops any
        /// connecting animation, so each poll ends that animation. An available device unlocks the
        /// buttons, and an unavailable one locks them. Upload mode on a READ-type device is
        /// rejected instead.
        /// </summary>
        private void didFinishedDetection(bool bIsAvaliable)
        {
            try
            {
                if (objConnectedDeviceThread != null)
                {
                    objConnectedDeviceThread.Abort();
                    objConnectedDeviceThread = null;
                }

                #region 檢查電池測試機型別
                if (bIsAvaliable)
                {
                    // A READ-type device cannot take uploads. The message box blocks the UI
                    // thread, and because the poll used a synchronous Invoke, the polling thread
                    // waits too until the user dismisses it and the screen switches away.
                    if (objDeviceCommand.devicetype == DeviceCommand.DEVICE_TYPE.READ && emType == CONTROL_TYPE.RENEW)
                    {
                        MessageBox.Show(Translator.getCurrentValue("resNoSupportRenewFunction"), Translator.getCurrentValue("resNoSupportRenewFunctionTitle"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        goBackMainWidnow(null, null);
                        return;
                    }
                    doUnlockReceiveDataButton();
                }
                else
                {
                    doLockReceiveDataButton();
                }
                #endregion
            }
            catch (ThreadAbortException ex)
            {
                if (bIsAvaliable)
                {
                    doUnlockReceiveDataButton();
                }
                else
                {
                    doLockReceiveDataButton();
                }
                Logger.e(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
            }
        }

        /// <summary>
        /// Matches didFinishedDetection so that Dispatcher.Invoke can pass the availability flag as
        /// its single argument.
        /// </summary>
        public delegate void didDetectDeviceFinished(bool isAvaliable);
        /// <summary>
        /// 實作檢查裝置連線
        /// </summary>
        private void doDetection()
        {
            try
            {
                // The wait between polls. It is 500 ms while no device answers and 1000 ms while
                // one is available, so a connected device is checked half as often.
                int iPauseTime = 500;
                // Subscribed once per polling thread. When the command object raises this event on
                // starting a connection, willConnected shows the connecting animation.
                objDeviceCommand.willConnectedLANDARENDevice += new DeviceCommand.Command.willConnectedDevice(willConnected);
                while (true)
                {
                    // An available device is reported as true on every poll. An unavailable one is
                    // reported as false only while the detected flag is clear. While that flag is
                    // set, the screen keeps its current state, such as the connecting animation,
                    // instead of locking.
                    if (objDeviceCommand.isDeviceAvailable())
                    {
                        iPauseTime = 1000;
                        // Dispatcher.Invoke is synchronous, so the loop does not sleep until the
                        // UI thread has applied the result, including any message box it shows.
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new didDetectDeviceFinished(didFinishedDetection), true);
                    }
                    else
                    {
                        iPauseTime = 500;
                        if (!objDeviceCommand.detected)
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.Normal, new didDetectDeviceFinished(didFinishedDetection), false);
                        }
                    }
                    Thread.Sleep(iPauseTime);
                }
            }
            catch (ThreadAbortException ex)
            {
                Logger.e(ex.Message);
            }
            catch (Exception ex)
            {
                // Unloading clears objDeviceCommand before it aborts this thread, so a poll in
                // between ends the thread here.
                Logger.e(ex.Message);
            }
        }

        /// <summary>
        /// The progress-animation loop, which runs until it is aborted. The counter goes 1, 2, 3,
        /// 4, reaches 5 and is reset to 1 at the top of the next pass.
        /// </summary>
        private void doSwitchImage()
        {
            int iImageID = 1;
            while (true)
            {
                iImageID = (iImageID > 4) ? 1 : iImageID;

                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                }));
                iImageID++;
                #region 轉下一張圖片等待時間
            
                // At 100 ms per step, one cycle of four steps takes 400 ms.
                Thread.Sleep(100);
                #endregion

            }
        }

        /// <summary>
        /// 實作選擇開始接收電池資料
        /// </summary>
        private void startReceiveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The back button is disabled during the download so the screen cannot be left
                // mid-transfer. didEmptyReceive, didErrorReceive, didEndReceive and the catch
                // below each re-enable it.
                btnGoBack.Opacity = 0.3;
                btnGoBack.IsEnabled = false;
                doStartTrasmissionImageShow();
                new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:ill_connect").SetBinding(canReceiveDataImage, Image.SourceProperty);
                // All four handlers are subscribed before the request starts, so an early
                // completion is not missed. Every final handler removes all four again, so the
                // next click starts with exactly one subscription of each.
                objDeviceCommand.didEndReceivedDate += new DeviceCommand.Command.didEndReceivedDateByHTMLString(didEndReceive);
                objDeviceCommand.didErrorReceivedDate += new DeviceCommand.Command.didErrorDeceivedDate(didErrorReceive);
                objDeviceCommand.didEmptyReceivedDate += new DeviceCommand.Command.didEndReceivedDateEmpty(didEmptyReceive);
                objDeviceCommand.didReceivedProgressDate += new DeviceCommand.Command.didReceivedProgress(doReceivedData);
                // Starts the download. Results come back through the subscribed events, and those
                // handlers marshal UI work with Dispatcher.Invoke so they work whichever thread
                // raises them.
                objDeviceCommand.getDeviceTestData();
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
                // The download did not start, so the screen leaves the transfer state.
                objDeviceCommand.didEndReceivedDate -= new DeviceCommand.Command.didEndReceivedDateByHTMLString(didEndReceive);
                objDeviceCommand.didErrorReceivedDate -= new DeviceCommand.Command.didErrorDeceivedDate(didErrorReceive);
                objDeviceCommand.didEmptyReceivedDate -= new DeviceCommand.Command.didEndReceivedDateEmpty(didEmptyReceive);
                objDeviceCommand.didReceivedProgressDate -= new DeviceCommand.Command.didReceivedProgress(doReceivedData);
                doEndTrasmissionImageShow();
                btnGoBack.Opacity = 1;
                btnGoBack.IsEnabled = true;
                MessageBox.Show("Please contact your system provider (code : 0x354572)" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        /// <summary>
        /// 實作選擇檔案按鈕
        /// </summary>     
        private void startRenewButton_Click(object sender, MouseButtonEventArgs e)
        {
            // Opens a file dialog, reads and decrypts the chosen file, and starts sending only if
            // both the raw text and the decrypted text are non-empty. Every failure is thrown so
            // that the one catch logs it and shows the import-failed message. Cancelling the
            // dialog does nothing.
            try
            {
                // The Windows Forms dialog sits in a using block so it is disposed once the choice
                // has been read.
                using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
                {
                    ofd.Title = Translator.getCurrentValue("resChooeseTitle");
                    // The filter string comes from Constance.ENCRYPT_OUT_FILE. FilterIndex is
                    // one-based, so 1 selects its first entry.
                    ofd.Filter = Constance.ENCRYPT_OUT_FILE;
                    ofd.FilterIndex = 1;
                    if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        string UserFilePath = ofd.FileName;
                        // Ensure that the target exists.
                        if (!File.Exists(UserFilePath))
                        {
                            throw new Exception("error file not exists");
                        }
                        // Demand throws a security exception if read access to the chosen path is
                        // not granted. The catch below then reports that exception as an import
                        // failure.
                        new FileIOPermission(FileIOPermissionAccess.Read, UserFilePath).Demand();
                        string encryptDataStr = File.ReadAllText(UserFilePath);
                        if (encryptDataStr.Length == 0)
                        {
                            throw new Exception("error file content is empty");
                        }

                        // An empty decryption result is treated as an unsupported file format, and
                        // the send is never started.
                        string decryptDataStr = Functions.Decrypt(encryptDataStr);
                        if (decryptDataStr.Length == 0)
                        {
                            throw new Exception("file format is not support");
                        }
                        Console.WriteLine(decryptDataStr);

                        // Unlike the download path, this leaves the back button enabled and
                        // subscribes no empty-data handler. Completion and failure go only to
                        // doEndSendDecodeData and doErrorSendDecodeData.
                        doStartTrasmissionImageShow();
                        objDeviceCommand.didEndReceivedDate += new DeviceCommand.Command.didEndReceivedDateByHTMLString(doEndSendDecodeData);
                        objDeviceCommand.didErrorReceivedDate += new DeviceCommand.Command.didErrorDeceivedDate(doErrorSendDecodeData);
                        objDeviceCommand.didReceivedProgressDate += new DeviceCommand.Command.didReceivedProgress(doReceivedData);
                        objDeviceCommand.sendDataToDevice(decryptDataStr);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.e("error , reason = " + ex.Message);
                MessageBox.Show(Translator.getCurrentValue("resImportFailed"), Translator.getCurrentValue("resImportError"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// 實作device發送到host封包動作
        /// </summary>
        /// <param name="iPercent"></param>
        private void doReceivedData(int iPercent)
        {
            // Shared by both transfer directions to move the progress bar. The synchronous Invoke
            // makes the thread raising the event wait until the bar is updated.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                ImageTransmissionBar.Value = iPercent;
            }));
        }

        /// <summary>
        /// 實作完成host送出封包到device動作
        /// </summary>
        private void doEndSendDecodeData(bool bReceiveStatus)
        {
            // Removes the three upload handlers first so a later upload subscribes them afresh.
            // Then it restores the start button on the UI thread and reports success on the
            // calling thread.
            objDeviceCommand.didEndReceivedDate -= new DeviceCommand.Command.didEndReceivedDateByHTMLString(doEndSendDecodeData);
            objDeviceCommand.didErrorReceivedDate -= new DeviceCommand.Command.didErrorDeceivedDate(doErrorSendDecodeData);
            objDeviceCommand.didReceivedProgressDate -= new DeviceCommand.Command.didReceivedProgress(doReceivedData);
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                doEndTrasmissionImageShow();
            }));
            string res = Translator.getCurrentValue("resSendDataSucceedTitle");
            string message = Translator.getCurrentValue("resSendDataSucceed");
            // The message box is shown on whichever thread raised the event, after Invoke has
            // returned, so the screen is already restored when it appears.
            MessageBox.Show(message, res, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// 實作device發送到host封包錯誤動作
        /// </summary>
        private void doErrorSendDecodeData(string sErrorMessage)
        {
            // The same cleanup as doEndSendDecodeData, but the device's error text is appended to
            // the localized error message. Failures during cleanup are logged instead of being
            // rethrown to the raising thread.
            try
            {
                objDeviceCommand.didEndReceivedDate -= new DeviceCommand.Command.didEndReceivedDateByHTMLString(doEndSendDecodeData);
                objDeviceCommand.didErrorReceivedDate -= new DeviceCommand.Command.didErrorDeceivedDate(doErrorSendDecodeData);
                objDeviceCommand.didReceivedProgressDate -= new DeviceCommand.Command.didReceivedProgress(doReceivedData);
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    doEndTrasmissionImageShow();
                }));
                string res = Translator.getCurrentValue("resReceiveErrorTitle");
                string message = Translator.getCurrentValue("resReceiveError") + sErrorMessage;
                MessageBox.Show(message, res, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (Exception ex)
            {
                Logger.e("error resaon = {0}", ex.Message);
            }

        }

        /// <summary>
        /// 實作偵測連線時顯示畫面動作
        /// </summary>
        private void doWillConnectedImageShow()
        {
            try
            {
                // Runs on the UI thread through willConnected. It shows the connecting bar and
                // linking illustration, disables and dims the receive button, and starts a new
                // animation thread. didFinishedDetection aborts that thread on the next poll.
                ImageConnectedBar.Visibility = Visibility.Visible;
                startReceiveButton.IsEnabled = false;
                startReceiveButton.Opacity = 0.3;
                new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:icon_linking").SetBinding(canReceiveDataImage, Image.SourceProperty);
                new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:d_error").SetBinding(canReceiveDataBorderImage, Image.SourceProperty);
                objConnectedDeviceThread = new Thread(new ThreadStart(doSwitchConnectImage));
                objConnectedDeviceThread.Start();
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
            }
        }

        /// <summary>
        /// 實作偵測裝置連線畫面轉換動作
        /// </summary>
        private void doSwitchConnectImage()
        {
            try
            {
                // Cycles the connecting bar through four images every 500 ms, so one full cycle
                // takes 2 s. The counter wraps from 5 back to 1 in the same way as in
                // doSwitchImage.
                int iImageId = 1;
                while (true)
                {
                    iImageId = (iImageId > 4) ? 1 : iImageId;
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        // For example, an iImageId of 3 builds the key
                        // "ResourceAssembly:ResTexts:linking_03". The lambda captures the
                        // variable, and because Invoke is synchronous it reads the value before
                        // the increment below.
                        string dirPath = string.Format("ResourceAssembly:ResTexts:linking_0{0}", iImageId.ToString());
                        new WPFLocalizeExtension.Extensions.LocImageExtension(dirPath).SetBinding(ImageConnectedBar, Image.SourceProperty);
                    }));
                    iImageId++;

                    #region 轉換畫面時間
                    System.Threading.Thread.Sleep(500);
                    #endregion

                }
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
            }
        }

        /// <summary>
        /// 代理偵測時執行方法
        /// </summary>
        private void willConnected()
        {
            // The command object raises this event from its own thread, so the UI changes are
            // marshalled to the dispatcher and run before this method returns.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                doWillConnectedImageShow();
            }));

        }

        /// <summary>
        /// 代理接收資料為空時執行方法
        /// </summary>
        private void didEmptyReceive()
        {
            //remove event
            objDeviceCommand.didEndReceivedDate -= new DeviceCommand.Command.didEndReceivedDateByHTMLString(didEndReceive);
            objDeviceCommand.didErrorReceivedDate -= new DeviceCommand.Command.didErrorDeceivedDate(didErrorReceive);
            objDeviceCommand.didEmptyReceivedDate -= new DeviceCommand.Command.didEndReceivedDateEmpty(didEmptyReceive);
            objDeviceCommand.didReceivedProgressDate -= new DeviceCommand.Command.didReceivedProgress(doReceivedData);

            // Ends the transfer display and re-enables the back button on the UI thread. Then it
            // tells the user the device had no data. The screen stays open so the user can try
            // again.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                doEndTrasmissionImageShow();
                btnGoBack.Opacity = 1;
                btnGoBack.IsEnabled = true;
            }));
            string res = Translator.getCurrentValue("resDeviceNoDataTitle");
            string message = Translator.getCurrentValue("resDeviceNoData");
            MessageBox.Show(message, res, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// 代理接收資料發生異常執行方法
        /// </summary>
        /// <param name="sMessage">異常原因</param>
        private void didErrorReceive(string sMessage)
        {
            //remove event
            objDeviceCommand.didEndReceivedDate -= new DeviceCommand.Command.didEndReceivedDateByHTMLString(didEndReceive);
            objDeviceCommand.didErrorReceivedDate -= new DeviceCommand.Command.didErrorDeceivedDate(didErrorReceive);
            objDeviceCommand.didEmptyReceivedDate -= new DeviceCommand.Command.didEndReceivedDateEmpty(didEmptyReceive);
            objDeviceCommand.didReceivedProgressDate -= new DeviceCommand.Command.didReceivedProgress(doReceivedData);

            // Restores the screen the same way as an empty download, but reports the device's
            // error text appended to the localized message.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                doEndTrasmissionImageShow();
                btnGoBack.Opacity = 1;
                btnGoBack.IsEnabled = true;
            }));
            string res = Translator.getCurrentValue("resReceiveErrorTitle");
            string message = Translator.getCurrentValue("resReceiveError") + sMessage;
            MessageBox.Show(message, res, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// 代理接收資料完成執行方法
        /// </summary>
        /// <param name="bReceiveStatus">傳送狀態</param>
        private void didEndReceive(bool bReceiveStatus)
        {
            //remove event
            objDeviceCommand.didEndReceivedDate -= new DeviceCommand.Command.didEndReceivedDateByHTMLString(didEndReceive);
            objDeviceCommand.didErrorReceivedDate -= new DeviceCommand.Command.didErrorDeceivedDate(didErrorReceive);
            objDeviceCommand.didEmptyReceivedDate -= new DeviceCommand.Command.didEndReceivedDateEmpty(didEmptyReceive);
            objDeviceCommand.didReceivedProgressDate -= new DeviceCommand.Command.didReceivedProgress(doReceivedData);

            // Stops the progress display, then asks twice before erasing. The device data is
            // erased only if the user answers Yes to both the question and the final warning, and
            // the result is then reported. Any No skips the erase.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                doEndTrasmissionImageShow();
            }));

            string res = Translator.getCurrentValue("resDeleteDeviceDataTitle");
            string message = Translator.getCurrentValue("resDeleteDeviceData");

            MessageBoxResult result = MessageBox.Show(message, res, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                result = MessageBox.Show(Translator.getCurrentValue("resDeleteFinalNotice"), Translator.getCurrentValue("resDeleteFinalNoticeTitle"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (result == MessageBoxResult.Yes)
                {
                    // The erase runs on whichever thread raised the completion event, and its
                    // boolean result picks the success or error message.
                    if (objDeviceCommand.doEraseDeviceData())
                    {
                        MessageBox.Show(Translator.getCurrentValue("resDeleteDeviceDataSuccess"), Translator.getCurrentValue("resDeleteDeviceDataSuccessTitle"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    else
                    {
                        MessageBox.Show(Translator.getCurrentValue("resDeleteDeviceDataError"), Translator.getCurrentValue("resDeleteDeviceDataErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }

                }
            }
            // Makes the receive button hit-testable again and re-enables the back button on the UI
            // thread, whatever the user answered about erasing.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                startReceiveButton.IsHitTestVisible = true;
                btnGoBack.Opacity = 1;
                btnGoBack.IsEnabled = true;
            }));

            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Whether or not the data was erased, the screen always moves on to a new
                // ViewBatteryDataWindow at the end.
                Switcher.Switch(new ViewBatteryDataWindow());
            }));
        }
        #endregion

        #region ISwitchable interface
        /// <summary>
        /// Required by ISwitchable. This screen takes its mode from the constructor, so the passed
        /// state is ignored.
        /// </summary>
        public void UtilizeState(object state)
        {
        }
        #endregion

        /// <summary>
        /// 釋放資源
        /// </summary>
        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            // Runs when the dispatcher starts shutting down. It disposes the command object first
            // and then aborts the three threads. The null checks let it run safely after some of
            // these have already been cleared.
            try
            {
                #region 釋放資源
                if (objDeviceCommand != null)
                {
                    objDeviceCommand.Dispose();
                    objDeviceCommand = null;
                }

                if (objConnectedDeviceThread != null)
                {
                    objConnectedDeviceThread.Abort();
                    objConnectedDeviceThread = null;
                }

                if (objTransmissionDataThread != null)
                {
                    objTransmissionDataThread.Abort();
                    objTransmissionDataThread = null;
                }

                if (objDetectionDeviceThread != null)
                {
                    objDetectionDeviceThread.Abort();
                    objDetectionDeviceThread = null;
                }
                #endregion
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

        private void unLoadWindow(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every visit makes a new screen, so this one lets go of the dispatcher here.
                this.Dispatcher.ShutdownStarted -= new System.EventHandler(Dispatcher_ShutdownStarted);
                // The command object is disposed and cleared before the threads are aborted. The
                // animation threads are aborted only if they exist, because each one runs only
                // during its own phase.
                objDeviceCommand.Dispose();
                objDeviceCommand = null;
                if (objConnectedDeviceThread != null)
                {
                    objConnectedDeviceThread.Abort();
                    objConnectedDeviceThread = null;
                }
                if (objTransmissionDataThread != null)
                {
                    objTransmissionDataThread.Abort();
                    objTransmissionDataThread = null;
                }
                // The polling thread is always started in onLoadWindow, so it is aborted here
                // without a null check.
                objDetectionDeviceThread.Abort();
                objDetectionDeviceThread = null;
            }
            catch (ThreadAbortException ex)
            {
                Logger.e(ex.Message);
            }
        }

        /// <summary>
        /// 視窗更換大小事件
        /// </summary>
        private void doChangeSize(object sender, SizeChangedEventArgs e)
        {
        }
    }
}
