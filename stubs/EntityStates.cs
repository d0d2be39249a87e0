// Stand-in for Risk of Rain 2's EntityStates: the Bandit's M1 and revolver (Lights Out / Desperado) states, only as far
// as the mod patches them; the game's animation, aiming and firing are not rebuilt.
using RoR2;

namespace EntityStates
{
    public class EntityState
    {
        /// <summary>The body that runs this state; the host sets it.</summary>
        public CharacterBody characterBody { protected get; set; }

        public virtual void OnEnter()
        {
        }
    }
}

namespace EntityStates.Bandit2.Weapon
{
    public class Bandit2FirePrimaryBase : EntityState
    {
        public virtual void ModifyBullet(BulletAttack bulletAttack)
        {
        }
    }

    public class FireShotgun2 : Bandit2FirePrimaryBase
    {
    }

    public class Bandit2FireRifle : Bandit2FirePrimaryBase
    {
        public float spreadBloomValue;
    }

    public class BaseSidearmState : EntityState
    {
        public float baseDuration;
        public float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration;
        }
    }

    /// <summary>The wind-up before the shot.</summary>
    public class BasePrepSidearmRevolverState : BaseSidearmState
    {
    }

    public class BaseFireSidearmRevolverState : BaseSidearmState
    {
        public virtual void ModifyBullet(BulletAttack bulletAttack)
        {
        }
    }

    /// <summary>Desperado's shot: the game's +10% damage per BanditSkull stack.</summary>
    public class FireSidearmSkullRevolver : BaseFireSidearmRevolverState
    {
        public override void ModifyBullet(BulletAttack bulletAttack)
        {
            base.ModifyBullet(bulletAttack);
            bulletAttack.damage *= 1f + 0.1f * characterBody.GetBuffCount(RoR2Content.Buffs.BanditSkull);
        }
    }
}
