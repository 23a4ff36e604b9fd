/*
 * Flashes a firmware image over USB DFU on a background thread and optionally rewrites flash data
 * afterwards. It reports through four events: progress, a read-back of the current percent, end
 * and error. ChangeToBootloadMode switches the device to bootloader mode and waits for the
 * bootloader's USB IDs to appear. It then runs STM32_Programmer_CLI.exe to write and verify the
 * main program, with up to five attempts, and calls ResetProgram to start it. All phases share one
 * 0–100 scale: the write takes the bar to at most 50, the reset to 52, and a final ramp or the
 * flash rewrite continues from the value read back.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.IO;
using System.Security.Cryptography;

namespace BatteryCharger
{
    class BootloaderCommand
    {
        /// <summary>
        /// Returns the percent the subscriber currently shows. The worker calls it without a null
        /// check to continue the bar, so it must be subscribed before ChangeToBootloadMode.
        /// </summary>
        public event didGetProgress didGetProgressEvent;
        /// <summary>
        /// Receives each progress step. The final ramp to 100 calls it without a null check, so a
        /// subscriber is required on the path with a main program but no flash-data file.
        /// </summary>
        public event didChangeToBootloaderModeProgress didBootloaderModeProgress;
        public event didEndChangeToBootloaderMode didEndBootloaderMode;
        public event didErrorChangeToBootloaderMode didErrorBootloaderMode;

        public delegate int didGetProgress();
        /// <summary>
        /// Starts the whole update on a new thread and returns at once, so every event is raised on
        /// that thread. An empty mainProgramFilePath skips the switch, write and reset and leaves
        /// stm32return at 0, so only the flash-data step runs. An empty flashFilePath skips that
        /// step.
        /// </summary>
        public void ChangeToBootloadMode(string mainProgramFilePath, string flashFilePath)
        {
            Thread t = new Thread(() =>//建立一个委托
            {
                int percent = 0;
                // Holds the last programmer exit code, where 0 means success. An exception sets it
                // to -1, which also blocks the flash-data step.
                int stm32return = 0;
                if (mainProgramFilePath != "")
                {
                    try
                    {
                        DeviceCommand.Command oCommand = new DeviceCommand.Command();
                        Logger.e("Current device type = " + oCommand.devicetype.ToString());
                        // 轉換為Bootloader模式
                        if (oCommand.devicetype != DeviceCommand.DEVICE_TYPE.BOOTLOAD_ONLY)
                        {
                            // A device already enumerated as bootloader-only needs no switch.
                            // Otherwise doBootLoader must succeed, or the run drops into the catch
                            // below.
                            bool bRes = oCommand.doBootLoader();
                            if (bRes == false)
                            {
                                Logger.e("fail to switch to bootloader");
                                throw new Exception("Can not find Bootloader. Please try again");
                            }
                        }
                        //等待Bootloader Listed
                        DeviceCommand.PnPEntityInfo[] bootloader_pnp_entity = null;
                        int fail_count = 0;
                        // Polls for the bootloader's VID/PID every 100 ms, at most 150 times,
                        // which is about 15 s plus lookup time. A lookup that throws is logged and
                        // counts as one failed attempt.
                        do
                        {
                            try
                            {
                                fail_count++;
                                Thread.Sleep(100);
                                Logger.e("try to find bootloader");
                                bootloader_pnp_entity = DeviceCommand.EZUSB.WhoUsbDevice(Constance.LANDAREN_BOOTLOADER_VID, Constance.LANDAREN_BOOTLOADER_PID);
                            }
                            catch (Exception ex)
                            {
                                Logger.e(ex.ToString() + ",fail times = " + fail_count.ToString());
                            }
                        } while (bootloader_pnp_entity == null && fail_count < 150);
                        if (bootloader_pnp_entity == null)
                        {
                            Logger.e("fail to find bootloader when changing to bootloader mode ,fail times = " + fail_count.ToString());
                            throw new Exception("Can not find Bootloader. Please try again");
                        }
                        // 燒錄檔案    
                        int quadprogress = 0;
                        // quadprogress, declared above, is the write phase's share of the bar. It
                        // is capped at 50 and kept across retries, so a retry never moves the bar
                        // back.
                        int tryCount = 5;
                        // The 120-second limit below is measured from this one start time, so it
                        // covers all attempts together.
                        DateTime start_time = System.DateTime.Now;
                        // Exit code 1 means another attempt after a 1 s pause, up to five
                        // attempts. Any other code, including 0, ends the loop, and the last code
                        // is kept.
                        for (int tryTime = 0; tryTime < tryCount; tryTime++)
                        {
                            Process process = new Process();
                            process.StartInfo.FileName = "AE10000_DFU\\STM32_Programmer_CLI.exe";
                            // -w writes the quoted file to the start address on the first USB DFU
                            // port, and -v verifies it.
                            process.StartInfo.Arguments = "-c port=usb1 -w " + '\"' + mainProgramFilePath + '\"' + " " + Constance.DFU_START_ADDRESS + " -v";
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.RedirectStandardInput = true;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.RedirectStandardError = true;//重要
                            process.StartInfo.CreateNoWindow = true;
                            // Both redirected streams are read asynchronously and logged line by
                            // line, so the child never waits on a full pipe.
                            process.OutputDataReceived += ((object sender, DataReceivedEventArgs e) =>
                            {
                                if (e.Data != null)
                                {
                                    Logger.i(e.Data);
                                }
                            });
                            process.ErrorDataReceived += ((object sender, DataReceivedEventArgs e) =>
                            {
                                if (e.Data != null)
                                {
                                    Logger.i(e.Data);
                                }
                            });
                            Logger.e("start to execute STM32_Programmer_CLI.exe");
                            process.Start();
                            process.BeginOutputReadLine();
                            process.BeginErrorReadLine();
                            double elapsed_time = 0;
                            // With a subscriber, each pass adds 1% and sleeps 500 ms. The bar
                            // therefore reaches 50 after about 25 s and then holds until the
                            // process exits or the limit passes.
                            while (!process.HasExited && elapsed_time < 120)
                            {
                                elapsed_time = (System.DateTime.Now - start_time).TotalSeconds;
                                if (didBootloaderModeProgress != null)
                                {
                                    if (quadprogress < 50)
                                    {
                                        quadprogress++;
                                        percent = quadprogress;
                                        Console.WriteLine("主程式" + percent.ToString() + "%");
                                        didBootloaderModeProgress(percent);
                                        Thread.Sleep(500);
                                    }
                                }
                            }
                            Console.WriteLine("主程式更新耗時" + elapsed_time.ToString() + "s");
                            Logger.e("主程式更新耗時" + elapsed_time.ToString() + "s");
                            // A timed-out process is killed and awaited so that ExitCode can be
                            // read.
                            if (elapsed_time >= 120)
                            {
                                process.Kill();
                                process.WaitForExit();
                            }
                            stm32return = process.ExitCode;
                            process.Dispose();
                            if (stm32return != 1)
                            {
                                Logger.e("Retry STM32_Programmer_CLI.exe " + tryTime.ToString() + " times");
                                break;
                            }
                            else
                            {
                                Thread.Sleep(1000);
                            }
                        }
                        Logger.e("STM32_Programmer_CLI.exe return = " + stm32return.ToString());
                        // Only a successful write reaches the reset. Any other code, such as 1
                        // after five failed attempts, is reported with the code appended.
                        if (stm32return == 0)
                        {
                            // The reset result replaces the write result, so the end below and the
                            // flash-data step run only when the reset also returned 0.
                            stm32return = ResetProgram(percent);
                            if (flashFilePath == "" && stm32return == 0)
                            {
                                // Reads the bar back (e.g. 52 after the reset) and steps it to 100
                                // at 10 ms per percent before raising the end event.
                                int oldpercent = didGetProgressEvent();

                                while (oldpercent < 100)//shutdown
                                {
                                    oldpercent++;
                                    didBootloaderModeProgress(oldpercent);
                                    Thread.Sleep(10);
                                }
                                Thread.Sleep(1000);
                                if (didEndBootloaderMode != null)
                                {
                                    didEndBootloaderMode(true);
                                }
                            }
                        }
                        else
                        {
                            ShowBootloaderErrorMSG(Translator.getCurrentValue("resBootloaderReturnValue_Unknow") + stm32return.ToString());
                        }
                        Thread.Sleep(1000);
                    }
                    catch (Exception ex)
                    {
                        // Both "Can not find Bootloader" throws land here. The value -1 appears in
                        // the message and blocks the flash-data step.
                        stm32return = -1;
                        Logger.e(ex.ToString());
                        ShowBootloaderErrorMSG(Translator.getCurrentValue("resBootloaderReturnValue_Unknow") + stm32return.ToString());
                    }
                }
                if (flashFilePath != "" && stm32return == 0)
                {
                    try
                    {
                        // RewriteFlash resumes from the bar's current value and reports through
                        // the same progress event. Its exceptions are shown by message only.
                        int percent2 = didGetProgressEvent();
                        DeviceCommand.Command oCommand = new DeviceCommand.Command();
                        oCommand.RewriteFlash(didBootloaderModeProgress, percent2, flashFilePath);
                        if (didEndBootloaderMode != null)
                        {
                            didEndBootloaderMode(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        ShowBootloaderErrorMSG(ex.Message);
                    }
                }
                // Extracted files are removed when the run ends, after either success or a
                // reported error.
                if (mainProgramFilePath != "")
                {
                    File.Delete(mainProgramFilePath);
                }
                if (flashFilePath != "")
                {
                    File.Delete(flashFilePath);
                }

            });
            t.Start();

        }
        /// <summary>
        /// Start the programmed main program
        /// </summary>
        /// <param name="startPercent"></param>
        public int ResetProgram(int startPercent)
        {
            // Runs the programmer's -g command to start execution at the start address and returns
            // its exit code, or -1 if anything throws. A non-zero code is already reported here.
            // startPercent continues the bar: from 50 it steps to 51 and 52, 500 ms apart.
            int resetreturn = 0;
            try
            {
                DateTime start_time = System.DateTime.Now;
                Logger.e("start to execute STM32_Programmer_CLI.exe");
                Process process = new Process();
                process.StartInfo.FileName = "AE10000_DFU\\STM32_Programmer_CLI.exe";
                process.StartInfo.Arguments = "-c port=usb1 -g " + Constance.DFU_START_ADDRESS;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;//把出錯信息重定向到輸出
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                // Caps the wait at 30000 polling passes, each sleeping at least 1 ms plus 500 ms
                // per progress step. After that the process is killed.
                int quadprogress = 30000;
                while (!process.HasExited && quadprogress > 0)
                {
                    if (didBootloaderModeProgress != null)
                    {
                        if (startPercent < 52)
                        {
                            startPercent++;
                            Console.WriteLine("Reset " + startPercent.ToString() + "%");
                            didBootloaderModeProgress(startPercent);
                            Thread.Sleep(500);
                        }
                    }
                    quadprogress--;
                    Thread.Sleep(1);
                }
                if (quadprogress <= 0)
                {
                    process.Kill();
                    process.WaitForExit();
                }
                // No async reader is attached in this method, so standard output is read in full
                // only after exit and goes to the log.
                string read_data = process.StandardOutput.ReadToEnd();
                Logger.e("exe檔輸出內容:\n" + read_data);

                resetreturn = process.ExitCode;
                process.Dispose();
                string elapsed_time = (System.DateTime.Now - start_time).TotalMilliseconds.ToString();
                Console.WriteLine("reset耗時" + elapsed_time + "ms");
                Logger.e("reset耗時" + elapsed_time + "ms");
                Logger.e("STM32_Programmer_CLI.exe return = " + resetreturn.ToString());
                if (resetreturn != 0)
                {
                    ShowBootloaderErrorMSG(Translator.getCurrentValue("resBootloaderReturnValue_Unknow") + resetreturn.ToString());
                }
                Thread.Sleep(1000);
                return resetreturn;
            }
            catch (Exception ex)
            {
                resetreturn = -1;
                ShowBootloaderErrorMSG(ex.ToString());
                return resetreturn;
            }
        }
        public delegate void didChangeToBootloaderModeProgress(Int32 iPercent);
        public delegate void didEndChangeToBootloaderMode(Boolean bReceiveStatus);
        public delegate void didErrorChangeToBootloaderMode(String sMessage);
        /// <summary>
        /// The single failure path: it logs the message, raises didErrorBootloaderMode if anyone
        /// subscribed, and echoes the message to the console.
        /// </summary>
        public void ShowBootloaderErrorMSG(String Message)
        {
            Logger.e(Message);
            if (didErrorBootloaderMode != null)
            {
                didErrorBootloaderMode(Message);
            }
            Console.WriteLine("匯入檔案出錯" + Environment.NewLine + Message);
        }
    }
}
