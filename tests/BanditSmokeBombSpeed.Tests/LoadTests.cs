/*
 * Checks that loading read Enabled = true from the .cfg that BanditTest wrote, and that binding
 * rewrote the file with every section; Convert.ToString writes bool values as True.
 */
using System.IO;
using Xunit;

namespace BanditSmokeBombSpeed.Tests
{
    public class LoadTests : BanditTest
    {
        [Fact]
        public void Load_ReadsTheCfgAndWritesEverySection()
        {
            Assert.True(RevolverSpeedTweak.Enabled.Value);
            string cfg = File.ReadAllText(ConfigPath);
            foreach (string section in new[] { "[Primary]", "[BanditSecondary]", "[LightsOut]", "[Desperado]", "[Revolver Speed]" })
                Assert.Contains(section, cfg);
            Assert.Contains("Enabled = True", cfg);
            Assert.Contains("DesperadoDamagePercent = 800", cfg);
        }
    }
}
