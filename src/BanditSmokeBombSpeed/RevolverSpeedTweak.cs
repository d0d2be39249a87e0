/*
 * Shortens the sidearm states behind both special skills by dividing their duration field right
 * after OnEnter. Patch attaches OnEnterPostfix to BaseSidearmState.OnEnter only when Enabled is on
 * at patch time. The postfix checks Enabled again, then the multiplier and the OnlySpeedUpWindUp
 * filter, before writing the shortened duration through reflection. Summary reports the same
 * settings as text.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Bandit2.Weapon;
using HarmonyLib;
using RoR2;

namespace BanditSmokeBombSpeed
{
    /// <summary>
    /// 熄灯与亡命徒（两个 R 技能）的动画加速。
    ///
    /// 在 BaseSidearmState.OnEnter 之后把 duration 除以倍率，
    /// 状态时长与动画一起按倍率加快。
    /// 可选只加快「抬枪」（BasePrepSidearmRevolverState）这一段。
    /// </summary>
    public static class RevolverSpeedTweak
    {
        internal static ConfigEntry<bool> Enabled;                 // 是否加速，默认关闭 = 保持游戏原版速度
        internal static ConfigEntry<float> AnimationSpeedMultiplier; // 动画 / 状态时长倍率，1 = 原版
        internal static ConfigEntry<bool> OnlySpeedUpWindUp;       // true 时只加快「抬枪」这一段

        private static ManualLogSource _log;

        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            _log = logger;

            Enabled = config.Bind(
                "Revolver Speed",
                "Enabled",
                false,
                "是否加速熄灯与亡命徒（两个 R 技能）的动画。\n" +
                "false = 保持游戏原版速度（v3.12.0 起的默认值）；true = 启用加速。");
            AnimationSpeedMultiplier = config.Bind(
                "Revolver Speed",
                "AnimationSpeedMultiplier",
                2f,
                "熄灯与亡命徒（两个 R 技能）的动画与状态时长倍率。\n" +
                "2 = 抬枪 / 开火 / 收枪全部按两倍速播放，按下 R 到打出伤害的时间缩短一半。\n" +
                "1 = 保持原版速度。数值越大越快（0.5 = 放慢一倍）。");
            OnlySpeedUpWindUp = config.Bind(
                "Revolver Speed",
                "OnlySpeedUpWindUp",
                false,
                "只加快「抬枪」这一段（也就是真正影响出伤害速度的阶段）。\n" +
                "开启后开火与收枪动画维持原版速度；关闭则三个阶段一起加速。");
        }

        /// <summary>把后缀补丁打到 BaseSidearmState.OnEnter —— 父类里统一处理两个技能。</summary>
        public static void Patch(Harmony harmony)
        {
            // Enabled == false 时跳过补丁，直接保持游戏原版速度。
            if (Enabled != null && !Enabled.Value)
            {
                Log(LogLevel.Info, "左轮动画加速：已关闭（Enabled = false），熄灯 / 亡命徒维持原版速度");
                return;
            }

            const string targetName = "BaseSidearmState.OnEnter";

            // Patching the base method affects every state that runs BaseSidearmState.OnEnter,
            // whether directly or through base.OnEnter.
            MethodInfo original = AccessTools.Method(typeof(BaseSidearmState), "OnEnter");
            MethodInfo postfix = AccessTools.Method(typeof(RevolverSpeedTweak), "OnEnterPostfix");

            if (original == null)
            {
                Log(LogLevel.Error, "补丁失败：找不到目标方法 " + targetName);
                return;
            }
            if (postfix == null)
            {
                Log(LogLevel.Error, "补丁失败：找不到补丁方法 OnEnterPostfix");
                return;
            }

            try
            {
                harmony.Patch(original, postfix: new HarmonyMethod(postfix));
                Log(LogLevel.Info, "补丁已挂载：" + targetName + " <- OnEnterPostfix()");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "补丁异常：" + targetName + " -- " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony 后缀：__instance 为熄灯 / 亡命徒的状态实例（均派生自 BaseSidearmState）。
        /// 参数名必须叫 __instance。
        /// </summary>
        public static void OnEnterPostfix(object __instance)
        {
            if (__instance == null) return;
            // Without the reflected duration field there is nothing to write, so the state keeps
            // its original timing.
            if (DurationField == null || AnimationSpeedMultiplier == null) return;
            // Enabled == false 时不缩放任何状态时长。
            if (Enabled != null && !Enabled.Value) return;

            float multiplier = AnimationSpeedMultiplier.Value;
            // A multiplier of zero or below would give an infinite or negative duration, and one
            // within 0.001 of 1 would change nothing, so both leave duration untouched.
            if (multiplier <= 0f || Math.Abs(multiplier - 1f) < 0.001f) return;

            // OnlySpeedUpWindUp = true 时只对「抬枪」这一段生效；开火 / 收枪维持原版速度。
            if (OnlySpeedUpWindUp != null && OnlySpeedUpWindUp.Value
                && !(__instance is BasePrepSidearmRevolverState))
            {
                return;
            }

            try
            {
                // Worked case: a duration of 0.5 s becomes 0.25 s with multiplier 2, and 1 s with
                // multiplier 0.5.
                float original = Convert.ToSingle(DurationField.GetValue(__instance));
                DurationField.SetValue(__instance, original / multiplier);

                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info,
                        "左轮加速补丁已生效：" + __instance.GetType().Name +
                        " 的时长 " + original.ToString("0.###") + "s -> " +
                        (original / multiplier).ToString("0.###") + "s（x" + multiplier.ToString("0.##") +
                        "，动画同步加速）");
                }
            }
            catch (Exception ex)
            {
                // A failed read or write is only logged as a warning, and the state keeps whatever
                // duration it already had.
                Log(LogLevel.Warning, "左轮加速补丁写入 duration 失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Read and written on the state instance by reflection; if the field cannot be found it is
        /// null, which disables the postfix.
        /// </summary>
        private static readonly FieldInfo DurationField =
            AccessTools.Field(typeof(BaseSidearmState), "duration");

        // ------------------------------------------------------------------//
        public static string Summary()
        {
            if (Enabled == null || !Enabled.Value)
            {
                return "R 技能动画：保持游戏原版速度（加速已关闭；把 [Revolver Speed] Enabled 改成 true 可重新启用）。";
            }
            if (AnimationSpeedMultiplier == null) return "左轮加速：未初始化。";
            // The shown fraction is 1 / multiplier; for example, 2 gives 0.5.
            return "R 技能动画：熄灯 / 亡命徒 x" + AnimationSpeedMultiplier.Value.ToString("0.##") +
                   "（" + (OnlySpeedUpWindUp != null && OnlySpeedUpWindUp.Value ? "仅抬枪阶段" : "抬枪 / 开火 / 收枪") +
                   "，按下 R 到出伤害的时间缩短为原来的 " + (1f / AnimationSpeedMultiplier.Value).ToString("0.##") + "）";
        }

        /// <summary>
        /// Limits the success message to a single log entry per process.
        /// </summary>
        private static bool _logged;

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
