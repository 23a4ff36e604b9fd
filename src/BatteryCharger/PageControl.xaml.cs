/*
 * Hosts the app's pages in one WPF window and polls for a device on a background thread. The
 * constructor shows uiMainWindow through Switcher and starts doDetection. doDetection checks the
 * device in a loop and marshals each result to the UI thread, where uiMainWindow.doHandleUI
 * refreshes the view. Unloading aborts the poller and shuts the application down, and
 * pageControlCloseDisable can block closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace BatteryCharger
{
    public partial class PageControl : Window
    {

        public delegate void didDetectDeviceFinished(Boolean isAvaliable);
        System.Threading.Thread objDetectionDeviceThread = null;

        public MainWindow uiMainWindow = new MainWindow();
        public PageControl()
        {
            InitializeComponent();
            Switcher.pageSwitcher = this;
            Switcher.Switch(uiMainWindow);
            objDetectionDeviceThread = new System.Threading.Thread(doDetection);
            objDetectionDeviceThread.Start();
            WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture = System.Globalization.CultureInfo.CurrentCulture;
            
        }

        private void doDetection()
        {
            // Poll every 500 ms while no device answers and every 1000 ms once one is available.
            int sleepTime = 500;
            try
            {
                DeviceCommand.Command objCommand = new DeviceCommand.Command();

                while (true)
                {
                    if (objCommand.isDeviceAvailable())
                    {
                        sleepTime = 1000;
                        // Dispatcher.Invoke blocks this thread until the UI handler returns, so a
                        // poll never overlaps a UI refresh.
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new didDetectDeviceFinished(didFinishedDetection), true);
                    }
                    else
                    {
                        sleepTime = 500;
                        // When no device is available, the UI is notified only while
                        // objCommand.detected is false.
                        if (objCommand.detected==false)
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.Normal, new didDetectDeviceFinished(didFinishedDetection), false);
                        }
                    }
                    System.Threading.Thread.Sleep(sleepTime);
                }
            }
            catch (System.Threading.ThreadAbortException ex)
            {
                // The Abort from doUnloaded surfaces here, and the loop ends after logging the
                // message.
                Logger.e(ex.Message);
            }
        }

        private void didFinishedDetection(Boolean bIsAvaliable)
        {
            try
            {
                // Dispatcher.Invoke rethrows handler exceptions on the calling thread, so
                // swallowing them here keeps the polling loop alive.
                uiMainWindow.doHandleUI();
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (Exception)
            {
            }
        }

        void doUnloaded(object sender, EventArgs e)
        {
            if (objDetectionDeviceThread != null)
            {
                if (objDetectionDeviceThread.IsAlive)
                {
                    objDetectionDeviceThread.Abort();
                }
            }
            Application.Current.Shutdown();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Application.Current.Shutdown();
        }

        public void Navigate(UserControl nextPage)
        {
            this.Content = nextPage;
        }

        public void Navigate(UserControl nextPage, object state)
        {
            // The content is replaced before the ISwitchable check, so a non-switchable page is
            // already shown when the exception is thrown.
            this.Content = nextPage;

            ISwitchable s = nextPage as ISwitchable;

            if (s != null)
                s.UtilizeState(state);
            else
                throw new ArgumentException("NextPage is not ISwitchable! " + nextPage.Name.ToString());
        }

        /// <summary>
        /// This is static and shared by every instance, and while it is true the window refuses to
        /// close.
        /// </summary>
        public static Boolean pageControlCloseDisable = false;

        private void test_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (pageControlCloseDisable)
            {
                e.Cancel = true;
            }
        }
    }
}
