/*
 * Checks that Logger writes a message unchanged when no arguments are given, and formats it when
 * they are. Each line is checked by its end, because the start of a line is a timestamp.
 */
using System.IO;
using Xunit;

namespace BatteryCharger.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void MessagesAreFormattedOnlyWithArguments()
        {
            string sFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
            Constance.BATTERYTESTER_SAVE_FOLDER = sFolder;

            // The braces here would make string.Format throw, so this line is written only if
            // formatting is skipped.
            Logger.e("html <style>td { color: red; }</style>");
            Logger.i("get com port list {0}", "COM3");

            // Lines are appended in call order, so the first line is the first call.
            string[] arrLine = File.ReadAllLines(sFolder + Constance.BATTERYTESTER_SYSTEM_LOGGER_FILE_NAME);
            Assert.EndsWith("[E] html <style>td { color: red; }</style>", arrLine[0]);
            Assert.EndsWith("[I] get com port list COM3", arrLine[1]);
            Directory.Delete(sFolder, true);
        }
    }
}
