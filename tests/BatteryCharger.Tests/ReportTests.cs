/*
 * Checks TestType's report handling against a fresh temporary save folder. Records are built the
 * way the tester sends them and split into per-type rows, as during a download, then saved,
 * merged, deleted, edited and imported. The saved HTML is read back with regular expressions:
 * getRows lists each row's number and BAC code from the top, and getCellTexts gives a row's plain
 * cell texts. Culture and current directory are set first, because the conversions and the
 * templates depend on them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BatteryCharger.DeviceDataConverter;
using Xunit;

// The reports live in one folder that Constance names, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatteryCharger.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder from the
    /// constructor, and Dispose removes it.
    /// </summary>
    public class ReportTests : IDisposable
    {
        // Records as the tester sends them, in the order of each type's rawDataColumns.
        const string BATTERY_1 = "0,BAC01,VIN123,1,2024/03/05 10:20:30,SN01  ,123,0,1250,0,0500,0480,1180,1260,030,455,250,095,0350,0,ABC,1";
        const string BATTERY_2 = "0,BAC02,VIN124,0,2024/03/06 08:00:00,SN01,123,2,1190,2,0400,0210,1010,1195,000,000,180,040,0150,1,DEF,2";
        const string BATTERY_3 = "0,BAC03,VIN125,6,2024/03/07 09:30:00,SN01,123,5,1200,5,0600,0300,1100,1210,010,120,200,060,12000,0,GHI,0";
        const string SYSTEM_1 = "2,BAC04,VIN456,2024/03/06 11:00:00,SN02,201,2,0960,2,1420,1,0030,2,1380,0220";
        const string SYSTEM_2 = "2,BAC05,VIN457,2024/03/06 12:00:00,SN02,201,1,0850,3,1510,2,0010,0,----,0230";
        const string IN_VEHICLE_1 = "5,0,1,4,1268,0,0,0600,0550,0420,0,090,080,1,0980,2,1410,2,1390,2,0020,1,24,03,08,14,05,06";

        private readonly string sFolder;

        public ReportTests()
        {
            // The conversions write numbers in the current culture's format, and TestType reads its
            // templates from the current directory, beside the program.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            sFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
            Constance.BATTERYTESTER_SAVE_FOLDER = sFolder;
        }

        public void Dispose()
        {
            Directory.Delete(sFolder, true);
        }

        /// <summary>
        /// The tester's reply to 'a': its echo, the record count in four digits, a separator, then
        /// the records, each ended by U+0013, and '@'.
        /// </summary>
        private static string makeDeviceReply(params string[] arrRecord)
        {
            // With two records the reply is "a0002," followed by record1, U+0013, record2, U+0013
            // and then "@".
            return "a" + arrRecord.Length.ToString("0000") + "," + string.Concat(arrRecord.Select(record => record + "\u0013")) + "@";
        }

        /// <summary>
        /// The calls Command.Convert2HTMLAndSave makes with a reply (its error path names a WPF
        /// message box, which can't load here).
        /// </summary>
        private static void doSaveDeviceReply(string sReply)
        {
            Dictionary<int, string> dicCombineString = new Dictionary<int, string>();
            // Skips "a", the four count digits and the comma, which are always six characters.
            string sTmpString = sReply.Substring(6);
            // The four digits after the echo give the number of records to read; the trailing "@"
            // is never reached.
            for (int i = 0; i < Convert.ToUInt16(sReply.Substring(1, 4)); i++)
            {
                // The record's first digit picks its TestType, here 0 for battery, 2 for system
                // and 5 for in-vehicle records.
                int iTestType = Convert.ToInt32(sTmpString.First().ToString());
                int itmp = sTmpString.IndexOf("\u0013");
                string sConverted = TestType.dicRepresentType[iTestType].ConvertRawData(sTmpString.Substring(0, itmp));
                // Each new row goes in front of the rows of its type already converted, so
                // BATTERY_2 ends up above BATTERY_1.
                dicCombineString[iTestType] = sConverted + (dicCombineString.ContainsKey(iTestType) ? dicCombineString[iTestType] : "");
                sTmpString = sTmpString.Substring(itmp + 1);
            }
            foreach (KeyValuePair<int, string> entry in dicCombineString)
            {
                // One save for each type, with all of that type's rows together.
                TestType.dicRepresentType[entry.Key].saveReportToFile(entry.Value);
            }
        }

        private string readReport(TestType objType)
        {
            return File.ReadAllText(sFolder + objType.saveFileName);
        }

        /// <summary>
        /// Row id and BAC code of each row, top first.
        /// </summary>
        private static string[] getRows(string sHtml, TestType objType)
        {
            // Substring(8, 4) takes the four digits after "<tr id=\""; rows without a BAC code, as
            // in the warranty-code report, give the number and a trailing space.
            return Regex.Matches(sHtml, "<tr id=\"\\d{4}\">([^>]+>){" + objType.htmlITAG + "}")
                .Cast<Match>()
                .Select(row => row.Value.Substring(8, 4) + " " + Regex.Match(row.Value, "BAC\\d\\d").Value)
                .ToArray();
        }

        private static string[] getCellTexts(string sHtml, string sId, TestType objType)
        {
            string sRow = Regex.Match(sHtml, "<tr id=\"" + sId + "\">([^>]+>){" + objType.htmlITAG + "}").Value;
            // A cell that holds markup, such as a <br />, can't match [^<]*, so it is left out of
            // the list.
            return Regex.Matches(sRow, "<td[^>]*>([^<]*)</td>").Cast<Match>().Select(cell => cell.Groups[1].Value).ToArray();
        }

        [Fact]
        public void DownloadSavesEachTypeIntoItsReportAndMergesTheNextDownloadAbove()
        {
            // A single reply that mixes three test types.
            doSaveDeviceReply(makeDeviceReply(BATTERY_1, SYSTEM_1, IN_VEHICLE_1, BATTERY_2));

            string sBattery = readReport(TestType.batteryTest);
            Assert.Equal(new[] { "0002 BAC02", "0001 BAC01" }, getRows(sBattery, TestType.batteryTest));
            Assert.Equal(new[] { "0001 BAC04" }, getRows(readReport(TestType.systemTest), TestType.systemTest));
            // The ninth cell is the test date plus 30 days (2024/03/05 gives 2024/04/04). The raw
            // fields are scaled as they are shown: 1250 is 12.5V, 0500 is 500CCA, 455 is 45.5AH
            // and 0350 is 3.5mΩ.
            Assert.Equal(new[]
                {
                    "0001", "BATTERY TEST REPORT\t", "BAC01", "VIN123", "AGM FLAT PLATE", "2024/03/05 10:20:30", "SN01", "12.3",
                    "2024/04/04 10:20:30", "GOOD & PASS", "12.5V", "500CCA", "480CCA", "12.5V", "11.8V", "12.6V", "30mins",
                    "45.5AH", "25°C", "95%", "3.5mΩ", "", "NO", "ABC", "v", "",
                },
                getCellTexts(sBattery, "0001", TestType.batteryTest));
            // In the same way, 0960 becomes 9.6V, 0030 becomes 0.3V and 0220 becomes 22°C.
            Assert.Equal(new[]
                {
                    "0001", "SYSTEM TEST REPORT\t", "BAC04", "VIN456", "2024/03/06 11:00:00", "SN02", "20.1",
                    "NORMAL", "9.6V", "NORMAL", "14.2V", "LOW", "0.3V", "NORMAL", "13.8V", "22°C",
                },
                getCellTexts(readReport(TestType.systemTest), "0001", TestType.systemTest));
            Assert.Equal(new[]
                {
                    "0001", "IN VEHICLE TEST REPORT", "START STOP", "SS-AGM", "N/A", "N/A", "4.2mΩ", "N/A",
                    "9.8V", "NORMAL", "14.1V", "NORMAL", "13.9V", "NORMAL", "0.2V", "LOW",
                },
                getCellTexts(readReport(TestType.inVehicleTest), "0001", TestType.inVehicleTest));
            // This is the in-vehicle cell with a <br />, which getCellTexts leaves out, so it is
            // checked in the raw HTML.
            Assert.Contains(">N/A<br />550CCA<", readReport(TestType.inVehicleTest));

            // The tester still holds BATTERY_2 when it was not erased: only BATTERY_3 is new.
            doSaveDeviceReply(makeDeviceReply(BATTERY_2, BATTERY_3));

            sBattery = readReport(TestType.batteryTest);
            // BATTERY_3 continues the numbering at 0003 above the rows already saved, and
            // BATTERY_2 appears only once.
            Assert.Equal(new[] { "0003 BAC03", "0002 BAC02", "0001 BAC01" }, getRows(sBattery, TestType.batteryTest));
            // Where keeps the cells' own order, so the texts come as cell 9, then 20, then 21,
            // whatever the order of the conditions.
            Assert.Equal(new[] { "BADCELL REPLACE", "HIGH", "v" },
                getCellTexts(sBattery, "0003", TestType.batteryTest).Where((sText, i) => i == 20 || i == 9 || i == 21));
            // Rows alternate their colour by number: odd rows light, even rows dark.
            Assert.Equal(new[] { "#e9e9e9", "#d5d5d5", "#e9e9e9" },
                Regex.Matches(sBattery, "<tr id=\"\\d{4}\">\\s*<td[^>]*background-color:(#\\w{6})").Cast<Match>().Select(match => match.Groups[1].Value));
        }

        [Fact]
        public void DownloadReadsTheTestersDatesInAnyCulture()
        {
            // de-DE writes dates with dots, so a date parsed or formatted by the current culture
            // would not match the slashed date below.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");

            string sRow = TestType.batteryTest.ConvertRawData(BATTERY_1);

            Assert.Contains(">2024/04/04 10:20:30<", sRow);
        }

        [Fact]
        public void DeleteRenumbersTheRowsLeftAndRemovesTheEmptyReport()
        {
            doSaveDeviceReply(makeDeviceReply(BATTERY_1, BATTERY_2, BATTERY_3));

            // The report left after deleting is both returned and saved.
            string sHtml = TestType.batteryTest.deleteDataByArray(new[] { "0002" });

            // BAC03 moves down from 0003 to 0002 to close the gap, and BAC01 keeps 0001.
            Assert.Equal(new[] { "0002 BAC03", "0001 BAC01" }, getRows(sHtml, TestType.batteryTest));
            Assert.Equal(sHtml, readReport(TestType.batteryTest));
            // The checkbox and the note of a row carry its new number too.
            Assert.Contains("name=\"cbdelete\" id=\"0002\"", sHtml);
            Assert.Contains("edit('0002',this.value)", sHtml);
            // No trace of the old number is left anywhere in the page.
            Assert.DoesNotContain("'0003'", sHtml);

            TestType.batteryTest.deleteDataByArray(new[] { "0001", "0002" });

            // Deleting the last rows removes the report file instead of leaving an empty table.
            Assert.False(File.Exists(sFolder + TestType.batteryTest.saveFileName));
        }

        [Fact]
        public void EditSavesTheNoteOfTheRow()
        {
            doSaveDeviceReply(makeDeviceReply(SYSTEM_1, SYSTEM_2));

            // The result tells whether a row with that number exists: true for 0001, false for
            // 0009.
            Assert.True(TestType.systemTest.editDataByArray("0001", "replace belt"));
            Assert.False(TestType.systemTest.editDataByArray("0009", "no such row"));

            string sHtml = readReport(TestType.systemTest);
            Assert.Contains("edit('0001',this.value)\" value=\"replace belt\"", sHtml);
            // The note of the other row stays empty.
            Assert.Contains("edit('0002',this.value)\" value=\"\"", sHtml);
            // Editing a note leaves the rows' order and numbers as they were.
            Assert.Equal(new[] { "0002 BAC05", "0001 BAC04" }, getRows(sHtml, TestType.systemTest));
        }

        [Fact]
        public void ImportMergesAnExportIntoTheReportOfItsType()
        {
            doSaveDeviceReply(makeDeviceReply(SYSTEM_1, SYSTEM_2));
            string sExport = sFolder + "export.html";
            // The copy still holds both rows; after the delete, only the copy holds BAC05.
            File.Copy(sFolder + TestType.systemTest.saveFileName, sExport);
            TestType.systemTest.deleteDataByArray(new[] { "0002" });

            // The type is taken from the file's content, and the file is merged into the system
            // report.
            Assert.Equal("SUCCEED", TestType.importReportByString(sExport));

            // BAC05 comes back as 0002, and BAC04 is not added a second time.
            Assert.Equal(new[] { "0002 BAC05", "0001 BAC04" }, getRows(readReport(TestType.systemTest), TestType.systemTest));
            // The import writes no report of any other type.
            Assert.False(File.Exists(sFolder + TestType.batteryTest.saveFileName));
        }

        [Fact]
        public void ImportRefusesWhatIsNoReport()
        {
            string sText = sFolder + "notes.html";
            Directory.CreateDirectory(sFolder);
            // A table with a row but with none of a report's markup.
            File.WriteAllText(sText, "<html><body><table><tr><td>0001</td></tr></table></body></html>");

            Assert.Equal("FORMAT_NO_SUPPORT", TestType.importReportByString(sText));
            // A missing file also gives FORMAT_NO_SUPPORT instead of throwing.
            Assert.Equal("FORMAT_NO_SUPPORT", TestType.importReportByString(sFolder + "missing.html"));
        }

        [Fact]
        public void WarrantyCodeReportStartsWithTenEmptyRowsAndTakesAddedOnes()
        {
            // No warranty-code file is saved yet, so this report comes from the template alone.
            string sHtml = TestType.warrantyCode.getReportHTML();

            // Ten empty rows numbered 0010 down to 0001, with no BAC code in any of them.
            Assert.Equal(Enumerable.Range(1, 10).Reverse().Select(i => i.ToString("0000") + " "), getRows(sHtml, TestType.warrantyCode));

            // What the report window's add button saves: an empty row under the next number.
            string sRow = TestType.warrantyCode.getTableHTML().Replace("{$CELL_COLOR}", "#d5d5d5")
                .Replace("<{$TEST_NO}>", TestType.warrantyCode.getInsertLastId().ToString("0000"));
            foreach (string sColumn in TestType.warrantyCode.testResultColumns)
            {
                sRow = sRow.Replace("<{$" + sColumn + "}>", "");
            }
            TestType.warrantyCode.saveReportToFile(sRow);

            string[] arrRow = getRows(readReport(TestType.warrantyCode), TestType.warrantyCode);
            // The added row goes on top as 0011.
            Assert.Equal("0011 ", arrRow.First());
            // The ten template rows are kept beside the added one, for 11 rows in all.
            Assert.Equal(11, arrRow.Length);
        }
    }
}
