/*
 * Static helpers for DES string encryption, for turning an image file into a pure black-and-white
 * bitmap and packing it into byte streams, for creating the application folders, and for escaping
 * paths for CSS. makeImageToBlackWhite loads a file, thresholds it with MakeGrayscale and returns
 * both a WPF preview and the raw bitmap. The raw bitmap can be passed to PRIBmptoTxt, which writes
 * hex text and returns its ASCII bytes, or to BitmapToByteArray, which packs pixels into bits and
 * frames them with CreateRecognizeLine rows. Encrypt and Decrypt share one key array taken from
 * Constance.ENCRYPT_KEY. The folder helpers return the folder path, or null on an IO failure.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;

namespace BatteryCharger
{
    internal class Functions
    {
        /// <summary>
        /// This is evaluated once, when the class is initialised, so assigning
        /// Constance.ENCRYPT_KEY afterwards does not change the key in use.
        /// </summary>
        private static byte[] bytesEncryptKey = System.Text.Encoding.ASCII.GetBytes(Constance.ENCRYPT_KEY);


        /// <summary>
        /// Uses the provider's defaults, CBC with PKCS7 padding, and the key bytes also serve as
        /// the IV. Decrypt must therefore use the same bytes in both roles, and equal inputs give
        /// equal Base64 output.
        /// </summary>
        public static string Encrypt(string originalString)
        {
            // An empty string is rejected as well as null.
            if (String.IsNullOrEmpty(originalString))
            {
                throw new ArgumentNullException("The string which needs to be encrypted can not be null.");
            }
            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateEncryptor(bytesEncryptKey, bytesEncryptKey), CryptoStreamMode.Write);
            // StreamWriter encodes as UTF-8 by default, and Decrypt's StreamReader reads UTF-8 by
            // default, so the two stay compatible.
            StreamWriter writer = new StreamWriter(cryptoStream);
            writer.Write(originalString);
            writer.Flush();
            // The writer is flushed first so that every character reaches the crypto stream.
            // FlushFinalBlock then pads and writes the last block, and without it the output would
            // be cut short.
            cryptoStream.FlushFinalBlock();
            writer.Flush();
            // GetBuffer returns the stream's whole internal array, which can be longer than the
            // data written, so Length limits the slice.
            return Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
        }

        public static string Decrypt(string cryptedString)
        {
            if (String.IsNullOrEmpty(cryptedString))
            {
                throw new ArgumentNullException("The string which needs to be decrypted can not be null.");
            }
            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            // Text that is not valid Base64 throws here. A wrong key or altered ciphertext usually
            // fails inside ReadToEnd, when the padding is checked.
            MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString));
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateDecryptor(bytesEncryptKey, bytesEncryptKey), CryptoStreamMode.Read);
            StreamReader reader = new StreamReader(cryptoStream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Returns two images of the same thresholded picture. outBitmap keeps the exact black and
        /// white pixels and is left to the caller to dispose, while the returned BitmapImage is a
        /// JPEG re-encoding meant for display.
        /// </summary>
        public static BitmapImage makeImageToBlackWhite(string sFileName, out System.Drawing.Bitmap outBitmap)
        {
            System.Drawing.Bitmap objGrayscale;
            // The file stays locked while its bitmap is open, so it is released once copied.
            using (System.Drawing.Bitmap objOriginal = new System.Drawing.Bitmap(sFileName))
            {
                objGrayscale = MakeGrayscale(objOriginal);
            }

            MemoryStream memory = new MemoryStream();

            // JPEG compression can add grey tones around edges, so the exact pixels should be read
            // from outBitmap rather than from the preview.
            objGrayscale.Save(memory, System.Drawing.Imaging.ImageFormat.Jpeg);

            outBitmap = objGrayscale;

            BitmapImage image = new BitmapImage();
            image.BeginInit();
            // The bytes are copied into a new stream. OnLoad decodes them during EndInit, so the
            // stream does not need to stay open afterwards.
            image.StreamSource = new MemoryStream(memory.ToArray());
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();

            return image;
        } //end makeImageToBlackWhite

        //https://stackoverflow.com/questions/2265910/convert-an-image-to-grayscale
        public static System.Drawing.Bitmap MakeGrayscale(System.Drawing.Bitmap original)
        {
            System.Drawing.Bitmap newBitmap = new System.Drawing.Bitmap(original.Width, original.Height);

            for (int y = 0; y < original.Height; y++)
            {
                for (int x = 0; x < original.Width; x++)
                {
                    System.Drawing.Color originalColor = original.GetPixel(x, y);
                    int grayScale = (int)((originalColor.R * .30) + (originalColor.G * .59) + (originalColor.B * .11));
                    grayScale = grayScale > 100 ? 255 : 0;
                    System.Drawing.Color newColor = System.Drawing.Color.FromArgb(grayScale, grayScale, grayScale);

                    newBitmap.SetPixel(x, y, newColor);
                }
            }

            return newBitmap;

        } //end MakeGrayscale

        /// <summary>
        /// Writes a text file and returns the same characters as ASCII bytes. The header is
        /// Width/8*2 '5' characters, for example 96 for a width of 384. Each image row follows as
        /// two-digit hex bytes, eight pixels per byte with the first pixel in the top bit, and a
        /// trailer of '5' characters ends it. The line breaks go only to the file, not to the
        /// returned bytes.
        /// </summary>
        public static byte[] PRIBmptoTxt(System.Drawing.Bitmap BMPsrc, string txtPath)
        {
            System.Drawing.Color RGBcolor;
            uint gray;
            uint lor = 0;
            uint byteValue = 7;
            StreamWriter sw = new StreamWriter(txtPath, false);

            List<byte[]> lstBytes = new List<byte[]>();

            for (UInt16 i = 0; i < BMPsrc.Width / 8 * 2; i++)
            {
                lstBytes.Add(System.Text.Encoding.ASCII.GetBytes("5"));
                sw.Write("5");
            }
            sw.Write("\r\n");

            for (UInt16 Hight = 0; Hight < BMPsrc.Height; Hight++)
            {
                // The bit counter is not reset at the end of a row, so rows start on a byte
                // boundary only when the width is a multiple of 8.
                for (UInt16 width = 0; width < BMPsrc.Width; width++)
                {
                    RGBcolor = BMPsrc.GetPixel(width, Hight);
                    // Any pixel that is not pure white sets its bit. For example, one dark pixel
                    // followed by seven white ones gives 0x80, written as "80".
                    if (RGBcolor.R != 255 || RGBcolor.G != 255 || RGBcolor.B != 255)
                    {
                        gray = (uint)Math.Pow(2, byteValue);
                        lor += gray;
                    }
                    if (byteValue == 0)//한바이트가 다 채워지면 string으로 추가
                    {
                        // PadLeft keeps every byte at two characters, so 0x05 is written as "05"
                        // rather than "5".
                        string sHex = Convert.ToString(lor, 16).ToUpper().PadLeft(2, '0');
                        lstBytes.Add(System.Text.Encoding.ASCII.GetBytes(sHex));
                        sw.Write(sHex);
                        lor = 0;
                        gray = 0;
                        byteValue = 7;
                    }
                    else
                        byteValue--;
                }//for
                sw.Write("\r\n");
            }//for

            for (UInt16 Hight = 0; Hight < BMPsrc.Width / 8 * 2; Hight++)
            {
                lstBytes.Add(System.Text.Encoding.ASCII.GetBytes("5"));
                sw.Write("5");
            }
            sw.Close();

            byte[] totalByte = null;
            // The list can be empty, for an image with fewer than 8 pixels, and the method then
            // returns null.
            if (lstBytes.Count() > 0)
            {
                // The entries are one or two bytes long, so each is copied where the last ended.
                totalByte = new byte[lstBytes.Sum(lstByte => lstByte.Length)];

                int iOffset = 0;
                for (int i = 0; i < lstBytes.Count(); ++i)
                {
                    byte[] lstByte = lstBytes[i];
                    Console.WriteLine(lstByte.Length);
                    lstByte.CopyTo(totalByte, iOffset);
                    iOffset += lstByte.Length;
                }
            }
            return totalByte;
        }//end PRIBmptoTxt

        /// <summary>
        /// Each row becomes a 384-entry flag array, with columns beyond the bitmap's width left
        /// false. The bitmap must therefore be no wider than IMPORT_IMAGE_WIDTH. Any non-white
        /// pixel counts as set.
        /// </summary>
        public static byte[] BitmapToByteArray(Bitmap originBitmap)
        {
            List<byte[]> lstBytes = new List<byte[]>();
            bool bExist = false;
            for (int h = 0; h < originBitmap.Height; ++h)
            {
                bool[] pArray = new bool[Constance.IMPORT_IMAGE_WIDTH];
                for (int w = 0; w < originBitmap.Width; ++w)
                {
                    System.Drawing.Color RGBcolor = originBitmap.GetPixel(w, h);
                    if (RGBcolor.R != 255 || RGBcolor.G != 255 || RGBcolor.B != 255)
                    {
                        pArray[w] = true;
                        bExist = true;
                    }
                    else
                        pArray[w] = false;
                }

                // An all-white row still adds 48 zero bytes, so every row contributes the same
                // length.
                if (bExist)
                {
                    byte[] tempBytes = new byte[pArray.Length / 8];

                    for (int i = 0; i < pArray.Length; i += 8)
                    {
                        uint gray;
                        uint lor = 0;

                        // The first pixel of each group of eight lands in bit 7. For example,
                        // flags (true, false, false, false, false, false, false, true) pack to
                        // 0x81.
                        for (int j = 7; j >= 0; --j)
                        {
                            if (pArray[i + (7 - j)])
                            {
                                gray = (uint)Math.Pow(2, j);
                                lor += gray;
                            }
                        }
                        // lor is never above 255, and on little-endian machines such as x86, index
                        // 0 of GetBytes is its low byte.
                        tempBytes[i / 8] = BitConverter.GetBytes(lor)[0];
                    }
                    lstBytes.Add(tempBytes);
                    bExist = false;
                }
                else
                {
                    byte[] tempBytes = new byte[pArray.Length / 8];
                    lstBytes.Add(tempBytes);
                }
            }
            // A 0x55 line is placed before and after the image rows. For an 80-row image this
            // gives 82 rows of 48 bytes, 3936 bytes in all.
            lstBytes.Insert(0, CreateRecognizeLine());
            lstBytes.Add(CreateRecognizeLine());
            byte[] totalByte = null;
            if (lstBytes.Count() > 0)
            {
                totalByte = new byte[lstBytes.Count() * (Constance.IMPORT_IMAGE_WIDTH / 8)];

                for (int i = 0; i < lstBytes.Count(); ++i)
                {
                    byte[] lstByte = lstBytes[i];
                    // Every entry is 48 bytes long, so row i starts at offset i*48.
                    lstByte.CopyTo(totalByte, i * lstByte.Length);
                }
            }

            // Each byte is split into two bytes, high nibble first, so 0xA7 becomes 0x0A and 0x07.
            // This doubles the size, for example from 3936 to 7872 bytes.
            byte[] resultTotalBytes = new byte[totalByte.Count() * 2];
            if (totalByte.Count() > 0)
            {
                for (int i = 0; i < totalByte.Count(); ++i)
                {
                    resultTotalBytes[i * 2] = (byte)(totalByte[i] >> 4);
                    resultTotalBytes[i * 2 + 1] = (byte)(totalByte[i] & 0x0F);
                }
            }
            return resultTotalBytes;
        }

        /// <summary>
        /// Returns one full row of 48 bytes of 0x55, whose bits are 01010101. In the packing above,
        /// that means the pixels alternate between off and on across the row.
        /// </summary>
        public static byte[] CreateRecognizeLine()
        {
            byte[] bytes = new byte[48];
            for (int i = 0; i < bytes.Count(); ++i)
            {
                bytes[i] = 0x55;
            }
            return bytes;
        }

        /// <summary>
        /// Returns the existing folder without touching it, or creates it. An IOException is logged
        /// and turned into null, but other exceptions, such as UnauthorizedAccessException, pass up
        /// to the caller.
        /// </summary>
        public static string createAppCopyFolder()
        {
            try
            {
                if (Directory.Exists(Constance.BATTERYTESTER_COPY_SAVE_FOLDER))
                {
                    return Constance.BATTERYTESTER_COPY_SAVE_FOLDER;
                }

                DirectoryInfo info = Directory.CreateDirectory(Constance.BATTERYTESTER_COPY_SAVE_FOLDER);
                // Setting only the Directory flag leaves the new folder visible, unlike the hidden
                // application folder.
                info.Attributes = FileAttributes.Directory;
                return Constance.BATTERYTESTER_COPY_SAVE_FOLDER;
            }
            catch (IOException ioe)
            {
                Console.WriteLine("BatteryTester | Functions | createApplicationFolder | create folder faile, folder name = " + Constance.BATTERYTESTER_COPY_SAVE_FOLDER + "reason = " + ioe.Message);
                return null;
            }
        }//createAppCopyFolder

        public static string createApplicationFolder()
        {
            try
            {
                if (Directory.Exists(Constance.BATTERYTESTER_SAVE_FOLDER))
                {
                    return Constance.BATTERYTESTER_SAVE_FOLDER;
                }

                DirectoryInfo info = Directory.CreateDirectory(Constance.BATTERYTESTER_SAVE_FOLDER);
                // The Hidden flag is applied only when the folder is first created, so a folder
                // that already exists keeps its current attributes.
                info.Attributes = System.IO.FileAttributes.Hidden | FileAttributes.Directory;
                return Constance.BATTERYTESTER_SAVE_FOLDER;
            }
            catch (IOException ioe)
            {
                Console.WriteLine("BatteryTester | Functions | createApplicationFolder | create folder faile, folder name = " + Constance.BATTERYTESTER_SAVE_FOLDER + "reason = " + ioe.Message);
                return null;
            }
        }//createApplicationFolder

        /// <summary>
        /// Null becomes an empty string, and both kinds of slash become a doubled backslash, so
        /// "C:\a/b" becomes "C:\\a\\b". The backslash step must come first, because otherwise the
        /// backslashes produced from slashes would be doubled again.
        /// </summary>
        public static string EscapeToCssUrl(string sInput)
        {
            if (sInput == null)
                return string.Empty;
            sInput = sInput.Replace(@"\", @"\\");
            sInput = sInput.Replace(@"/", @"\\"); 
            return sInput;
        }
    }//end class
}//end namespace
