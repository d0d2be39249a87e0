using System;
using System.IO;
using BanditSmokeBombSpeed;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BanditSmokeBombSpeed.Tests
{
    /// <summary>
    /// Loads the plug-in once per run as BepInEx does (AddComponent, Awake), after writing a .cfg that turns on
    /// [Revolver Speed] (it only patches when enabled at load). Each test gets a fresh Bandit and target.
    /// </summary>
    public abstract class BanditTest
    {
        /// <summary>
        /// The path is relative to the working directory, so each run writes and reads its own
        /// copy.
        /// </summary>
        internal static readonly string ConfigPath = Path.Combine("BepInEx", "config", BanditSmokeBombSpeedPlugin.GUID + ".cfg");

        static BanditTest()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // This must be written before the plug-in below wakes, because [Revolver Speed]
            // patches only when it is enabled at load.
            File.WriteAllText(ConfigPath, "[Revolver Speed]\nEnabled = true\n");
            // One plug-in serves the whole run. Tests change its config entries through With
            // instead of reloading it, which is why test parallelization is off.
            new GameObject("BepInEx_Manager").AddComponent<BanditSmokeBombSpeedPlugin>();
        }

        protected readonly GameObject Bandit = new GameObject("Bandit2Body");
        protected readonly CharacterBody Body;
        protected readonly GameObject Target = new GameObject("LemurianBody");
        protected readonly HealthComponent Health;

        protected BanditTest()
        {
            Body = Bandit.AddComponent<CharacterBody>();
            Body.baseNameToken = "BANDIT2_BODY_NAME";
            Body.baseDamage = 10f;
            // Body.damage is 10 from here on, because level 1 adds no levelDamage.
            Body.RecalculateStats();
            Health = Target.AddComponent<HealthComponent>();
            Health.health = 1000f;
        }

        /// <summary>A hit as the game lands it: damage first, then GlobalEventManager.OnHitEnemy.</summary>
        protected void Hit(DamageInfo damageInfo)
        {
            Health.TakeDamage(damageInfo);
            GlobalEventManager.instance.OnHitEnemy(damageInfo, Target);
        }

        protected int Count(DotController.DotIndex dotIndex)
        {
            // Null until something is inflicted on the target, which counts as zero stacks.
            DotController controller = DotController.FindDotController(Target);
            int count = 0;
            if (controller != null)
                foreach (DotController.DotStack stack in controller.stacks)
                    if (stack.dotIndex == dotIndex) count++;
            return count;
        }

        /// <summary>Runs body with entry set to value, then puts the value back.</summary>
        protected static void With<T>(ConfigEntry<T> entry, T value, Action body)
        {
            // The finally restores the value even when an assertion in body throws, so later tests
            // still see the loaded setting.
            T old = entry.Value;
            entry.Value = value;
            try { body(); }
            finally { entry.Value = old; }
        }
    }
}
