/*
 * Checks the Encrypt/Decrypt round trip and the text that PRIBmptoTxt writes for a small bitmap.
 * Encrypt must change the text and Decrypt must give it back unchanged; an empty input to Decrypt
 * throws.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using BatteryCharger;
using Xunit;

namespace BatteryCharger.Tests
{
    public class FunctionsTests
    {
        [Fact]
        public void DecryptReadsWhatEncryptWrote()
        {
            // The upload page decrypts the database file a tool encrypted with the same key.
            string sDatabase = "0,12V 45AH,450!1,12V 60AH,540!";

            string sFile = Functions.Encrypt(sDatabase);

            Assert.NotEqual(sDatabase, sFile);
            Assert.Equal(sDatabase, Functions.Decrypt(sFile));
            Assert.Throws<ArgumentNullException>(() => Functions.Decrypt(""));
        }

        [Fact]
        public void PrintTitleBytesAreTheTextFileWithoutLineBreaks()
        {
            string sFile = Path.GetTempFileName();
            using (Bitmap objBitmap = new Bitmap(16, 1))
            {
                for (int x = 0; x < 16; x++)
                {
                    // Pixels 0 to 7 are black and pixels 8 to 15 are white, in a single row.
                    objBitmap.SetPixel(x, 0, x < 8 ? Color.Black : Color.White);
                }

                byte[] arrBytes = Functions.PRIBmptoTxt(objBitmap, sFile);

                // The file holds three lines, and the returned bytes are the same characters in
                // ASCII with the CRLFs left out.
                Assert.Equal("5555\r\nFF00\r\n5555", File.ReadAllText(sFile));
                Assert.Equal("5555FF005555", Encoding.ASCII.GetString(arrBytes));
            }
            File.Delete(sFile);
        }
    }
}
