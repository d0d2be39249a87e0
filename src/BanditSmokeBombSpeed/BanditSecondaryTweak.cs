/*
 * Adds a bleed damage-over-time effect to hits that carry the SuperBleedOnCrit damage flag but did
 * not crit, and rewrites the two secondary-skill descriptions to say so. Init must run first to
 * bind the config entries. SetupHooks then wraps GlobalEventManager.OnHitEnemy, so each hit
 * reaches TryApplyBleed after the game's own handling. TryApplyBleed filters the hit by config,
 * crit, flag and attacker, and it reads the flag from the private bit field of DamageTypeCombo by
 * reflection. ApplyLanguage and Summary read the same config entries.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Bandit2.Weapon;
using RoR2;
using UnityEngine;

namespace BanditSmokeBombSpeed
{
    /// <summary>
    /// M2 两个技能（锯齿匕首 / 锯齿小刀）的改动：
    ///   ① 未暴击的命中也会施加「流血」（DoT）。
    ///   ② 改了游戏内的技能说明，让文本与真实效果一致。
    /// 流血的时长与伤害倍率由配置决定，默认 3 秒、倍率 1。
    /// </summary>
    public static class BanditSecondaryTweak
    {
        /// <summary>
        /// These entries are bound in Init and stay null until then. TryApplyBleed treats a null
        /// BleedOnNonCrit as disabled, and a null ScaleByProcCoefficient or RequireBanditAttacker
        /// as not restricting.
        /// </summary>
        internal static ConfigEntry<bool> BleedOnNonCrit;
        internal static ConfigEntry<float> BleedDuration;
        internal static ConfigEntry<float> BleedDamageMultiplier;
        internal static ConfigEntry<bool> ScaleByProcCoefficient;
        internal static ConfigEntry<bool> RequireBanditAttacker;
        internal static ConfigEntry<bool> OverrideSecondaryDescription;

        private static ManualLogSource _log;
        /// <summary>
        /// Set after the first bleed is inflicted, so the confirmation message is logged only once
        /// while the process runs.
        /// </summary>
        private static bool _bleedLogged;

        // 语言 Token：
        //   BANDIT2_SECONDARY_DESCRIPTION  → 锯齿匕首（Shiv）
        //   BANDIT2_SECONDARY_ALT_DESCRIPTION → 锯齿小刀（Throw）
        private const string ShivDescriptionToken = "BANDIT2_SECONDARY_DESCRIPTION";
        private const string AltShivDescriptionToken = "BANDIT2_SECONDARY_ALT_DESCRIPTION";
        private const string BanditBodyToken = "BANDIT2_BODY_NAME";

        // DamageTypeCombo 的底层位字段
        private static readonly FieldInfo ComboRawField = HarmonyLib.AccessTools.Field(typeof(DamageTypeCombo), "damageTypeCombined");

        // ---------- 初始化 ----------

        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            _log = logger;

            BleedOnNonCrit = config.Bind("BanditSecondary", "BleedOnNonCrit", true,
                "盗贼的两个 M2（锯齿匕首 / 锯齿小刀）在未暴击时造成「流血」（三尖匕首那种）。\n暴击时仍按原版造成「出血」。");

            BleedDuration = config.Bind("BanditSecondary", "BleedDuration", 3.0f,
                "施加的流血持续多少秒。\n3 = 与原版三尖匕首一致。");

            BleedDamageMultiplier = config.Bind("BanditSecondary", "BleedDamageMultiplier", 1.0f,
                "流血的伤害倍率。1 = 与原版三尖匕首一致。");

            ScaleByProcCoefficient = config.Bind("BanditSecondary", "ScaleByProcCoefficient", true,
                "持续时间是否乘以技能的触发系数（原版三尖匕首就是这么算的）。\n关掉则恒定用 BleedDuration 秒。");

            RequireBanditAttacker = config.Bind("BanditSecondary", "RequireBanditAttacker", true,
                "只处理攻击者是盗贼的命中。关掉则任何带「暴击出血」标记的伤害未暴击都会造成流血。");

            OverrideSecondaryDescription = config.Bind("BanditSecondary", "OverrideSecondaryDescription", true,
                "是否把两个 M2 的技能说明改成与实际效果一致的文本（在原版文案后补一句未暴击造成流血）。");
        }

        /// <summary>
        /// The logger is re-assigned here so hook messages can be logged even if Init received a
        /// different or no logger. A subscription failure is logged, not thrown, so the caller
        /// continues.
        /// </summary>
        public static void SetupHooks(ManualLogSource logger)
        {
            _log = logger;
            try
            {
                On.RoR2.GlobalEventManager.OnHitEnemy += OnHitEnemy;
                Log(LogLevel.Message, "钩子已挂载：GlobalEventManager.OnHitEnemy（M2 未暴击流血）");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "钩子挂载失败：GlobalEventManager.OnHitEnemy —— " + ex.Message);
            }
        }

        // ---------- 命中：未暴击也造成流血 ----------

        private static void OnHitEnemy(On.RoR2.GlobalEventManager.orig_OnHitEnemy orig,
                                       GlobalEventManager self, DamageInfo damageInfo, GameObject victim)
        {
            // 先跑原版逻辑
            orig(self, damageInfo, victim);

            // Exceptions from the bleed logic are caught and logged as warnings. The original hit
            // processing has already finished above, and the exception never propagates out of the
            // hook.
            try
            {
                TryApplyBleed(damageInfo, victim);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "施加流血时出错：" + ex.Message);
            }
        }

        private static void TryApplyBleed(DamageInfo damageInfo, GameObject victim)
        {
            // If the option is off, or Init has not run, no bleed is applied.
            if (BleedOnNonCrit == null || !BleedOnNonCrit.Value) return;
            if (damageInfo == null || victim == null) return;

            // 暴击已经由原版处理了
            if (damageInfo.crit) return;

            // 只处理带「暴击出血」标记的伤害
            if (!HasFlag(damageInfo.damageType, DamageType.SuperBleedOnCrit)) return;

            GameObject attacker = damageInfo.attacker;
            // The DoT is inflicted with the attacker as its owner, so hits without an attacker are
            // skipped.
            if (attacker == null) return;

            // When the option is on, IsBandit decides whether the hit qualifies. Otherwise any
            // attacker dealing flagged damage qualifies.
            if (RequireBanditAttacker != null && RequireBanditAttacker.Value && !IsBandit(attacker)) return;

            float procCoefficient = damageInfo.procCoefficient;
            bool scale = ScaleByProcCoefficient == null || ScaleByProcCoefficient.Value;
            // Example: with BleedDuration 3, scaling on and procCoefficient 0.5, the duration is
            // 1.5 s. With scaling off, it stays 3 s whatever the coefficient is.
            float duration = BleedDuration.Value * (scale ? procCoefficient : 1f);
            // A zero proc coefficient, or a non-positive configured duration, gives duration <= 0,
            // so nothing is inflicted.
            if (duration <= 0f) return;

            // BleedDamageMultiplier is passed unscaled. Only the duration depends on the proc
            // coefficient.
            DotController.InflictDot(victim, attacker, damageInfo.inflictedHurtbox,
                DotController.DotIndex.Bleed, duration, BleedDamageMultiplier.Value);

            if (!_bleedLogged)
            {
                _bleedLogged = true;
                Log(LogLevel.Message, string.Format("M2 未暴击流血已生效：{0:0.##} 秒 ×{1:0.##}",
                    duration, BleedDamageMultiplier.Value));
            }
        }

        // ---------- 判定 ----------

        private static bool IsBandit(GameObject attacker)
        {
            // The attacker's CharacterBody is needed; without one, the attacker is not counted as
            // a bandit. The first check is an ordinal match of baseNameToken against
            // BanditBodyToken. If that fails, the fallback is a case-insensitive search for
            // Bandit2 in the GameObject name.
            CharacterBody body = attacker.GetComponent<CharacterBody>();
            if (body == null) return false;

            if (!string.IsNullOrEmpty(body.baseNameToken)
                && string.Equals(body.baseNameToken, BanditBodyToken, StringComparison.Ordinal))
            {
                return true;
            }
            return (attacker.name ?? string.Empty).IndexOf("Bandit2", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reads the raw combined bits by reflection and masks them with the flag. If the field is
        /// not found, or reads as null, every hit counts as lacking the flag, so no bleed is ever
        /// applied.
        /// </summary>
        private static bool HasFlag(DamageTypeCombo combo, DamageType flag)
        {
            if (ComboRawField == null) return false;
            object boxed = combo;     // DamageTypeCombo 是值类型，需装箱后才能读到底层字段
            object raw = ComboRawField.GetValue(boxed);
            if (raw == null) return false;
            return (Convert.ToUInt64(raw) & (uint)flag) != 0;
        }

        // ---------- 说明文本 ----------

        public static void ApplyLanguage()
        {
            // Leaves the game's own text in place when the option is off or Init has not run.
            if (OverrideSecondaryDescription == null || !OverrideSecondaryDescription.Value) return;

            //  · 锯齿匕首：360% 伤害，暴击出血，未暴击流血
            //  · 锯齿小刀：240% 伤害，暴击出血，未暴击流血
            const string shivZh = "向前突进，挥动匕首，造成<style=cIsDamage>360%的伤害</style>并<style=cIsHealth>流血</style>。暴击则造成<style=cIsHealth>出血</style>。";
            // The damage percentages are fixed in these strings and are not read from any config
            // entry.
            const string throwZh = "掷出一枚小刀，造成<style=cIsDamage>240%的伤害</style>并<style=cIsHealth>流血</style>。暴击则造成<style=cIsHealth>出血</style>。";

            // The same text is registered under both en and zh-CN, so either language setting
            // shows it.
            R2API.LanguageAPI.Add(ShivDescriptionToken, shivZh, "en");
            R2API.LanguageAPI.Add(ShivDescriptionToken, shivZh, "zh-CN");
            R2API.LanguageAPI.Add(AltShivDescriptionToken, throwZh, "en");
            R2API.LanguageAPI.Add(AltShivDescriptionToken, throwZh, "zh-CN");
        }

        // ---------- 摘要 ----------

        public static string Summary()
        {
            // The config entries are read without null checks, so Init must have run before
            // Summary is called.
            string bleed = BleedOnNonCrit.Value ? "开启" : "关闭";
            string scale = ScaleByProcCoefficient.Value ? "按触发系数缩放" : "固定时长";
            string scope = RequireBanditAttacker.Value ? "仅限盗贼" : "不限角色";
            string desc = OverrideSecondaryDescription.Value ? "已覆盖" : "保持原版";
            return "M2 未暴击流血" + bleed + string.Format("（{0:0.##} 秒，×{1:0.##}，", BleedDuration.Value, BleedDamageMultiplier.Value)
                 + scale + "，" + scope + "）；M2 说明" + desc + "。";
        }

        /// <summary>
        /// Messages are dropped silently while no logger has been set.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
