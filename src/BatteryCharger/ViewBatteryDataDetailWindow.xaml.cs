/*
 * Shows one kind of battery test report as HTML in a WebBrowser control and lets the user search,
 * select, delete, print and export its rows; for the warrantyCode report it also adds blank rows
 * and decodes a 20-character code typed into a row into readable fields. The report markup comes
 * from the TestType extension methods and is kept in sHtml, while the filtered page from a search
 * is kept in sSearchHtml, with bIsSearchMode telling print and export which one to use. Script in
 * the page calls back into this window through the scripting helper to edit, delete or decode rows
 * and to park the focused element id and caret position. Row selection is read from the checkboxes
 * named cbdelete in the live document, and rows are cut out of the markup by regular expressions
 * that match a tr with a given id plus htmlITAG following tags. A named mutex per report type lets
 * the caller ask canUse whether that name was newly created by this window.
 */
using BatteryTester;
using mshtml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WPFLocalizeExtension.Extensions;

namespace BatteryCharger
{
    /// <summary>
    /// ViewBatteryDataDetailWindow.xaml 的互動邏輯
    /// </summary>
    public partial class ViewBatteryDataDetailWindow : Window
    {
        /// <summary>
        /// Full report markup shown when no search is active; rebuilt after edits, deletes, adds
        /// and decodes, and restored by clearing the search.
        /// </summary>
        private string sHtml = null;
        /// <summary>
        /// Page built by the last search, used by print and export instead of the full report while
        /// bIsSearchMode is true.
        /// </summary>
        private string sSearchHtml = null;
        private ExportToExcelProgressBarWindow showBarWindow;
        /// <summary>
        /// Set by any edit from the page, so the next search first reloads the report instead of
        /// filtering stale markup.
        /// </summary>
        private bool bIsModify = false;
        /// <summary>
        /// True after a search with non-empty text, false after an empty search or a clear.
        /// </summary>
        private bool bIsSearchMode = false;
        /// <summary>
        /// Marks an Excel export so the common success message is skipped for it, and is reset
        /// right after that check.
        /// </summary>
        private bool isExportExcel = false;
        /// <summary>
        /// Owner control given by the caller; after a delete that leaves no test rows it is cast to
        /// ViewBatteryDataWindow, so it must be set to one before that path runs.
        /// </summary>
        public UserControl uiControl = null;
        /// <summary>
        /// The createdNew result of the named mutex: true only if no open handle to that name
        /// existed when this window was built.
        /// </summary>
        private bool bFlag = false;
        /// <summary>
        /// Report kind whose markup, column count and edit/delete calls drive every view and filter
        /// in this window.
        /// </summary>
        private DeviceDataConverter.TestType objReportType;
        /// <summary>
        /// Id of the page element that had focus and its caret position, stored for the page
        /// script; they live here so they outlast each NavigateToString, which replaces the
        /// document and its script state.
        /// </summary>
        private string focusingID;
        private int focusingCursorPos;
        /// <summary>
        /// Handle to the per-report-type named mutex; it is only used for its existence, never
        /// waited on or released.
        /// </summary>
        private Mutex objMutex;

        /// <summary>
        /// Builds the window for one report type, wires hover, leave and press images for all six
        /// image buttons, loads the report into the browser and exposes the scripting helper to the
        /// page.
        /// </summary>
        public ViewBatteryDataDetailWindow(DeviceDataConverter.TestType testType)
        {
            // Not owned initially; bFlag records whether this call created the name, which is what
            // canUse reports to the caller.
            objMutex = new Mutex(false, "ViewBatteryDataDetailWindow" + testType.ToString(), out bFlag);
            InitializeComponent();
            // The add button is hidden by default and only shown for the warrantyCode report, the
            // only type doAddClick writes to.
            if (testType == DeviceDataConverter.TestType.warrantyCode)
            {
                btnAddReport.Visibility = Visibility.Visible;
            }
            btnExportReport.MouseEnter += btnMouseEnter;
            btnExportReport.MouseLeave += btnMouseLeave;
            btnExportReport.MouseLeftButtonDown += btnMouseDown;

            btnPrintReport.MouseEnter += btnMouseEnter;
            btnPrintReport.MouseLeave += btnMouseLeave;
            btnPrintReport.MouseLeftButtonDown += btnMouseDown;

            btnSearch.MouseEnter += btnMouseEnter;
            btnSearch.MouseLeave += btnMouseLeave;
            btnSearch.MouseLeftButtonDown += btnMouseDown;

            ClearSearch.MouseEnter += btnMouseEnter;
            ClearSearch.MouseLeave += btnMouseLeave;
            ClearSearch.MouseLeftButtonDown += btnMouseDown;

            btnDeleteReport.MouseEnter += btnMouseEnter;
            btnDeleteReport.MouseLeave += btnMouseLeave;
            btnDeleteReport.MouseLeftButtonDown += btnMouseDown;

            btnAddReport.MouseEnter += btnMouseEnter;
            btnAddReport.MouseLeave += btnMouseLeave;
            btnAddReport.MouseLeftButtonDown += btnMouseDown;
            SearchText.BorderBrush = null;

            // The report type is stored before the markup is fetched because every later call,
            // including the script callbacks, goes through it.
            objReportType = testType;
            sHtml = objReportType.getReportHTML();
            wbResultView.NavigateToString(sHtml);

            // Each helper event is forwarded to a public method of this window; the WebBrowser
            // hands ObjectForScripting to page script as window.external.
            ObjectForScriptingHelper anObjForScripting = new ObjectForScriptingHelper();
            anObjForScripting.didDeleteData += didDeleteData;
            anObjForScripting.didEditData += didEditData;
            anObjForScripting.decodeWarrantyCode += decodeWarrantyCode;
            anObjForScripting.saveTextID += saveTextID;
            anObjForScripting.getTextID += getTextID;
            anObjForScripting.saveCursorPos += saveCursorPos;
            anObjForScripting.getCursorPos += getCursorPos;
            wbResultView.ObjectForScripting = anObjForScripting;
        }
        /// <summary>
        /// Closes the mutex handle so that, once no other handle is open, a later window of the
        /// same type can create the name anew and see canUse true.
        /// </summary>
        public void clearMutex()
        {
            objMutex.Dispose();
            objMutex = null;
        }
        /// <summary>
        /// Reports whether this window created its named mutex; false means a handle to the same
        /// name was already open when it was built.
        /// </summary>
        public Boolean canUse()
        {
            return bFlag;
        }

