/*
 * Tests ConfigManager against the INI file in the application base directory: defaults written on
 * first run, values surviving into a new instance, non-numeric entries falling back to defaults,
 * and opacity clamped to 0–100 on both write and read.
 */
using System;
using System.Drawing;
using System.IO;
using CuteAlert;
using Xunit;

namespace CuteAlert.Tests
{
    public class ConfigManagerTests
    {
        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CuteAlert.ini");

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with no config file;
        /// File.Delete does nothing if the file is absent.
        /// </summary>
        public ConfigManagerTests()
        {
            File.Delete(ConfigPath);
        }

        [Fact]
        public void FirstRunWritesDefaults()
        {
            ConfigManager config = new ConfigManager();

            Assert.True(File.Exists(ConfigPath));
            Assert.Equal(30, config.GetInterval());
            Assert.False(config.GetAutoStart());
            Assert.Equal(60, config.GetIndicatorSize());
            Assert.Equal(10, config.GetIndicatorMinSize());
            Assert.Equal(100, config.GetIndicatorOpacity());
            Assert.False(config.HasCustomPosition());
        }

        [Fact]
        public void SettingsAreReadBackAtTheNextStart()
        {
            ConfigManager config = new ConfigManager();
            config.SetInterval(45);
            config.SetAutoStart(true);
            config.SetIndicatorSize(85);
            config.SetIndicatorOpacity(70);
            config.SetCustomPosition(new Point(120, 340));

            // A fresh instance must get the values back from what the first one stored.
            ConfigManager next = new ConfigManager();
            Assert.Equal(45, next.GetInterval());
            Assert.True(next.GetAutoStart());
            Assert.Equal(85, next.GetIndicatorSize());
            Assert.Equal(70, next.GetIndicatorOpacity());
            Assert.True(next.HasCustomPosition());
            Assert.Equal(new Point(120, 340), next.GetCustomPosition());
        }

        [Fact]
        public void ValueThatIsNotANumberFallsBackToItsDefault()
        {
            ConfigManager config = new ConfigManager();
            // WriteValue and ReadValue reach the raw INI entries and bypass the typed setters, so
            // invalid text can be planted this way.
            config.WriteValue("General", "Interval", "abc");
            config.WriteValue("General", "CustomX", "left");

            Assert.Equal(30, config.GetInterval());
            // An unparseable CustomX reads as 0.
            Assert.Equal(0, config.GetCustomPosition().X);
        }

        [Fact]
        public void OpacityIsClampedWhenSetAndWhenRead()
        {
            ConfigManager config = new ConfigManager();
            config.SetIndicatorOpacity(150);
            Assert.Equal("100", config.ReadValue("General", "IndicatorOpacity"));
            config.SetIndicatorOpacity(-5);
            Assert.Equal("0", config.ReadValue("General", "IndicatorOpacity"));

            // Out-of-range raw values are clamped on read too: 250 gives 100 and -20 gives 0.
            config.WriteValue("General", "IndicatorOpacity", "250");
            Assert.Equal(100, config.GetIndicatorOpacity());
            config.WriteValue("General", "IndicatorOpacity", "-20");
            Assert.Equal(0, config.GetIndicatorOpacity());
        }
    }
}
