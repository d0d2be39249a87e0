/*
 * Runs the mod outside the game. It creates the plugin as a component, and that component's Awake
 * runs inside AddComponent, so config, patches and skill text are all set up before the rest runs.
 * It then builds a level-2 Bandit and a target with 5000 health. Each skill's entry point is
 * driven in turn and its result is printed beside the value it started from. Hit replays one game
 * hit, and Stacks counts the target's damage-over-time stacks, which build up across every hit on
 * the same target.
 */
using System;
using BanditSmokeBombSpeed;
using EntityStates.Bandit2.Weapon;
using RoR2;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// 宿主（host）的部分：像 BepInEx / Unity 那样加载插件（读取或写出 BepInEx/config 下的 .cfg），
    /// 再让盗贼打一个目标，打印 mod 算出的每个结果。
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // This must stay first, because every later ModifyBullet, OnEnter, OnHitEnemy and
            // GetString call has to see what Awake installs.
            new GameObject("BepInEx_Manager").AddComponent<BanditSmokeBombSpeedPlugin>();

            GameObject bandit = new GameObject("Bandit2Body");
            CharacterBody body = bandit.AddComponent<CharacterBody>();
            body.baseNameToken = "BANDIT2_BODY_NAME";
            body.baseDamage = 12f;
            body.levelDamage = 2.4f;
            body.level = 2f;
            // body.damage is read only after this call, so every damage value below uses the
            // recalculated stat.
            body.RecalculateStats();
            GameObject target = new GameObject("LemurianBody");
            HealthComponent health = target.AddComponent<HealthComponent>();
            health.health = 5000f;

            // The pellet starts at body.damage, so the second printed figure is the value before
            // ModifyBullet and the first is the value after it.
            BulletAttack pellet = new BulletAttack { owner = bandit, damage = body.damage };
            new FireShotgun2 { characterBody = body }.ModifyBullet(pellet);
            Console.WriteLine("M1 迸射：每颗弹丸 {0:0.##}（原版 {1:0.##}），触发系数 {2:0.##}", pellet.damage, body.damage, pellet.procCoefficient);

            Bandit2FireRifle rifle = new Bandit2FireRifle { characterBody = body, spreadBloomValue = 1f };
            // The unmodified values are set here: 3.3 × body.damage and a maxSpread of 1. The
            // printout then shows them next to what rifle.ModifyBullet leaves.
            BulletAttack slug = new BulletAttack { owner = bandit, damage = body.damage * 3.3f, maxSpread = 1f };
            rifle.ModifyBullet(slug);
            Console.WriteLine("M1 轰击：伤害 {0:0.##}（原版 {1:0.##}），触发系数 {2:0.##}，maxSpread {3:0.##}，spreadBloomValue {4:0.##}",
                slug.damage, body.damage * 3.3f, slug.procCoefficient, slug.maxSpread, rifle.spreadBloomValue);

            DamageInfo shiv = new DamageInfo { attacker = bandit, damage = body.damage * 3.6f, damageType = DamageType.SuperBleedOnCrit };
            Hit(shiv, target);
            Console.WriteLine("M2 未暴击：目标 " + Stacks(target));
            // The same DamageInfo is reused on the same target, so the second count includes the
            // stacks from the first hit as well.
            shiv.crit = true;
            Hit(shiv, target);
            Console.WriteLine("M2 暴击：目标 " + Stacks(target));

            BulletAttack lightsOut = new BulletAttack { owner = bandit, damage = body.damage * 6f, damageType = DamageType.ResetCooldownsOnKill };
            new BaseFireSidearmRevolverState { characterBody = body }.ModifyBullet(lightsOut);
            lightsOut.Fire();
            // The health reading is taken after Fire, so the printed loss covers only the Hit
            // below and anything OnHitEnemy triggers. lastDamageInfo is printed separately to show
            // the last damage taken.
            float before = health.health;
            Hit(new DamageInfo { attacker = bandit, damage = lightsOut.damage, damageType = lightsOut.damageType }, target);
            Console.WriteLine("熄灯：子弹伤害 {0:0.##}，ResetCooldownsOnKill {1}（damageType {2}）；目标共受到 {3:0.##}（引爆 {4:0.##}，ResetCooldownsOnKill {5}），剩余 {6}",
                lightsOut.damage, lightsOut.damageType.Has(DamageType.ResetCooldownsOnKill), lightsOut.damageType,
                before - health.health, health.lastDamageInfo.damage,
                health.lastDamageInfo.damageType.Has(DamageType.ResetCooldownsOnKill), Stacks(target));

            // The attack value is kept before the buff so both values can be printed.
            float plain = body.damage;
            body.SetBuffCount(RoR2Content.Buffs.BanditSkull, 10);
            body.RecalculateStats();
            BulletAttack skull = new BulletAttack { owner = bandit, damage = body.damage * 6f };
            // The base ModifyBullet multiplies by 1 + 0.1 × 10 = 2, so without a patch the result
            // is 6 × 2 = 12 × body.damage.
            new FireSidearmSkullRevolver { characterBody = body }.ModifyBullet(skull);
            Console.WriteLine("亡命徒 10 层：攻击力 {0:0.##} → {1:0.##}，子弹伤害 {2:0.##}", plain, body.damage, skull.damage);

            BasePrepSidearmRevolverState windUp = new BasePrepSidearmRevolverState { baseDuration = 0.5f };
            BaseFireSidearmRevolverState fire = new FireSidearmSkullRevolver { baseDuration = 1f };
            // BaseSidearmState.OnEnter copies baseDuration into duration, so unless a patch
            // changes it each printed pair matches: 0.5s for the wind-up and 1s for the shot.
            windUp.OnEnter();
            fire.OnEnter();
            Console.WriteLine("左轮时长：抬枪 {0:0.###}s（原版 {1:0.###}s），开火 {2:0.###}s（原版 {3:0.###}s）",
                windUp.duration, windUp.baseDuration, fire.duration, fire.baseDuration);

            foreach (string token in new[] { "BANDIT2_PRIMARY_DESCRIPTION", "BANDIT2_PRIMARY_ALT_DESCRIPTION", "BANDIT2_SECONDARY_DESCRIPTION",
                         "BANDIT2_SECONDARY_ALT_DESCRIPTION", "BANDIT2_SPECIAL_DESCRIPTION", "BANDIT2_SPECIAL_ALT_DESCRIPTION" })
            {
                Console.WriteLine(token + "：" + Language.GetString(token, "zh-CN"));
            }
        }

        /// <summary>游戏里的一次命中：先扣血，再走 GlobalEventManager.OnHitEnemy。</summary>
        private static void Hit(DamageInfo damageInfo, GameObject victim)
        {
            victim.GetComponent<HealthComponent>().TakeDamage(damageInfo);
            // Damage is applied before the on-hit event, as in a game hit.
            GlobalEventManager.instance.OnHitEnemy(damageInfo, victim);
        }

        private static string Stacks(GameObject victim)
        {
            int hemorrhage = 0, bleed = 0;
            foreach (DotController.DotStack stack in DotController.FindDotController(victim).stacks)
            {
                // Only SuperBleed counts as hemorrhage, and every other dot index is counted as
                // bleed.
                if (stack.dotIndex == DotController.DotIndex.SuperBleed) hemorrhage++;
                else bleed++;
            }
            return "出血 " + hemorrhage + " 层，流血 " + bleed + " 层";
        }
    }
}
