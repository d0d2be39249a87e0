/*
 * Checks Desperado against the Bandit's 10 base damage: the revolver shot is rescaled to 800%, and
 * BanditSkull stacks raise attack power, while the game's per-stack shot bonus is taken out unless
 * configured to stay.
 */
using EntityStates.Bandit2.Weapon;
using RoR2;
using Xunit;

namespace BanditSmokeBombSpeed.Tests
{
    public class DesperadoTests : BanditTest
    {
        private float SkullShot()
        {
            // A 600% shot, 6 × body damage.
            BulletAttack bullet = new BulletAttack { owner = Bandit, damage = Body.damage * 6f };
            new FireSidearmSkullRevolver { characterBody = Body }.ModifyBullet(bullet);
            return bullet.damage;
        }

        [Fact]
        public void RevolverShot_ScaledTo800Percent()
        {
            BulletAttack bullet = new BulletAttack { owner = Bandit, damage = 60f };
            new BaseFireSidearmRevolverState().ModifyBullet(bullet);
            Assert.Equal(80f, bullet.damage, 4);
        }

        [Fact]
        public void Stacks_BecomeAttackPowerInsteadOfSkillDamage()
        {
            Body.SetBuffCount(RoR2Content.Buffs.BanditSkull, 10);
            Body.RecalculateStats();
            Assert.Equal(15f, Body.damage, 4);
            // 15 × 6 = 90, then × 800/600 = 120. The stub's +10% per stack would double this to
            // 240, as the next test shows.
            Assert.Equal(120f, SkullShot(), 3);
        }

        [Fact]
        public void VanillaStackDamage_KeptWhenNotRemoved_AndNoStacksChangeNothing()
        {
            Assert.Equal(80f, SkullShot(), 3);
            Body.SetBuffCount(RoR2Content.Buffs.BanditSkull, 10);
            Body.RecalculateStats();
            With(DesperadoTweak.RemoveVanillaStackDamage, false, () => Assert.Equal(240f, SkullShot(), 3));
        }
    }
}
