/*
 * Checks the skill descriptions the mod writes into the language table: each of the six Bandit
 * tokens, in English and in Simplified Chinese, carries the figure the config holds, and switching
 * a description override off leaves whatever text was already there.
 */
using System;
using BepInEx.Configuration;
using R2API;
using RoR2;
using Xunit;

namespace BanditSmokeBombSpeed.Tests
{
    public class DescriptionTests : BanditTest
    {
        [Fact]
        public void Descriptions_BuiltFromConfigInBothLanguages()
        {
            foreach (string language in new[] { "en", "zh-CN" })
            {
                // 80% per pellet matches PrimaryTests, where a 10-damage pellet (100% of the
                // Bandit's 10 damage) comes out at 8.
                Assert.Contains("5x80%", Language.GetString("BANDIT2_PRIMARY_DESCRIPTION", language));
                Assert.Contains("380%", Language.GetString("BANDIT2_PRIMARY_ALT_DESCRIPTION", language));
                Assert.Contains("360%", Language.GetString("BANDIT2_SECONDARY_DESCRIPTION", language));
                Assert.Contains("240%", Language.GetString("BANDIT2_SECONDARY_ALT_DESCRIPTION", language));
                Assert.Contains("800%", Language.GetString("BANDIT2_SPECIAL_DESCRIPTION", language));
                Assert.Contains("攻击力提高5%", Language.GetString("BANDIT2_SPECIAL_ALT_DESCRIPTION", language));
            }
        }

        [Fact]
        public void OverrideOff_LeavesTheGamesText()
        {
            Check(PrimaryTweak.OverridePrimaryDescription, PrimaryTweak.ApplyLanguage, "BANDIT2_PRIMARY_DESCRIPTION");
            Check(BanditSecondaryTweak.OverrideSecondaryDescription, BanditSecondaryTweak.ApplyLanguage, "BANDIT2_SECONDARY_DESCRIPTION");
            Check(LightsOutTweak.OverrideLightsOutDescription, LightsOutTweak.ApplyLanguage, "BANDIT2_SPECIAL_DESCRIPTION");
            Check(DesperadoTweak.OverrideDesperadoDescription, DesperadoTweak.ApplyLanguage, "BANDIT2_SPECIAL_ALT_DESCRIPTION");
        }

        /// <summary>
        /// Saves the mod's text and replaces it with a marker. It then runs that tweak's
        /// ApplyLanguage with the override off and expects the marker to remain. Last, it writes
        /// the mod's text back so that later tests still find it.
        /// </summary>
        private static void Check(ConfigEntry<bool> overrideEntry, Action applyLanguage, string token)
        {
            string modText = Language.GetString(token, "en");
            LanguageAPI.Add(token, "game text", "en");
            With(overrideEntry, false, applyLanguage);
            Assert.Equal("game text", Language.GetString(token, "en"));
            LanguageAPI.Add(token, modText, "en");
        }
    }
}
