/*
 * Boots the mod once, when BepInEx calls Awake on this plugin. Awake first sets up logging,
 * registers the plugin as the startup host, records the DLL's folder for asset lookups and reads
 * the config. If the config read throws, it logs how to recover and returns before any feature is
 * set up. Otherwise it hands a long, fixed, ordered list of named actions to JujutsuStartup.Step.
 * Several of those actions start coroutines on this plugin's MonoBehaviour, so their work carries
 * on in later frames.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using R2API.Utils;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Guide;
using GojoSatoruMod.Visuals;

[assembly: HG.Reflection.SearchableAttribute.OptIn]

namespace GojoSatoruMod
{
    /// <summary>
    /// R2API's compatibility attribute: every player in a networked game needs this mod, at the
    /// same version.
    /// </summary>
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(R2ApiGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Besides being the BepInEx identity, this GUID names the config file, which BepInEx keeps
        /// as BepInEx/config/&lt;GUID&gt;.cfg. The failure message below builds that path from it,
        /// so changing it moves the config.
        /// </summary>
        public const string PluginGuid = "dev.draralix.satorugojo";
        public const string R2ApiGuid = "com.bepis.r2api";
        public const string PluginName = "Jujutsu Kaisen Core";
        public const string PluginVersion = "1.4.4";
        public const int CoreContract = 1;
        public const string CoreMinimumVersion = "1.4.3";

        /// <summary>
        /// Null until Awake runs, which is why callers elsewhere reach it through Plugin.Log?.
        /// </summary>
        internal static JujutsuLog Log { get; private set; }

        /// <summary>
        /// The folder that holds this plugin's DLL, taken from Info.Location. It is the base that
        /// the asset path registry searches.
        /// </summary>
        internal static string PluginDirectory { get; private set; }

        private void Awake()
        {
            // The log is created and installed first, so every later step and any failure below
            // has somewhere to report.
            Log = new JujutsuLog(Logger);
            JujutsuLog.Install(Log);
            JujutsuStartup.UseHost(this);
            PluginDirectory = Path.GetDirectoryName(Info.Location);
            JujutsuAssetPaths.AddPlugin(PluginDirectory);
            // A broken config stops startup here. No feature step runs, because most of them read
            // config values.
            try
            {
                JujutsuConfig.Initialize(Config);
            }
            catch (Exception ex)
            {
                Logger.LogError("config: read failed loaded=false fix=delete BepInEx/config/" + PluginGuid + ".cfg ex=" + ex?.ToString());
                return;
            }

            // The steps run synchronously in this order. The coroutine steps only begin here and
            // continue across later frames.
            Step("Mod Options page", ModOptions.Apply);
            Step("Keyboard clash report", JujutsuPad.Install);
            Step("camera guard", JujutsuCameraGuard.Install);
            Step("HUD watch", JujutsuHudWatch.Initialize);
            Step("HUD root guard", JujutsuHudRootGuard.Initialize);
            Step("experience", JujutsuExperienceController.Initialize);
            Step("skill networking", JujutsuSkillNetworkFix.Initialize);
            Step("extra skill cooldowns", JujutsuExtraSkillCooldowns.Initialize);
            Step("orb sync", GojoOrbSync.Initialize);
            Step("cursed energy sync", CursedEnergySync.Initialize);
            Step("ammo pack guard", JujutsuAmmoPackGuard.Init);
            Step("kill credit", JujutsuKillCredit.Init);
            Step("ammo pack income", JujutsuAmmoPackIncome.Init);
            Step("reverse cursed technique", JujutsuReverseCursed.Initialize);
            Step("stance networking", JujutsuStance.Initialize);
            Step("Gojo's dash networking", GojoDashSync.Initialize);
            Step("Gojo's Blue field networking", BlueFieldController.Initialize);
            Step("domain press networking", DomainDisengage.Initialize);
            Step("remote hit networking", JujutsuHitSync.Initialize);
            Step("diagnostics", JujutsuDiagnostics.Initialize);
            // The coroutines belong to this plugin's MonoBehaviour, so they stop if that
            // component's GameObject is destroyed.
            Step("traffic report", () => StartCoroutine(JujutsuDiagnostics.ReportPeriodically()));
            Step("logbook probe", JujutsuLogbookProbe.Initialize);
            Step("item displays", NoItemDisplaysController.Initialize);
            Step("cursed energy bar", CursedEnergyBar.Initialize);
            Step("chant caption", GojoChantCaption.Initialize);
            Step("domain panels", DomainCutIn.Initialize);
            Step("domain rehearsal", DomainCastRehearsal.Initialize);
            Step("skill strip", JujutsuSkillStrip.Initialize);
            Step("skill strip scroll", JujutsuSkillStripScroll.Initialize);
            Step("stance button", JujutsuStanceButton.Initialize);
            Step("Mahoraga's adaptation readout", MahoragaHud.Initialize);
            Step("guide memory", GuideMemory.Initialize);
            Step("guide books", GuideBooks.Initialize);
            Step("guide", GuideOverlay.Initialize);
            Step("Mahoraga's aura", MahoragaAura.Initialize);
            Step("Mahoraga's worn wheel", MahoragaWornWheel.Initialize);
            Step("tough landings", JujutsuToughLanding.Initialize);
            Step("scripted invulnerability", JujutsuScriptedInvulnerability.Init);
            Step("skin index guard", SkinIndexGuard.Initialize);
            Step("fade keeper", JujutsuFadeKeeper.Initialize);
            Step("rooted armour", RootedArmorController.Initialize);
            Step("Infinity's field", InfinityFieldController.Initialize);
            Step("domain fog shelter", DomainFogShelter.Init);
            Step("domain holdout charge", DomainHoldout.Init);
            Step("domain walls", DomainBarrier.Init);
            Step("domain wall damage", DomainBarrierDamage.Init);
            Step("domain wall projectiles", DomainBarrierProjectiles.Init);
            Step("main menu display", JujutsuMainMenuDisplay.Initialize);
            Step("loadout row fit", JujutsuLoadoutFit.Initialize);
            Step("Mahoraga's text", MahoragaLanguage.Register);
            Step("black flash text", BlackFlashText.Initialize);
            Step("texture loading", () => StartCoroutine(JujutsuTextures.ProcessPending()));
            Step("Mahoraga's assets", MahoragaAssets.Initialize);
            Step("grief", JujutsuGrief.Register);
            Step("beetle's Black Flash", BeetleBlackFlash.Initialize);
            // Starts the local coroutine below. Its first yield puts the icon reports on the next
            // frame, after other plugins' Awake calls.
            Step("icon source report", () => StartCoroutine(ReportWhenEveryoneHasLoaded()));
            Step("Mahoraga's sounds", () => StartCoroutine(MahoragaAssets.LoadSounds()));
            Step("shared sfx", () => StartCoroutine(JujutsuSfxAssets.Load()));
            Step("texture audit", () => StartCoroutine(TextureAudit.ReportAfterDelay()));
            Step("content self check", () => StartCoroutine(ContentSelfCheck.RunAfterDelay()));
            Step("Mahoraga's logbook page", MahoragaLogbook.Initialize);
            Step("lobby expansion row", JujutsuExpansion.Initialize);
            Step("Gojo's assets", GojoAssets.Initialize);
            Step("Gojo's text", GojoLanguage.Register);
            Step("Gojo's sounds", () => StartCoroutine(GojoAssets.LoadAttackSounds()));
            Step("Gojo", GojoSurvivor.Initialize);
            Step("Mahoraga", MahoragaSummon.Initialize);
            Step("Mahoraga's ring", MahoragaItem.Initialize);
            Step("Mahoraga's shrine", MahoragaShrine.Initialize);
            Step("Mahoraga's console commands", MahoragaConsole.Initialize);
            // The content pack is a fresh instance rather than a static initializer.
            Step("content pack", () => new JujutsuContentPack().Initialize());
            Step("Eclipse memory", JujutsuEclipseMemory.Initialize);
            // Queued last, so its report comes after everything above has at least started.
            Step("startup report", () => StartCoroutine(JujutsuStartupReport.RunWhenEveryoneHasLoaded()));
            // The name and version in this message are literal text, not PluginName and
            // PluginVersion.
            Logger.LogInfo("core: initialized name=Jujutsu Kaisen Core version=1.4.4 report=afterAllPackages");
        }

        /// <summary>
        /// Passes each label and action straight to JujutsuStartup.Step, so the label is what that
        /// helper sees for the step.
        /// </summary>
        private static void Step(string name, Action action)
        {
            JujutsuStartup.Step(name, action);
        }

        // Waits a frame so every other package has registered its icons first.
        private static IEnumerator ReportWhenEveryoneHasLoaded()
        {
            yield return null;
            // Icon sources are reported before the skill icons.
            GojoAssets.ReportIconSources();
            GojoAssets.ReportSkillIcons();
        }
    }
}
