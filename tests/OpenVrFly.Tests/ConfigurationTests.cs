/*
 * Checks Configuration.LoadConfiguration against temporary files. Comments and blank lines are
 * skipped and unset properties keep their defaults, a decimal point parses under a comma culture,
 * and each malformed line throws InvalidConfigurationException.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace OpenVrFly.Tests
{
    public class ConfigurationTests
    {
        internal static string WriteFile(params string[] lines)
        {
            // GetTempFileName creates a new uniquely named file, so tests never share one;
            // FlyTests writes its settings through this too.
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void LoadConfigurationReadsTheFileAndKeepsTheOtherDefaults()
        {
            var configuration = Configuration.LoadConfiguration(WriteFile("# slow and steady", "", "MaxSpeed: 5", "HoldToFly: true", "ZeroPosition: Center", "ControlButton: Touchpad"));

            Assert.Equal(5, configuration.MaxSpeed);
            Assert.True(configuration.HoldToFly);
            Assert.Equal(ZeroPosition.Center, configuration.ZeroPosition);
            Assert.Equal(ControllerButton.Touchpad, configuration.ControlButton);
            // None of these properties are in the file, so their defaults are being checked.
            Assert.Equal(ControllerButton.Touchpad, configuration.FlyButton);
            Assert.True(configuration.EnableQuickReturn);
            Assert.Equal(FlyDirections.All, configuration.PossibleFlyDirections);
        }

        [Fact]
        public void LoadConfigurationReadsADecimalPointWhateverTheCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // German uses a decimal comma, so this catches parsing that follows the current
            // culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(1.5f, Configuration.LoadConfiguration(WriteFile("MaxSpeed: 1.5")).MaxSpeed);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// In turn: an unknown property, a capitalised boolean, a button name FlyButton does not
        /// accept, a negative speed and a missing colon.
        /// </summary>
        [Theory]
        [InlineData("Speed: 5")]
        [InlineData("HoldToFly: True")]
        [InlineData("FlyButton: Trigger")]
        [InlineData("MaxSpeed: -1")]
        [InlineData("HoldToFly true")]
        public void LoadConfigurationRejectsABadLine(string line)
        {
            // The valid first line shows that the error comes from the bad line itself.
            Assert.Throws<InvalidConfigurationException>(() => Configuration.LoadConfiguration(WriteFile("MaxSpeed: 5", line)));
        }
    }
}