        #region hover and press btn invoke method
        /// <summary>
        /// Each of the three mouse handlers checks the sender against every image button and
        /// rebinds that button's Source to a localized image key, giving normal, hover and pressed
        /// looks; errors are only logged.
        /// </summary>
        private void btnMouseEnter(object sender, EventArgs e)
        {
            try
            {
                if (sender == btnExportReport)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_exportNEO_hover").SetBinding(btnExportReport, Image.SourceProperty);
                }
                if (sender == btnPrintReport)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_printNEO_hover").SetBinding(btnPrintReport, Image.SourceProperty);
                }
                if (sender == btnSearch)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_search_hover").SetBinding(btnSearch, Image.SourceProperty);
                }
                if (sender == ClearSearch)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_searchReset_hover").SetBinding(ClearSearch, Image.SourceProperty);
                }
                if (sender == btnDeleteReport)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_delete_hover1").SetBinding(btnDeleteReport, Image.SourceProperty);
                }
                if (sender == btnAddReport)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_add_hover1").SetBinding(btnAddReport, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }
        }

        /// <summary>
        /// Puts back the normal image for the button the pointer left, which also undoes the
        /// pressed image from btnMouseDown.
        /// </summary>
        private void btnMouseLeave(object sender, EventArgs e)
        {
            try
            {
                if (sender == btnExportReport)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_exportNEO").SetBinding(btnExportReport, Image.SourceProperty);
                }
                if (sender == btnPrintReport)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_printNEO").SetBinding(btnPrintReport, Image.SourceProperty);
                }
                if (sender == btnSearch)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_search").SetBinding(btnSearch, Image.SourceProperty);
                }
                if (sender == ClearSearch)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_searchReset").SetBinding(ClearSearch, Image.SourceProperty);
                }
                if (sender == btnDeleteReport)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_delete1").SetBinding(btnDeleteReport, Image.SourceProperty);
                }
                if (sender == btnAddReport)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_add").SetBinding(btnAddReport, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }
        }

        /// <summary>
        /// Shows the pressed image on left button down; the normal image returns only on mouse
        /// leave.
        /// </summary>
        private void btnMouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                if (sender == btnExportReport)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_exportNEO_msover").SetBinding(btnExportReport, Image.SourceProperty);
                }
                if (sender == btnPrintReport)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_printNEO_msover").SetBinding(btnPrintReport, Image.SourceProperty);
                }
                if (sender == btnSearch)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_search_msover").SetBinding(btnSearch, Image.SourceProperty);
                }
                if (sender == ClearSearch)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_searchReset_msover").SetBinding(ClearSearch, Image.SourceProperty);
                }
                if (sender == btnDeleteReport)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_delete_msover1").SetBinding(btnDeleteReport, Image.SourceProperty);
                }
                if (sender == btnAddReport)
                {
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_add_msover1").SetBinding(btnAddReport, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }

        }
        #endregion

        #region Javascript event invoke method
        /// <summary>
        /// Called from page script to remember which element had focus, so the script can ask for
        /// it again after the page is reloaded.
        /// </summary>
        public void saveTextID(string id)
        {
            focusingID = id;
        }

        public string getTextID()
        {
            return focusingID;
        }

        /// <summary>
        /// Stores the caret position reported by the page script; getCursorPos returns it
        /// unchanged.
        /// </summary>
        public void saveCursorPos(int cursorPos)
        {
            focusingCursorPos = cursorPos;
        }

        public int getCursorPos()
        {
            return focusingCursorPos;
        }

        /// <summary>
        /// Passes one edited cell, by its index string and new value, to the report type's array
        /// editor.
        /// </summary>
        public void didEditData(string sIndex, string sValue)
        {
            // A failed edit is only logged; bIsModify is still set, so the next search rereads the
            // report either way.
            if (!objReportType.editDataByArray(sIndex, sValue))
            {
                Logger.i("insert data error ");
            }
            bIsModify = true;
        }

        /// <summary>
        /// Rebuilds one warrantyCode row from the code the user typed, writes the whole report back
        /// to its file and reloads the view; it does nothing for other report types or a null
        /// value.
        /// </summary>
        public void decodeWarrantyCode(string sIndex, string sValue)
        {
            if (sValue != null && objReportType.Equals(DeviceDataConverter.TestType.warrantyCode))
            {
                string warrantyCodeHtml = DeviceDataConverter.TestType.warrantyCode.getTableHTML();
                warrantyCodeHtml = TransformWarrantyCode(sValue, warrantyCodeHtml);
                // sIndex must parse as an integer or Convert.ToInt32 throws; its parity picks the
                // row shade, e.g. "0007" gives 7, odd, so #e9e9e9.
                int indexOfsIndex = Convert.ToInt32(sIndex);
                if (indexOfsIndex % 2 == 0)
                {
                    warrantyCodeHtml = warrantyCodeHtml.Replace("{$CELL_COLOR}", "#d5d5d5");
                }
                else
                {
                    warrantyCodeHtml = warrantyCodeHtml.Replace("{$CELL_COLOR}", "#e9e9e9");
                }
                // The number is written back with four digits, e.g. 7 becomes "0007", so the
                // ">sIndex<" lookup below finds it only when sIndex itself came in four-digit
                // form.
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$TEST_NO}>", string.Format("{0:0000}", indexOfsIndex));
                string theReportHtml = DeviceDataConverter.TestType.warrantyCode.getReportHTML();

                // Matches the row's opening tr with this id plus the next htmlITAG tags, which is
                // taken to be the whole row; sIndex goes into the pattern unescaped.
                string pattern = "<tr id=\"" + sIndex + "\">([^>]+>){" + DeviceDataConverter.TestType.warrantyCode.htmlITAG.ToString() + "}";
                Regex aRegex = new Regex(pattern, RegexOptions.IgnoreCase);
                foreach (Match aMatch in aRegex.Matches(theReportHtml))
                {
                    // Both strings are cut at the cell whose text is the index, so the original tr
                    // opening and anything before that cell text are kept and only the rest of the
                    // row is swapped.
                    var idindex1 = aMatch.ToString().IndexOf(">" + sIndex + "<");
                    var idindex2 = warrantyCodeHtml.IndexOf(">" + sIndex + "<");
                    theReportHtml = theReportHtml.Replace(aMatch.ToString().Substring(idindex1), warrantyCodeHtml.Substring(idindex2));
                }
                // The rebuilt report is written to the saved file before the view is reloaded, and
                // kept in sHtml for searching and clearing the search.
                File.WriteAllText(Functions.createApplicationFolder() + DeviceDataConverter.TestType.warrantyCode.saveFileName, theReportHtml);
                sHtml = DeviceDataConverter.TestType.warrantyCode.getReportHTML();
                wbResultView.NavigateToString(sHtml);
            }
        }

        /// <summary>
        /// Fills the row template's placeholders from a 20-character code: the first 19 characters
        /// are a base-36 number whose bits hold the fields, and the last character is a check
        /// value. Any other length just blanks the test result placeholders.
        /// </summary>
        public string TransformWarrantyCode(string code, string warrantyCodeHtml)
        {
            if (code.Length != 20)
            {
                foreach (string s in DeviceDataConverter.TestType.warrantyCode.testResultColumns)
                {
                    warrantyCodeHtml = warrantyCodeHtml.Replace("<{$" + s + "}>", "");
                }
                return warrantyCodeHtml;
            }
            else
            {
                // Only the first 19 characters feed the number; code[19] is kept for the check
                // below.
                char[] base36 = code.Substring(0, 19).ToArray();
                BigInteger bigint = 0;
                // Horner's rule run from the end, so code[18] is the most significant digit and
                // code[0] the least; e.g. with only code[1] = '1' and the rest '0', the result is
                // 1 * 36 = 36.
                for (int i = base36.Count() - 1; i >= 0; i--)
                {
                    // Character codes above '9' (57) are read as letters, 'A' (65) minus 55 giving
                    // 10, up to 'Z' giving 35; others subtract '0' (48).
                    int curr = Convert.ToByte(code[i]);
                    if (curr > 57)
                    {
                        bigint = bigint + (curr - 55);
                    }
                    else
                    {
                        bigint = bigint + (curr - 48);
                    }
                    if (i != 0)
                    {
                        bigint = bigint * 36;
                    }
                }

                // Folds the 8-bit binary of all 19 characters together with XOR, kept as a text
                // string of '0' and '1'.
                string xor = Convert.ToString((int)code[0], 2).PadLeft(8, '0');
                for (var i = 1; i < 19; i++)
                {
                    xor = XorBins(xor, Convert.ToString((int)code[i], 2).PadLeft(8, '0'));
                }
                // Keeps the low five bits, a value 0 to 31; e.g. "1" XOR "A" is 00110001 ^
                // 01000001 = 01110000, whose low five bits 10000 give 16.
                xor = xor.Substring(3, 5);
                // The last character is read as one base-36 digit with the same rule as above, to
                // compare with the five-bit XOR.
                int checksum = Convert.ToByte(code[19]);
                checksum = checksum <= 57 ? checksum - 48 : checksum - 55;
                // On a mismatch the test result placeholders are removed, so the replacements
                // below find nothing left to fill for those names; decoding still runs.
                if (Convert.ToInt32(xor, 2) != checksum)
                {
                    foreach (string s in DeviceDataConverter.TestType.warrantyCode.testResultColumns)
                    {
                        warrantyCodeHtml = warrantyCodeHtml.Replace("<{$" + s + "}>", "");
                    }
                }
                // Field offsets below count from the most significant bit of a 96-bit string. The
                // sign '0' that BigIntToBinaryString puts before a set top bit is trimmed first.
                string theBigIntBinaryString = BigIntToBinaryString(bigint).TrimStart('0').PadLeft(96, '0');

                // Bits 89 to 91 times 10 give degrees, e.g. 011 gives 30°C.
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$TEMPERATURE}>", (Convert.ToInt32(theBigIntBinaryString.Substring(89, 3), 2) * 10).ToString() + "°C");
                // Bits 92 to 94 select the test result text; 110 and 111 have no label and show
                // N/A.
                string result = theBigIntBinaryString.Substring(92, 3);
                switch (result)
                {
                    case "000":
                        result = "Good & Pass";
                        break;
                    case "001":
                        result = "GOOD & RECHARGE";
                        break;
                    case "010":
                        result = "BAD & REPLACE";
                        break;
                    case "011":
                        result = "CAUTION";
                        break;
                    case "100":
                        result = "RECHARGE RETEST";
                        break;
                    case "101":
                        result = "BADCELL REPLACE";
                        break;
                    default:
                        result = "N/A";
                        break;
                }
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$RESULT}>", result);
                // A 6-bit value from bit 95 followed by bits 80 to 84, times 5; e.g. 1 and 00011
                // give 100011 = 35, shown as 175A.
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$CHARGED_AH}>", (Convert.ToInt32(theBigIntBinaryString.Substring(95, 1) + theBigIntBinaryString.Substring(80, 5), 2) * 5).ToString() + "A");
                // State of charge is a 7-bit value: bits 85 to 87 as the high part, bits 72 to 75
                // as the low part.
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$SOC}>", Convert.ToInt32(theBigIntBinaryString.Substring(85, 3) + theBigIntBinaryString.Substring(72, 4), 2).ToString() + "%");
                // An 8-bit value in tenths of a volt from bits 76 to 79 then 64 to 67; e.g. 0111
                // 1000 = 120 gives 12V.
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$END_VOLTAGE}>", (Convert.ToDouble(Convert.ToInt32(theBigIntBinaryString.Substring(76, 4) + theBigIntBinaryString.Substring(64, 4), 2)) / 10).ToString() + "V");
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$FIRST_VOLTAGE}>", (Convert.ToDouble(Convert.ToInt32(theBigIntBinaryString.Substring(68, 4) + theBigIntBinaryString.Substring(56, 4), 2)) / 10).ToString() + "V");
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$FIRST_CCA}>", (Convert.ToInt32(theBigIntBinaryString.Substring(60, 4) + theBigIntBinaryString.Substring(48, 4), 2) * 10).ToString());
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$END_CCA}>", (Convert.ToInt32(theBigIntBinaryString.Substring(52, 4) + theBigIntBinaryString.Substring(40, 4), 2) * 10).ToString());
                // A 9-bit value from bits 44 to 47 then 32 to 36, times 5, so at most 511 * 5 =
                // 2555.
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$SET_CCA}>", (Convert.ToInt32(theBigIntBinaryString.Substring(44, 4) + theBigIntBinaryString.Substring(32, 5), 2) * 5).ToString());
                // Bits 37 to 39 name the rating standard used for the CCA figures; 111 shows N/A.
                result = theBigIntBinaryString.Substring(37, 3);
                switch (result)
                {
                    case "000":
                        result = "CCA";
                        break;
                    case "001":
                        result = "SAE";
                        break;
                    case "010":
                        result = "EN";
                        break;
                    case "011":
                        result = "IEC";
                        break;
                    case "100":
                        result = "JIS";
                        break;
                    case "101":
                        result = "DIN";
                        break;
                    case "110":
                        result = "CA";
                        break;
                    default:
                        result = "N/A";
                        break;
                }
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$RATING}>", result);
                // Bits 24 to 27 give the month and bits 11 to 15 the day, both printed as raw
                // numbers with Chinese unit suffixes.
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$MONTH}>", Convert.ToInt32(theBigIntBinaryString.Substring(24, 4), 2).ToString() + "月");
                // State of health is 7 bits: bits 28 to 31 high, bits 16 to 18 low; bits 19 to 23
                // times 10 give the charge time in minutes.
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$SOH}>", Convert.ToInt32(theBigIntBinaryString.Substring(28, 4) + theBigIntBinaryString.Substring(16, 3), 2).ToString() + "%");
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$CHARGE_TIME}>", (Convert.ToInt32(theBigIntBinaryString.Substring(19, 5), 2) * 10).ToString() + "mins");
                // Bits 8 to 10 select the battery type label; 111 shows N/A.
                result = theBigIntBinaryString.Substring(8, 3);
                switch (result)
                {
                    case "000":
                        result = "FLOODED";
                        break;
                    case "001":
                        result = "AGM FLAT PLATE";
                        break;
                    case "010":
                        result = "AGM SPIRAL";
                        break;
                    case "011":
                        result = "VRLA";
                        break;
                    case "100":
                        result = "SS-AGM";
                        break;
                    case "101":
                        result = "SS-EFB";
                        break;
                    case "110":
                        result = "LI-ION";
                        break;
                    default:
                        result = "N/A";
                        break;
                }
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$TYPE}>", result);
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$DAY}>", Convert.ToInt32(theBigIntBinaryString.Substring(11, 5), 2).ToString() + "日");
                // The top four bits are a year offset added to 2019, e.g. 0011 gives 2022; bits 4
                // to 7 are shown as the CHECK_SUM field.
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$YEAR}>", (Convert.ToInt32(theBigIntBinaryString.Substring(0, 4), 2) + 2019).ToString());
                warrantyCodeHtml = warrantyCodeHtml.Replace("<{$CHECK_SUM}>", Convert.ToInt32(theBigIntBinaryString.Substring(4, 4), 2).ToString());

                return warrantyCodeHtml;
            }
        }
        /// <summary>
        /// XORs two strings of '0' and '1' digit by digit after left-padding the shorter one with
        /// zeros; e.g. "101" and "11" give "110".
        /// </summary>
        private string XorBins(string bin1, string bin2)
        {
            int maxLength = Math.Max(bin1.Length, bin2.Length);
            string s = "";
            bin1 = bin1.PadLeft(maxLength, '0');
            bin2 = bin2.PadLeft(maxLength, '0');
            for (int i = 0; i < maxLength; i++) s += bin1[i] == bin2[i] ? '0' : '1';
            return s;
        }

        /// <summary>
        /// Turns a BigInteger into base-2 text with the most significant digit first, one byte at a
        /// time.
        /// </summary>
        public string BigIntToBinaryString(BigInteger bigint)
        {
            // ToByteArray is little-endian two's complement, so the last byte is the most
            // significant and is read first.
            var bytes = bigint.ToByteArray();
            var idx = bytes.Length - 1;

            // Create a StringBuilder having appropriate capacity.
            var bigIntBinaryString = new StringBuilder(bytes.Length * 8);

            // First byte is special, but only if there are 2 or more bytes.
            var base2 = Convert.ToString(bytes[idx], 2);

            // The top byte is written unpadded, and every later byte is padded to eight digits so
            // inner zeros survive. A positive number gets a leading sign '0' when its top bit is
            // set.
            if (base2[0] != '0' && bigint.Sign == 1) // Ensure high-order bit is prepended.
                bigIntBinaryString.Append('0');

            bigIntBinaryString.Append(base2);
            idx--;

            // Subsequent bytes behave normally.
            for (; idx >= 0; idx--)
            {
                // Every later byte is padded to eight digits so zeros inside the number are kept,
                // e.g. byte 5 becomes 00000101.
                bigIntBinaryString.Append(Convert.ToString(bytes[idx], 2).PadLeft(8, '0'));
            }
            return bigIntBinaryString.ToString();
        }

        /// <summary>
        /// Deletes the rows whose ids are given, shows the resulting markup and, for non-warranty
        /// reports that have no test rows left, asks the owner window to recheck its data file.
        /// </summary>
        public void didDeleteData(string[] arrIndex)
        {
            sHtml = objReportType.deleteDataByArray(arrIndex);
            // A cell holding exactly four digits is taken as a test number cell, the form "0007"
            // written by the row builders; no such cell means no rows remain.
            string pattern = @"<td[^>]+>(\d){4}</td>";
            Regex aRegex = new Regex(pattern, RegexOptions.IgnoreCase);
            if (aRegex.Matches(sHtml).Count == 0 && !objReportType.Equals(DeviceDataConverter.TestType.warrantyCode))
            {
                ((ViewBatteryDataWindow)uiControl).doCheckFileExists();
            }
            try
            {
                // Navigation failures are written to the console only, leaving sHtml already
                // updated.
                wbResultView.NavigateToString(sHtml);
            }
            catch (Exception e)
            {
                Console.WriteLine("XXX" + e.Message);
            }
        }
        #endregion

        #region print or export method

        /// <summary>
        /// Raised by the mask window when the user agrees to print; it calls the page function
        /// doPrint inside the second browser that holds the print copy, and only logs a failure
        /// such as a missing function.
        /// </summary>
        public void doAgreePrintClick()
        {
            try
            {
                wbResultView2.InvokeScript("doPrint");
            }
            catch (Exception e)
            {
                Logger.e("print failed, reason = " + e.Message);
            }
        }

        /// <summary>
        /// Prints only the checked rows of either the search result or a fresh copy of the full
        /// report.
        /// </summary>
        private void doPrintClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string printStr;
                if (bIsSearchMode)
                {
                    printStr = sSearchHtml;
                }
                else
                {
                    printStr = objReportType.getReportHTML();
                }
                printStr = doGetSelectedHtml(printStr);
                // This text is the marker doGetSelectedHtml returns after it has already told the
                // user nothing is selected.
                if (printStr == "No data was selected")
                {
                    return;
                }

                // The filtered markup goes into the second browser, so the visible report and its
                // checkboxes stay as they are.
                wbResultView2.NavigateToString(printStr);

                // The print itself waits until the modal mask window raises didPrint, which calls
                // doAgreePrintClick.
                MaskWindow aMaskWindow = new MaskWindow();
                aMaskWindow.didPrint += doAgreePrintClick;
                aMaskWindow.Owner = this;
                aMaskWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                aMaskWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.e("print failed, reason = " + ex.Message);
            }
        }

        /// <summary>
        /// Exports the checked rows as HTML, Excel or PDF depending on the filter the user picks in
        /// the save dialog; any exception is logged rather than shown.
        /// </summary>
        private void doExportListClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string insertData = null;

                if (bIsSearchMode)
                {
                    insertData = sSearchHtml;
                }
                else
                {
                    // Outside search mode the report is reread and its column count is put into
                    // the shared Constance value before export.
                    sHtml = objReportType.getReportHTML();
                    Constance.TEST_REPORT_COLUMN_NUMBER = objReportType.columnNumber;
                    insertData = sHtml;
                }
                insertData = doGetSelectedHtml(insertData);
                if (insertData == "No data was selected")
                {
                    return;
                }
                using (System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog())
                {
                    string path = null;
                    // A record file holds the last chosen export path; its folder becomes the
                    // dialog's starting folder.
                    string recordPath = Functions.createApplicationFolder() + Constance.PREV_EXPORT_FILE_PATH_RECORD;
                    if (File.Exists(recordPath))
                    {
                        path = File.ReadAllText(recordPath);
                    }
                    dialog.Title = Translator.getCurrentValue("resSpecifyFileTitle");
                    dialog.Filter = Constance.IMPORT_EXPORT_FILE_EXT;
                    dialog.FilterIndex = 1;
                    if (path != null)
                        dialog.InitialDirectory = Path.GetDirectoryName(path);
                    dialog.FileName = "file name";
                    dialog.OverwritePrompt = true;
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // The chosen path is recorded as soon as the dialog is accepted, before
                        // any export step can fail or return early.
                        File.WriteAllText(recordPath, dialog.FileName);
                        // FilterIndex is 1-based: 1 is HTML, 2 is Excel and any other index is
                        // PDF.
                        if (dialog.FilterIndex == 2)//excel
                        {
                            // A null type means no Excel.Application ProgID is registered, so the
                            // user is told Excel is not installed.
                            Type officeType = Type.GetTypeFromProgID("Excel.Application");
                            if (officeType == null)
                            {
                                string popTitle = Translator.getCurrentValue("resNoInstalledExcelTitle");
                                string popContent = Translator.getCurrentValue("resNoInstalledExcel");
                                MessageBox.Show(popContent, popTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                                Console.WriteLine("No Excel Installed");
                                return;
                            }
                            else
                            {
                                // Excel's version is the number after the last dot of its current
                                // ProgID (HKEY_CLASSES_ROOT\Excel.Application\CurVer, "Excel.Application.16"),
                                // compared with Constance.availableExcelVersion.
                                string aExcelVersion = (string)Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("Excel.Application\\CurVer").GetValue(null);
                                aExcelVersion = aExcelVersion.Substring(aExcelVersion.LastIndexOf('.') + 1);
                                // If the CurVer key is missing or its suffix is not a number, the
                                // lookup or conversion throws and the outer catch only logs it.
                                int excelVersion = Convert.ToInt32(aExcelVersion);
                                if (excelVersion < Constance.availableExcelVersion)
                                {
                                    string popTitle = Translator.getCurrentValue("resExcelVersionTooOldTitle");
                                    string popContent = Translator.getCurrentValue("resExcelVersionTooOld");
                                    MessageBox.Show(popContent, popTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                                    Console.WriteLine("Currently Excel Version too old");
                                    return;
                                }
                                if (string.IsNullOrEmpty(insertData))
                                {
                                    string popTitle = Translator.getCurrentValue("resDeviceNoDataTitle");
                                    string popContent = Translator.getCurrentValue("resDeviceNoData");
                                    MessageBox.Show(popContent, popTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                                    return;
                                }
                                // The progress window is shown topmost before the export starts
                                // and does the Excel write itself.
                                showBarWindow = new ExportToExcelProgressBarWindow();
                                showBarWindow.Topmost = true;
                                showBarWindow.Show();
                                showBarWindow.exportToExcel(dialog.FileName, insertData);
                                // Marks the Excel path so the common success message below is not
                                // shown for it.
                                isExportExcel = true;
                            }
                        }
                        else if (dialog.FilterIndex == 1)//html 
                        {
                            if (string.IsNullOrEmpty(insertData))
                            {
                                string popTitle = Translator.getCurrentValue("resDeviceNoDataTitle");
                                string popContent = Translator.getCurrentValue("resDeviceNoData");
                                MessageBox.Show(popContent, popTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                                return;
                            }
                            // HTML export writes the filtered markup as it is.
                            File.WriteAllText(dialog.FileName, insertData);
                        }
                        else  //pdf
                        {
                            if (string.IsNullOrEmpty(insertData))
                            {
                                string popTitle = Translator.getCurrentValue("resDeviceNoDataTitle");
                                string popContent = Translator.getCurrentValue("resDeviceNoData");
                                MessageBox.Show(popContent, popTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                                return;
                            }
                            // Converts the filtered HTML to PDF bytes in memory with Pechkin and
                            // writes them to the chosen file.
                            Pechkin.SimplePechkin aSimplePechkin = new Pechkin.SimplePechkin(new Pechkin.GlobalConfig());
                            byte[] pdfAsByteArray = aSimplePechkin.Convert(insertData);
                            File.WriteAllBytes(dialog.FileName, pdfAsByteArray);
                        }
                        if (isExportExcel)
                        {
                            isExportExcel = false;
                        }
                        else
                        {
                            MessageBox.Show(Translator.getCurrentValue("resExportSucceed"), Translator.getCurrentValue("resExportSucceedTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.ToString());
            }
        }
        #endregion

        #region search replay method
        /// <summary>
        /// Clears the placeholder text "search.." when the box gets focus; any other text is kept.
        /// </summary>
        private void doSearchTextFocus(object sender, RoutedEventArgs e)
        {
            if (SearchText.Text == "search..")
            {
                SearchText.Text = "";
            }
        }

        /// <summary>
        /// Filters the report to rows that contain the search text, or shows the full report again
        /// when the box is empty.
        /// </summary>
        private void doSearchHTML(object sender, RoutedEventArgs e)
        {
            // A pending edit means sHtml may lag the stored report, so it is reread before
            // filtering.
            if (bIsModify)
            {
                sHtml = objReportType.getReportHTML();
                bIsModify = false;
            }
            if (SearchText.Text.Length == 0)
            {
                wbResultView.NavigateToString(sHtml);
                sSearchHtml = sHtml;
                bIsSearchMode = false;
            }
            else
            {
                var cols = objReportType.htmlITAG;
                // Each match is taken as one row: a tr opening with an id plus the next htmlITAG
                // tags.
                string pattern = "<tr id[^>]+>([^>]+>){" + cols + "}";
                Regex aRegex = new Regex(pattern, RegexOptions.IgnoreCase);
                string searchTmp = objReportType.getThemeHTML();
                string searchReport = null;
                // The filtered rows are placed into the report's theme page, whose image URL
                // placeholder is pointed at the app's image folder.
                searchTmp = searchTmp.Replace("<{$IMAGE_URL}>", Functions.EscapeToCssUrl(Constance.BATTERYTESTER_SAVE_FOLDER) + Functions.EscapeToCssUrl(Constance.BATTERYTESTER_IMAGE_SAVE_FOLDER));
                foreach (Match aMatch in aRegex.Matches(sHtml))
                {
                    // The search text is escaped so it matches literally and without case, e.g.
                    // "1.5" does not match "125".
                    string searchPattern = Regex.Escape(SearchText.Text);
                    Regex searchRegex = new Regex(searchPattern, RegexOptions.IgnoreCase);
                    // The match is run on the row's markup, so text inside its tags and attributes
                    // can also keep a row.
                    if (searchRegex.Matches(aMatch.ToString()).Count > 0)
                    {
                        searchReport += aMatch.ToString();
                    }
                }
                // With no matching row searchReport stays null, and Replace with null removes the
                // content placeholder, leaving an empty page.
                searchTmp = searchTmp.Replace("<{$CONTENT}>", searchReport);
                wbResultView.NavigateToString(searchTmp);
                sSearchHtml = searchTmp;
                bIsSearchMode = true;
            }
        }

        /// <summary>
        /// Enter in the search box runs the same search as the search button; the null event
        /// argument is not read.
        /// </summary>
        private void doSearchTextDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                doSearchHTML(btnSearch, null);
            }
        }

        /// <summary>
        /// Shows the full report again and leaves search mode; sSearchHtml keeps its old page but
        /// is not read outside search mode.
        /// </summary>
        private void doClearSearch(object sender, MouseButtonEventArgs e)
        {
            SearchText.Text = "";
            wbResultView.NavigateToString(sHtml);
            bIsSearchMode = false;
        }
        #endregion

        /// <summary>
        /// Deletes the rows whose cbdelete checkboxes are checked, after a yes/no confirmation.
        /// </summary>
        private void doDeleteClick(object sender, MouseButtonEventArgs e)
        {
            List<string> deleteArray = new List<string>();
            HTMLDocument theHTMLDoc = (HTMLDocument)wbResultView.Document;
            IHTMLElementCollection aElemCollect = theHTMLDoc.getElementsByName("cbdelete");
            for (Int32 i = 0; i < aElemCollect.length; i++)
            {
                IHTMLOptionButtonElement element = (IHTMLOptionButtonElement)aElemCollect.item(i, Type.Missing);
                if (element.@checked)
                {
                    // The checkbox id is taken as the row id, the same id used by
                    // deleteDataByArray and the row patterns.
                    deleteArray.Add(((IHTMLElement)aElemCollect.item(i, Type.Missing)).id);
                }
            }

            // With nothing checked the user is warned and no delete is made.
            if (deleteArray.Count == 0)
            {
                MessageBox.Show(Translator.getCurrentValue("resNoDataWasSelected"), "Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string title = Translator.getCurrentValue("resDeleteDataMessageTitle");
            string content = Translator.getCurrentValue("resDeleteDataMessage");
            MessageBoxResult result = MessageBox.Show(content, title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                didDeleteData(deleteArray.ToArray());
            }
        }

        /// <summary>
        /// Appends a blank warrantyCode row with the next id, saves it and reloads the full report.
        /// </summary>
        private void doAddClick(object sender, MouseButtonEventArgs e)
        {
            int tmpId = DeviceDataConverter.TestType.warrantyCode.getInsertLastId();
            sHtml = DeviceDataConverter.TestType.warrantyCode.getTableHTML();
            sHtml = sHtml.Replace("{$CELL_COLOR}", "#d5d5d5");
            // The new row uses the first shade and a four-digit number, e.g. id 12 gives "0012",
            // and its result fields are left empty until a code is decoded.
            sHtml = sHtml.Replace("<{$TEST_NO}>", string.Format("{0:0000}", tmpId));
            foreach (string s in DeviceDataConverter.TestType.warrantyCode.testResultColumns)
            {
                sHtml = sHtml.Replace("<{$" + s + "}>", "");
            }
            // Only the single new row's markup is passed to saveReportToFile.
            DeviceDataConverter.TestType.warrantyCode.saveReportToFile(sHtml);
            // sHtml held only the new row; it holds the whole report again for the search.
            sHtml = DeviceDataConverter.TestType.warrantyCode.getReportHTML();
            wbResultView.NavigateToString(sHtml);
        }
        #region do select function
        /// <summary>
        /// Returns the given markup with every unchecked row removed, reading the checkboxes from
        /// the visible report.
        /// </summary>
        private string doGetSelectedHtml(string theHtml)
        {
            List<string> removeArrayId = new List<string>();
            HTMLDocument theHTMLDoc = (HTMLDocument)wbResultView.Document;
            IHTMLElementCollection aElemCollect = theHTMLDoc.getElementsByName("cbdelete");
            for (Int32 i = 0; i < aElemCollect.length; i++)
            {
                IHTMLOptionButtonElement element = (IHTMLOptionButtonElement)aElemCollect.item(i, Type.Missing);
                if (!element.@checked)
                {
                    removeArrayId.Add(((IHTMLElement)aElemCollect.item(i, Type.Missing)).id);
                }
            }
            // When every checkbox is unchecked, including when the page has none, the user is
            // warned and the marker text is returned instead of markup.
            if (removeArrayId.Count == aElemCollect.length)
            {
                MessageBox.Show(Translator.getCurrentValue("resNoDataWasSelected"), "Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
                return "No data was selected";
            }
            var cols = objReportType.htmlITAG;
            foreach (string id in removeArrayId.ToArray())
            {
                // Removes the whole row for each unchecked id; e.g. rows 0001 to 0003 with only
                // 0002 checked leave just row 0002.
                string pattern = "<tr id=\"" + id + "\">([^>]+>){" + cols + "}";
                Regex aRegex = new Regex(pattern, RegexOptions.IgnoreCase);
                foreach (Match aMatch in aRegex.Matches(theHtml))
                {
                    theHtml = theHtml.Replace(aMatch.ToString(), "");
                }
            }
            return theHtml;
        }
        #endregion
        /// <summary>
        /// Runs when the window closes and drops this window's hold on the mutex name.
        /// </summary>
        private void doWindowClose(object sender, EventArgs e)
        {
            // The named mutex lives while any handle is open, so this one is closed here.
            objMutex.Dispose();
            objMutex = null;
        }
    }
}
