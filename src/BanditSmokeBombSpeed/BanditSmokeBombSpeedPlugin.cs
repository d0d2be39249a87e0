/*
 * Plugin entry point. Awake first gives every tweak the config and logger, then installs Harmony
 * patches under one instance, then MMHOOK hooks, then replaces skill text, and finally logs one
 * summary per tweak plus a loaded line.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace BanditSmokeBombSpeed
{
    /// <summary>
    /// 插件入口 —— BepInEx 创建本类并调用 Awake：
    /// 读取 / 写入配置，挂载 Harmony 补丁与 MMHOOK 钩子，替换技能说明，最后输出各项改动的摘要。
    /// </summary>
    [BepInPlugin(GUID, Name, Version)]
    public class BanditSmokeBombSpeedPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID names the config file BepInEx/config/com.BanditSmokeBombSpeed.cfg and is also
        /// the Harmony instance id.
        /// </summary>
        public const string GUID = "com.BanditSmokeBombSpeed";
        public const string Name = "BanditSmokeBombSpeed";
        /// <summary>
        /// The attribute keeps only GUID and Name, so Version shows up only in the last log line.
        /// </summary>
        public const string Version = "3.12.0";

        private void Awake()
        {
            // ConfigFile rewrites the whole file on each Bind, so after all five Init calls the
            // file lists every entry they bound.
            PrimaryTweak.Init(Config, Logger);
            BanditSecondaryTweak.Init(Config, Logger);
            LightsOutTweak.Init(Config, Logger);
            DesperadoTweak.Init(Config, Logger);
            RevolverSpeedTweak.Init(Config, Logger);

            Harmony harmony = new Harmony(GUID);
            PrimaryTweak.Patch(harmony);
            DesperadoTweak.Patch(harmony);
            RevolverSpeedTweak.Patch(harmony);
            LightsOutTweak.Patch(harmony);

            BanditSecondaryTweak.SetupHooks(Logger);
            LightsOutTweak.SetupHooks(Logger);

            PrimaryTweak.ApplyLanguage();
            BanditSecondaryTweak.ApplyLanguage();
            LightsOutTweak.ApplyLanguage();
            DesperadoTweak.ApplyLanguage();

            Logger.Log(LogLevel.Info, PrimaryTweak.Summary());
            Logger.Log(LogLevel.Info, BanditSecondaryTweak.Summary());
            Logger.Log(LogLevel.Info, LightsOutTweak.Summary());
            Logger.Log(LogLevel.Info, DesperadoTweak.Summary());
            Logger.Log(LogLevel.Info, RevolverSpeedTweak.Summary());
            Logger.Log(LogLevel.Info, Name + " " + Version + " 已加载。");
        }
    }
}
