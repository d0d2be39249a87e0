/*
 * Marks Lights Out bullets as they fire, recognises their hits afterwards, and cashes in the
 * target's SuperBleed and Bleed stacks as one burst of damage. MarkLightsOut runs from either the
 * BulletAttack.Fire hook or the Harmony prefix. It can strip ResetCooldownsOnKill, stamps a spare
 * bit when damageTypeCombined is a ulong, and records the fire time and owner in shared static
 * fields. After the game's own handling, OnHitEnemy checks those fields through IsLightsOutHit and
 * calls Detonate. Detonate counts the stacks through reflection, removes them and deals the summed
 * damage under the _resolving guard. Init must run first, because Detonate and Summary read the
 * config values without null checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;

namespace BanditSmokeBombSpeed
{
    /// <summary>
    /// 熄灯（痞走枪手 R 技能的射击状态）相关修改。
    ///
    /// ① 可选择保留或移除熄灯「击败敌人重置所有技能冷却」的效果。
    /// ② 熄灯命中时清算目标身上的出血（SuperBleed）与流血（Bleed），按层数结算一次伤害。
    /// ③ 可把游戏内熄灯的技能说明改成与实际效果一致的文本。
    /// </summary>
    public static class LightsOutTweak
    {
        /// <summary>
        /// Read by MarkLightsOut on every Lights Out bullet; when off, ResetCooldownsOnKill is
        /// stripped from that bullet's damage type.
        /// </summary>
        internal static ConfigEntry<bool> RestoreKillReset;
        /// <summary>
        /// Chooses the damage type of the detonation hit in Detonate: ResetCooldownsOnKill when on,
        /// Generic when off.
        /// </summary>
        internal static ConfigEntry<bool> DetonateKillReset;
        internal static ConfigEntry<bool> DetonateBleed;
        /// <summary>
        /// Percent values are divided by 100 in Detonate, so the default 2000 becomes a factor of
        /// 20 per SuperBleed stack and 240 becomes 2.4 per Bleed stack.
        /// </summary>
        internal static ConfigEntry<float> HemorrhageDamagePercent;
        internal static ConfigEntry<float> BleedDamagePercent;
        internal static ConfigEntry<bool> RemoveStacksAfterDetonate;
        /// <summary>
        /// Used only by IsLightsOutHit, on top of the time window and owner checks.
        /// </summary>
        internal static ConfigEntry<bool> StrictSourceCheck;
        internal static ConfigEntry<bool> OverrideLightsOutDescription;

        private static ManualLogSource _log;

        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            _log = logger;

            RestoreKillReset = config.Bind(
                "LightsOut",
                "RestoreKillResetCooldown",
                true,
                "恢复熄灯「击败敌人重置所有能力冷却」的效果（默认开启，即原版行为）。\n" +
                "关掉它会改成清掉子弹 DamageType 里的 ResetCooldownsOnKill 标记，\n" +
                "届时「熄灯直接击杀」不再重置冷却（引爆结算的击杀仍可单独控制）。");
            DetonateKillReset = config.Bind(
                "LightsOut",
                "DetonateKillResetsCooldown",
                true,
                "是否让「引爆结算造成的击杀」也触发重置所有技能冷却。\n" +
                "原理是给结算伤害的 damageType 打上 ResetCooldownsOnKill 标记，\n" +
                "游戏在 OnCharacterDeath 里检测到这个标记就会对攻击者调用 ResetSkills()。");
            DetonateBleed = config.Bind(
                "LightsOut",
                "DetonateBleedStacks",
                true,
                "开启新的命中效果：清除目标身上所有的出血与流血，并按移除的层数结算一次伤害。");
            HemorrhageDamagePercent = config.Bind(
                "LightsOut",
                "HemorrhageDamagePercent",
                2000f,
                "每移除 1 层「出血」（盗贼 M2 暴击造成的 SuperBleed）造成的伤害百分比。\n" +
                "2000 = 每层 2000% 基础伤害。");
            BleedDamagePercent = config.Bind(
                "LightsOut",
                "BleedDamagePercent",
                240f,
                "每移除 1 层「流血」（三尖匕首造成的 Bleed）造成的伤害百分比。\n" +
                "240 = 每层 240% 基础伤害。");
            RemoveStacksAfterDetonate = config.Bind(
                "LightsOut",
                "RemoveStacksAfterDetonate",
                true,
                "结算后是否真的把这些层数移除。关掉的话层数保留，等于白嫖一份伤害。");
            StrictSourceCheck = config.Bind(
                "LightsOut",
                "StrictSourceCheck",
                true,
                "是否额外要求「伤害来源为 Special」才判定为熄灯命中。\n" +
                "默认开启以避免误伤其他伤害事件；如果发现新效果没触发，可以关掉试试。");
            OverrideLightsOutDescription = config.Bind(
                "LightsOut",
                "OverrideLightsOutDescription",
                true,
                "是否把游戏内熄灯的技能说明改成与实际效果一致的文本。\n" +
                "关掉则显示原版文本（600% + 重置冷却）。");
        }

        // ------------------------------------------------------------------//
        // ---- 熄灯标记 + 引爆出血/流血 ----
        // ① 标记：BulletAttack.Fire 时，带 ResetCooldownsOnKill 的子弹视为熄灯，
        //   在 damageTypeCombined 为 ulong 时额外打上空闲标记位 MarkerBit，
        //   同时记录开火时间与开火者，供时间窗判定命中来源。
        // ② 清算：在 GlobalEventManager.OnHitEnemy 之后读取目标的出血/流血层数并结算。
        // ------------------------------------------------------------------//
        private const float FireWindow = 0.25f;
        /// <summary>
        /// Starts at negative infinity so Time.time minus it is infinite, and no hit passes the
        /// time window before the first Lights Out bullet fires.
        /// </summary>
        private static float _lastFireTime = float.NegativeInfinity;
        /// <summary>
        /// Shared between MarkLightsOut and IsLightsOutHit; only the most recent shot is
        /// remembered, so a later Lights Out bullet replaces the earlier owner.
        /// </summary>
        private static GameObject _lastOwner;
        /// <summary>
        /// True only while Detonate applies its own damage; OnHitEnemy returns early while it is
        /// set.
        /// </summary>
        private static bool _resolving;
        /// <summary>
        /// These three flags let each informational message be logged once per process rather than
        /// once per bullet or hit.
        /// </summary>
        private static bool _resetRemovedLogged;
        private static bool _resetRestoredLogged;
        private static bool _detonateLogged;

        // damageTypeCombined 为 ulong 时使用的空闲标记位（第 62 位），否则为 0。
        private static ulong MarkerBit;

        // 反射读写 DamageTypeCombo 内部字段与 DotController 的层数列表。
        private static readonly FieldInfo ComboRawField =
            AccessTools.Field(typeof(DamageTypeCombo), "damageTypeCombined");
        /// <summary>
        /// Any of these lookups can come back null; Detonate and RemoveStacks then return early
        /// instead of throwing.
        /// </summary>
        private static readonly FieldInfo DotStackListField =
            AccessTools.Field(typeof(DotController), "dotStackList");
        /// <summary>
        /// Looked up by name with both public and non-public flags; if the nested type is missing,
        /// DotIndexField stays null too.
        /// </summary>
        private static readonly Type DotStackType =
            typeof(DotController).GetNestedType("DotStack", BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo DotIndexField =
            DotStackType == null ? null
                : AccessTools.Field(DotStackType, "dotIndex");
        private static readonly MethodInfo RemoveDotStackMethod =
            AccessTools.Method(typeof(DotController), "RemoveDotStackAtServer");

        /// <summary>挂钩 BulletAttack.Fire（打标记）与 GlobalEventManager.OnHitEnemy（引爆）。</summary>
        public static void SetupHooks(ManualLogSource logger)
        {
            _log = logger;
            // Runs before the hooks are attached, so MarkerBit is settled before the first bullet
            // is marked.
            PrepareMarker();

            // Each hook goes through Hook separately, so a failure on one is logged and the other
            // is still attempted.
            Hook("BulletAttack.Fire", () => On.RoR2.BulletAttack.Fire += OnBulletFire);
            Hook("GlobalEventManager.OnHitEnemy", () => On.RoR2.GlobalEventManager.OnHitEnemy += OnHitEnemy);
        }

        private static void PrepareMarker()
        {
            if (ComboRawField == null)
            {
                Log(LogLevel.Warning,
                    "熄灯：找不到 DamageTypeCombo.damageTypeCombined，改用时间窗判定命中来源");
                return;
            }

            Type rawType = ComboRawField.FieldType;
            // Bit 62 (0x4000000000000000) is set aside only when the raw field is a 64-bit
            // unsigned integer; any other field type leaves MarkerBit at 0 and every marker branch
            // is skipped.
            if (rawType == typeof(ulong))
            {
                MarkerBit = 1UL << 62;
                Log(LogLevel.Info, "熄灯：damageTypeCombined 是 ulong，标记位可用");
                return;
            }

            MarkerBit = 0UL;
            Log(LogLevel.Warning,
                "熄灯：damageTypeCombined 是 " + rawType.Name + "，没有空位放标记，改用时间窗判定命中来源");
        }

        private static void Hook(string label, Action action)
        {
            try
            {
                action();
                Log(LogLevel.Info, "钩子已挂载：" + label);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "钩子挂载失败：" + label + " —— " + ex.Message);
            }
        }

        private static void OnBulletFire(On.RoR2.BulletAttack.orig_Fire orig, BulletAttack self)
        {
            MarkLightsOut(self);
            // Marking happens before orig, so the altered damage type is already in place when the
            // original Fire runs.
            orig.Invoke(self);
        }

        /// <summary>Harmony 前缀：与 OnBulletFire 相同，给熄灯子弹打标记。</summary>
        public static void FirePrefix(BulletAttack __instance)
        {
            MarkLightsOut(__instance);
        }

        private static void MarkLightsOut(BulletAttack self)
        {
            if (self == null) return;
            // Only bullets whose damage type already carries ResetCooldownsOnKill are treated as
            // Lights Out shots; other bullets leave the shared fire state untouched.
            if (!HasFlag(self.damageType, DamageType.ResetCooldownsOnKill)) return;

            // 勾选开关时不碰 ResetCooldownsOnKill，原版行为完整保留；
            // 取消勾选才摘掉这个标记（其余 bit 原封保留）。
            if (RestoreKillReset == null || !RestoreKillReset.Value)
            {
                // The combo is copied into a local, edited, and assigned back as a whole value.
                DamageTypeCombo combo = self.damageType;
                ClearFlag(ref combo, DamageType.ResetCooldownsOnKill);
                if (MarkerBit != 0UL)
                {
                    // The combo is boxed so FieldInfo.SetValue changes one heap copy, which is
                    // then unboxed; writing through an unboxed struct would change only a
                    // temporary.
                    object boxed = combo;
                    ulong raw = Convert.ToUInt64(ComboRawField.GetValue(boxed)) | MarkerBit;
                    // Convert.ChangeType turns the ulong back into the field's declared type
                    // before the write.
                    ComboRawField.SetValue(boxed, Convert.ChangeType(raw, ComboRawField.FieldType));
                    combo = (DamageTypeCombo)boxed;
                }
                self.damageType = combo;
                if (!_resetRemovedLogged)
                {
                    _resetRemovedLogged = true;
                    Log(LogLevel.Info, "熄灯：已移除「击败敌人重置冷却」（清掉 ResetCooldownsOnKill 标记）");
                }
            }
            else if (!_resetRestoredLogged)
            {
                _resetRestoredLogged = true;
                Log(LogLevel.Info, "熄灯：保留原版「击败敌人重置冷却」（ResetCooldownsOnKill 标记原样保留）");
            }

            // 给子弹打上标记位。
            if (MarkerBit != 0UL)
            {
                // When RestoreKillReset is on, this is the only place the marker is added; it uses
                // the same boxed write as above.
                object boxed = self.damageType;
                ulong raw = Convert.ToUInt64(ComboRawField.GetValue(boxed)) | MarkerBit;
                ComboRawField.SetValue(boxed, Convert.ChangeType(raw, ComboRawField.FieldType));
                self.damageType = (DamageTypeCombo)boxed;
            }

            // This shot's Time.time and owner open the FireWindow that IsLightsOutHit checks
            // against.
            _lastFireTime = Time.time;
            _lastOwner = self.owner;
        }

        public static void Patch(Harmony harmony)
        {
            // ---- 给 BulletAttack.Fire() 挂前缀 ----
            try
            {
                MethodInfo original = AccessTools.Method(typeof(BulletAttack), "Fire", Type.EmptyTypes);
                MethodInfo prefix = AccessTools.Method(typeof(LightsOutTweak), "FirePrefix");
                if (original == null)
                {
                    Log(LogLevel.Error, "补丁失败：找不到目标方法 BulletAttack.Fire()");
                }
                else
                {
                    harmony.Patch(original, prefix: new HarmonyMethod(prefix));
                    Log(LogLevel.Info, "补丁已挂载：BulletAttack.Fire() ← FirePrefix()");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "补丁异常：BulletAttack.Fire() —— " + ex.Message);
            }
        }

        private static void OnHitEnemy(On.RoR2.GlobalEventManager.orig_OnHitEnemy orig,
            GlobalEventManager self, DamageInfo damageInfo, GameObject victim)
        {
            // orig runs first, so the game's own on-hit handling is finished before Detonate reads
            // the victim's stacks.
            orig.Invoke(self, damageInfo, victim);

            if (_resolving) return;
            if (victim == null || damageInfo == null) return;
            if (DetonateBleed == null || !DetonateBleed.Value) return;
            if (!IsLightsOutHit(damageInfo)) return;

            Detonate(damageInfo, victim);
        }

        /// <summary>这次 OnHit 事件是不是熄灯打出来的。</summary>
        private static bool IsLightsOutHit(DamageInfo damageInfo)
        {
            // Worked case: for a shot at Time.time 10.0, hits up to 10.25 pass; a hit at 10.3
            // fails because 0.3 exceeds FireWindow.
            if (Time.time - _lastFireTime > FireWindow) return false;
            // The hit must come from the same GameObject that fired the last Lights Out bullet.
            if (_lastOwner == null || damageInfo.attacker != _lastOwner) return false;

            // 严格模式：还要求带标记位或 ResetCooldownsOnKill 标记。
            if (StrictSourceCheck != null && StrictSourceCheck.Value)
            {
                // Either sign is enough. The marker bit exists only when MarkerBit is non-zero,
                // while ResetCooldownsOnKill stays on the bullet when RestoreKillReset is on.
                bool byMarker = MarkerBit != 0UL && (RawOf(damageInfo.damageType) & MarkerBit) != 0UL;
                bool byKillReset = HasFlag(damageInfo.damageType, DamageType.ResetCooldownsOnKill);
                if (!byMarker && !byKillReset) return false;
            }
            return true;
        }

        // ------------------------------------------------------------------//
        // ---- 新效果：引爆 Hemorrhage（SuperBleed）与 Bleed ----
        // dotStackList 为私有 List<DotStack>（反射读取）；
        // RemoveDotStackAtServer(int index) 在服务端移除层数。
        // ------------------------------------------------------------------//

        /// <summary>清除出血/流血层数，并按层数 × 配置比例结算一次伤害。</summary>
        private static void Detonate(DamageInfo sourceInfo, GameObject victim)
        {
            DotController controller = DotController.FindDotController(victim);
            // Without a DotController or the reflected field handles there is nothing to read, so
            // the hit passes without a detonation.
            if (controller == null || DotStackListField == null || DotIndexField == null) return;

            // The private list is read through the non-generic IList, so its elements can be
            // walked without naming the nested stack type.
            IList stacks = DotStackListField.GetValue(controller) as IList;
            if (stacks == null || stacks.Count == 0) return;

            int hemorrhages = 0, bleeds = 0;
            // Indices are collected in ascending order, which RemoveStacks relies on when it walks
            // them backwards.
            List<int> indicesToRemove = new List<int>();
            for (int i = 0; i < stacks.Count; i++)
            {
                object stack = stacks[i];
                if (stack == null) continue;

                object rawDot = DotIndexField.GetValue(stack);
                if (rawDot == null) continue;
                // The reflected enum value comes back boxed, so it goes through Convert.ToInt32
                // before the cast to DotIndex.
                DotController.DotIndex dot = (DotController.DotIndex)Convert.ToInt32(rawDot);

                if (dot == DotController.DotIndex.SuperBleed)
                {
                    hemorrhages++;
                    indicesToRemove.Add(i);
                }
                else if (dot == DotController.DotIndex.Bleed)
                {
                    bleeds++;
                    indicesToRemove.Add(i);
                }
            }
            // Only SuperBleed and Bleed stacks count; if the target has neither, nothing is
            // removed and no damage is dealt.
            if (hemorrhages == 0 && bleeds == 0) return;

            GameObject attacker = sourceInfo.attacker;
            CharacterBody attackerBody = attacker == null ? null : attacker.GetComponent<CharacterBody>();
            HealthComponent victimHealth = victim.GetComponent<HealthComponent>();
            if (attackerBody == null || victimHealth == null) return;

            // Worked case: attacker damage 12 with 2 SuperBleed and 3 Bleed stacks at the defaults
            // gives 12 × (20 × 2 + 2.4 × 3) = 12 × 47.2 = 566.4.
            float baseDamage = attackerBody.damage;
            float total = baseDamage *
                          (HemorrhageDamagePercent.Value / 100f * hemorrhages +
                           BleedDamagePercent.Value / 100f * bleeds);

            // Stacks are removed before the burst is dealt, and only when this option is on;
            // otherwise they stay in the list and are counted again by the next Lights Out hit.
            if (RemoveStacksAfterDetonate != null && RemoveStacksAfterDetonate.Value)
            {
                RemoveStacks(controller, indicesToRemove);
            }

            if (!_detonateLogged)
            {
                _detonateLogged = true;
                Log(LogLevel.Info, string.Format(
                    "熄灯引爆已生效：出血 {0} 层 × {1:0}% + ", hemorrhages, HemorrhageDamagePercent.Value) +
                    string.Format("流血 {0} 层 × {1:0}% = {2:0.##} 伤害", bleeds, BleedDamagePercent.Value, total));
            }

            // The flag is cleared in finally, so an exception inside TakeDamage cannot leave every
            // later detonation blocked.
            _resolving = true;
            try
            {
                // 结算期间置 _resolving，避免这次伤害再次触发引爆。
                DamageInfo damageInfo = new DamageInfo
                {
                    damage = total,
                    attacker = attacker,
                    inflictor = attacker,
                    position = victim.transform.position,
                    force = Vector3.zero,
                    crit = false,
                    procCoefficient = 0f,
                    damageColorIndex = DamageColorIndex.Heal
                };
                damageInfo.damageType = (DetonateKillReset != null && DetonateKillReset.Value)
                    ? DamageType.ResetCooldownsOnKill
                    : DamageType.Generic;
                damageInfo.procChainMask = default(ProcChainMask);
                // Applied straight to the victim's HealthComponent as a non-crit hit with zero
                // force, zero proc coefficient and an empty ProcChainMask.
                victimHealth.TakeDamage(damageInfo);
            }
            finally
            {
                _resolving = false;
            }
        }

        /// <summary>按下标从大到小移除（先移后面的，避免下标位移）。</summary>
        private static void RemoveStacks(DotController controller, List<int> indices)
        {
            if (RemoveDotStackMethod == null) return;
            // Walking backwards removes higher indices first, so the lower indices still waiting
            // keep pointing at the same stacks; for example, 1, 3 and 4 are removed as 4, 3, 1.
            for (int i = indices.Count - 1; i >= 0; i--)
            {
                // Each removal has its own try, so one failing index is logged and the rest are
                // still attempted.
                try
                {
                    RemoveDotStackMethod.Invoke(controller, new object[] { indices[i] });
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Warning, "移除流血层数时出错：" + ex.Message);
                }
            }
        }

        // ------------------------------------------------------------------//
        // ---- DamageTypeCombo 位操作 ----
        // 通过反射读写 damageTypeCombined，按字段的实际类型写回。
        // ------------------------------------------------------------------//

        private static bool HasFlag(DamageTypeCombo combo, DamageType flag)
        {
            // A flag counts as set when any of its bits overlap the raw value from RawOf.
            return (RawOf(combo) & (ulong)flag) != 0UL;
        }

        private static void ClearFlag(ref DamageTypeCombo combo, DamageType flag)
        {
            // The flag's bits are masked out of the raw value; if the raw field is unavailable,
            // the combo is left unchanged.
            ulong value = RawOf(combo) & ~(ulong)flag;
            if (ComboRawField == null) return;
            object boxed = combo;
            ComboRawField.SetValue(boxed, Convert.ChangeType(value, ComboRawField.FieldType));
            combo = (DamageTypeCombo)boxed;
        }

        private static ulong RawOf(DamageTypeCombo combo)
        {
            // Returns 0 when the field cannot be found or reads null, which makes every flag test
            // false.
            if (ComboRawField == null) return 0UL;
            object rawValue = ComboRawField.GetValue(combo);
            return rawValue == null ? 0UL : Convert.ToUInt64(rawValue);
        }

        /// <summary>把熄灯的技能说明替换为与实际效果一致的文本。</summary>
        public static void ApplyLanguage()
        {
            if (OverrideLightsOutDescription == null || !OverrideLightsOutDescription.Value) return;

            // The percent shown comes from DesperadoTweak's damage setting, falling back to 800
            // when that entry has not been bound.
            string percent = DesperadoTweak.DesperadoDamagePercent == null
                ? "800"
                : DesperadoTweak.DesperadoDamagePercent.Value.ToString("0");
            string text =
                "<style=cIsDamage>屠戮者</style>。使用左轮手枪进行射击，造成<style=cIsDamage>" + percent +
                "%的伤害</style>。命中时清算目标身上的<style=cIsHealth>出血</style>与<style=cIsHealth>流血</style>。<style=cIsUtility>击败敌人会重置所有技能的冷却时间。</style>";
            // The same text is registered for both en and zh-CN, so either language shows it.
            LanguageAPI.Add(LightsOutDescriptionToken, text, "en");
            LanguageAPI.Add(LightsOutDescriptionToken, text, "zh-CN");
        }

        private const string LightsOutDescriptionToken = "BANDIT2_SPECIAL_DESCRIPTION";

        // ------------------------------------------------------------------//
        public static string Summary()
        {
            // Builds a one-line summary of the current settings; every entry it reads must already
            // be bound by Init.
            return "熄灯：击败重置冷却" + (RestoreKillReset.Value ? "保留原版" : "已移除") +
                   "；引爆结算的击杀也重置冷却" + (DetonateKillReset.Value ? "开启" : "关闭") + "；" +
                   string.Format("引爆{0}（出血每层 {1:0}%，",
                       DetonateBleed.Value ? "开启" : "关闭", HemorrhageDamagePercent.Value) +
                   string.Format("流血每层 {0:0}%，", BleedDamagePercent.Value) +
                   "层数" + (RemoveStacksAfterDetonate.Value ? "结算后移除" : "保留") + "）；" +
                   "技能描述" + (OverrideLightsOutDescription.Value ? "已覆盖" : "保持原版") + "。";
        }

        private static void Log(LogLevel level, string message)
        {
            // Logging is skipped silently until Init or SetupHooks has stored a logger.
            if (_log != null) _log.Log(level, message);
        }
    }
}
