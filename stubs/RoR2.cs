// Stand-in for Risk of Rain 2's RoR2 namespace: not the game, only the combat objects and rules that the mod
// and the example call: damage flags, bullets, hits, damage-over-time stacks, character stats, buffs, language.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        ResetCooldownsOnKill = 1u << 5,
        SuperBleedOnCrit = 1u << 27
    }

    /// <summary>All damage flags in one word; the mod reads and writes damageTypeCombined by reflection.</summary>
    public struct DamageTypeCombo
    {
        private ulong damageTypeCombined;

        public static implicit operator DamageTypeCombo(DamageType damageType)
        {
            return new DamageTypeCombo { damageTypeCombined = (ulong)damageType };
        }

        public bool Has(DamageType flag)
        {
            return (damageTypeCombined & (ulong)flag) != 0UL;
        }

        public override string ToString()
        {
            return "0x" + damageTypeCombined.ToString("X");
        }
    }

    public enum DamageColorIndex
    {
        Heal
    }

    public struct ProcChainMask
    {
    }

    public class HurtBox : MonoBehaviour
    {
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public HurtBox inflictedHurtbox;
    }

    public class BulletAttack
    {
        public GameObject owner;
        public float damage;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public float minSpread;
        public float maxSpread;

        /// <summary>Runs through the MMHOOK hooks; the game's own aiming and raycasts are not rebuilt.</summary>
        public void Fire()
        {
            On.RoR2.BulletAttack.Run(this, self => { });
        }
    }

    public class GlobalEventManager
    {
        public static GlobalEventManager instance = new GlobalEventManager();

        private const float HemorrhageDuration = 15f;

        /// <summary>Runs through the MMHOOK hooks; the game's own part: a crit carrying SuperBleedOnCrit gives Hemorrhage.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            On.RoR2.GlobalEventManager.Run(this, damageInfo, victim, (self, info, target) =>
            {
                if (info.crit && info.damageType.Has(DamageType.SuperBleedOnCrit))
                    DotController.InflictDot(target, info.attacker, info.inflictedHurtbox,
                        DotController.DotIndex.SuperBleed, HemorrhageDuration * info.procCoefficient, 1f);
            });
        }
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex
        {
            Bleed,
            SuperBleed
        }

        public class DotStack
        {
            public DotIndex dotIndex;
            public float duration;
            public float damageMultiplier;
        }

        private readonly List<DotStack> dotStackList = new List<DotStack>();

        public IReadOnlyList<DotStack> stacks
        {
            get { return dotStackList; }
        }

        public static DotController FindDotController(GameObject victim)
        {
            return victim.GetComponent<DotController>();
        }

        /// <summary>
        /// This stub only records a stack: it deals no damage over time and never counts a duration
        /// down. In the game, a DotController ticks damage and drops expired stacks.
        /// </summary>
        public static void InflictDot(GameObject victim, GameObject attacker, HurtBox hitHurtBox,
            DotIndex dotIndex, float duration, float damageMultiplier)
        {
            DotController controller = FindDotController(victim) ?? victim.AddComponent<DotController>();
            controller.dotStackList.Add(new DotStack
            {
                dotIndex = dotIndex, duration = duration, damageMultiplier = damageMultiplier
            });
        }

        public void RemoveDotStackAtServer(int index)
        {
            dotStackList.RemoveAt(index);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 1000f;
        public DamageInfo lastDamageInfo;

        /// <summary>
        /// This stub takes damage off health exactly as given. The game's TakeDamage also applies
        /// armor and crit multipliers before health is lost.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            health -= damageInfo.damage;
            lastDamageInfo = damageInfo;
        }
    }

    public class BuffDef
    {
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef BanditSkull = new BuffDef();
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        private readonly Dictionary<BuffDef, int> _buffs = new Dictionary<BuffDef, int>();

        public string baseNameToken;
        public float baseDamage;
        public float levelDamage;
        public float level = 1f;

        public float damage { get; private set; }

        public int GetBuffCount(BuffDef buffDef)
        {
            return _buffs.TryGetValue(buffDef, out int count) ? count : 0;
        }

        public void SetBuffCount(BuffDef buffDef, int count)
        {
            _buffs[buffDef] = count;
        }

        /// <summary>
        /// Only base and per-level damage go into damage here; the game's RecalculateStats also
        /// folds in items and buffs.
        /// </summary>
        public void RecalculateStats()
        {
            damage = baseDamage + levelDamage * (level - 1f);
        }
    }

    /// <summary>The game's language table: what it reads for a token is what R2API's LanguageAPI.Add set.</summary>
    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token, string language)
        {
            return strings.TryGetValue(language + "\n" + token, out string text) ? text : token;
        }
    }
}
