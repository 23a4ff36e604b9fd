using System.Runtime.InteropServices;

namespace BatteryCharger
{
    /// <summary>
    /// The report page's window.external: the page script calls these methods, and each raises the
    /// event that ViewBatteryDataDetailWindow handles.
    /// </summary>
    [ComVisible(true)]
    public class ObjectForScriptingHelper
    {
        public delegate void didDeleteReportData(string[] arrIndex);
        public delegate void didChangeRowValue(string sIndex, string sValue);
        public delegate void didSaveTextID(string id);
        public delegate string willGetTextID();
        public delegate void didSaveCursorPos(int cursorPos);
        public delegate int willGetCursorPos();

        /// <summary>
        /// No page script deletes rows: the window deletes the rows whose boxes are checked.
        /// </summary>
        public event didDeleteReportData didDeleteData;
        public event didChangeRowValue didEditData;
        public event didChangeRowValue decodeWarrantyCode;
        public event didSaveTextID saveTextID;
        public event willGetTextID getTextID;
        public event didSaveCursorPos saveCursorPos;
        public event willGetCursorPos getCursorPos;

        /// <summary>
        /// A row's note was changed.
        /// </summary>
        public void doEditData(string sIndex, string sValue)
        {
            if (didEditData != null)
            {
                didEditData(sIndex, sValue);
            }
        }

        /// <summary>
        /// A warranty code was typed into a row of the warranty-code report.
        /// </summary>
        public void doDecodeWarrantyCode(string sIndex, string sValue)
        {
            if (decodeWarrantyCode != null)
            {
                decodeWarrantyCode(sIndex, sValue);
            }
        }

        /// <summary>
        /// The focused input and its caret are kept here, because loading the page again clears
        /// the script's own state.
        /// </summary>
        public void doSaveTextID(string id)
        {
            if (saveTextID != null)
            {
                saveTextID(id);
            }
        }

        public string doGetTextID()
        {
            return getTextID == null ? null : getTextID();
        }

        public void doSaveCursorPos(int cursorPos)
        {
            if (saveCursorPos != null)
            {
                saveCursorPos(cursorPos);
            }
        }

        public int doGetCursorPos()
        {
            return getCursorPos == null ? 0 : getCursorPos();
        }
    }
}
