/*
 * Checks that a non-crit, SuperBleedOnCrit-flagged hit from the Bandit adds one Bleed stack whose
 * 3-second duration is scaled by the proc coefficient, and that crits, unflagged hits, other
 * attackers and the off switch add none.
 */
using RoR2;
using UnityEngine;
using Xunit;

namespace BanditSmokeBombSpeed.Tests
{
    public class SecondaryTests : BanditTest
    {
        private DamageInfo Shiv(GameObject attacker, bool crit = false, DamageType damageType = DamageType.SuperBleedOnCrit)
        {
            // Proc coefficient 0.5 turns the 3-second Bleed into 1.5 seconds.
            return new DamageInfo { attacker = attacker, damage = 36f, crit = crit, procCoefficient = 0.5f, damageType = damageType };
        }

        [Fact]
        public void NonCritShiv_InflictsBleedScaledByProcCoefficient()
        {
            Hit(Shiv(Bandit));
            DotController.DotStack stack = Assert.Single(DotController.FindDotController(Target).stacks);
            Assert.Equal(DotController.DotIndex.Bleed, stack.dotIndex);
            Assert.Equal(1.5f, stack.duration, 4);
            Assert.Equal(1f, stack.damageMultiplier);
        }

        [Fact]
        public void Bleed_NotFromCritsUnflaggedHitsOtherAttackersOrWhenOff()
        {
            GameObject lemurian = new GameObject("LemurianBody");
            // A body with a non-Bandit name token, used as the attacker.
            lemurian.AddComponent<CharacterBody>().baseNameToken = "LEMURIAN_BODY_NAME";

            Hit(Shiv(Bandit, crit: true));
            Hit(Shiv(Bandit, damageType: DamageType.Generic));
            Hit(Shiv(lemurian));
            With(BanditSecondaryTweak.BleedOnNonCrit, false, () => Hit(Shiv(Bandit)));

            Assert.Equal(0, Count(DotController.DotIndex.Bleed));
            // The one Hemorrhage comes from the crit, through the stub's own SuperBleedOnCrit rule
            // in GlobalEventManager.
            Assert.Equal(1, Count(DotController.DotIndex.SuperBleed));
        }

        [Fact]
        public void Bleed_FixedDurationWithoutProcScaling()
        {
            With(BanditSecondaryTweak.ScaleByProcCoefficient, false, () => Hit(Shiv(Bandit)));
            Assert.Equal(3f, Assert.Single(DotController.FindDotController(Target).stacks).duration, 4);
        }
    }
}
