// Stand-in for the Pechkin package (an HTML to PDF renderer), which no registry here serves. It
// renders nothing: it writes the text of each table row of the page, one line a row, into a plain
// PDF in landscape A4 with the Helvetica font.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HtmlAgilityPack;

namespace Pechkin
{
    public class GlobalConfig
    {
    }

    public class SimplePechkin
    {
        private const int LINES_PER_PAGE = 52;
        private const int CHARACTERS_PER_LINE = 170;

        public SimplePechkin(GlobalConfig config)
        {
        }

        public byte[] Convert(string html)
        {
            HtmlDocument objDocument = new HtmlDocument();
            objDocument.LoadHtml(html);
            List<string> lstLine = new List<string>();
            foreach (HtmlNode objRow in objDocument.DocumentNode.SelectNodes("//tr") ?? Enumerable.Empty<HtmlNode>())
            {
                string sLine = string.Join("  ", objRow.SelectNodes("th|td")?.Select(cell => HtmlEntity.DeEntitize(cell.InnerText).Trim()) ?? new string[0]);
                for (int i = 0; i == 0 || i < sLine.Length; i += CHARACTERS_PER_LINE)
                {
                    lstLine.Add(sLine.Substring(i, System.Math.Min(CHARACTERS_PER_LINE, sLine.Length - i)));
                }
            }

            // Objects 1 to 3 are the catalog, the page tree and the font; each page adds a page
            // object and its content stream.
            List<string> lstObject = new List<string> { null, null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            List<string> lstKid = new List<string>();
            for (int iFirst = 0; iFirst == 0 || iFirst < lstLine.Count; iFirst += LINES_PER_PAGE)
            {
                StringBuilder sbContent = new StringBuilder("BT /F1 8 Tf 10 TL 30 565 Td\n");
                foreach (string sLine in lstLine.Skip(iFirst).Take(LINES_PER_PAGE))
                {
                    sbContent.Append("(" + sLine.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T*\n");
                }
                sbContent.Append("ET");
                lstKid.Add((lstObject.Count + 1) + " 0 R");
                lstObject.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (lstObject.Count + 2) + " 0 R >>");
                lstObject.Add("<< /Length " + sbContent.Length + " >>\nstream\n" + sbContent + "\nendstream");
            }
            lstObject[0] = "<< /Type /Catalog /Pages 2 0 R >>";
            lstObject[1] = "<< /Type /Pages /Kids [" + string.Join(" ", lstKid) + "] /Count " + lstKid.Count + " >>";

            // WinAnsiEncoding is Windows-1252: one byte a character, so string lengths are byte
            // offsets.
            StringBuilder sbPdf = new StringBuilder("%PDF-1.4\n");
            List<int> lstOffset = new List<int>();
            for (int i = 0; i < lstObject.Count; i++)
            {
                lstOffset.Add(sbPdf.Length);
                sbPdf.Append((i + 1) + " 0 obj\n" + lstObject[i] + "\nendobj\n");
            }
            int iXref = sbPdf.Length;
            sbPdf.Append("xref\n0 " + (lstObject.Count + 1) + "\n0000000000 65535 f \n");
            foreach (int iOffset in lstOffset)
            {
                sbPdf.Append(iOffset.ToString("D10") + " 00000 n \n");
            }
            sbPdf.Append("trailer\n<< /Size " + (lstObject.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + iXref + "\n%%EOF\n");
            return Encoding.GetEncoding(1252).GetBytes(sbPdf.ToString());
        }
    }
}
