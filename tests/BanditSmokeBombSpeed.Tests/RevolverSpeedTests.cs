/*
 * Checks the revolver speed-up: with the .cfg's Enabled = true, both durations are halved,
 * OnlySpeedUpWindUp shortens only the wind-up, and switching Enabled off at run time leaves both
 * at their base values.
 */
using EntityStates.Bandit2.Weapon;
using Xunit;

namespace BanditSmokeBombSpeed.Tests
{
    public class RevolverSpeedTests : BanditTest
    {
        private static float[] Durations()
        {
            // The stub's OnEnter copies baseDuration into duration, so any other value comes from
            // the mod.
            BaseSidearmState windUp = new BasePrepSidearmRevolverState { baseDuration = 0.5f };
            BaseSidearmState fire = new FireSidearmSkullRevolver { baseDuration = 1f };
            windUp.OnEnter();
            fire.OnEnter();
            return new[] { windUp.duration, fire.duration };
        }

        [Fact]
        public void Enabled_DividesEveryDurationByTheMultiplier()
        {
            Assert.Equal(new[] { 0.25f, 0.5f }, Durations());
        }

        [Fact]
        public void OnlyWindUp_OrDisabled_LeavesDurationsAlone()
        {
            With(RevolverSpeedTweak.OnlySpeedUpWindUp, true, () => Assert.Equal(new[] { 0.25f, 1f }, Durations()));
            With(RevolverSpeedTweak.Enabled, false, () => Assert.Equal(new[] { 0.5f, 1f }, Durations()));
        }
    }
}
