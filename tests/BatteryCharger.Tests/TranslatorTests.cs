using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BatteryCharger.Tests
{
    public class TranslatorTests
    {
        [Fact]
        public void EveryTextTheProgramAsksForIsThere()
        {
            DirectoryInfo objRoot = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
            // Climbs from the build output to the folder holding src, so the sources are searched,
            // not the built program.
            while (!Directory.Exists(Path.Combine(objRoot.FullName, "src")))
            {
                objRoot = objRoot.Parent;
            }
            // Only keys written as a literal in getCurrentValue("...") are found. Keys built at
            // run time go unchecked.
            string[] arrKey = Directory.GetFiles(Path.Combine(objRoot.FullName, "src"), "*.cs", SearchOption.AllDirectories)
                .SelectMany(sFile => Regex.Matches(File.ReadAllText(sFile), "getCurrentValue\\(\"(\\w+)\"\\)").Cast<Match>())
                .Select(match => match.Groups[1].Value)
                .Distinct()
                .ToArray();

            Assert.NotEmpty(arrKey);
            Assert.All(arrKey, sKey => Assert.False(string.IsNullOrWhiteSpace(Translator.getCurrentValue(sKey)), sKey));
        }
    }
}
