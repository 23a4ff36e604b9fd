/*
 * Drives a tester over a serial port at 115200 baud, 8 data bits, no parity and one stop bit. It
 * finds the tester's port through a WMI Plug and Play query and a 'z' handshake. It pulls stored
 * test records and saves them as reports grouped by test type, uploads data and print-title
 * frames, erases records and titles, switches the unit to its bootloader and writes a new flash
 * image. Static fields hold the chosen port name, device type, detection flag and progress
 * counter, so every instance shares them, and isDeviceAvailable or RewriteFlash must set the port
 * name before the other commands can run. Most commands open a fresh SerialPort in objPort and
 * close it when done. Replies are short acknowledgements that are either polled with ReadExisting
 * or gathered into sReceiveString by a DataReceived handler and read by ReadData or
 * cbPortDataReceived, and most events fire off the calling thread.
 */
using System;
using BatteryCharger.DeviceDataConverter;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows;
using System.Diagnostics;

namespace BatteryCharger.DeviceCommand
{
    class Command
    {
        /// <summary>
        /// Raised on success by the upload, the title upload, the title erase and the record
        /// download; every raise in this class passes true. Except for erasePrintTitle, which
        /// raises it on the calling thread, it fires on a background thread or on the SerialPort
        /// event thread, so a WPF handler must go through the dispatcher before touching controls.
        /// </summary>
        public event didEndReceivedDateByHTMLString didEndReceivedDate;
        /// <summary>
        /// Carries either an exception message or a fixed text. It is raised by the upload, the
        /// title upload, a failed download start, a failed report save and an erasePrintTitle
        /// timeout.
        /// </summary>
        public event didErrorDeceivedDate didErrorReceivedDate;
        /// <summary>
        /// Carries a percentage worked out from '!' separators sent, 0x13 terminators received or
        /// title bytes sent; it is raised without a subscriber check only in the methods that test
        /// for null first.
        /// </summary>
        public event didReceivedProgress didReceivedProgressDate;
        /// <summary>
        /// Raised by isDeviceAvailable when a tester port is seen while isDetected is false, so it
        /// fires once per attach.
        /// </summary>
        public event willConnectedDevice willConnectedLANDARENDevice;
        /// <summary>
        /// Raised when a finished download holds two characters or fewer, meaning the tester had no
        /// records.
        /// </summary>
        public event didEndReceivedDateEmpty didEmptyReceivedDate;
        public delegate void didEndReceivedDateByHTMLString(bool bReceiveStatus);
        public delegate void didErrorDeceivedDate(string sMessage);
        public delegate void willConnectedDevice();
        public delegate void didEndReceivedDateEmpty();
        public delegate void didReceivedProgress(int iPercent);
        public delegate void ControlProgressBar(int ipercent);

        #region local variable
        /// <summary>
        /// Static, so shared by all instances. It is set when a scan sees a tester port and cleared
        /// only when a scan finds none or on Dispose; it gates willConnectedLANDARENDevice.
        /// </summary>
        static private bool isDetected = false;
        /// <summary>
        /// True while an upload or a download is running. It is set when an upload starts and on
        /// each received download chunk. It is cleared when the upload ends or fails, and when a
        /// download chunk ends in '@'.
        /// </summary>
        static private bool isStartTransmission = false;
        /// <summary>
        /// Not set in this class. While true, isDeviceAvailable returns false without scanning.
        /// </summary>
        public static bool isUpdating = false;
        /// <summary>
        /// The port of the command now running. Each command replaces it with a new instance, and
        /// the DataReceived callbacks read from it.
        /// </summary>
        private SerialPort objPort = null;
        /// <summary>
        /// Cached port name such as "COM5", set by a successful handshake in isDeviceAvailable or
        /// by RewriteFlash. A scan that finds no candidate resets it to null. While it is
        /// non-empty, isDeviceAvailable skips the handshake.
        /// </summary>
        static private string sComPortName;
        /// <summary>
        /// Reply buffer that the DataReceived handlers append to. Commands reset it to null or ""
        /// before writing, and ReadData empties it after each complete reply.
        /// </summary>
        private string sReceiveString = "";
        /// <summary>
        /// Public and static. It becomes BOOTLOAD_ONLY, READWRITE or NONE depending on what the
        /// last scan found.
        /// </summary>
        public static DEVICE_TYPE emDeviceType = DEVICE_TYPE.NONE;
        /// <summary>
        /// Chooses what cbPortDataReceived does when a chunk ends in '@'. Only GET_STATUS and
        /// GET_DATA lead to any action there.
        /// </summary>
        private COMMAND_TYPE iCMD = 0;
        /// <summary>
        /// Static progress counter shared by upload and download. It counts '!' characters sent or
        /// 0x13 characters received, and is reset to 0 when a transfer ends or fails.
        /// </summary>
        private static int iLineNumber = 0;

        #endregion

        #region constant
        const string RECEIVE_DATE_COMMAND = "a";
        /// <summary>
        /// A char rather than a string because the upload handshake compares it with the last
        /// character the tester echoes.
        /// </summary>
        const char RENEW_DATE_COMMAND = 'b';
        const string CHECK_DEVICE_IS_LANDAREN_COMMAND = "z";
        const string ERASE_DEVICE_DATA_COMMAND = "c";
        const string SEND_PRINT_TITLE_TO_DEVICE_COMMAND = "p";
        const string SEND_END_TO_PRINT_TITLE_TO_DEVICE_COMMAND = "@";
        const string ERASE_PRINT_TITLE = "g";
        const string BREAKLINE_CHAR = "13";
        /// <summary>
        /// Both constants are the same letter: sent alone it asks for the bootloader start address,
        /// and sent with that address appended it switches mode.
        /// </summary>
        const string GET_BOOTLOADER_START_ADDRESS_COMMAND = "d";
        const string CHANGE_TO_BOOTLOADER_MODE_COMMAND = "d";
        const string SIGN_OF_DATA_IS_FULL = "full";
        /// <summary>
        /// Ends in a carriage return. ReadData stops waiting at '\r' as well as at '@'.
        /// </summary>
        const string CHECK_DEVICE_FIRMWARE_VERSION = "zf\r";
        /// <summary>
        /// Every port opened here uses these settings together with BAUD_RATE and DATA_TYPE: 115200
        /// baud, 8N1.
        /// </summary>
        const Parity DEFAULT_PARITY = Parity.None;
        const StopBits DEFAULT_STOPBITES = StopBits.One;
        const int DATA_TYPE = 8;
        const int BAUD_RATE = 115200;
        /// <summary>
        /// Number of extra reads the 'z' handshake in isDeviceAvailable allows before it judges
        /// what it has.
        /// </summary>
        const int GET_DEVICE_STATUS_RETRY_TIMES = 5;

        #endregion

        public Command()
        {

        }

        ~Command()
        {

        }


        /// <summary>
        /// Reads the static flag, so every Command instance reports the same value.
        /// </summary>
        public bool detected
        {
            get
            {
                return isDetected;
            }
        }

