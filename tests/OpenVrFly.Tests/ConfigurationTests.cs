using System.IO;
using Xunit;

namespace OpenVrFly.Tests
{
    public class ConfigurationTests
    {
        internal static string WriteFile(params string[] lines)
        {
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
            Assert.Equal(ControllerButton.Touchpad, configuration.FlyButton);
            Assert.True(configuration.EnableQuickReturn);
            Assert.Equal(FlyDirections.All, configuration.PossibleFlyDirections);
        }

        [Theory]
        [InlineData("Speed: 5")]
        [InlineData("HoldToFly: True")]
        [InlineData("FlyButton: Trigger")]
        [InlineData("MaxSpeed: -1")]
        [InlineData("HoldToFly true")]
        public void LoadConfigurationRejectsABadLine(string line)
        {
            Assert.Throws<InvalidConfigurationException>(() => Configuration.LoadConfiguration(WriteFile("MaxSpeed: 5", line)));
        }
    }
}
