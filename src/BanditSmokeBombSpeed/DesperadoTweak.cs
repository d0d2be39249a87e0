/*
 * Changes the revolver specials through Harmony postfixes. Shots built by
 * BaseFireSidearmRevolverState.ModifyBullet are rescaled from the vanilla 600% to a configured
 * percentage. Each BanditSkull stack becomes a separate multiplier on the body's damage stat
 * instead of a per-shot bonus. Init binds the config, and Patch attaches RevolverPostfix,
 * SkullRevolverPostfix and RecalculateStatsPostfix. SkullRevolverPostfix divides the vanilla stack
 * factor out of skull-revolver bullets, and RecalculateStatsPostfix multiplies the stat by 1 +
 * bonus × stacks. ApplyLanguage builds the description from the live config values, so Init must
 * run before it and before Patch.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Bandit2.Weapon;
using HarmonyLib;
using RoR2;

namespace BanditSmokeBombSpeed
{
    public static class DesperadoTweak
    {
        /// <summary>
        /// These entries are bound in Init. RevolverPostfix and RecalculateStatsPostfix return
        /// early while their entry is null. ApplyLanguage, Summary and SkullRevolverPostfix read
        /// entries directly, so they need Init to have run.
        /// </summary>
        internal static ConfigEntry<float> DesperadoDamagePercent;
        internal static ConfigEntry<float> StackAttackPowerBonus;
        internal static ConfigEntry<bool> RemoveVanillaStackDamage;
        internal static ConfigEntry<bool> OverrideDesperadoDescription;

        private static ManualLogSource _log;

        /// <summary>
        /// Each postfix logs its first effective call, then sets its flag and logs nothing more.
        /// </summary>
        private static bool _revolverFired;
        private static bool _skullFired;
        private static bool _statsFired;

        // -- 基础数值 --------------
        private const string DesperadoDescriptionToken = "BANDIT2_SPECIAL_ALT_DESCRIPTION";
        /// <summary>
        /// RevolverPostfix divides the configured percent by this value to get a factor, e.g. 800 /
        /// 600 ≈ 1.333.
        /// </summary>
        private const float VanillaDamagePercent = 600f;
        /// <summary>
        /// The per-stack share that SkullRevolverPostfix divides back out of the bullet damage.
        /// </summary>
        private const float VanillaStackBonus = 0.1f;

        // CharacterBody.damage 的写入方式：优先写后备字段，否则走属性。
        private static readonly FieldInfo DamageBackingField = AccessTools.Field(typeof(CharacterBody), "<damage>k__BackingField");
        /// <summary>
        /// Used only when the backing field is not found. Either lookup may resolve to null, and
        /// Summary adds a warning when both do.
        /// </summary>
        private static readonly PropertyInfo DamageProperty = AccessTools.Property(typeof(CharacterBody), "damage");

        // EntityState.characterBody 是 protected，只用反射读。
        private static readonly PropertyInfo CharacterBodyProperty = AccessTools.Property(typeof(EntityState), "characterBody");

        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            _log = logger;

            DesperadoDamagePercent = config.Bind("Desperado", "DesperadoDamagePercent", 800f,
                "亡命徒与熄灯（两个 R 技能）的基础伤害倍率。800 = 800%，原版两个都是 600。");

            StackAttackPowerBonus = config.Bind("Desperado", "StackAttackPowerBonus", 0.05f,
                "每层「亡命徒」叠层 buff（BanditSkull）提供的**攻击力**加成。\n" +
                "0.05 = 每层 +5%。这是一个独立乘区，不与物品 / 其他 buff 的攻击力加成加算：\n" +
                "    攻击力 = (基础 + 等级成长) × 物品加成 × (1 + 本值 × 层数)\n" +
                "例：36 基础攻击力 + 一个 +10% 物品 + 10 层 = 36 × 1.1 × 1.5 = 59.4\n" +
                "设为 0 则叠层完全不提供攻击力。");

            RemoveVanillaStackDamage = config.Bind("Desperado", "RemoveVanillaStackDamage", true,
                "是否移除原版「亡命徒每层 +10% 技能伤害」的加成。\n" +
                "叠层收益已经改成攻击力，如果保留原版那一份就会重复计算 → 默认关掉（true）。\n" +
                "设为 false 则亡命徒会同时吃到「技能伤害 ×(1+0.1×层数)」和「攻击力 ×(1+0.05×层数)」。");

            OverrideDesperadoDescription = config.Bind("Desperado", "OverrideDesperadoDescription", true,
                "是否把游戏内亡命徒的技能说明改成与实际数值一致的文本。\n" +
                "文本里的百分比由上面两项配置实时算出，改配置后重启游戏即可同步。\n" +
                "关掉则显示原版文本（600% / 10%）。");
        }

        // ---------- 挂载目标方法 ----------

        public static void Patch(Harmony harmony)
        {
            // Each target is patched on its own, so a missing method disables only that part.
            Apply(harmony, typeof(BaseFireSidearmRevolverState), "ModifyBullet", "RevolverPostfix");
            Apply(harmony, typeof(FireSidearmSkullRevolver), "ModifyBullet", "SkullRevolverPostfix");
            Apply(harmony, typeof(CharacterBody), "RecalculateStats", "RecalculateStatsPostfix");
        }

        /// <summary>
        /// Resolves both methods by name, and logs and skips if either is missing. Exceptions
        /// thrown by Harmony while patching are logged rather than propagated.
        /// </summary>
        private static void Apply(Harmony harmony, Type targetType, string targetMethod, string patchMethod)
        {
            string where = targetType.Name + "." + targetMethod;

            MethodInfo original = AccessTools.Method(targetType, targetMethod);
            MethodInfo postfix = AccessTools.Method(typeof(DesperadoTweak), patchMethod);

            if (original == null) { Log(LogLevel.Error, "补丁失败：找不到目标方法 " + where); return; }
            if (postfix == null) { Log(LogLevel.Error, "补丁失败：找不到补丁方法 " + patchMethod); return; }

            try
            {
                // As a postfix it runs after the original, so it acts on the bullet or stats the
                // game has already built.
                harmony.Patch(original, postfix: new HarmonyMethod(postfix));
                Log(LogLevel.Message, "补丁已挂载：" + where + " ← " + patchMethod + "()");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "补丁异常：" + where + " —— " + ex.Message);
            }
        }

        // ---------- 技能说明 ----------

        public static void ApplyLanguage()
        {
            if (!OverrideDesperadoDescription.Value) return;

            // Example: 800 and 0.05 render as 800 and 5 in the text. The values are read at call
            // time, so config changes show only the next time ApplyLanguage runs.
            string damage = DesperadoDamagePercent.Value.ToString("0");
            string attack = (StackAttackPowerBonus.Value * 100f).ToString("0.##");

            const string descZh = "<style=cIsDamage>屠戮者</style>。使用左轮手枪进行射击，造成<style=cIsDamage>{0}%的伤害</style>。击败敌人可以<style=cIsDamage>叠加效果</style>，每层使你的<style=cIsDamage>攻击力提高{1}%</style>（独立乘区，不与其它攻击力加成加算）。";

            string desc = string.Format(descZh, damage, attack);
            // The same text is registered under both en and zh-CN.
            R2API.LanguageAPI.Add(DesperadoDescriptionToken, desc, "en");
            R2API.LanguageAPI.Add(DesperadoDescriptionToken, desc, "zh-CN");
        }

        // ---------- 摘要 ----------

        public static string Summary()
        {
            string s = "R 技能：亡命徒 / 熄灯 基础倍率 "
                + VanillaDamagePercent.ToString("0") + "% → " + DesperadoDamagePercent.Value.ToString("0") + "%；"
                + "亡命徒叠层改为攻击力加成：每层 +" + (StackAttackPowerBonus.Value * 100f).ToString("0.##") + "%"
                + "（独立乘区，不再直接加在 M1 / R 的技能伤害上）；"
                + (RemoveVanillaStackDamage.Value
                    ? "已移除原版每层 +10% 的技能伤害加成，避免重复计算。"
                    : "保留原版每层 +10% 的技能伤害加成。");

            // If both reflection lookups fail, RecalculateStatsPostfix cannot write the raised
            // damage.
            if (DamageBackingField == null && DamageProperty == null)
            {
                s += "【警告】找不到 CharacterBody.damage 的写入方式，攻击力加成可能不生效！";
            }
            return s;
        }

        // ---------- 工具 ----------

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }

        /// <summary>
        /// Prefers the CharacterBody on the bullet's owner. Otherwise it reads the state's
        /// protected characterBody by reflection, and returns null if neither is available.
        /// </summary>
        private static CharacterBody BodyOf(EntityState state, BulletAttack bulletAttack)
        {
            if (bulletAttack != null && bulletAttack.owner != null)
            {
                CharacterBody fromOwner = bulletAttack.owner.GetComponent<CharacterBody>();
                if (fromOwner != null) return fromOwner;
            }

            if (state == null) return null;
            return CharacterBodyProperty == null ? null : (CharacterBody)CharacterBodyProperty.GetValue(state);
        }

        private static int StacksOf(CharacterBody body)
        {
            // A null body counts as zero stacks, which makes every caller return without changing
            // anything.
            return body == null ? 0 : body.GetBuffCount(RoR2Content.Buffs.BanditSkull);
        }

        private static float StackAttackMultiplier(int stacks)
        {
            // Example: a bonus of 0.05 with 10 stacks gives 1.5. A bonus of 0 gives 1, which
            // leaves damage unchanged.
            return 1f + StackAttackPowerBonus.Value * stacks;
        }

        // ---------- 叠层 → 攻击力（乘在最终 damage 上）----------

        public static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            if (__instance == null || StackAttackPowerBonus == null) return;

            int stacks = StacksOf(__instance);
            if (stacks <= 0) return;

            // 叠层加成是一个独立乘区，直接乘在原版算好的 damage 上后写回：
            //     攻击力 = 原版攻击力 × (1 + 本值 × 层数)
            float attackMul = StackAttackMultiplier(stacks);
            // If a negative bonus brings the factor to zero or below, the stat is left alone, e.g.
            // -0.1 with 10 stacks gives 0.
            if (attackMul <= 0f) return;

            // RecalculateStats has already finished, so the factor applies on top of everything it
            // computed, e.g. 39.6 × 1.5 = 59.4. This postfix runs on each recalculation, and each
            // run scales the damage that run produced.
            float damage = __instance.damage;
            float raised = damage * attackMul;

            bool applied = false;
            // The backing field is written when it is found; otherwise the property setter is
            // used. If neither exists, applied stays false, and only the one-time log message
            // shows that.
            if (DamageBackingField != null)
            {
                DamageBackingField.SetValue(__instance, raised);
                applied = true;
            }
            else if (DamageProperty != null)
            {
                DamageProperty.SetValue(__instance, raised, null);
                applied = true;
            }

            if (!_statsFired)
            {
                _statsFired = true;
                Log(LogLevel.Message, applied
                    ? string.Format("亡命徒叠层 → 攻击力补丁已生效：{0} 层，攻击力 {1:0.##} → {2:0.##}（×{3:0.##}）",
                                    stacks, damage, raised, attackMul)
                    : "亡命徒叠层 → 攻击力补丁未生效：找不到 damage 的写入方式");
            }
        }

        public static void RevolverPostfix(BulletAttack bulletAttack)
        {
            if (bulletAttack == null || DesperadoDamagePercent == null) return;
            if (!_revolverFired)
            {
                _revolverFired = true;
                Log(LogLevel.Message, string.Format(
                    "左轮倍率补丁已生效：{0:0}% → {1:0}%（亡命徒 / 熄灯）",
                    VanillaDamagePercent, DesperadoDamagePercent.Value));
            }
            // Runs on every call; the flag only limits logging. Example: a configured 800
            // multiplies the bullet damage by 800 / 600 ≈ 1.333.
            bulletAttack.damage *= DesperadoDamagePercent.Value / VanillaDamagePercent;
        }

        public static void SkullRevolverPostfix(FireSidearmSkullRevolver __instance, BulletAttack bulletAttack)
        {
            // Acts only when the config asks for the vanilla stack damage to be removed.
            if (bulletAttack == null || !RemoveVanillaStackDamage.Value) return;

            int stacks = StacksOf(BodyOf(__instance, bulletAttack));
            if (stacks <= 0) return;

            // Divides by 1 + 0.1 × stacks, the factor the config describes as vanilla. For
            // example, 10 stacks divides by 2, so the stacks then pay off only through
            // RecalculateStatsPostfix.
            float stackDamageMul = 1f + VanillaStackBonus * stacks;
            bulletAttack.damage /= stackDamageMul;
            if (!_skullFired)
            {
                _skullFired = true;
                Log(LogLevel.Message, string.Format(
                    "亡命徒原版叠层伤害已移除：{0} 层时除掉 ×{1:0.##}，改由攻击力提供",
                    stacks, stackDamageMul));
            }
        }
    }
}
