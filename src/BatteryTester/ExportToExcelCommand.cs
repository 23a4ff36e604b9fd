/*
 * Reads every table row of a report's HTML with HtmlAgilityPack and copies the cell texts into the
 * first sheet of a new Excel workbook created through late-bound COM, then saves it to the given
 * path and quits Excel. exportToExcel returns at once, because the work runs on a background STA
 * thread. That thread raises the progress event after each row, then either the end event with
 * true or, on any exception, the error event with its message. Handlers run on that thread, so a
 * WPF handler must go through its dispatcher before it touches controls.
 */
using System;
using System.Threading;
using BatteryCharger;
using HtmlAgilityPack;

namespace BatteryTester
{
    /// <summary>
    /// Writes the rows of a report page into a new Excel workbook, driving Excel through COM on a
    /// worker thread. Progress, end and error are raised on that thread.
    /// </summary>
    class ExportToExcelCommand
    {
        /// <summary>
        /// All three events are raised from the export thread, never from the caller's thread.
        /// </summary>
        public event didExportReportToExcelProgress didExportProgressDate;
        public event didEndExportReportToExcel didEndExportDate;
        public event didErrorExportReportToExcel didErrorExportDate;
        public delegate void didExportReportToExcelProgress(int iPercent);
        public delegate void didEndExportReportToExcel(Boolean bReceiveStatus);
        public delegate void didErrorExportReportToExcel(String sMessage);

        /// <summary>
        /// One worksheet row for each table row of sTmpHtml, heading included, with the text of its
        /// first Constance.TEST_REPORT_COLUMN_NUMBER cells.
        /// </summary>
        public void exportToExcel(String sFilePath, String sTmpHtml)
        {
            Thread tExport = new Thread(() =>
            {
                // Declared outside the try so that the catch can still quit an Excel instance that
                // was started before the failure.
                dynamic objExcel = null;
                try
                {
                    HtmlDocument objDocument = new HtmlDocument();
                    objDocument.LoadHtml(sTmpHtml);
                    // SelectNodes gives null when the page has no tr at all; the Count below then
                    // throws, and such a page ends in the error event.
                    HtmlNodeCollection arrRow = objDocument.DocumentNode.SelectNodes("//tr");

                    objExcel = Activator.CreateInstance(Type.GetTypeFromProgID("Excel.Application"));
                    objExcel.DisplayAlerts = false;
                    dynamic objWorkbook = objExcel.Workbooks.Add();
                    dynamic objSheet = objWorkbook.Worksheets[1];
                    for (int iRow = 0; iRow < arrRow.Count; iRow++)
                    {
                        HtmlNodeCollection arrCell = arrRow[iRow].SelectNodes("th|td");
                        // A row without th or td cells leaves its worksheet row empty. Cells
                        // beyond the report's column count are dropped.
                        for (int iColumn = 0; arrCell != null && iColumn < arrCell.Count && iColumn < Constance.TEST_REPORT_COLUMN_NUMBER; iColumn++)
                        {
                            // Excel cells are 1-based, so HTML row 0, cell 0 lands in A1.
                            // DeEntitize turns entities such as &amp; back into their characters.
                            objSheet.Cells[iRow + 1, iColumn + 1] = HtmlEntity.DeEntitize(arrCell[iColumn].InnerText).Trim();
                        }
                        if (didExportProgressDate != null)
                        {
                            // Integer percent after each row; with 3 rows this gives 33, 66 and
                            // 100, so the last report is always 100.
                            didExportProgressDate((iRow + 1) * 100 / arrRow.Count);
                        }
                    }
                    objWorkbook.SaveAs(sFilePath);
                    // Close(false) discards changes instead of asking, which is fine because
                    // SaveAs has already written the file.
                    objWorkbook.Close(false);
                    objExcel.Quit();
                    if (didEndExportDate != null)
                    {
                        didEndExportDate(true);
                    }
                }
                catch (Exception ex)
                {
                    Logger.e("export to excel failed, reason = " + ex.Message);
                    if (objExcel != null)
                    {
                        // Quitting here ends the Excel process that was started, which would
                        // otherwise keep running unseen with its alerts off.
                        objExcel.Quit();
                    }
                    if (didErrorExportDate != null)
                    {
                        didErrorExportDate(ex.Message);
                    }
                }
            });
            // Excel's COM objects want a single-threaded apartment.
            tExport.SetApartmentState(ApartmentState.STA);
            // A background thread doesn't keep the program alive if the user closes it during an
            // export.
            tExport.IsBackground = true;
            tExport.Start();
        }
    }
}
