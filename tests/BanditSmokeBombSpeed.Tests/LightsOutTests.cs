/*
 * Checks Lights Out against a target that already holds one Hemorrhage and two Bleed stacks. A hit
 * from the Bandit's own 60-damage bullet detonates them as a second hit. There is no detonation
 * once the clock has moved on one second, for another attacker, or when the option is off. Config
 * entries decide whether the kill-reset flag stays on the shot and on the detonation, and whether
 * the stacks are removed.
 */
using RoR2;
using UnityEngine;
using Xunit;

namespace BanditSmokeBombSpeed.Tests
{
    public class LightsOutTests : BanditTest
    {
        public LightsOutTests()
        {
            DotController.InflictDot(Target, Bandit, null, DotController.DotIndex.SuperBleed, 15f, 1f);
            DotController.InflictDot(Target, Bandit, null, DotController.DotIndex.Bleed, 3f, 1f);
            DotController.InflictDot(Target, Bandit, null, DotController.DotIndex.Bleed, 3f, 1f);
        }

        private BulletAttack Fire()
        {
            BulletAttack bullet = new BulletAttack { owner = Bandit, damage = 60f, damageType = DamageType.ResetCooldownsOnKill };
            bullet.Fire();
            return bullet;
        }

        private void HitWith(BulletAttack bullet, GameObject attacker = null)
        {
            Hit(new DamageInfo { attacker = attacker ?? bullet.owner, damage = bullet.damage, damageType = bullet.damageType });
        }

        private int StacksLeft => Count(DotController.DotIndex.SuperBleed) + Count(DotController.DotIndex.Bleed);

        [Fact]
        public void Fire_KeepsKillResetFlag()
        {
            Assert.True(Fire().damageType.Has(DamageType.ResetCooldownsOnKill));
        }

        [Fact]
        public void Hit_DetonatesHemorrhageAndBleedStacks()
        {
            HitWith(Fire());
            // 60 comes from the bullet. The detonation is 10 body damage × (20 for the Hemorrhage
            // + 2.4 for each of the two Bleeds) = 248, which leaves 692.
            Assert.Equal(1000f - 60f - 10f * (20f + 2f * 2.4f), Health.health, 3);
            Assert.Equal(0, StacksLeft);
            // lastDamageInfo is the detonation, since it lands after the bullet.
            Assert.True(Health.lastDamageInfo.damageType.Has(DamageType.ResetCooldownsOnKill));
        }

        [Fact]
        public void WithoutKillReset_FlagIsTakenOffAndTheMarkerStillDetonates()
        {
            With(LightsOutTweak.RestoreKillReset, false, () =>
            {
                BulletAttack bullet = Fire();
                Assert.False(bullet.damageType.Has(DamageType.ResetCooldownsOnKill));
                HitWith(bullet);
            });
            Assert.Equal(0, StacksLeft);
        }

        [Fact]
        public void NoDetonation_AfterTheWindowFromAnotherOwnerOrWhenOff()
        {
            BulletAttack bullet = Fire();
            HitWith(bullet, new GameObject("Bandit2Body"));
            // Time.time is static and is never reset, so later tests start from the moved clock.
            // The one-second step takes this same bullet past its detonation window.
            Time.time += 1f;
            HitWith(bullet);
            With(LightsOutTweak.DetonateBleed, false, () => HitWith(Fire()));
            Assert.Equal(3, StacksLeft);
            // Three plain 60-damage hits and no detonation damage.
            Assert.Equal(1000f - 3f * 60f, Health.health, 3);
        }

        [Fact]
        public void Detonation_KeepsStacksAndDropsKillResetWhenConfigured()
        {
            With(LightsOutTweak.RemoveStacksAfterDetonate, false, () =>
                With(LightsOutTweak.DetonateKillReset, false, () => HitWith(Fire())));
            Assert.Equal(3, StacksLeft);
            // The same 248 as when the stacks are removed: keeping them does not change the
            // detonation damage.
            Assert.Equal(248f, Health.lastDamageInfo.damage, 3);
            Assert.False(Health.lastDamageInfo.damageType.Has(DamageType.ResetCooldownsOnKill));
        }
    }
}
