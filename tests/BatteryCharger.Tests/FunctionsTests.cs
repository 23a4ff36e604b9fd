using System;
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
    }
}
