/*
 * Holds the program's shared settings as public static fields and constants: retry counts, key
 * strings, USB identifiers, folder and file names, file-dialog filters, device type names and
 * image sizes. The folder paths are built once, when the class is first used, from the current
 * user's Desktop and Personal folders. Each folder path ends with the platform separator, so a
 * file name can be appended directly. Most fields are static but not readonly, so any code can
 * change them at run time, while the const ones are fixed at compile time and copied into each
 * caller.
 */
using System;
using System.IO;

namespace BatteryCharger
{
    public class Constance
    {
        public static bool IS_PRODUCT = false;

        public static int SEND_DATA_RETRY_TIMES = 5;
        public static int INIT_DEVICE_RETRY_TIMES = 2;

        /// <summary>
        /// Functions turns this string into ASCII bytes and uses them as both the DES key and the
        /// IV, so it must stay eight ASCII characters. Changing its text makes strings encrypted
        /// earlier unreadable.
        /// </summary>
        public static string ENCRYPT_KEY = "changeme";
        public static string SHOW_HIDDEN_KEY = "landaren";

        //HID device info BT900 / BT1000
        public static UInt16 LANDAREN_STANDARD_PID = 0x5740;
        /// <summary>
        /// Each identifier is stored twice, as a number and as four uppercase hex digits with no
        /// prefix, and the two forms must be changed together.
        /// </summary>
        public static UInt16 LANDAREN_STANDARD_VID = 0x0483;
        public static string sLANDAREN_STANDARD_PID = "5740";
        public static string sLANDAREN_STANDARD_VID = "0483";

        //HID device info for bootloader
        public static UInt16 LANDAREN_BOOTLOADER_PID = 0xDF11;
        /// <summary>
        /// The bootloader pair has the same VID as the standard pair above, so only the PID tells
        /// the two modes apart.
        /// </summary>
        public static UInt16 LANDAREN_BOOTLOADER_VID = 0x0483;
        public static string sLANDAREN_BOOTLOADER_PID = "DF11";
        public static string sLANDAREN_BOOTLOADER_VID = "0483";

        //devicename for SCSI disk
        public static string MASH_NAME = "LANDAREN_BATTERY_TESTER";

        public static int DATA_LIMIT_NUMBER = 9999;

        /// <summary>
        /// Each path here is computed from the user profile once, at class initialisation, so later
        /// changes to those system folders are not picked up.
        /// </summary>
        public static string BATTERY_COPY_PATH = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + Path.DirectorySeparatorChar;
        /// <summary>
        /// createApplicationFolder creates this folder and marks it hidden; the copy folder below
        /// is created visible by createAppCopyFolder.
        /// </summary>
        public static string BATTERYTESTER_SAVE_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar + ".batterytester_AE12000" + Path.DirectorySeparatorChar;
        public static string BATTERYTESTER_COPY_SAVE_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar + "BatteryTester" + Path.DirectorySeparatorChar;
        /// <summary>
        /// This is a relative fragment with no root, so it only becomes a usable path once it is
        /// appended to some base folder.
        /// </summary>
        public static string BATTERYTESTER_IMAGE_SAVE_FOLDER = String.Format("{0}{1}", "images", Path.DirectorySeparatorChar);
        public static string BATTERYTESTER_BT_REPORT_FILE_NAME = "BatteryBTReport.html";
        public static string BATTERYTESTER_EV_REPORT_FILE_NAME = "BatteryEVReport.html";
        public static string BATTERYTESTER_SYSTEM_REPORT_FILE_NAME = "SystemReport.html";
        public static string BATTERYTESTER_SS_REPORT_FILE_NAME = "BatterySSReport.html";
        public static string BATTERYTESTER_IR_REPORT_FILE_NAME = "BatteryIRReport.html";
        public static string BATTERYTESTER_IN_VEHICLE_TEST_REPORT_FILE_NAME = "InVehicleTestReport.html";
        public static string BATTERYTESTER_SYSTEM_LOGGER_FILE_NAME = "landaren.log";
        public static string PREV_EXPORT_FILE_PATH_RECORD = "ep.pth";

        /// <summary>
        /// These filters alternate a label and a pattern, separated by '|', which is the format
        /// file dialogs expect in their Filter property.
        /// </summary>
        public static string IMPORT_EXPORT_FILE_EXT = "HTML|*.html|EXCEL|*.xlsx|PDF|*.pdf";
        public static string IMPORT_PRINT_TITLE_IMAGE_FILE_EXT = "BMP|*.bmp|PNG|*.png|JPEG|*.jpg";
        public static string IMPORT_BIN_FILE_EXT = "BIN File|*.bin";
        public static string DATE_FILE_EXT = "html";
        public static string ENCRYPT_FILE_EXT = "TEXT|*.txt";
        public static string ENCRYPT_OUT_FILE = "LANDAREN|*.landaren";
        /// <summary>
        /// This is the bare extension, with no dot, that matches the pattern in ENCRYPT_OUT_FILE
        /// above.
        /// </summary>
        public static string ENCRYPT_OUT_FILE_EXT = "landaren";

        /// <summary>
        /// Because the device names are const, they can be used as switch case labels. The ZIP
        /// fields placed among them are ordinary statics.
        /// </summary>
        public const string DEVICE_TYPE_NAME_BT2000 = "DHCBT2000";
        public const string DEVICE_TYPE_NAME_BT2000SS = "DHCBT2000SS";
        public const string DEVICE_TYPE_NAME_BT2000HD = "DHCBT2000HD";
        public const string DEVICE_TYPE_NAME_BT2000PLUS = "DHCBT2000+";
        public const string DEVICE_TYPE_NAME_BT2300 = "DHCBT2300";
        public const string DEVICE_TYPE_NAME_BT2000EV = "DHCBT2000EV";
        public const string DEVICE_TYPE_NAME_BT900 = "DHCBT900";
        public const string DEVICE_TYPE_NAME_BT1000 = "DHCBT1000";
        public const string DEVICE_TYPE_NAME_AE10000 = "AE10000";
        public static string ZIP_KEY_NAME = "AE12000";
        public const string DEVICE_TYPE_NAME_BT2300_PLUS = "DHCBT2300+";
        public static string ZIP_Password = "ZIP_PASSWORD_PLACEHOLDER";
        public static string firmwareVersion = "";

        //application 최초 실행 여부 key
        public static bool IS_FIRST_USE = false;

        public static int TEST_REPORT_COLUMN_NUMBER = 18;
        public static int availableExcelVersion = 12;

        /// <summary>
        /// 384 pixels at 8 per byte gives 48 bytes per row, which matches the 48-byte line from
        /// CreateRecognizeLine. BitmapToByteArray sizes every row from this width.
        /// </summary>
        public const int IMPORT_IMAGE_WIDTH = 384; //one raw
        public const int IMPORT_IMAGE_HEIGHT = 80; //height raws


        public static string DFU_START_ADDRESS = "0x08005000";
    } //end class
} //end namespace
