/*
 * Checks the M1 rescaling against the Bandit's 10 base damage. A Burst pellet of 10 (100%) becomes
 * 8 (80%) with proc coefficient 0.7. A Blast slug of 33 (330%) becomes 38 (380%) at full proc
 * coefficient, and its minimum and maximum spread and the rifle's spread bloom are each multiplied
 * by 0.15.
 */
using EntityStates.Bandit2.Weapon;
using RoR2;
using Xunit;

namespace BanditSmokeBombSpeed.Tests
{
    public class PrimaryTests : BanditTest
    {
        [Fact]
        public void Burst_ScalesEachPelletAndSetsProcCoefficient()
        {
            BulletAttack pellet = new BulletAttack { owner = Bandit, damage = 10f };
            new FireShotgun2().ModifyBullet(pellet);
            Assert.Equal(8f, pellet.damage, 4);
            Assert.Equal(0.7f, pellet.procCoefficient, 4);
        }

        [Fact]
        public void Blast_ScalesDamageAndNarrowsSpread()
        {
            Bandit2FireRifle rifle = new Bandit2FireRifle { spreadBloomValue = 1f };
            BulletAttack slug = new BulletAttack { owner = Bandit, damage = 33f, minSpread = 1f, maxSpread = 2f };
            rifle.ModifyBullet(slug);
            Assert.Equal(38f, slug.damage, 4);
            Assert.Equal(1f, slug.procCoefficient);
            Assert.Equal(0.15f, slug.minSpread, 4);
            Assert.Equal(0.3f, slug.maxSpread, 4);
            Assert.Equal(0.15f, rifle.spreadBloomValue, 4);
        }
    }
}