        public bool isStartTransmiss
        {
            get
            {
                return isStartTransmission;
            }
        }

        public DEVICE_TYPE devicetype
        {
            get
            {
                return emDeviceType;
            }

        }

        /// <summary>
        /// Only clears the static detection flag, so the next successful poll raises
        /// willConnectedLANDARENDevice again.
        /// </summary>
        public void Dispose()
        {
            isDetected = false;
            // Stops the empty finalizer from running for this instance.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Uploads sData on a background thread and returns at once. The thread performs a 'b'
        /// handshake, writes every character on its own and waits for an '&amp;' after each '!',
        /// then ends in didEndReceivedDate(true) or didErrorReceivedDate. Newlines are removed
        /// first, so only '!' marks the end of a record.
        /// </summary>
        public void sendDataToDevice(string sData)
        {
            try
            {
                // Set before the thread starts, so a caller polling isStartTransmiss sees the busy
                // state at once.
                isStartTransmission = true;
                sData = sData.Replace(Environment.NewLine, "");
                Thread tSendData = new Thread(() =>
                {
                    try
                    {
                        // Checked inside the thread, so a missing port name reaches the caller
                        // through the catch below and the error event, not as a thrown exception.
                        if (sComPortName == null || sComPortName.Length == 0)
                        {
                            Logger.e("com port is not detection");
                            throw new IOException("com port not avaliable");
                        }
                        // A new port for each upload; assigning it to the shared objPort replaces
                        // whatever port an earlier command left there.
                        objPort = new SerialPort(sComPortName, BAUD_RATE, DEFAULT_PARITY, DATA_TYPE, DEFAULT_STOPBITES);
                        // A newly created port is never open, so Open always runs here. It throws
                        // if the port is missing or busy, and the catch below takes that.
                        if (!objPort.IsOpen)
                        {
                            objPort.Open();
                        }
                        sReceiveString = null;
                        if (objPort.IsOpen)
                        {
                            iCMD = COMMAND_TYPE.COMMAND_TYPE_SEND_DATA;
                            objPort.Write(RENEW_DATE_COMMAND.ToString());
                            string sReceiveString2 = objPort.ReadExisting();
                            int trycount = 0;

                            // Waits until a read ends with the echoed 'b', reading, checking the
                            // limit and then sleeping 500 ms. With SEND_DATA_RETRY_TIMES equal to
                            // N, it gives up after N + 1 sleeps, about (N + 1) × 0.5 s.
                            while (sReceiveString2.Length == 0 || !sReceiveString2.Last().Equals(RENEW_DATE_COMMAND))
                            {
                                sReceiveString2 = objPort.ReadExisting();
                                if (trycount > Constance.SEND_DATA_RETRY_TIMES)
                                {
                                    // On timeout the port is closed and the busy flag cleared
                                    // before reporting. The method returns whether or not anyone
                                    // is subscribed.
                                    objPort.Close();
                                    isStartTransmission = false;
                                    if (didErrorReceivedDate != null)
                                    {
                                        Logger.e("error device not return accept charactor");
                                        didErrorReceivedDate("error device not return accept charactor");
                                    }
                                    return;
                                }
                                Thread.Sleep(500);
                                ++trycount;
                            }

                            //trans sData
                            int i = 0;
                            Console.WriteLine(sData.Split('!').Count());
                            // totalCnt is the number of pieces around the '!' marks. For "A!B!"
                            // the split gives "A", "B" and "", so 3; after the second '!'
                            // iLineNumber is 2, and 2 / 3 × 100 is rounded by Convert.ToInt16 to
                            // 67.
                            var totalCnt = sData.Split('!').Count();
                            while (i < sData.Length)
                            {
                                // Writes one character per call. Write(string) encodes with the
                                // port's encoding, which is ASCII unless changed, so characters
                                // outside ASCII go out as '?'.
                                objPort.Write(sData.Substring(i, 1));
                                if (sData.Substring(i, 1) == "!")
                                {
                                    // Shared with download progress through the static field. It
                                    // is reset after the loop and in the catch so the next
                                    // transfer starts at zero.
                                    ++iLineNumber;
                                    int percentage = Convert.ToInt16((double)iLineNumber / totalCnt * 100);
                                    if (didReceivedProgressDate != null)
                                    {
                                        didReceivedProgressDate(percentage);//进度条 2021.5.5
                                    }

                                    sReceiveString2 = objPort.ReadExisting();
                                    // Polls every 100 ms until a read holds the "&", and gives up
                                    // after 100 polls, about 10 s.
                                    trycount = 0;
                                    while (sReceiveString2.Length == 0 || !sReceiveString2.Contains("&"))
                                    {
                                        if (++trycount > 100)
                                        {
                                            throw new IOException("error device not return accept charactor");
                                        }
                                        Thread.Sleep(100);
                                        sReceiveString2 = objPort.ReadExisting();
                                    }
                                }
                            
                                ++i;
                            }

                            // Reset here as well as in the catch, so a completed upload leaves the
                            // counter at zero.
                            iLineNumber = 0;
                            objPort.Close();
                            isStartTransmission = false;
                            // Raised on this background thread, not on the caller's thread.
                            if (didEndReceivedDate != null)
                            {
                                didEndReceivedDate(true);
                            }
                        }
                        else
                        {
                            Logger.e("device port is not open");
                            throw new IOException("device port is not open");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A port that is missing, busy or stops answering ends the upload here: the
                        // port is released and the screen learns of it through the error event.
                        Logger.e(ex.Message);
                        // objPort can still be null or closed if the constructor or Open threw, so
                        // closing is guarded.
                        if (objPort != null && objPort.IsOpen)
                        {
                            objPort.Close();
                        }
                        iLineNumber = 0;
                        isStartTransmission = false;
                        if (didErrorReceivedDate != null)
                        {
                            didErrorReceivedDate(ex.Message);
                        }
                    }
                });
                // A background thread does not keep the process alive, so closing the application
                // stops an upload partway through.
                tSendData.IsBackground = true;
                tSendData.Start();
            }
            catch (IOException ex)
            {
                Logger.e(ex.Message);
                if (didErrorReceivedDate != null)
                {
                    didErrorReceivedDate(ex.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
                if (didErrorReceivedDate != null)
                {
                    didErrorReceivedDate(ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends 'a' and returns at once. The records arrive through cbPortDataReceived, which
        /// closes the port and raises didEndReceivedDate or didEmptyReceivedDate. Needs a port name
        /// set by isDeviceAvailable or RewriteFlash; without one didErrorReceivedDate is raised, as
        /// for any IOException here.
        /// </summary>
        public void getDeviceTestData()
        {
            try
            {
                if (sComPortName == null || sComPortName.Length == 0)
                {
                    Logger.e("com port is not detection");
                    throw new IOException("com port not avaliable");
                }
                // Each call attaches the handlers to a new port; cbPortDataReceived detaches them
                // once the final '@' arrives.
                objPort = new SerialPort(sComPortName, BAUD_RATE, DEFAULT_PARITY, DATA_TYPE, DEFAULT_STOPBITES);
                objPort.DataReceived += new SerialDataReceivedEventHandler(cbPortDataReceived);
                objPort.ErrorReceived += new SerialErrorReceivedEventHandler(cbPortErrorReceived);
                objPort.Open();
                // Null, so the first chunk starts the buffer; C# string concatenation treats null
                // as empty.
                sReceiveString = null;
                if (objPort.IsOpen)
                {
                    // GET_DATA makes cbPortDataReceived close the port and convert the records
                    // once '@' arrives.
                    iCMD = COMMAND_TYPE.COMMAND_TYPE_GET_DATA;
                    objPort.Write(RECEIVE_DATE_COMMAND);
                }
                else
                {
                    Logger.e("device port is not open");
                    throw new IOException("device port is not open");
                }
            }
            catch (IOException ex)
            {
                Logger.e(ex.Message);
                if (didErrorReceivedDate != null)
                {
                    didErrorReceivedDate(ex.Message);
                }
            }
        }

        /// <summary>
        /// Asks the tester for its bootloader start address and writes it back after a 'd', storing
        /// it in Constance.DFU_START_ADDRESS. Returns true as soon as that write is made, without
        /// reading a reply, and false on any IOException after closing the port.
        /// </summary>
        public bool doBootLoader()
        {
            try
            {
                if (sComPortName.Length == 0)
                {
                    Logger.e("com port is not detection");
                    throw new IOException("com port not avaliable");
                }
                objPort = new SerialPort(sComPortName, BAUD_RATE, DEFAULT_PARITY, DATA_TYPE, DEFAULT_STOPBITES);
                // DataReceivedHandler fills sReceiveString, which ReadData polls; the handler is
                // detached on each branch of the reply check.
                objPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                objPort.Open();
                sReceiveString = "";
                if (objPort.IsOpen)
                {
                    iCMD = COMMAND_TYPE.COMMAND_TYPE_GET_DATA;
                    objPort.Write(GET_BOOTLOADER_START_ADDRESS_COMMAND);
                    // Waits up to 10 s for '@' or '\r', then returns the reply with '@' removed,
                    // or returns "time out".
                    string bootLoaderStartAddr = this.ReadData(10);
                    
                    //the response和bootloader原碼不一樣,取其substring
                    int iStrlength = GET_BOOTLOADER_START_ADDRESS_COMMAND.Length + 3;
                    // iStrlength is 1 + 3 = 4, so the reply must begin "d0x0"; a reply "d0x0ABCD@"
                    // comes back from ReadData as "d0x0ABCD" and passes.
                    if (bootLoaderStartAddr.Length < iStrlength || bootLoaderStartAddr.Substring(0, iStrlength) != "d0x0")
                    {
                        objPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                        throw new IOException("start address incorrect");
                    }
                    else if(bootLoaderStartAddr == "time out")
                    {
                        objPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                        throw new IOException("fail to get start address");
                    }
                    else
                    {
                        // Drops the leading 'd', so "d0x0ABCD" becomes "0x0ABCD", which is stored
                        // and then sent as "d0x0ABCD".
                        bootLoaderStartAddr = bootLoaderStartAddr.Substring(GET_BOOTLOADER_START_ADDRESS_COMMAND.Length);
                        Constance.DFU_START_ADDRESS = bootLoaderStartAddr;
                        objPort.Write(CHANGE_TO_BOOTLOADER_MODE_COMMAND + bootLoaderStartAddr);
                        objPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                        Logger.e("try to close serial port after 'd'");
                        // The port is closed straight after the switch command is written; no
                        // reply to it is read.
                        objPort.Close();
                        Logger.e("close serial port success");
                        return true;
                    }
                }
                else
                {
                    Logger.e("device port is not open");
                    throw new IOException("device port is not open");
                }
            }
            catch (IOException ex)
            {
                Logger.e(ex.Message);
                if (objPort != null && objPort.IsOpen)
                {
                    objPort.Close();
                }
                return false;
            }
            
        }

        /// <summary>
        /// Reports whether a tester can be reached and records its port and type. It scans Plug and
        /// Play entities and returns true at once for an entity in bootloader mode. Otherwise it
        /// keeps a cached port name if one exists, or handshakes each candidate COM port until one
        /// answers as the expected device type.
        /// </summary>
        public bool isDeviceAvailable()
        {
            if (isUpdating)
            {
                return false;
            }

            SerialPort objTmpCOMPort = null;
            try
            {

                // WMI query over every Plug and Play entity; enumerating Get() walks all of them,
                // so each call costs a full device scan.
                ManagementObjectSearcher results = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");


                List<string> sComPortNameList = new List<string>();

                foreach (ManagementObject mo in results.Get())
                {
                    if (mo["Caption"] != null)
                    {

                        // Entities whose caption holds "(COM" are serial ports. Only those whose
                        // DeviceID contains both the standard VID and PID become candidates.
                        if (mo["Caption"].ToString().Contains("(COM"))
                        {
                            bool bLANDAREN = (mo["DeviceID"].ToString().Contains(Constance.sLANDAREN_STANDARD_VID) && mo["DeviceID"].ToString().Contains(Constance.sLANDAREN_STANDARD_PID));
                            if (bLANDAREN)
                            {
                                //get COM port name
                                int startIndex = mo["Caption"].ToString().IndexOf('(') + 1;
                                int endIndex = mo["Caption"].ToString().IndexOf(')');
                                // This local hides the static field, so the name only goes into
                                // the list here; the static cache is set after a handshake
                                // succeeds.
                                string sComPortName = mo["Caption"].ToString().Substring(startIndex, endIndex - startIndex);
                                sComPortNameList.Add(sComPortName);
                                // isDetected is static and is cleared only when no tester port is
                                // found or on Dispose, so willConnectedLANDARENDevice fires once
                                // per attach, not on every poll.
                                if (!isDetected)
                                {
                                    if (willConnectedLANDARENDevice != null)
                                    {
                                        willConnectedLANDARENDevice();
                                    }
                                }
                                isDetected = true;
                                
                            }
                        }
                        else
                        {
                            // Reached only for entities without "(COM". A bootloader VID/PID match
                            // ends the scan at once with BOOTLOAD_ONLY, and sComPortName and
                            // isDetected are left unchanged.
                            bool bBootLoader = (mo["DeviceID"].ToString().Contains(Constance.sLANDAREN_BOOTLOADER_VID) && mo["DeviceID"].ToString().Contains(Constance.sLANDAREN_BOOTLOADER_PID));
                            if (bBootLoader)
                            {
                                emDeviceType = DEVICE_TYPE.BOOTLOAD_ONLY;
                                Constance.firmwareVersion = ""; //if bootloader mode, clean firmware version 
                                return true;
                            }
                        }
                    }
                }

                // No tester port: the state is reset so the next attach handshakes again and
                // raises the connect event again.
                if (sComPortNameList.Count == 0)
                {
                    emDeviceType = DEVICE_TYPE.NONE;
                    sComPortName = null;
                    isDetected = false;
                    Logger.i("device not plug");
                    return false;
                }



                //when sComPortName.Length == 1, we don't need to get COM port again.
                if (sComPortName != null && sComPortName.Length > 0)
                {
                    return true;
                }

                //get all COM port device then use handshake to check Multi-COM port issue
                foreach (string sTmpComPortName in sComPortNameList)
                {
                    Logger.i("get com port list {0}", sTmpComPortName);
                    try
                    {

                        int getStatusRetryCount = 0;
                        iCMD = COMMAND_TYPE.COMMAND_TYPE_GET_STATUS;
                        objTmpCOMPort = new SerialPort(sTmpComPortName, BAUD_RATE, DEFAULT_PARITY, DATA_TYPE, DEFAULT_STOPBITES);
                        // ReadTimeout bounds only blocking reads. ReadExisting returns at once, so
                        // the loop below sets the real wait.
                        objTmpCOMPort.Encoding = Encoding.UTF8;
                        objTmpCOMPort.ReadTimeout = 2000;
                        objTmpCOMPort.Open();
                        objTmpCOMPort.Write(CHECK_DEVICE_IS_LANDAREN_COMMAND);
                        Logger.i(sTmpComPortName + " write:z");
                        string receiveStatus = objTmpCOMPort.ReadExisting();
                        Logger.i("first handshake result:" + receiveStatus);
                        // Unlike the upload loops, this one adds each read to the last. It sleeps
                        // 200 ms before each of up to 5 extra reads and stops after the sixth
                        // sleep, about 1.2 s, whether or not '@' came.
                        while (receiveStatus.Length == 0 || !receiveStatus.Contains("@"))
                        {
                            Thread.Sleep(200);
                            getStatusRetryCount++;
                            if (getStatusRetryCount > GET_DEVICE_STATUS_RETRY_TIMES)
                            {
                                break;
                            }
                            receiveStatus = receiveStatus + objTmpCOMPort.ReadExisting();
                            
                            Logger.i("retry get result:" + receiveStatus + ", " + getStatusRetryCount.ToString());
                        }
                        Logger.i("final handshake result:" + receiveStatus);
                        // The first comma-separated field must contain
                        // Constance.DEVICE_TYPE_NAME_AE10000. A reply that is empty or has no '@'
                        // is still judged here and usually fails.
                        string[] arrResult = receiveStatus.Split(',');
                        if (arrResult[0].Contains(Constance.DEVICE_TYPE_NAME_AE10000))
                        {
                            Logger.i("arrResult[0]:" + arrResult[0]+ "contains AE10000");
                            try
                            {
                                // Firmware query: a fixed 500 ms wait and then a single read, with
                                // no check for a terminator.
                                objTmpCOMPort.Write(CHECK_DEVICE_FIRMWARE_VERSION);
                                Logger.i(sTmpComPortName + " write:zf\r");
                                Thread.Sleep(500);
                                Constance.firmwareVersion = objTmpCOMPort.ReadExisting();
                                Logger.i("The firmware version is:" + Constance.firmwareVersion);
                                // ZIP_KEY_NAME follows the variant marker found in the version
                                // text. If neither marker appears, it keeps its earlier value.
                                if (Constance.firmwareVersion.Contains("AE12000E"))
                                {
                                    Constance.ZIP_KEY_NAME = "AE12000E";
                                }
                                else if (Constance.firmwareVersion.Contains("AE12000U"))
                                {
                                    Constance.ZIP_KEY_NAME = "AE12000U";
                                }
                            }
                            catch (Exception)
                            {
                                Constance.ZIP_KEY_NAME = "AE12000";
                            }

                            // The port is closed and its name cached below, so later commands
                            // reopen it by name.
                            emDeviceType = DEVICE_TYPE.READWRITE;

                        }
                        else
                        {
                            Logger.i("arrResult[0]:" + arrResult[0] + "does not contains AE10000");
                            objTmpCOMPort.Close();
                            // A port that answers as some other device is closed, and the scan
                            // moves on to the next candidate.
                            continue;
                        }

                        objTmpCOMPort.Close();
                        sComPortName = sTmpComPortName;
                        Logger.i("get com port succeed");
                        return true;

                    }
                    catch (IOException ex)
                    {
                        if (objTmpCOMPort != null && objTmpCOMPort.IsOpen == true)
                            objTmpCOMPort.Close();
                        Logger.e(ex.Message);
                        continue;
                    }
                }
                // No candidate answered: false is returned, while sComPortName stays null and
                // isDetected stays as set above.
                return false;
            }
            catch (Exception ex)
            {
                Logger.e(ex.ToString());
                if (objTmpCOMPort != null && objTmpCOMPort.IsOpen == true)
                    objTmpCOMPort.Close();
                return false;
            }


        }



        /// <summary>
        /// Erases the tester's stored records with 'c' and blocks the caller until a read ends in
        /// '@'. Returns true on that reply and false on timeout or IOException, and raises no
        /// events. sComPortName must be set, since a null name throws from Length and this catch
        /// takes only IOException.
        /// </summary>
        public bool doEraseDeviceData()
        {
            try
            {
                if (sComPortName.Length == 0)
                {
                    Logger.e("com port is not detection");
                    throw new IOException("com port not avaliable");
                }
                objPort = new SerialPort(sComPortName, BAUD_RATE, DEFAULT_PARITY, DATA_TYPE, DEFAULT_STOPBITES);
                objPort.Open();
                if (objPort.IsOpen)
                {
                    iCMD = COMMAND_TYPE.COMMAND_TYPE_ERASE_DATA;
                    objPort.Write(ERASE_DEVICE_DATA_COMMAND);

                    // ReadTimeout applies only to blocking reads. ReadExisting returns at once, so
                    // the loop below does the waiting, every 500 ms until a read ends in '@', and
                    // gives up after 200 polls, about 100 s as erasePrintTitle waits.
                    objPort.ReadTimeout = 2000;
                    string sEraseReply = objPort.ReadExisting();

                    int trycount = 0;
                    while (sEraseReply.Length == 0 || !sEraseReply.Last().Equals('@'))
                    {
                        if (++trycount > 200)
                        {
                            // On timeout the port is closed before returning false, so a later
                            // command can reopen it.
                            objPort.Close();
                            Logger.e("error device not return accept charactor");
                            return false;
                        }
                        Thread.Sleep(500);
                        sEraseReply = objPort.ReadExisting();
                    }

                    objPort.Close();
                    return true;
                }
                else
                {
                    Logger.e("device port is not open");
                    throw new IOException("device port is not open");
                }

            }
            catch (IOException ex)
            {
                Logger.e(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Splits a downloaded record dump by test type, converts each record with its type's
        /// ConvertRawData and saves one report per type that has records. If any step throws, the
        /// exception is shown in a message box and false is returned.
        /// </summary>
        protected bool Convert2HTMLAndSave(string sCSVString)
        {
            try
            {
                //init testType
                Dictionary<int, string> dicCombineString = new Dictionary<int, string>
                {
                    { TestType.batteryTest.representNumber, "" },
                    { TestType.systemTest.representNumber, "" },
                    { TestType.inVehicleTest.representNumber, "" }
                };
                //init testType counter
                Dictionary<int, int> dicCountNumber = new Dictionary<int, int>
                {
                    { TestType.batteryTest.representNumber, 0 },
                    { TestType.systemTest.representNumber, 0 },
                    { TestType.inVehicleTest.representNumber, 0 }
                };

                // Layout: character 0 is skipped, characters 1 to 4 hold the decimal record count,
                // character 5 is skipped and records start at index 6. Anything after the last
                // counted record, such as the closing '@', is ignored.
                String sTmpString = sCSVString.Substring(6);
                // For "0003" the loop runs three times. A count that is not numeric throws
                // FormatException, and more counted records than present make First() throw; both
                // end in the catch.
                for (int i = 0; i < Convert.ToUInt16(sCSVString.Substring(1, 4)); i++)
                {
                    char cTmpChar = sTmpString.First();//取首個字元
                    // The leading character must be a digit: '2' gives 2, and any other character
                    // throws FormatException.
                    int iTestType = Convert.ToInt32(cTmpChar.ToString());//轉為整數
                    dicCountNumber[iTestType]++;//計數累加
                    // Record length up to the 0x13 terminator, not counting it. A missing
                    // terminator gives -1, which Convert.ToUInt16 rejects with OverflowException.
                    int itmp = Convert.ToUInt16(sTmpString.IndexOf("\u0013"));//取item長度
                    //配置item到相對應的TestType
                    String sConverted = TestType.dicRepresentType[iTestType].ConvertRawData(sTmpString.Substring(0, itmp));
                    // Each record goes in front of the ones already held, so a type that receives
                    // A and then B ends up as B followed by A.
                    dicCombineString[iTestType] = sConverted + dicCombineString[iTestType];
                    // Skips past the terminator so the next pass starts at the next record's type
                    // digit.
                    sTmpString = sTmpString.Substring(itmp + 1);
                }

                
                // Types that received no records are skipped, so no empty report is written.
                foreach (KeyValuePair<int, string> entry in dicCombineString)
                {
                    if (entry.Value != "")
                    {
                        TestType.dicRepresentType[entry.Key].saveReportToFile(entry.Value);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // For downloads this runs on the SerialPort event thread, because
                // cbPortDataReceived calls this method.
                MessageBox.Show(ex.ToString());
                return false;
            }
        }
        #region callback function

        private void cbSendPortDataReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Logger.e("data received error");
        }

        private void cbSendPortErrorReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Logger.e("send data error");
        }

        /// <summary>
        /// Only logs; a port error does not end the download or raise any event.
        /// </summary>
        private void cbPortErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Logger.e("data received error");
        }

        /// <summary>
        /// Gathers the download reply chunk by chunk on the SerialPort event thread. It counts 0x13
        /// terminators for progress and, when a chunk ends in '@', finishes according to iCMD.
        /// </summary>
        private void cbPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Set on every chunk, so the busy flag stays true for as long as data keeps
                // arriving.
                isStartTransmission = true;
                string sTmpString = objPort.ReadExisting();
                sReceiveString += sTmpString;
                UInt16 iRecordCount = 0;
                // The count becomes readable once five characters are buffered: a buffer starting
                // "x0040" gives 40. Until then terminators are counted, but no progress is
                // reported.
                if (!(sReceiveString.Length < 5))
                {
                    iRecordCount = Convert.ToUInt16(sReceiveString.Substring(1, 4));
                }
                char[] arrTmpCharacter = sTmpString.ToCharArray();
                foreach (var asciiChar in arrTmpCharacter)
                {
                    int tmpAsciiInt = Convert.ToInt32(asciiChar);
                    // Formats the character code as hex without padding: the character 0x13 gives
                    // "13" and 'A' (0x41) gives "41".
                    string hexValue = string.Format("{0:X}", tmpAsciiInt);
                    if (hexValue == BREAKLINE_CHAR)
                    {
                        iLineNumber++;
                        if (iRecordCount != 0)
                        {
                            // With 40 records, the tenth terminator gives 10 / 40 × 100 = 25.
                            int percentage = Convert.ToInt16((double)iLineNumber / iRecordCount * 100);
                            if (didReceivedProgressDate != null)
                            {
                                didReceivedProgressDate(percentage);//進度條 2021.5.5
                            }
                        }
                    }
                }

                // Only the last character of this chunk decides completion, so an '@' in the
                // middle of a chunk does not end the download.
                if (sTmpString.Last().Equals('@'))
                {
                    // Reset so the next transfer counts from zero.
                    iLineNumber = 0;
                    isStartTransmission = false; //2021.5.5
                    switch (iCMD)
                    {
                        // GET_STATUS only writes the buffer to the console; any iCMD value other
                        // than the two listed does nothing on '@'.
                        case COMMAND_TYPE.COMMAND_TYPE_GET_STATUS:
                            Console.WriteLine(sReceiveString);
                            break;
                        case COMMAND_TYPE.COMMAND_TYPE_GET_DATA:
                            // The port is closed and its handlers removed, and objPort is set to
                            // null, so the next command has to open a new port.
                            objPort.Close();
                            objPort.DataReceived -= new SerialDataReceivedEventHandler(cbPortDataReceived);
                            objPort.ErrorReceived -= new SerialErrorReceivedEventHandler(cbPortErrorReceived);
                            objPort = null;
                            // A reply such as "@" or "x@" is shorter than the header, so it counts
                            // as no records and conversion is not tried.
                            if (sReceiveString.Length <= 2)
                            {
                                if (didEmptyReceivedDate != null)
                                {
                                    didEmptyReceivedDate();
                                }
                            }
                            else if (this.Convert2HTMLAndSave(sReceiveString))
                            {
                                if(didEndReceivedDate != null)
                                    didEndReceivedDate(true);
                            }
                            // Reports that could not be saved are no success: the screen does not
                            // offer to erase the tester.
                            else if (didErrorReceivedDate != null)
                            {
                                didErrorReceivedDate("reports not saved");
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
                iLineNumber = 0;//reset Test 0405
            }
        }
        #endregion

        //print title by bytes(reference CMD sendDataToDevice)
        public void sendPrintingTitleToDevice(byte[] arrBytes)
        {
            // Sends arrBytes as a print title on a background thread and returns at once. The
            // thread performs a 'p' handshake, sends a "$0000!" start frame and then 98-byte
            // frames, each acknowledged by '&', and ends with '@' acknowledged by '#'. It reports
            // through didEndReceivedDate(true) or didErrorReceivedDate.
            try
            {

                var tSendData = new Thread(() =>
                {
                    try
                    {
                        // Checked inside the thread, so a missing name reaches the caller through
                        // the catch and the error event.
                        if (sComPortName == null || sComPortName.Length == 0)
                        {
                            Logger.e("com port is not detection");
                            throw new IOException("com port not avaliable");
                        }
                        objPort = new SerialPort(sComPortName, BAUD_RATE, DEFAULT_PARITY, DATA_TYPE, DEFAULT_STOPBITES);
                        if (!objPort.IsOpen)
                        {
                            objPort.Open();
                        }
                        sReceiveString = null;
                        if (objPort.IsOpen)
                        {
                            iCMD = COMMAND_TYPE.COMMAND_TYPE_SEND_PRINT_TITLE_DATA;
                            objPort.Write(SEND_PRINT_TITLE_TO_DEVICE_COMMAND);
                            string sReceiveString2 = objPort.ReadExisting();
                            int trycount = 0;

                            // Same wait as the upload handshake: the tester must echo 'p' as the
                            // last character of a read, tried up to SEND_DATA_RETRY_TIMES + 1
                            // times with 500 ms sleeps.
                            while (sReceiveString2.Length == 0 || sReceiveString2.Last().ToString() != SEND_PRINT_TITLE_TO_DEVICE_COMMAND)
                            {
                                sReceiveString2 = objPort.ReadExisting();
                                if (trycount > Constance.SEND_DATA_RETRY_TIMES)
                                {
                                    if (didErrorReceivedDate != null)
                                    {
                                        objPort.Close();
                                        Logger.e("error device not return accept charactor");
                                        didErrorReceivedDate("error device not return accept charactor");
                                    }
                                    return;
                                }
                                Thread.Sleep(500);
                                ++trycount;
                            }
                            // Start frame with a fixed body; the payload frames are sent only
                            // after its '&' arrives.
                            byte[] arrStartFrame = System.Text.Encoding.ASCII.GetBytes("$0000!");
                            objPort.Write(arrStartFrame, 0, arrStartFrame.Length);

                            sReceiveString2 = objPort.ReadExisting();
                            // Each reply is polled every 100 ms until a read holds it, for at most
                            // 100 polls, about 10 s.
                            trycount = 0;
                            Thread.Sleep(50);
                            while (sReceiveString2.Length == 0 || !sReceiveString2.Contains("&"))
                            {
                                if (++trycount > 100)
                                {
                                    throw new IOException("error device not return accept charactor");
                                }
                                Thread.Sleep(100);
                                sReceiveString2 = objPort.ReadExisting();
                            }

                            //trans total data
                            int i = 0;
                            Console.WriteLine(arrBytes.Length);
                            // arrBytes.Length must be a multiple of 96, because every frame copies
                            // exactly 96 bytes from i. For 192 bytes two frames go out; a shorter
                            // tail throws IndexOutOfRangeException, which the catch reports.
                            while (i < arrBytes.Length)
                            {
                                byte[] bytes_start;
                                byte[] outBytes;


                                // Frame layout: '$' at index 0, the payload at 1 to 96, and '!' at
                                // index 97.
                                outBytes = new byte[98];
                                bytes_start = System.Text.Encoding.ASCII.GetBytes("$");
                                outBytes[0] = bytes_start[0];

                                for (int j = 0; j < 96; j++)
                                {
                                    outBytes[1 + j] = arrBytes[i + j];
                                }

                                bytes_start = System.Text.Encoding.ASCII.GetBytes("!");
                                bytes_start.CopyTo(outBytes, outBytes.Count() - 1);
                                objPort.Write(outBytes, 0, outBytes.Length);

                                // Progress is worked out from the bytes sent before this frame.
                                // For 960 bytes the ten frames report 0, 10, ... 90, and the end
                                // event follows instead of a 100.
                                int percentage = Convert.ToInt16((double)i / arrBytes.Length * 100);
                                if (didReceivedProgressDate != null)
                                {
                                    didReceivedProgressDate(percentage);//進度條 2021.5.5
                                }

                                Thread.Sleep(50);
                                sReceiveString2 = objPort.ReadExisting();
                                trycount = 0;
                                while (sReceiveString2.Length == 0 || !sReceiveString2.Contains("&"))
                                {
                                    if (++trycount > 100)
                                    {
                                        throw new IOException("error device not return accept charactor");
                                    }
                                    Thread.Sleep(100);
                                    sReceiveString2 = objPort.ReadExisting();
                                }
                                i += 96;
                            }
                            // '@' closes the title, and the tester confirms with '#', not with
                            // '&'.
                            objPort.Write(SEND_END_TO_PRINT_TITLE_TO_DEVICE_COMMAND);
                            Thread.Sleep(50);
                            sReceiveString2 = objPort.ReadExisting();
                            trycount = 0;
                            while (sReceiveString2.Length == 0 || !sReceiveString2.Contains("#"))
                            {
                                if (++trycount > 100)
                                {
                                    throw new IOException("error device not return accept charactor");
                                }
                                Thread.Sleep(100);
                                sReceiveString2 = objPort.ReadExisting();
                            }
                            // This method never touches isStartTransmission.
                            objPort.Close();
                            if (didEndReceivedDate != null)
                            {
                                didEndReceivedDate(true);
                            }
                        }
                        else
                        {
                            Logger.e("device port is not open");
                            throw new IOException("device port is not open");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.e(ex.Message);
                        if (objPort != null && objPort.IsOpen)
                        {
                            objPort.Close();
                        }
                        Console.WriteLine("在這爆" + new StackTrace(true).GetFrame(0).GetFileLineNumber()); //2021.5.5
                        if (didErrorReceivedDate != null)
                        {
                            didErrorReceivedDate(ex.Message);
                        }
                    }
                });
                // A background thread, as in sendDataToDevice, so it does not hold the process
                // open.
                tSendData.IsBackground = true;
                tSendData.Start();
            }
            catch (IOException ex)
            {
                Logger.e(ex.Message);
                var lineNumber = new StackTrace(true).GetFrame(0).GetFileLineNumber(); // 取得該行號
                Console.WriteLine("在這爆"+lineNumber); //2021.5.5
                if (didErrorReceivedDate != null)
                {
                    didErrorReceivedDate(ex.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
                if (didErrorReceivedDate != null)
                {
                    didErrorReceivedDate(ex.Message);
                }
            }

        }

        /// <summary>
        /// Erases the print title with 'g' and blocks the caller, reading about once a second until
        /// a read ends in '@'. On that reply it raises didEndReceivedDate(true) on the calling
        /// thread and returns true. On timeout it closes the port, raises the error event and
        /// returns false; any other exception returns false without an event.
        /// </summary>
        public bool erasePrintTitle()
        {
            //208回 g
            try
            {
                if (sComPortName.Length == 0)
                {
                    Logger.e("com port is not detection");
                    throw new IOException("com port not avaliable");
                }
                objPort = new SerialPort(sComPortName, BAUD_RATE, DEFAULT_PARITY, DATA_TYPE, DEFAULT_STOPBITES);
                objPort.Open();
                if (objPort.IsOpen)
                {
                    objPort.Write(ERASE_PRINT_TITLE);
                    objPort.ReadTimeout = 2000;
                    string sEraseReply = objPort.ReadExisting();
                    Console.WriteLine(sEraseReply);

                    int trycount = 0;
                    // trycount is checked before it is increased, so the loop makes 101 one-second
                    // sleeps, about 101 s, before giving up.
                    while (sEraseReply.Length == 0 || sEraseReply.Substring(sEraseReply.Length - 1) != "@")//有時erase失敗,也不當作失敗 2020.9.24
                    {
                        if (trycount > 100)
                        {
                            objPort.Close();
                            Logger.e("error device not return accept characto, response = {0}", sEraseReply);
                            if (didErrorReceivedDate != null)
                            {
                                didErrorReceivedDate("error device not return accept charactor");
                            }
                            return false;
                        }
                        ++trycount;
                        Thread.Sleep(1000);
                        sEraseReply = objPort.ReadExisting();
                        Console.WriteLine(sEraseReply);
                    }
                    objPort.Close();
                    if (didEndReceivedDate != null)
                    {
                        didEndReceivedDate(true);
                    }

                }
                else
                {
                    Logger.e("device port is not open");
                    throw new IOException("device port is not open");
                }
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
                return false;
            }
            return true;
        }

        #region flash rewrite

        /// <summary>
        /// Writes the image in flashFilePath to the tester over the serial port, blocking the
        /// caller. It finds the port by USB VID/PID, opens it and handshakes with 'z'. It announces
        /// the padded size and checksum with "rf", sends 4096-byte packets each acknowledged by
        /// "rs", then reads the firmware version. Progress goes to controlProgressBar from
        /// startPercent upward, and every failure is thrown to the caller.
        /// </summary>
        public void RewriteFlash(BootloaderCommand.didChangeToBootloaderModeProgress controlProgressBar, int startPercent, string flashFilePath)
        {
            // Emptied so the first ReadData sees only replies to this call.
            sReceiveString = "";
            PnPEntityInfo[] arrUsbDevice;
            int tryCount = 0;
            do
            {
                Thread.Sleep(100);
                arrUsbDevice = EZUSB.WhoUsbDevice(Constance.LANDAREN_STANDARD_VID, Constance.LANDAREN_STANDARD_PID);
                Console.WriteLine("tryCount = " + tryCount);
                // Queries every 100 ms. tryCount reaches 100 on the hundredth query, so the method
                // throws after about 10 s, even if that last query found the device. This throw
                // lies outside the try, which is fine because no port is open yet.
                if (++tryCount == 100)
                {
                    throw new Exception("Can not find device. Please try again");
                }
            } while (arrUsbDevice == null);

            if (arrUsbDevice != null)
            {
                int startIndex = 0;
                int endIndex = 0;
                // Each device name is parsed like a caption ending "(COM7)". With several matches
                // the last one wins, and it is written to the static sComPortName that later
                // commands use.
                foreach (PnPEntityInfo info in arrUsbDevice)
                {
                    startIndex = info.Name.IndexOf('(') + 1;
                    endIndex = info.Name.IndexOf(')');
                    sComPortName = info.Name.Substring(startIndex, endIndex - startIndex);
                }
            }

            try
            {
                var tmpReopenPortCnt = 0;
                // Up to 10 open attempts, 1 s apart. Each attempt builds a new SerialPort and
                // attaches the handler, and a failed Open leaves objPort closed so the loop
                // repeats.
                do
                {
                    try
                    {
                        //connecting serial port
                        objPort = new SerialPort(sComPortName, BAUD_RATE, DEFAULT_PARITY, DATA_TYPE, DEFAULT_STOPBITES);
                        objPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                        Logger.i("try to open serial port :" + sComPortName);
                        objPort.Open();
                    }
                    catch (Exception ex)
                    {
                        tmpReopenPortCnt++;
                        Logger.e(ex.Message + ",fail times = " + tmpReopenPortCnt);
                        Thread.Sleep(1000);
                    }

                } while (objPort.IsOpen == false && tmpReopenPortCnt < 10);
                // Ten failures throw a translated message; finally then finds the port closed and
                // only detaches the handler.
                if (!(tmpReopenPortCnt < 10))
                {
                    Logger.e("fail to open serial port when rewriting flash ,fail times = " + tmpReopenPortCnt);
                    throw new Exception(Translator.getCurrentValue("resRewriteFlashFail"));
                }
                Logger.i("open serial port " + sComPortName + "success");

                //getting bootloader start address
                string btlStartAddress = "time out";
                int tryHandShakeCnt = 0;
                do
                {
                    // Each 'z' waits up to 1 s. Any reply ending in '@' or '\r' ends the loop; its
                    // content is not checked.
                    objPort.Write(CHECK_DEVICE_IS_LANDAREN_COMMAND);
                    Logger.e("send z to tester");
                    btlStartAddress = ReadData(1);
                    Console.WriteLine("handshake失敗 = " + tryHandShakeCnt + "次");
                    tryHandShakeCnt++;
                } while (btlStartAddress == "time out" && tryHandShakeCnt < 10);

                if (btlStartAddress == "time out")
                {
                    Logger.e("handshake失敗，handshake失敗" + tryHandShakeCnt + "次");
                    throw new Exception(Translator.getCurrentValue("resRewriteFlashFail"));
                }

                DateTime startTime = DateTime.Now;
                byte[] byteArray;
                long totalBinLength;
                Queue<byte> queByte;
                // The whole file is read into memory. FileMode.Open throws if the file is missing,
                // and that exception passes through finally to the caller.
                using (FileStream fileStream = new FileStream(flashFilePath, FileMode.Open))
                using (BinaryReader bReader = new BinaryReader(fileStream))
                {
                    totalBinLength = fileStream.Length;
                    byteArray = bReader.ReadBytes((int)totalBinLength);
                    queByte = new Queue<byte>(byteArray);
                }

                // Padded with zeros to a multiple of 4096: a 5000-byte file becomes 8192 bytes,
                // and that padded length is the one announced and sent.
                byteArray = FillArrayToMutipleOf4096(byteArray);
                totalBinLength = byteArray.Length;

                // XOR checksum of the padded image, byte-reversed and then written as hex. For
                // words 01 02 03 04 and 10 20 30 40 the XOR is 11 22 33 44, which becomes
                // "44332211".
                byte[] arrCRC = FlashCRC(byteArray);
                Array.Reverse(arrCRC);
                string sFlashCRC = BitConverter.ToString(arrCRC).Replace("-", "");
                // For 8192 bytes the length is "2000", so the command sent is
                // "rf,0,2000,44332211@" with that checksum.
                string rfType = "0" + "," + totalBinLength.ToString("X");
                objPort.Write("rf" + "," + rfType + "," + sFlashCRC + "@");
                Logger.e("send: rf" + "," + rfType + "," + sFlashCRC + "@");

                //check the first handshake result whether available.
                string result = ReadData(10);//Q：是否要用iCheckDataXTime等待device準備好寫入的狀態Ａ：device進bootloader的時候會把ＥＦＣ７清掉
                // After ReadData removes '@', the reply must be exactly "rf"; "rf\r" or a timeout
                // fails.
                if (result != "rf")
                {
                    Logger.e("要求燒錄失敗，response = " + result);
                    throw new Exception(Translator.getCurrentValue("resRewriteFlashFail"));
                }

                startPercent = startPercent + 2;
                controlProgressBar(startPercent);

                //burning flash by little package1000
                Int32 iTotalPackageLength = Convert.ToInt32("1000", 16);
                for (int i = 0; i < totalBinLength; i += iTotalPackageLength)
                {
                    byte[] byPacket1000 = new byte[iTotalPackageLength];
                    Array.Copy(byteArray, i, byPacket1000, 0, iTotalPackageLength);
                    objPort.Write(byPacket1000, 0, iTotalPackageLength);
                    // Each packet waits up to 10 s for "rs" before the next one is sent.
                    result = ReadData(10);

                    if (result != "rs")
                    {
                        Logger.e("燒錄第" + (i / iTotalPackageLength) + "包失敗，response = " + result);
                        throw new Exception(Translator.getCurrentValue("resRewriteFlashFail"));
                    }

                    // With startPercent 10, the bar first shows 12. For 8192 bytes, i = 4096 then
                    // gives 12 + 0.5 × 88 = 56, and the last packet reports before reaching 100.
                    var percentage = startPercent + (int)((float)i / totalBinLength * (100 - startPercent));
                    controlProgressBar(percentage);
                }

                Logger.i("燒錄flash成功");
                TimeSpan timespan = DateTime.Now - startTime;
                var rewriteTime = timespan.TotalMilliseconds.ToString();
                Console.WriteLine("flash rewrite耗時" + rewriteTime + "ms");

                // 刷成功抓版號
                objPort.Write(CHECK_DEVICE_FIRMWARE_VERSION);
                Logger.i("write:zf\r");
                Constance.firmwareVersion = ReadData(10);
                Logger.i("The firmware version is:" + Constance.firmwareVersion);
                getFirmwareVersion(objPort);
            }
            finally
            {
                // Runs on success and on every throw after the USB search. A port that is still
                // open is closed after a 500 ms pause.
                if (objPort != null && objPort.IsOpen)
                {
                    Thread.Sleep(500);
                    objPort.Close();
                }
                // Removing a newly built delegate works because delegate equality compares the
                // target and the method.
                objPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
            }
        }

        /// <summary>
        /// Runs on the SerialPort event thread and appends each chunk to sReceiveString, which
        /// ReadData polls on the caller's thread. Used by doBootLoader and RewriteFlash.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            sReceiveString += sp.ReadExisting();
        }

        /// <summary>
        /// Blocks until sReceiveString holds '@' or '\r', or until timeOut seconds pass, polling
        /// every 100 ms. It returns the buffer without '@' and empties it, or returns "time out"
        /// and leaves the buffer as it is. '\r' is kept: "rs@" gives "rs", but "1.2\r" stays
        /// "1.2\r".
        /// </summary>
        private string ReadData(int timeOut = 10)
        {
            DateTime start = DateTime.Now;
            while (!(sReceiveString.Contains("@") || sReceiveString.Contains("\r")) && (DateTime.Now - start).TotalSeconds < timeOut)
            {
                Thread.Sleep(100);
            }
            // A 10 ms pause lets the rest of the same reply arrive before the buffer is taken.
            Thread.Sleep(10);
            // The outcome depends on elapsed time measured after that pause, not on whether the
            // marker arrived.
            if ((DateTime.Now - start).TotalSeconds >= timeOut)
            {
                Logger.e("等待data時間 : " + (DateTime.Now - start).TotalSeconds);
                return "time out";
            }
            else
            {
                Logger.e("完整receive字串 : Q" + sReceiveString + "Q");
                string sTmpFormatterString = sReceiveString.Replace("@", "");
                sReceiveString = "";
                return sTmpFormatterString;
            }
        }

        // 刷成功抓版號
        public void getFirmwareVersion(SerialPort objPort)
        {
            // ReadData only sees replies if DataReceivedHandler is attached to objPort, a
            // parameter that hides the field of the same name. ZIP_KEY_NAME follows the variant
            // marker and stays unchanged if neither appears. A failure, such as writing to a
            // closed port, sets the default key.
            try
            {
                objPort.Write(CHECK_DEVICE_FIRMWARE_VERSION);
                Logger.i("write:zf\r");
                Constance.firmwareVersion = ReadData(10);
                Logger.i("The firmware version is:" + Constance.firmwareVersion);
                if (Constance.firmwareVersion.Contains("AE12000E"))
                {
                    Constance.ZIP_KEY_NAME = "AE12000E";
                }
                else if (Constance.firmwareVersion.Contains("AE12000U"))
                {
                    Constance.ZIP_KEY_NAME = "AE12000U";
                }
            }
            catch (Exception)
            {
                Constance.ZIP_KEY_NAME = "AE12000";
            }
        }

        private byte[] FlashCRC(byte[] fullArray)
        {
            // Padding again leaves an already padded array unchanged, and a multiple of 4096 is
            // also a multiple of 4, so i + 3 stays in range.
            fullArray = FillArrayToMutipleOf4096(fullArray);
            byte[] range = new byte[4];
            for (int i = 0; i < fullArray.Length; i += 4)
            {
                byte[] part = new byte[] { fullArray[i], fullArray[i + 1], fullArray[i + 2], fullArray[i + 3] };
                for (int num = 0; num < part.Length; num++)
                {
                    // XORs each byte into the same column of range, so range[0] collects bytes 0,
                    // 4, 8 and so on: 01 then 10 gives 11.
                    range[num] = (byte)(part[num] ^ range[num]);
                }
            }
            return range;
        }

        /// <summary>
        /// Pads with zero bytes up to the next multiple of 4096. 5000 % 4096 is 904, so the gap is
        /// 3192 and the result has 8192 bytes. An exact multiple, including an empty array, is
        /// returned as the same array, and an empty image then sends no packets.
        /// </summary>
        private byte[] FillArrayToMutipleOf4096(byte[] readBin_ByteArray)
        {
            //start add 0x00 to be mutiple 4096(req by device)
            if (readBin_ByteArray.Length % 4096 != 0)
            {
                int gap = 4096 - readBin_ByteArray.Length % 4096;
                List<Byte> listByte = new List<Byte>();
                listByte.AddRange(readBin_ByteArray);
                for (int x = 0; x < gap; x++)
                {
                    listByte.Add(0);
                }
                return listByte.ToArray();
            }
            return readBin_ByteArray;
        }
        #endregion


    }

}
