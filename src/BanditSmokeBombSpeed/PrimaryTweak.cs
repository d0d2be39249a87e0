/*
 * Rescales the damage, proc coefficient and spread of the two primary shots after the game has
 * built each bullet, and can rewrite their descriptions to match. Patch attaches PrimaryPostfix
 * behind Bandit2FirePrimaryBase.ModifyBullet. The postfix picks ApplyShotgun or ApplyRifle by the
 * runtime type of the firing state, and each multiplies the damage ModifyBullet already set by new
 * percent over vanilla percent. Init must run first so the config entries read here exist.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Bandit2.Weapon;
using HarmonyLib;
using R2API;
using RoR2;

namespace BanditSmokeBombSpeed
{
    /// <summary>
    /// 调整两个 M1（迸射 / 轰击）的伤害、触发系数与弹道偏移。
    ///
    /// 原版 M1：
    ///   迸射 FireShotgun2：5 颗弹丸，每颗 100%
    ///   轰击 Bandit2FireRifle：330%
    ///
    /// 用 Harmony 后缀补丁在 ModifyBullet 之后按「新值 / 原版值」的比例缩放 bulletAttack.damage。
    /// </summary>
    public static class PrimaryTweak
    {
        /// <summary>
        /// Used only in log and description text; the per-pellet scaling does not depend on it.
        /// </summary>
        private const int ShotgunPellets = 5;

        internal static ConfigEntry<float> ShotgunDamagePercent;   // 迸射：每颗弹丸的伤害百分比，默认 80
        internal static ConfigEntry<float> VanillaShotgunDamagePercent; // 原版迸射每颗弹丸百分比，固定 100（只用来算缩放比例）
        internal static ConfigEntry<float> ShotgunProcCoefficient; // 迸射的触发系数，默认 0.7
        internal static ConfigEntry<float> RifleDamagePercent;     // 轰击：伤害百分比，默认 380
        internal static ConfigEntry<float> VanillaRifleDamagePercent; // 原版轰击伤害百分比，固定 330
        internal static ConfigEntry<float> RifleSpreadMultiplier;  // 轰击弹道偏移系数，默认 0.15
        internal static ConfigEntry<bool> OverridePrimaryDescription; // 是否把 M1 的技能说明改成与实际数值一致的文本

        private static ManualLogSource _log;

        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            _log = logger;

            ShotgunDamagePercent = config.Bind(
                "Primary",
                "ShotgunDamagePercent",
                80f,
                "迸射（霰弹枪）每颗弹丸的伤害百分比。80 = 每段 80%（原版 100%）。\n" +
                "一次打出 5 颗，所以满命中是 5 x 80% = 400%。");
            VanillaShotgunDamagePercent = config.Bind(
                "Primary",
                "VanillaShotgunDamagePercent",
                100f,
                "迸射的原版每段伤害百分比，只用来换算缩放比例，一般不用改。");
            ShotgunProcCoefficient = config.Bind(
                "Primary",
                "ShotgunProcCoefficient",
                0.7f,
                "迸射的触发系数（影响道具触发几率）。0.7 = 每颗弹丸 70%。");
            RifleDamagePercent = config.Bind(
                "Primary",
                "RifleDamagePercent",
                380f,
                "轰击（步枪）的伤害百分比。380 = 380%（原版 330%）。");
            VanillaRifleDamagePercent = config.Bind(
                "Primary",
                "VanillaRifleDamagePercent",
                330f,
                "轰击的原版伤害百分比，只用来换算缩放比例，一般不用改。");
            RifleSpreadMultiplier = config.Bind(
                "Primary",
                "RifleSpreadMultiplier",
                0.15f,
                "轰击（步枪）的弹道偏移缩放系数。1 = 保持原版；0.15 = 弹道偏移（含开火后\n" +
                "准星扩大造成的偏移）降到原版的 15%。数值越小弹道越集中。");
            OverridePrimaryDescription = config.Bind(
                "Primary",
                "OverridePrimaryDescription",
                true,
                "是否把两个 M1 的技能说明改成与实际数值一致的文本。\n" +
                "关掉则显示原版（5x100% / 330%）。");
        }

        /// <summary>把后缀补丁打到 Bandit2FirePrimaryBase.ModifyBullet 之后。</summary>
        public static void Patch(Harmony harmony)
        {
            const string targetName = "Bandit2FirePrimaryBase.ModifyBullet";

            // The target is looked up on the base state, so both primaries share one patch.
            MethodInfo original = AccessTools.Method(typeof(Bandit2FirePrimaryBase), "ModifyBullet");
            MethodInfo postfix = AccessTools.Method(typeof(PrimaryTweak), "PrimaryPostfix");

            if (original == null)
            {
                Log(LogLevel.Error, "补丁失败：找不到目标方法 " + targetName);
                return;
            }

            try
            {
                // Harmony matches postfix parameters by name, so bulletAttack must keep the same
                // name as ModifyBullet's parameter, and __instance receives the state.
                harmony.Patch(original, postfix: new HarmonyMethod(postfix));
                Log(LogLevel.Info, "补丁已挂载：" + targetName + " <- PrimaryPostfix()");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "补丁异常：" + targetName + " -- " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony 后缀：__instance 为开火状态，bulletAttack 为 ModifyBullet 的参数。
        /// </summary>
        public static void PrimaryPostfix(Bandit2FirePrimaryBase __instance, BulletAttack bulletAttack)
        {
            if (bulletAttack == null || __instance == null) return;

            // Any other subclass of Bandit2FirePrimaryBase falls through both checks, and its
            // bullet is left as ModifyBullet set it.
            if (__instance is FireShotgun2)
            {
                ApplyShotgun(bulletAttack);
            }
            else if (__instance is Bandit2FireRifle)
            {
                ApplyRifle(__instance, bulletAttack);
            }
        }

        private static void ApplyShotgun(BulletAttack bulletAttack)
        {
            if (ShotgunDamagePercent == null || VanillaShotgunDamagePercent == null) return;

            // 迸射每颗弹丸按当前设置缩放（默认 1.0 -> 0.8）。
            if (VanillaShotgunDamagePercent.Value > 0f)
            {
                // Worked case: 80 / 100 = 0.8, so a pellet ModifyBullet set to 100% of base damage
                // ends at 80%; a vanilla value of 0 or below skips the division entirely.
                bulletAttack.damage *= ShotgunDamagePercent.Value / VanillaShotgunDamagePercent.Value;
            }
            if (ShotgunProcCoefficient != null)
            {
                // The proc coefficient is overwritten outright, not scaled, so whatever
                // ModifyBullet set is replaced by the configured value.
                bulletAttack.procCoefficient = ShotgunProcCoefficient.Value;
            }

            // Logged on the first patched shot only.
            if (!_shotgunLogged)
            {
                _shotgunLogged = true;
                Log(LogLevel.Info, string.Format(
                    "M1 迸射补丁已生效：{0:0}% -> ", VanillaShotgunDamagePercent.Value) +
                    string.Format("{0:0}%（x{1} 颗），", ShotgunDamagePercent.Value, ShotgunPellets) +
                    string.Format("触发系数 {0:0.##}",
                        ShotgunProcCoefficient == null ? 0f : ShotgunProcCoefficient.Value));
            }
        }

        private static void ApplyRifle(Bandit2FirePrimaryBase state, BulletAttack bulletAttack)
        {
            if (RifleDamagePercent == null || VanillaRifleDamagePercent == null) return;

            // 轰击只改伤害量级，触发系数保持原版。
            if (VanillaRifleDamagePercent.Value > 0f)
            {
                // Worked case: 380 / 330 ≈ 1.152, so a rifle shot of 3.3 times base damage becomes
                // about 3.8 times.
                bulletAttack.damage *= RifleDamagePercent.Value / VanillaRifleDamagePercent.Value;
            }

            // 缩小弹道偏移：bulletAttack 的 minSpread/maxSpread（方向系数 spreadPitchScale /
            // spreadYawScale 会再乘一次，保持原样），以及开火后准星扩大的 spreadBloomValue。
            if (RifleSpreadMultiplier != null)
            {
                float m = RifleSpreadMultiplier.Value;
                // Worked case: with m = 0.15, a maxSpread of 2 becomes 0.3; a multiplier of 1
                // leaves both bounds as they were.
                bulletAttack.minSpread *= m;
                bulletAttack.maxSpread *= m;
            }
            // Bloom lives on the firing state rather than the bullet, so it needs the state cast;
            // spreadScale falls back to 1, leaving bloom unchanged, when the entry is missing.
            Bandit2FireRifle rifle = state as Bandit2FireRifle;
            if (rifle != null)
            {
                float spreadScale = RifleSpreadMultiplier != null ? RifleSpreadMultiplier.Value : 1f;
                rifle.spreadBloomValue *= spreadScale;
            }

            if (!_rifleLogged)
            {
                _rifleLogged = true;
                Log(LogLevel.Info, string.Format(
                    "M1 轰击补丁已生效：{0:0}% -> ", VanillaRifleDamagePercent.Value) +
                    string.Format("{0:0}%（触发系数不变）",
                        RifleDamagePercent.Value) +
                    (RifleSpreadMultiplier != null
                        ? string.Format("；弹道偏移 x{0:0.##}", RifleSpreadMultiplier.Value)
                        : ""));
            }
        }

        /// <summary>把两个 M1 的「技能说明」从原文替换为与新数值一致的文本。</summary>
        public static void ApplyLanguage()
        {
            if (OverridePrimaryDescription == null || !OverridePrimaryDescription.Value) return;

            // Percent values are formatted with no decimals, so a setting of 80.6 would show as
            // 81.
            string shotgunText =
                "使用霰弹枪射击，造成" + ShotgunPellets + "x" +
                ShotgunDamagePercent.Value.ToString("0") + "%的伤害。最多可发射4发子弹。";
            string rifleText =
                "使用步枪射击，造成" + RifleDamagePercent.Value.ToString("0") + "%的伤害。";

            // Each text is registered for en and zh-CN alike.
            LanguageAPI.Add(ShotgunToken, shotgunText, "en");
            LanguageAPI.Add(ShotgunToken, shotgunText, "zh-CN");
            LanguageAPI.Add(RifleToken, rifleText, "en");
            LanguageAPI.Add(RifleToken, rifleText, "zh-CN");
        }

        private const string ShotgunToken = "BANDIT2_PRIMARY_DESCRIPTION";
        private const string RifleToken = "BANDIT2_PRIMARY_ALT_DESCRIPTION";

        // ------------------------------------------------------------------//
        private static bool _shotgunLogged;
        private static bool _rifleLogged;
        public static string Summary()
        {
            string desc = OverridePrimaryDescription.Value ? "已覆盖" : "保持原版";
            // The total is the per-pellet percent times five; for example, 80 × 5 = 400.
            return "M1 迸射：每段 " + VanillaShotgunDamagePercent.Value.ToString("0") + "% -> " +
                   ShotgunDamagePercent.Value.ToString("0") + "%（" + ShotgunPellets +
                   " 颗共 " + (ShotgunDamagePercent.Value * ShotgunPellets).ToString("0") + "%），" +
                   "触发系数 " + ShotgunProcCoefficient.Value.ToString("0.##") + "；" +
                   "M1 轰击：" + VanillaRifleDamagePercent.Value.ToString("0") + "% -> " +
                   RifleDamagePercent.Value.ToString("0") + "%，" +
                   "弹道偏移 x" + RifleSpreadMultiplier.Value.ToString("0.##") + "；" +
                   "M1 说明" + desc + "。";
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
