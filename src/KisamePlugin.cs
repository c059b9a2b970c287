/*
 * Runs as the BepInEx plugin entry. Awake loads assets and voice clips, reads the voice language
 * setting, registers tokens, skills and the body in that order, and hooks a load-time token and
 * catalog check. The network attribute makes every player run the same mod version.
 */
using BepInEx;
using R2API.Utils;
using RoR2;
using BepInEx.Logging;

namespace KisameSurvivor
{
    [BepInDependency("com.bepis.r2api")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.skins")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency("com.bepis.r2api.content_management")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class KisamePlugin : BaseUnityPlugin
    {
        public const string PluginGUID    = "com.modauthor.kisamesurvivor";
        public const string PluginName    = "KisameSurvivor";
        public const string PluginVersion = "1.2.0";

        public static ManualLogSource Log { get; private set; }
        public static KisamePlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = System.IO.Path.GetDirectoryName(Info.Location);
            Log.LogInfo($"KisameSurvivor {PluginVersion} initializing from {PluginDir}");

            try
            {
                Data.KisameAssets.Init(PluginDir);
                // Kisame's own VO clips. The voice language comes from its BepInEx config
                // entry ("Audio"/"VoiceLanguage" -> JP | EN), read once at startup.
                Audio.KisameAudio.Init(PluginDir);
                // Only a value that trims and lowercases to en picks the English dub; JP, an empty
                // string or any other value such as FR falls back to jp.
                Audio.KisameAudio.Lang = Config.Bind("Audio", "VoiceLanguage", "JP",
                    "Kisame's voice: JP (original Japanese) or EN (English dub).")
                    .Value.Trim().ToLowerInvariant() == "en" ? "en" : "jp";
                KisameContent.RegisterTokens();
                // Skills come before the body because KisameBody.Build fills the skill slots from
                // the defs created here.
                KisameSkills.Init();
                KisameBody.Build();

                RoR2Application.onLoad += OnGameLoaded;

                Log.LogInfo("KisameSurvivor Awake complete.");
            }
            catch (System.Exception e)
            {
                // A failure at any step skips the rest, including the onLoad hook, and the cause
                // is logged.
                Log.LogError($"Awake failed: {e}");
            }
        }

        private void OnGameLoaded()
        {
            try
            {
                KisameContent.SelfVerifyTokens();
                // Indices are only logged; a name the catalogs don't know gives their None value
                // rather than an error.
                var survivorIdx = SurvivorCatalog.FindSurvivorIndex("Kisame");
                var bodyIdx = BodyCatalog.FindBodyIndex("KisameBody");
                Log.LogInfo($"[KisameVerify] Catalog check: SurvivorIndex={survivorIdx} BodyIndex={bodyIdx}");
            }
            catch (System.Exception e) { Log.LogError($"OnGameLoaded verify failed: {e}"); }
        }
    }
}
