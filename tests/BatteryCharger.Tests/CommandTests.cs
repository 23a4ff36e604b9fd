/*
 * Checks that a Command with no detected tester port fails both transfers through
 * didErrorReceivedDate. The download raises the error before getDeviceTestData returns, while the
 * upload raises it later from another thread, which is waited for. isStartTransmiss is false once
 * the failed upload is done.
 */
using System;
using System.IO;
using System.Threading;
using BatteryCharger.DeviceCommand;
using Xunit;

namespace BatteryCharger.Tests
{
    public class CommandTests
    {
        [Fact]
        public void TransfersWithoutATesterPortEndInTheErrorEvent()
        {
            // No poll has found a tester, so no port name is known.
            string sFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
            // The temporary save folder keeps anything written during the test out of the real
            // one; it is deleted at the end.
            Constance.BATTERYTESTER_SAVE_FOLDER = sFolder;
            Command objCommand = new Command();
            string sError = null;
            ManualResetEvent objErrorRaised = new ManualResetEvent(false);
            objCommand.didErrorReceivedDate += sMessage =>
            {
                sError = sMessage;
                objErrorRaised.Set();
            };

            objCommand.getDeviceTestData();

            // Asserted without waiting, so this error is raised on the calling thread before
            // getDeviceTestData returns.
            Assert.Equal("com port not avaliable", sError);

            sError = null;
            objErrorRaised.Reset();
            objCommand.sendDataToDevice("0,12V 45AH,450!");

            // The upload's error comes from another thread, so the test waits up to five seconds
            // for it.
            Assert.True(objErrorRaised.WaitOne(5000));
            Assert.Equal("com port not avaliable", sError);
            Assert.False(objCommand.isStartTransmiss);
            Directory.Delete(sFolder, true);
        }
    }
}
