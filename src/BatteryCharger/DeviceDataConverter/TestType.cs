/*
 * Builds, stores and edits battery tester result reports as one HTML table file per test type.
 * Four static TestType instances each carry their template paths, saved file name, column lists
 * and htmlITAG, which is the number of tag ends that make up one table row. All row editing is
 * done with regexes over the raw HTML text. ConvertRawData turns one comma-separated device record
 * into a filled template row. saveReportToFile either wraps rows in the theme page or merges them
 * ahead of the stored rows, and resortReportData and resetColor renumber and recolor the rows.
 * deleteDataByArray, editDataByArray and importReportByString read the saved report, change it and
 * write it back, finding rows by "<tr id=\"NNNN\">" followed by exactly htmlITAG tag ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Permissions;
using System.Text.RegularExpressions;

namespace BatteryCharger.DeviceDataConverter
{
    public class TestType
    {
        /// <summary>
        /// Display name; lookups by name go through dicTypeName instead.
        /// </summary>
        public string name;
        /// <summary>
        /// Number of tag ends ('&gt;' characters) after a row's opening &lt;tr id="NNNN"&gt; that
        /// together form one table row. Every row regex uses it as a repeat count, so it must match
        /// the row template and be at least 12, e.g. 63 for battery rows.
        /// </summary>
        public ushort htmlITAG;
        public int columnNumber;
        /// <summary>
        /// Path of the single-row template whose &lt;{$COLUMN}&gt; placeholders ConvertRawData
        /// fills.
        /// </summary>
        public string htmlPath;
        /// <summary>
        /// Path of the full page template with &lt;{$CONTENT}&gt; and &lt;{$IMAGE_URL}&gt; slots,
        /// used when a report is first built.
        /// </summary>
        public string themeHtmlPath;
        /// <summary>
        /// File name of the stored report, appended to a folder path when reading and writing.
        /// </summary>
        public string saveFileName;
        /// <summary>
        /// Numeric test-type code; the values equal this type's keys in dicRepresentType.
        /// </summary>
        public int representNumber;
        /// <summary>
        /// Placeholder names in the row template, each replaced by ConvertRawData; names with no
        /// case there become "N/A".
        /// </summary>
        public string[] testResultColumns;
        /// <summary>
        /// Names for the comma-separated fields of a raw record, matched by position.
        /// </summary>
        public string[] rawDataColumns;

        /// <summary>
        /// Shared instances created by the static constructor; getReportHTML and saveReportToFile
        /// compare against warrantyCode by reference to choose its special handling.
        /// </summary>
        public static TestType batteryTest;
        public static TestType systemTest;
        public static TestType inVehicleTest;
        public static TestType warrantyCode;
        /// <summary>
        /// Maps a test-type code to its instance; codes 1 and 2 both map to systemTest.
        /// </summary>
        public static Dictionary<int, TestType> dicRepresentType;
        /// <summary>
        /// Maps the type text found in a report's &lt;dhc type="..."/&gt; tag to its instance;
        /// lookups use the default case-sensitive string comparison, even though the tag regex
        /// ignores case.
        /// </summary>
        public static Dictionary<string, TestType> dicTypeName;

        /// <summary>
        /// Reads the row template and strips Environment.NewLine so a row sits on one line, which
        /// the '.'-based pattern in saveReportToFile needs because '.' does not match a newline.
        /// The whole text is logged.
        /// </summary>
        public string getTableHTML()
        {
            string html = File.ReadAllText(htmlPath).Replace(Environment.NewLine, "");
            Logger.i("html {0}", html);
            return html;
        }

        /// <summary>
        /// Reads the page template the same way, with line breaks removed and the text logged.
        /// </summary>
        public string getThemeHTML()
        {
            string html = File.ReadAllText(themeHtmlPath).Replace(Environment.NewLine, "");
            Logger.i("html {0}", html);
            return html;
        }

        /// <summary>
        /// Returns the stored report from the save folder. If it is missing and the type is not
        /// warrantyCode, it returns "". For warrantyCode a missing report is first seeded with ten
        /// blank rows numbered 0001 to 0010, each passed through saveReportToFile, and then the
        /// method calls itself to read the result back.
        /// </summary>
        public string getReportHTML()
        {
            if(File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + saveFileName))
            {
                string sHtml = File.ReadAllText(Constance.BATTERYTESTER_SAVE_FOLDER + saveFileName);
                return sHtml;
            }
            else if(Equals(warrantyCode))
            {
                for (int index = 1; index <= 10; index++)
                {
                    string html = getTableHTML();

                    // Blank rows start on #d5d5d5; resetColor later recolors them by id parity.
                    html = html.Replace("{$CELL_COLOR}", "#d5d5d5");

                    // Test number as four digits, e.g. 7 becomes "0007", which the four-digit row
                    // patterns require.
                    html = html.Replace("<{$TEST_NO}>", string.Format("{0:0000}", index));

                    foreach (string column in testResultColumns)
                    {
                        // Every data placeholder is emptied so the seeded row shows no values.
                        html = html.Replace("<{$" + column + "}>", "");
                    }

                    saveReportToFile(html);
                }

                return getReportHTML();
            }

            return "";
        }

        /// <summary>
        /// Removes each row whose id is in arrIndex, then either deletes the report file or
        /// renumbers and rewrites it. A missing file is only logged, and processing continues on
        /// whatever getReportHTML returns. Returns the resulting HTML, also when the file was
        /// deleted.
        /// </summary>
        public string deleteDataByArray(string[] arrIndex)
        {
            string sFilePath = Functions.createApplicationFolder() + saveFileName;

            if(!File.Exists(sFilePath))
            {
                Logger.i("file not exists in folder , path = " + sFilePath);
            }

            string sHtml = getReportHTML();

            foreach(var item in arrIndex)
            {
                // Ids must be written as in the file, e.g. "0003". The pattern takes the opening
                // tag plus htmlITAG tag ends, so a row with a different tag count is not removed.
                string sReWork = "<tr id=\"" + item + "\">([^>]+>){" + htmlITAG +"}";
                var reWork = new Regex(sReWork, RegexOptions.IgnoreCase);

                foreach (Match match in reWork.Matches(sHtml))
                {
                    // Replace removes every copy of the matched text, not just this occurrence.
                    sHtml = sHtml.Replace(match.ToString(), "");
                }
            }

            // A four-digit number alone in a td marks a data row. When none remain, the report
            // counts as empty and the file is removed.
            string sReTestNo = "<td[^>]+>(\\d){4}</td>";
            var reTestNo = new Regex(sReTestNo, RegexOptions.IgnoreCase);
            if (reTestNo.Matches(sHtml).Count == 0)
            {
                File.Delete(sFilePath);
            }
            else
            {
                // The remaining rows are renumbered so ids run from the row count down to 0001,
                // and their colors are redone.
                sHtml = resortReportData(sHtml, htmlITAG);

                File.WriteAllText(sFilePath, sHtml);
            }

            return sHtml;
        }

        /// <summary>
        /// Renumbers every row so the first in document order gets the row count and the last gets
        /// 0001; e.g. three rows become 0003, 0002, 0001. It then rebuilds the part after the last
        /// &lt;dhcbreak /&gt; marker with recolored rows. iTagEndCount is the type's htmlITAG. The
        /// marker must be present, or Substring receives -1 and throws.
        /// </summary>
        public string resortReportData(string sExistsHtml, int iTagEndCount)
        {
            // Group 1 is the opening tag plus the first 12 tag ends, and the rest completes the
            // row. An iTagEndCount below 12 gives a negative repeat count and an invalid pattern.
            string sRe = "(<tr id=\"\\d{4}\">([^>]+>){12})([^>]+>){" + (iTagEndCount - 12).ToString() + "}";
            var re = new Regex(sRe, RegexOptions.IgnoreCase);

            // Captures the four places that hold the row number: the tr id (group 2), an input id
            // (group 4), a four-digit value in single quotes in a later input (group 7) and a
            // four-digit cell text (group 10). The replacement keeps every other group and puts a
            // placeholder in these four.
            string sExpression = "(<tr id=\")(\\d){4}(\">[^>]+>[\\s]*" +
                "<input [^\\s]+ [^\\s]+ id=\")(\\d{4})(\"[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[\\s]*)" +
                "(<input [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ [^']+')(\\d{4})('[^\\s]+ value=\"[^\"]*)(\"[^>]+>[^>]+>[^>]+>)(\\d{4})";

            int iTestNo = re.Matches(sExistsHtml).Count;

            string sResultHtml = sExistsHtml;
            foreach (Match match in re.Matches(sExistsHtml))
            {
                string sTextHtml = match.Groups[0].Value;
                string sRoundNumber = string.Format("{0:0000}", iTestNo);

                var reDiv = new Regex(sExpression, RegexOptions.IgnoreCase);
                MatchCollection matchChild = reDiv.Matches(sTextHtml);
                // Only the first match inside the row is rewritten. A row without this structure
                // makes matchChild[0] throw ArgumentOutOfRangeException.
                string sModifyHtml = Regex.Replace(matchChild[0].ToString(), sExpression, "$1<{@NUMBER}>$3<{@NUMBER}>$5$6<{@NUMBER}>$8$9<{@NUMBER}>");
                sModifyHtml = sModifyHtml.Replace("<{@NUMBER}>", sRoundNumber);
                sTextHtml = sTextHtml.Replace(matchChild[0].ToString(), sModifyHtml);

                // Replacing by text means identical rows all receive the current number.
                sResultHtml = sResultHtml.Replace(match.Groups[0].Value, sTextHtml);

                iTestNo--;
            }

            // The indices come from the original text but are applied to the renumbered one. This
            // works because each four-digit number was replaced by another four-digit number, so
            // the lengths stay equal.
            string sExistsHtmlHeader = sResultHtml.Substring(0, sExistsHtml.LastIndexOf("<dhcbreak />"));
            string sExistsHtmlBody = sResultHtml.Substring(sExistsHtml.LastIndexOf("<dhcbreak />"));
            // Closing tags are stripped from the body because resetColor appends them again.
            sExistsHtmlBody = sExistsHtmlBody.Replace("</table>", "");
            sExistsHtmlBody = sExistsHtmlBody.Replace("</body>", "");
            sExistsHtmlBody = sExistsHtmlBody.Replace("</html>", "");

            sExistsHtmlHeader += resetColor(sExistsHtmlBody, iTagEndCount);

            return sExistsHtmlHeader;
        }

        /// <summary>
        /// Keeps everything up to and including the first &lt;dhcbreak /&gt; marker, then appends
        /// only the matched rows, each colored by its id, and closes with
        /// &lt;/table&gt;&lt;/div&gt;&lt;/body&gt;&lt;/html&gt;. Any other text after the marker is
        /// not kept. With no matching rows, sResultBody stays null and the concatenation adds
        /// nothing.
        /// </summary>
        public string resetColor(string sHtml, int iTagEndCount)
        {
            string sPattern = "<dhcbreak />";

            string sResultHtml = sHtml.Substring(0, sHtml.IndexOf(sPattern)  + sPattern.Length);
            string sResultBody = null;

            string sRe = "(<tr id=\"\\d{4}\">([^>]+>){12})([^>]+>){" + (iTagEndCount - 12).ToString() + "}";
            var re = new Regex(sRe, RegexOptions.IgnoreCase);
            foreach (Match match in re.Matches(sHtml))
            {
                string sTextHtml = match.Groups[0].Value;

                // Both row colors are turned into a placeholder so the color can be chosen afresh.
                sTextHtml = sTextHtml.Replace("#e9e9e9", "{$CELL_COLOR}");
                sTextHtml = sTextHtml.Replace("#d5d5d5", "{$CELL_COLOR}");

                string sExpression = "(<tr id=\")(\\d{4})(\">)";

                var reDiv = new Regex(sExpression, RegexOptions.IgnoreCase);
                foreach (Match matchChild in reDiv.Matches(sTextHtml))
                {
                    // Parity example: id "0003" gives (3 + 1) % 2 == 0, so #e9e9e9, while id
                    // "0004" gives #d5d5d5. The break means only the first id in the row is used.
                    ushort number = Convert.ToUInt16(matchChild.Groups[2].Value);

                    sResultBody += sTextHtml.Replace("{$CELL_COLOR}", (number + 1) % 2 == 0 ? "#e9e9e9" : "#d5d5d5");
                    break;
                }
            }

            sResultHtml += sResultBody;
            sResultHtml += "</table>";
            sResultHtml += "</div>";
            sResultHtml += "</body>";
            sResultHtml += "</html>";

            return sResultHtml;
        }

        /// <summary>
        /// Returns the matched rows joined in reverse order, dropping all other text, or null when
        /// no row matches. saveReportToFile uses it so rows can be numbered from the bottom and
        /// prepended one by one.
        /// </summary>
        public static string inverseDataSort(string sHtml, int iTagEndCount)
        {
            List<string> listData = new List<string>();

            string sRe = "(<tr id=\"\\d{4}\">([^>]+>){12})([^>]+>){" + (iTagEndCount - 12).ToString() + "}";
            var re = new Regex(sRe, RegexOptions.IgnoreCase);
            foreach (Match match in re.Matches(sHtml))
            {
                listData.Add(match.Groups[0].Value);
            }

            sHtml = null;
            for (int index = listData.Count() - 1; index >= 0; index--)
            {
                sHtml += listData[index];
            }

            listData.Clear();

            return sHtml;
        }

        /// <summary>
        /// Adds the rows in sHtml to this type's report file. A new file, or one with no numbered
        /// cells, is built from the theme with the rows as content, then renumbered and written.
        /// Otherwise the new rows are merged ahead of the stored rows, numbered upward from
        /// getInsertLastId, and the page is recolored.
        /// </summary>
        public void saveReportToFile(string sHtml)
        {
            // Writes go to Functions.createApplicationFolder(), while getReportHTML reads from
            // Constance.BATTERYTESTER_SAVE_FOLDER. The merge sees the stored rows only when both
            // name the same folder.
            string sFilePath = Functions.createApplicationFolder() + saveFileName;

            int iTagEndCount = htmlITAG;

            if (File.Exists(sFilePath))
            {
                string sExistsHtml = getReportHTML();

                string sReTestNo = "<td[^>]+>(\\d){4}</td>";
                var reTestNo = new Regex(sReTestNo, RegexOptions.IgnoreCase);
                if (reTestNo.Matches(sExistsHtml).Count == 0)
                {
                    string sThemeHtml = getThemeHTML();

                    sThemeHtml = sThemeHtml.Replace("<{$CONTENT}>", sHtml);
                    // The image URL is the save folder followed by the image folder, each escaped
                    // for use in a CSS url().
                    sThemeHtml = sThemeHtml.Replace("<{$IMAGE_URL}>", Functions.EscapeToCssUrl(Constance.BATTERYTESTER_SAVE_FOLDER) 
                        + Functions.EscapeToCssUrl(Constance.BATTERYTESTER_IMAGE_SAVE_FOLDER));

                    sThemeHtml = resortReportData(sThemeHtml, iTagEndCount);

                    File.WriteAllText(sFilePath, sThemeHtml);
                }
                else
                {
                    // Reversing lets prepending restore the original order. Rows A, B, C become C,
                    // B, A; with ids starting at n they end up as A n+2, B n+1, C n.
                    sHtml = inverseDataSort(sHtml, iTagEndCount);

                    string sRe = "(<tr id=\"\\d{4}\">([^>]+>){12})([^>]+>){" + (iTagEndCount - 12).ToString() + "}";
                    var re = new Regex(sRe, RegexOptions.IgnoreCase);

                    string sInclude = "";
                    // One more than the first numbered cell in the stored report, which after
                    // renumbering holds the highest id.
                    ushort insertLastId = getInsertLastId();

                    string sExpression = "(<tr id=\")(\\d){4}(\">[^>]+>[\\s]*" +
                        "<input [^\\s]+ [^\\s]+ id=\")(\\d{4})(\"[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[\\s]*)" +
                        "(<input [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ [^']+')(\\d{4})('[^\\s]+ value=\"[^\"]*)(\"[^>]+>[^>]+>[^>]+>)(\\d{4})";

                    // Colors are neutralized on both sides so the containment check compares row
                    // content only; resetColor sets them again.
                    sExistsHtml = sExistsHtml.Replace("#e9e9e9", "{$CELL_COLOR}");
                    sExistsHtml = sExistsHtml.Replace("#d5d5d5", "{$CELL_COLOR}");
                    sHtml = sHtml.Replace("#e9e9e9", "{$CELL_COLOR}");
                    sHtml = sHtml.Replace("#d5d5d5", "{$CELL_COLOR}");

                    foreach (Match match in re.Matches(sHtml))
                    {
                        string sTestText = match.Groups[0].Value;

                        // Row text without its id prefix (group 1), so a row already stored under
                        // another number is recognized as a duplicate.
                        string sRemoveMatchChild = sTestText.Replace(match.Groups[1].Value, "");

                        // Warranty rows are always added; other types skip rows whose content
                        // already exists.
                        if (Equals(warrantyCode))
                        {
                            string matchTextHtml = match.Groups[0].Value;
                            string sRoundNumber = string.Format("{0:0000}", insertLastId);
                            var reDiv = new Regex(sExpression, RegexOptions.IgnoreCase);
                            MatchCollection matchChild = reDiv.Matches(matchTextHtml);
                            string sModifyHtml = Regex.Replace(matchChild[0].ToString(), sExpression, "$1<{@NUMBER}>$3<{@NUMBER}>$5$6<{@NUMBER}>$8$9<{@NUMBER}>");
                            sModifyHtml = sModifyHtml.Replace("<{@NUMBER}>", sRoundNumber);
                            matchTextHtml = matchTextHtml.Replace(matchChild[0].ToString(), sModifyHtml);

                            // A string's index within itself is 0, so this prepends the row.
                            sInclude = sInclude.Insert(sInclude.IndexOf(sInclude), matchTextHtml);

                            insertLastId++;
                        }
                        else
                        {
                            if (!sExistsHtml.Contains(sRemoveMatchChild))
                            {
                                string matchTextHtml = match.Groups[0].Value;
                                string sRoundNumber = string.Format("{0:0000}", insertLastId);
                                var reDiv = new Regex(sExpression, RegexOptions.IgnoreCase);
                                MatchCollection matchChild = reDiv.Matches(matchTextHtml);
                                string sModifyHtml = Regex.Replace(matchChild[0].ToString(), sExpression, "$1<{@NUMBER}>$3<{@NUMBER}>$5$6<{@NUMBER}>$8$9<{@NUMBER}>");
                                sModifyHtml = sModifyHtml.Replace("<{@NUMBER}>", sRoundNumber);
                                matchTextHtml = matchTextHtml.Replace(matchChild[0].ToString(), sModifyHtml);

                                sInclude = sInclude.Insert(sInclude.IndexOf(sInclude), matchTextHtml);

                                insertLastId++;
                            }
                        }
                    }

                    // '.' does not cross line breaks. With all stored rows on one line, the greedy
                    // match spans from the first row to the last </tr>, so the new rows are
                    // inserted once, ahead of them. Each further match on another line would get
                    // its own copy.
                    string oriText = "(<tr id=\".{4}\">.*</tr>)";

                    // '$' is doubled so dollar signs in row text stay literal instead of being
                    // read as substitution references; "$1" then puts the matched stored rows back
                    // after the new ones.
                    string sResult = Regex.Replace(sExistsHtml, oriText, sInclude.Replace("$", "$$") + "$1");
                    sResult = resetColor(sResult, iTagEndCount);

                    File.WriteAllText(sFilePath, sResult);
                }
            }
            else
            {
                string sThemeHtml = getThemeHTML();

                sThemeHtml = sThemeHtml.Replace("<{$CONTENT}>", sHtml);
                sThemeHtml = sThemeHtml.Replace("<{$IMAGE_URL}>", Functions.EscapeToCssUrl(Constance.BATTERYTESTER_SAVE_FOLDER) 
                    + Functions.EscapeToCssUrl(Constance.BATTERYTESTER_IMAGE_SAVE_FOLDER));

                sThemeHtml = resortReportData(sThemeHtml, iTagEndCount);

                File.WriteAllText(sFilePath, sThemeHtml);
            }
        }

        /// <summary>
        /// Returns one more than the first four-digit td cell in the stored report; e.g. a top cell
        /// "0012" gives 13, and no such cell gives 1. It reads through getReportHTML, so for
        /// warrantyCode it may seed the report first.
        /// </summary>
        public ushort getInsertLastId()
        {
            ushort inspectLastId = 0;
            string existHtml = getReportHTML();

            string sExpression = "<td[^>]+>(\\d{4})</td>";
            var re = new Regex(sExpression, RegexOptions.IgnoreCase);
            foreach (Match matchChild in re.Matches(existHtml))
            {
                if (re.GetGroupNames().Count() != 2)
                {
                    Console.WriteLine("BatteryTester.DataConverter | BatteryResourceManagement | data count is not equal 2");
                }

                // Group "1" holds the four digits. Only the first match is read, because
                // renumbering leaves the highest id at the top.
                inspectLastId = Convert.ToUInt16(matchChild.Groups["1"].Value);
                break;
            }

            return (ushort)(inspectLastId + 1);
        }

        /// <summary>
        /// Sets a value attribute in the row with id sIndex to sValue and rewrites the file.
        /// Returns false when the file is missing, the row is not found exactly once, or any
        /// exception occurs.
        /// </summary>
        public bool editDataByArray(string sIndex, string sValue)
        {
            try
            {
                string sFilePath = Functions.createApplicationFolder() + saveFileName;

                if (!File.Exists(sFilePath))
                {
                    Logger.i("file not exists in folder , path = " + sFilePath);
                    throw new Exception("file not exists");
                }

                string sHtml = getReportHTML();

                string sExpression = "<tr id=\"" + sIndex + "\">([^>]+>){" + htmlITAG.ToString() + "}";
                var re = new Regex(sExpression, RegexOptions.IgnoreCase);
                MatchCollection mc = re.Matches(sHtml);
                // Zero matches and several matches both abort without writing.
                if (mc.Count != 1)
                {
                    Logger.e("get html tag error");
                    return false;
                }

                Match match = mc[0];
                string sPattern = match.ToString();

                // After the opening tag and eight more tag ends, group 2 runs greedily up to
                // value=". When several value attributes follow, the last one that still completes
                // the pattern is replaced.
                string sSource = string.Format("(<tr id=\"{0}\">[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[\\s]*)(<input.*value=\")([^\"]*)(\"[^>]*>)", sIndex);
                string sModifyHtml = Regex.Replace(match.ToString(), sSource, "$1$2@DHCPREPLACE$4");
                // The value goes in through a placeholder and a plain string Replace, so a '$' in
                // sValue is not treated as a substitution reference.
                sModifyHtml = sModifyHtml.Replace("@DHCPREPLACE", sValue);

                sHtml = sHtml.Replace(sPattern, sModifyHtml);

                File.WriteAllText(sFilePath, sHtml);

                return true;
            }
            catch (Exception)
            {
                Logger.e("insert mark error");
                return false;
            }
        }

        /// <summary>
        /// Progress callback. importReportByString raises it once per imported row, with a
        /// percentage that rises from about 100/count to 100.
        /// </summary>
        public delegate void didProcessImport(int iPercent);
        public static event didProcessImport didProcessImportData;
        /// <summary>
        /// Imports an exported report file into the matching type's report. Returns "SUCCEED" on
        /// success. Returns "FORMAT_NO_SUPPORT" for a missing file, a missing or repeated type tag,
        /// an unknown type or denied read permission, and "KNOW_ERROR" for IO errors. Other
        /// exceptions propagate to the caller.
        /// </summary>
        public static string importReportByString(string sFilePath)
        {
            try
            {
                if(!File.Exists(sFilePath))
                {
                    Logger.i("file not exists in folder , path = " + sFilePath);
                    return "FORMAT_NO_SUPPORT";
                }

                // Demand throws SecurityException when the caller lacks read permission for the
                // path, which the handler below catches.
                new FileIOPermission(FileIOPermissionAccess.Read, sFilePath).Demand();

                string sHtml = File.ReadAllText(sFilePath);

                // Exactly one <dhc type="..."/> tag must appear; its text selects the TestType
                // through dicTypeName.
                string sExpression = "<dhc type=\"(.*)\"/>";
                var re = new Regex(sExpression, RegexOptions.IgnoreCase);

                MatchCollection matchs = re.Matches(sHtml);
                if (matchs.Count != 1)
                {
                    Logger.i("file not allow format , path = " + sFilePath);
                    return "FORMAT_NO_SUPPORT";
                }

                GroupCollection groups = matchs[0].Groups;
                if (groups.Count != 2)
                {
                    Logger.i("file not allow format detail, path = " + sFilePath);
                    return "FORMAT_NO_SUPPORT";
                }

                string type = groups[1].Value;
                string saveFilePath = Functions.createApplicationFolder() + dicTypeName[type].saveFileName;

                if (saveFilePath == null)
                {
                    return "FORMAT_NO_SUPPORT";
                }

                // Imported rows are numbered starting just after the top id of the existing
                // report.
                ushort alreadyHaveId = dicTypeName[type].getInsertLastId();

                // Same four number positions as in resortReportData, except the second input is
                // expected with three whitespace-separated tokens before its quote instead of six.
                string sRowExpression = "(<tr id=\")(\\d){4}(\">[^>]+>[\\s]*" +
                        "<input [^\\s]+ [^\\s]+ id=\")(\\d{4})(\"[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[\\s]*)" +
                        "(<input [^\\s]+ [^\\s]+ [^']+')(\\d{4})('[^\\s]+ value=\"[^\"]*)(\"[^>]+>[^>]+>[^>]+>)(\\d{4})";

                var reDiv = new Regex(sRowExpression, RegexOptions.IgnoreCase);
                MatchCollection matchsChild = reDiv.Matches(sHtml);

                // Walks the matches from last to first. With 4 rows the progress goes 25, 50, 75,
                // 100, and the last row gets alreadyHaveId while the first gets alreadyHaveId + 3.
                for (int index = matchsChild.Count; index > 0; index--)
                {
                    didProcessImportData?.Invoke(
                        Convert.ToInt16(((double)(matchsChild.Count - (index - 1)) / (double)matchsChild.Count) * 100));
                    string sRoundNumber = string.Format("{0:0000}", alreadyHaveId + (matchsChild.Count - index));
                    string sModifyHtml = Regex.Replace(matchsChild[index - 1].ToString(), sRowExpression, "$1<{@NUMBER}>$3<{@NUMBER}>$5$6<{@NUMBER}>$8$9<{@NUMBER}>");
                    sModifyHtml = sModifyHtml.Replace("<{@NUMBER}>", sRoundNumber);
                    // Replacing by text means rows with identical text share one number.
                    sHtml = sHtml.Replace(matchsChild[index - 1].ToString(), sModifyHtml);

                }

                // Keeps only what follows the last <dhcbreak /> marker, and the closing tags are
                // then stripped so only rows are passed on.
                sHtml = sHtml.Substring(sHtml.LastIndexOf("<dhcbreak />") + "<dhcbreak />".Length);
                sHtml = sHtml.Replace("</table>", "");
                sHtml = sHtml.Replace("</body>", "");
                sHtml = sHtml.Replace("</html>", "");

                // saveReportToFile numbers the rows again from its own getInsertLastId when
                // merging into an existing report.
                dicTypeName[type].saveReportToFile(sHtml);

                return "SUCCEED";
            }
            catch (KeyNotFoundException)
            {
                Logger.i("unknown test type, go check <dhc type = ?> in html, path = " + sFilePath);
                return "FORMAT_NO_SUPPORT";
            }
            catch (SecurityException)
            {
                Logger.i("file permission not allow , path = " + sFilePath);
                return "FORMAT_NO_SUPPORT";
            }
            catch (IOException)
            {
                Logger.i("read file exception, path = " + sFilePath);
                return "KNOW_ERROR";
            }
        }

        /// <summary>
        /// Builds one table row from a comma-separated device record. Fields are paired by position
        /// with rawDataColumns, then every testResultColumns placeholder is replaced with a
        /// formatted value, and the test number is written as 0000. Fewer fields than
        /// rawDataColumns throws IndexOutOfRangeException, and extra fields are ignored. A case
        /// that reads a key missing from this type's rawDataColumns throws KeyNotFoundException.
        /// </summary>
        public string ConvertRawData(string rawData)
        {
            string html = getTableHTML();

            html = html.Replace("<{$TEST_NO}>", string.Format("{0:0000}", 0));

            var dic = new Dictionary<string, string>();
            var temp = rawData.Split(',');
            for (int index = 0; index < rawDataColumns.Length; index++)
            {
                dic.Add(rawDataColumns[index], temp[index]);
            }

            foreach (string column in testResultColumns)
            {
                string replaceString = "<{$" + column + "}>";
                string toString;

                switch (column)
                {
                    case "TEST_TYPE":
                        // Codes match the representNumber values: 0 battery, 2 system, 5 in
                        // vehicle.
                        if (dic["test_type"] == "0") toString = "BATTERY TEST REPORT\t";
                        else if (dic["test_type"] == "2") toString = "SYSTEM TEST REPORT\t";
                        else if (dic["test_type"] == "5") toString = "IN VEHICLE TEST REPORT";
                        else toString = "N/A";
                        break;
                    case "BAC_CODE":
                        toString = WebUtility.HtmlEncode(dic["bac_code"]);
                        break;
                    case "VIN":
                        toString = WebUtility.HtmlEncode(dic["vin"]);
                        break;
                    case "BATTERY_TYPE":
                        if (dic["battery_type"] == "0") toString = "FLOODED";
                        else if (dic["battery_type"] == "1") toString = "AGM FLAT PLATE";
                        else if (dic["battery_type"] == "2") toString = "AGM SPIRAL";
                        else if (dic["battery_type"] == "3") toString = "VRLA";
                        else if (dic["battery_type"] == "4") toString = "SS-AGM";
                        else if (dic["battery_type"] == "5") toString = "SS-EFB";
                        else if (dic["battery_type"] == "6") toString = "LI-ION";
                        else toString = "N/A";
                        break;
                    case "DATE_TIME":
                        toString = WebUtility.HtmlEncode(dic["date_time"]);
                        break;
                    case "SERIAL_NUMBER":
                        // Trailing spaces are removed, and an empty serial shows "N/A".
                        toString = WebUtility.HtmlEncode(dic["serial_number"].TrimEnd(' '));
                        if (toString == "") toString = "N/A";
                        break;
                    case "SOFT_VERSION":
                        toString = dic["soft_version"];
                        // A dot goes after the second character, e.g. "0105" becomes "01.05";
                        // fewer than two characters throws.
                        toString = WebUtility.HtmlEncode(toString.Insert(2, "."));
                        break;
                    case "NEXT_MAINTENANCE_CHARGE_DATE":
                        string dateTimeFormat = "yyyy/MM/dd HH:mm:ss";
                        // date_time must be exactly yyyy/MM/dd HH:mm:ss, or ParseExact throws
                        // FormatException. The due date is that time plus 30 days.
                        DateTime tempDate = DateTime.ParseExact(dic["date_time"], dateTimeFormat,
                            System.Globalization.CultureInfo.InvariantCulture);
                        tempDate = tempDate.AddDays(30);
                        toString = tempDate.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "BATTERY_CONDITION":
                        if (dic["battery_condition"] == "0") toString = "GOOD & PASS";
                        else if (dic["battery_condition"] == "1") toString = "GOOD & RECHARGE";
                        else if (dic["battery_condition"] == "2") toString = "BAD & REPLACE";
                        else if (dic["battery_condition"] == "3") toString = "CAUTION";
                        else if (dic["battery_condition"] == "4") toString = "RECHARGE RETEST";
                        else if (dic["battery_condition"] == "5") toString = "BADCELL REPLACE";
                        else toString = "N/A";
                        break;
                    case "OPEN_CIRCUIT_VOLTAGE":
                        toString = dic["starting_volts"];
                        // Raw voltages are in hundredths of a volt: "1265" gives 12.65V.
                        // double.ToString uses the current culture, so the decimal separator may
                        // be a comma.
                        toString = (Double.Parse(toString) / 100).ToString() + "V";
                        break;
                    case "RATING":
                        if (dic["rating"] == "0") toString = "CCA";
                        else if (dic["rating"] == "1") toString = "SAE";
                        else if (dic["rating"] == "2") toString = "EN";
                        else if (dic["rating"] == "3") toString = "IEC";
                        else if (dic["rating"] == "4") toString = "JIS";
                        else if (dic["rating"] == "5") toString = "DIN";
                        else if (dic["rating"] == "6") toString = "CA";
                        else toString = "N/A";
                        break;
                    case "RATED_CCA":
                        string ratingString = "";

                        if (dic["rating"] == "0") ratingString = "CCA";
                        else if (dic["rating"] == "1") ratingString = "SAE";
                        else if (dic["rating"] == "2") ratingString = "EN";
                        else if (dic["rating"] == "3") ratingString = "IEC";
                        else if (dic["rating"] == "4") ratingString = "SAE";
                        else if (dic["rating"] == "5") ratingString = "DIN";
                        else if (dic["rating"] == "6") ratingString = "CA";

                        // int.Parse drops leading zeros: "0540" with rating 0 gives "540CCA".
                        toString = int.Parse(dic["rated_cca"]).ToString() + ratingString;
                        break;
                    case "TESTED_CCA":
                        string ratingStringOfTestedCca = "";

                        if (dic["rating"] == "0") ratingStringOfTestedCca = "CCA";
                        else if (dic["rating"] == "1") ratingStringOfTestedCca = "SAE";
                        else if (dic["rating"] == "2") ratingStringOfTestedCca = "EN";
                        else if (dic["rating"] == "3") ratingStringOfTestedCca = "IEC";
                        else if (dic["rating"] == "4") ratingStringOfTestedCca = "SAE";
                        else if (dic["rating"] == "5") ratingStringOfTestedCca = "DIN";
                        else if (dic["rating"] == "6") ratingStringOfTestedCca = "CA";

                        toString = int.Parse(dic["tested_cca"]).ToString() + ratingStringOfTestedCca;
                        break;
                    case "STARTING_VOLTS":
                        toString = dic["starting_volts"];
                        toString = (Double.Parse(toString) / 100).ToString() + "V";
                        break;
                    case "OCV_AFTER_INITIAL_LOAD":
                        toString = dic["ocv_after_initial_load"];
                        toString = (Double.Parse(toString) / 100).ToString() + "V";
                        break;
                    case "ENDING_VOLTS":
                        toString = dic["ending_volts"];
                        toString = (Double.Parse(toString) / 100).ToString() + "V";
                        break;
                    case "CHARGE_TIME":
                        toString = dic["charge_time"];
                        toString = int.Parse(toString).ToString() + "mins";
                        break;
                    case "CAPACITY(AH)":
                        toString = dic["charge_ah"];
                        // Raw capacity is in tenths: "452" gives 45.2AH.
                        toString = (Double.Parse(toString) / 10).ToString() + "AH";
                        break;
                    case "TEMPERATURE":
                        toString = dic["temperature"];
                        // Raw temperature is in tenths: "253" gives 25.3°C.
                        toString = (Double.Parse(toString) / 10).ToString() + "°C";
                        break;
                    case "SOH":
                        toString = dic["soh"];
                        toString = int.Parse(toString).ToString() + "%";
                        break;
                    case "SOC":
                        toString = WebUtility.HtmlEncode(dic["soc"]);
                        break;
                    case "IR":
                        toString = dic["ir"];
                        // Raw IR above 9999 shows HIGH, below 200 shows LOW, and otherwise it is
                        // shown in hundredths: "450" gives 4.5mΩ. Non-numeric text throws
                        // FormatException.
                        if (Double.Parse(toString) > 9999)
                        {
                            toString = "HIGH";
                        }
                        else if (Double.Parse(toString) < 200)
                        {
                            toString = "LOW";
                        }
                        else
                        {
                            toString = (Double.Parse(toString) / 100).ToString() + "mΩ";
                        }
                        break;
                    case "CELL_SHORT":
                        // A "v" mark when battery_condition is 5, the BADCELL REPLACE code.
                        if(dic["battery_condition"]=="5")
                        {
                            toString = "v";
                        }
                        else
                        {
                            toString = "";
                        }
                        break;
                    case "SURFACE_CHARGE":
                        if (dic["surface_charge"] == "0")
                        {
                            toString = "NO";
                        }
                        else
                        {
                            toString = "YES";
                        }
                        break;
                    case "WARRANTY_CODE":
                        toString = WebUtility.HtmlEncode(dic["warranty_code"]);
                        break;
                    case "SULFATION":
                        // err_code values 1 and 5 both mark sulfation.
                        if(dic["err_code"] == "1")
                        {
                            toString = "v";
                        }
                        else if(dic["err_code"] == "5")
                        {
                            toString = "v";
                        }
                        else
                        {
                            toString = "";
                        }
                        break;
                    case "HYDRATION":
                        if (dic["err_code"] == "2")
                        {
                            toString = "v";
                        }
                        else
                        {
                            toString = "";
                        }
                        break;
                    case "SYS_TYPE":
                        if (dic["system_type"] == "0") toString = "REGULAR/STD";
                        else if (dic["system_type"] == "1") toString = "START STOP";
                        else toString = "N/A";
                        break;
                    case "CRANKING_VOLTAGE":
                        // "0" or "----" shows as no reading; anything else is read as hundredths
                        // of a volt.
                        if (dic["cranking_result"] == "0") toString = "--.--";
                        else if (dic["cranking_result"] == "----") toString = "--.--";
                        else toString = (Double.Parse(dic["cranking_volt"]) / 100).ToString() + "V";
                        break;
                    case "CRANKING_VOLTAGE_State":
                        if (dic["cranking_result"] == "0") toString = "NO DETECT";
                        else if (dic["cranking_result"] == "1") toString = "LOW";
                        else if (dic["cranking_result"] == "2") toString = "NORMAL";
                        else if (dic["cranking_result"] == "3") toString = "HIGH";
                        else toString = "N/A";
                        break;
                    case "LOAD_OFF_VOLTAGE":
                        if (dic["idle_volt"] == "0") toString = "--.--";
                        else if (dic["idle_volt"] == "----") toString = "--.--";
                        else toString = (Double.Parse(dic["idle_volt"]) / 100).ToString() + "V";
                        break;
                    case "LOAD_OFF_VOLTAGE_State":
                        if (dic["idle_result"] == "0") toString = "NO DETECT";
                        else if (dic["idle_result"] == "1") toString = "LOW";
                        else if (dic["idle_result"] == "2") toString = "NORMAL";
                        else if (dic["idle_result"] == "3") toString = "HIGH";
                        else toString = "N/A";
                        break;
                    case "LOAD_ON_VOLTAGE":
                        if (dic["load_volt"] == "0") toString = "--.--";
                        else if (dic["load_volt"] == "----") toString = "--.--";
                        else toString = (Double.Parse(dic["load_volt"]) / 100).ToString() + "V";
                        break;
                    case "LOAD_ON_VOLTAGE_State":
                        if (dic["load_result"] == "0") toString = "NO DETECT";
                        else if (dic["load_result"] == "1") toString = "LOW";
                        else if (dic["load_result"] == "2") toString = "NORMAL";
                        else if (dic["load_result"] == "3") toString = "HIGH";
                        else toString = "N/A";
                        break;
                    case "RIPPLE_VOLTAGE":
                        if (dic["ripple_volt"] == "0") toString = "--.--";
                        else if (dic["ripple_volt"] == "----") toString = "--.--";
                        else toString = (Double.Parse(dic["ripple_volt"]) / 100).ToString() + "V";
                        break;
                    case "RIPPLE_VOLTAGE_State":
                        if (dic["ripple_result"] == "0") toString = "NO DETECT";
                        else if (dic["ripple_result"] == "1") toString = "LOW";
                        else if (dic["ripple_result"] == "2") toString = "NORMAL";
                        else if (dic["ripple_result"] == "3") toString = "HIGH";
                        else toString = "N/A";
                        break;
                    // Placeholders with no case here, such as several in the in-vehicle and
                    // warranty column lists, show "N/A".
                    default:
                        toString = "N/A";
                        break;
                }

                // Replace swaps every copy of the placeholder in the row.
                html = html.Replace(replaceString, toString);
            }

            return html;
        }

        /// <summary>
        /// Creates the four types before their first use. Each htmlITAG must equal the tag ends per
        /// row in that type's template. Paths are built from the current directory, so the
        /// templates are found only when the process runs from the folder holding
        /// DeviceDataConverter\Resource.
        /// </summary>
        static TestType()
        {
            batteryTest = new TestType()
            {
                name = "Battery Test",
                htmlITAG = 63,
                columnNumber = 28,
                rawDataColumns = new string[]
                {
                 "test_type" , "bac_code" , "vin" , "battery_type", "date_time" , "serial_number",
                 "soft_version" , "battery_condition" , "starting_volts" , "rating" ,
                 "rated_cca" , "tested_cca" , "ocv_after_initial_load" , "ending_volts" ,
                 "charge_time" , "charge_ah" , "temperature" , "soh" , "ir", "surface_charge" ,
                 "warranty_code" ,
                 "err_code"
                },
                testResultColumns = new string[]
            {
                "TEST_TYPE" , "BAC_CODE" , "VIN" , "BATTERY_TYPE", "DATE_TIME" , "SERIAL_NUMBER",
                "SOFT_VERSION" , "NEXT_MAINTENANCE_CHARGE_DATE", "BATTERY_CONDITION"  , "OPEN_CIRCUIT_VOLTAGE"  ,
                "RATED_CCA" , "TESTED_CCA" , "STARTING_VOLTS", "OCV_AFTER_INITIAL_LOAD", "ENDING_VOLTS", "CHARGE_TIME",
                "CAPACITY(AH)", "TEMPERATURE" , "SOH" , "IR" , "CELL_SHORT" , "SURFACE_CHARGE" ,
                "WARRANTY_CODE",
                "SULFATION", "HYDRATION"
            },
                htmlPath = System.Environment.CurrentDirectory + "\\DeviceDataConverter\\Resource\\BatteryBTReport.html",
                themeHtmlPath = System.Environment.CurrentDirectory + "\\DeviceDataConverter\\Resource\\BatteryBTReportTheme.html",
                saveFileName = "BatteryBTReport.html",
                representNumber = 0
            };

            systemTest = new TestType()
            {
                name = "System Test",
                htmlITAG = 43,
                columnNumber = 18,
                rawDataColumns = new string[]
                {
                 "test_type" , "bac_code" , "vin" , "date_time" , "serial_number",
                 "soft_version" , "cranking_result" , "cranking_volt" , "idle_result" , "idle_volt",
                 "ripple_result" , "ripple_volt" , "load_result" , "load_volt" , "temperature"
                },
                testResultColumns = new string[]
            {
                "TEST_TYPE" , "BAC_CODE" , "VIN" , "DATE_TIME" , "SERIAL_NUMBER",
                "SOFT_VERSION" , "CRANKING_VOLTAGE_State" , "CRANKING_VOLTAGE", "LOAD_OFF_VOLTAGE_State", "LOAD_OFF_VOLTAGE"  ,
                "RIPPLE_VOLTAGE_State" , "RIPPLE_VOLTAGE" , "LOAD_ON_VOLTAGE_State", "LOAD_ON_VOLTAGE", "TEMPERATURE"
            },
                htmlPath = System.Environment.CurrentDirectory + "\\DeviceDataConverter\\Resource\\SystemReport.html",
                themeHtmlPath = System.Environment.CurrentDirectory + "\\DeviceDataConverter\\Resource\\SystemReportTheme.html",
                saveFileName = "SystemReport.html",
                representNumber = 2
            };

            inVehicleTest = new TestType()
            {
                name = "In Vehicle Test",
                htmlITAG = 52,
                columnNumber = 21,
                rawDataColumns = new string[]
                {
                 "test_type" , "test_result", "system_type", "battery_type", "test_volt", "rating",
                 "jis", "set_cca" , "tested_cca", "ir" , "nothing" , "soh" , "soc" , "test_code",
                  "cranking_volt" , "cranking_result" , "idle_volt", "idle_result", "load_volt",
                  "load_result", "ripple_volt", "ripple_result", "year", "month", "day",  "hour",
                  "min" , "sec"
                },
                testResultColumns = new string[]
            {
                "TEST_TYPE" , "SYS_TYPE" , "BATTERY_TYPE" , "RATE", "VOLTAGE",
                "SET_CCA" , "TESTED_CCA" , "SOH" , "SOC" , "IR" ,
                "RESULT" , "CRANKING_VOLTAGE", "CRANKING_VOLTAGE_State", "LOAD_OFF_VOLTAGE", "LOAD_OFF_VOLTAGE_State",
                "LOAD_ON_VOLTAGE" , "LOAD_ON_VOLTAGE_State" , "RIPPLE_VOLTAGE", "RIPPLE_VOLTAGE_State", "TEST_DATE",
                "TEST_TIME"
            },
                htmlPath = System.Environment.CurrentDirectory + "\\DeviceDataConverter\\Resource\\InVehicleTestReport.html",
                themeHtmlPath = System.Environment.CurrentDirectory + "\\DeviceDataConverter\\Resource\\InVehicleTestReportTheme.html",
                saveFileName = "InVehicleTestReport.html",
                representNumber = 5
            };

            warrantyCode = new TestType()
            {
                name = "Warranty Code",
                htmlITAG = 47,
                columnNumber = 20,
                rawDataColumns = new string[]
                {
                 "test_type" , "test_result", "system_type", "battery_type", "test_volt", "rate",
                 "jis", "set_cca" , "test_cca", "ir" , "nothing" , "soh" , "soc" , "test_code",
                  "cranking_volt" , "cranking_result" , "idle_volt", "idle_result", "load_volt",
                  "load_result", "ripple_volt", "ripple_result", "year", "month", "day",  "hour",
                  "min" , "sec"
                },
                testResultColumns = new string[]
            {
                "TEMPERATURE"  , "RESULT" , "CHARGED_AH", "SOC" ,
                "END_VOLTAGE" , "FIRST_VOLTAGE" , "FIRST_CCA" , "END_CCA" , "SET_CCA" , "RATING" ,
                "MONTH" , "SOH" , "CHARGE_TIME", "TYPE", "DAY" , "YEAR" , "CHECK_SUM"
            },
                htmlPath = System.Environment.CurrentDirectory + "\\DeviceDataConverter\\Resource\\WarrantyCodeReport.html",
                themeHtmlPath = System.Environment.CurrentDirectory + "\\DeviceDataConverter\\Resource\\WarrantyCodeReportTheme.html",
                saveFileName = "WarrantyCodeReport.html",
                representNumber = 6
            };

            // Code 1 also resolves to systemTest.
            dicRepresentType = new Dictionary<int, TestType>()
            {
                { 0, batteryTest },
                { 2, systemTest },
                { 1, systemTest },
                { 5, inVehicleTest },
                { 6, warrantyCode },
            };

            // Keys must equal the type attribute written into exported reports, letter case
            // included.
            dicTypeName = new Dictionary<string, TestType>()
            {
                { "BATTERY TEST", batteryTest },
                { "SYSTEM TEST", systemTest },
                { "IN VEHICLE TEST", inVehicleTest },
                { "WARRANTY CODE", warrantyCode },
            };
        }
    }
}
