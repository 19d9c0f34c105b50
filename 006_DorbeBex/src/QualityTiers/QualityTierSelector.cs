/*
 * Chooses between a high and a low quality level once at startup: SelectOnStartup loads the
 * settings asset, maps the running platform to a PlatformTierConfig, takes a HardwareInfo
 * snapshot and passes both to Decide. Decide checks a command-line override first, then walks the
 * platform's ordered QualityTierRule list, where the first match yields High, Low or Benchmark. It
 * runs the cached GPU benchmark only when the outcome asks for it or a development build wants the
 * score logged, and a RAM floor can still demote High to Low. Apply then switches Unity's quality
 * level by name, and the chosen settings, config and decision stay in static properties that
 * ResetStatics clears before each run.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace QualityTiers
{
    /// <summary>
    /// Reads the device hardware and recommends one of the two quality levels defined in
    /// <see cref="QualityTierSettings"/>.
    ///
    /// The level is picked once per launch, before the first scene loads.
    ///
    /// The selector only changes the quality level. Any other settings that the
    /// chosen levels should differ on (pixel light count, HDR, resolution scaling)
    /// are baked into each level's asset in Project Settings > Quality.
    /// </summary>
    public static class QualityTierSelector
    {
        private const string LogPrefix = "[QualityTiers] ";
        private const string CommandLineArgument = "-quality-tier";
        /// <summary>
        /// PlayerPrefs keys for the benchmark cache: the key string records which hardware and OS
        /// produced the score stored under the score key, and both are written together, only
        /// outside the Editor.
        /// </summary>
        private const string BenchmarkKeyPref = "QualityTiers.BenchmarkKey";
        private const string BenchmarkScorePref = "QualityTiers.BenchmarkScore";

        /// <summary>
        /// Settings and Config stay null when startup stops early; Recommendation stays null unless
        /// a decision was made.
        /// </summary>
        public static QualityTierSettings Settings { get; private set; }
        public static PlatformTierConfig Config { get; private set; }
        public static TierDecision? Recommendation { get; private set; }

        /// <summary>Name of the quality level currently in effect, for example "Mobile_Low".</summary>
        public static string CurrentLevelName
        {
            get
            {
                // The index is bounds-checked so a level outside the names array yields null
                // instead of throwing.
                string[] names = QualitySettings.names;
                int current = QualitySettings.GetQualityLevel();
                return current >= 0 && current < names.Length ? names[current] : null;
            }
        }

        /// <summary>
        /// SubsystemRegistration runs before BeforeSceneLoad, so values left from an earlier Play
        /// session (when the Editor keeps statics between sessions) are cleared before
        /// SelectOnStartup fills them again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Settings = null;
            Config = null;
            Recommendation = null;
        }

        /// <summary>
        /// Runs before the first scene loads. When the settings asset or the platform
        /// configuration is missing, the level set in Quality Settings is left as is.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void SelectOnStartup()
        {
            // Resources.Load searches every Resources folder, so the asset must sit in one of them
            // under the exact name in ResourcePath.
            Settings = Resources.Load<QualityTierSettings>(QualityTierSettings.ResourcePath);
            if (Settings == null)
            {
                Debug.LogWarning(LogPrefix + "No QualityTierSettings asset found at Resources/" +
                    QualityTierSettings.ResourcePath + "; the quality level is left as is.");
                return;
            }

            // Only the platforms mapped in TryGetPlatform continue; any other platform
            // returns silently and keeps the level from Quality Settings.
            if (!TryGetPlatform(out TierPlatform platform))
            {
                return;
            }

            Config = Settings.GetPlatform(platform);
            // A settings asset without an entry for this platform also leaves the level unchanged,
            // with no warning.
            if (Config == null)
            {
                return;
            }

            if (Application.isEditor && !Settings.applyInEditor)
            {
                return;
            }

            // Hardware is read once and passed by readonly reference, so the rules, the RAM floor
            // and the log line all see the same snapshot.
            HardwareInfo hardware = HardwareInfo.Current;
            TierDecision decision = Decide(Settings, Config, in hardware);
            Recommendation = decision;

            // Recommendation is stored before Apply, so it still holds the decision when the level
            // name is missing from Quality Settings and nothing is switched.
            Apply(decision.tier);

            Debug.Log(LogPrefix + string.Format("{0}: {1} ({2}). {3}.",
                platform, LevelName(decision.tier), decision.reason, hardware));
        }

        /// <summary>The quality level name for a tier on this platform, or null before Config is known.</summary>
        public static string LevelName(Tier tier)
        {
            // High maps to highQualityLevel and every other tier to lowQualityLevel.
            return Config == null ? null : tier == Tier.High ? Config.highQualityLevel : Config.lowQualityLevel;
        }

        /// <summary>
        /// Decides the tier: command-line override, then device rules, then the benchmark where needed.
        /// </summary>
        public static TierDecision Decide(QualityTierSettings settings, PlatformTierConfig config, in HardwareInfo hardware)
        {
            // NaN marks that no benchmark ran; it stays NaN unless GetBenchmarkScore is called
            // below.
            var decision = new TierDecision { benchmarkScore = float.NaN };

            // An override returns at once, skipping the rules, the benchmark and the RAM floor, so
            // "-quality-tier high" forces High even on a device below minMemoryMBForHigh.
            if (TryGetCommandLineOverride(out Tier overrideTier))
            {
                decision.tier = overrideTier;
                decision.reason = CommandLineArgument + " on the command line";
                return decision;
            }

            // The out rule is null when the platform fallback supplied the outcome, which the
            // reason text reports as "no rule matched".
            RuleOutcome outcome = config.Evaluate(in hardware, out QualityTierRule rule);
            decision.reason = rule != null ? "rule \"" + rule.label + "\"" : "no rule matched";

            // Outside the Editor in a development build the benchmark also runs for rule-decided
            // devices so their score appears in the log; it never changes their tier, since only a
            // Benchmark outcome reads the score for the decision.
            bool wantsScore = settings.benchmarkAllDevicesInDevelopmentBuilds &&
                Debug.isDebugBuild && !Application.isEditor;
            if (outcome == RuleOutcome.Benchmark || wantsScore)
            {
                decision.benchmarkScore = GetBenchmarkScore(settings);
            }

            if (outcome == RuleOutcome.Benchmark)
            {
                // When no usable score came back the device gets Low rather than High.
                if (!decision.HasBenchmarkScore)
                {
                    decision.tier = Tier.Low;
                    decision.reason += ", benchmark failed";
                }
                else if (config.benchmarkHighThreshold <= 0f)
                {
                    // A threshold of 0 or below counts as uncalibrated, so every benchmarked
                    // device gets Low while its score is still logged for setting the threshold.
                    decision.tier = Tier.Low;
                    decision.reason += string.Format(", benchmark {0:F0} (no threshold set)", decision.benchmarkScore);
                }
                else
                {
                    // The comparison is inclusive. Example: threshold 1500 and score 1620 give
                    // High, while 1499.6 gives Low even though F0 prints it as 1500 in the reason.
                    decision.tier = decision.benchmarkScore >= config.benchmarkHighThreshold ? Tier.High : Tier.Low;
                    decision.reason += string.Format(", benchmark {0:F0} vs threshold {1:F0}",
                        decision.benchmarkScore, config.benchmarkHighThreshold);
                }
            }
            else
            {
                // Benchmark outcomes are handled above, so only rule or fallback High and Low
                // reach here and map directly.
                decision.tier = outcome == RuleOutcome.High ? Tier.High : Tier.Low;
                if (decision.HasBenchmarkScore)
                {
                    decision.reason += string.Format(", benchmark {0:F0}", decision.benchmarkScore);
                }
            }

            // The RAM floor runs last, so it demotes a High from a rule or from the benchmark
            // alike. Example with the Android default of 10500: a device reporting 8192 MB that
            // matched a High rule ends Low with ", but 8192 MB RAM is below 10500 MB".
            if (decision.tier == Tier.High &&
                config.minMemoryMBForHigh > 0 &&
                hardware.memoryMB < config.minMemoryMBForHigh)
            {
                decision.tier = Tier.Low;
                decision.reason += string.Format(", but {0} MB RAM is below {1} MB",
                    hardware.memoryMB, config.minMemoryMBForHigh);
            }

            return decision;
        }

        private static bool Apply(Tier tier)
        {
            string levelName = LevelName(tier);
            // Names are matched exactly, so a config name that differs in case or spelling from
            // Project Settings logs a warning and leaves the current level active.
            int index = Array.IndexOf(QualitySettings.names, levelName);
            if (index < 0)
            {
                Debug.LogWarning(LogPrefix + "Quality level \"" + levelName + "\" is not available on this platform.");
                return false;
            }

            // The call is skipped when the level is already active, so no expensive changes are
            // reapplied for nothing.
            if (QualitySettings.GetQualityLevel() != index)
            {
                QualitySettings.SetQualityLevel(index, applyExpensiveChanges: true);
            }
            return true;
        }

        private static float GetBenchmarkScore(QualityTierSettings settings)
        {
            // Every component is part of the cache key, so a different device model, GPU name,
            // graphics API version or OS string forces a new run, and changing the leading
            // constant invalidates every stored score at once.
            string key = string.Format("{0}|{1}|{2}|{3}|{4}",
                1,
                SystemInfo.deviceModel,
                SystemInfo.graphicsDeviceName,
                SystemInfo.graphicsDeviceVersion,
                SystemInfo.operatingSystem);

            // The benchmark key includes the OS version, so an OS update re-runs the check.
            if (!Application.isEditor && PlayerPrefs.GetString(BenchmarkKeyPref) == key)
            {
                // GetFloat's NaN default covers a matching key saved without a score. The Editor
                // never reads or writes the cache, so it benchmarks on every Play that needs a
                // score.
                return PlayerPrefs.GetFloat(BenchmarkScorePref, float.NaN);
            }

            float score = QualityTierBenchmark.Run(settings.benchmarkShader);

            // Only successful runs are cached, so a failed run is retried on the next launch
            // instead of fixing the device at Low.
            if (!Application.isEditor && !float.IsNaN(score))
            {
                PlayerPrefs.SetString(BenchmarkKeyPref, key);
                PlayerPrefs.SetFloat(BenchmarkScorePref, score);
                PlayerPrefs.Save();
            }
            return score;
        }

        private static bool TryGetCommandLineOverride(out Tier tier)
        {
            tier = Tier.Low;
            string[] args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end so args[i + 1] always exists; a trailing switch
            // with no value is ignored.
            for (int i = 0; i < args.Length - 1; i++)
            {
                // Switch and value compare case-insensitively, so "-QUALITY-TIER High" works; an
                // unrecognized value keeps the scan going, and the first valid pair wins.
                if (string.Equals(args[i], CommandLineArgument, StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(args[i + 1], "high", StringComparison.OrdinalIgnoreCase))
                    {
                        tier = Tier.High;
                        return true;
                    }
                    if (string.Equals(args[i + 1], "low", StringComparison.OrdinalIgnoreCase))
                    {
                        tier = Tier.Low;
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool TryGetPlatform(out TierPlatform platform)
        {
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                    platform = TierPlatform.Android;
                    return true;
                case RuntimePlatform.IPhonePlayer:
                    platform = TierPlatform.iOS;
                    return true;
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    platform = TierPlatform.Windows;
                    return true;
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    platform = TierPlatform.macOS;
                    return true;
                case RuntimePlatform.LinuxPlayer:
                case RuntimePlatform.LinuxEditor:
                    platform = TierPlatform.Linux;
                    return true;
                default:
                    // The out parameter must be assigned, so it gets a placeholder;
                    // SelectOnStartup checks the false return before using it.
                    platform = TierPlatform.Android;
                    return false;
            }
        }
    }

    /// <summary>Hardware identifiers that matter for classification.</summary>
    [Serializable]
    public struct HardwareInfo
    {
        /// <summary>Reported verbatim. Rules match against this string.</summary>
        public string gpuName;
        public string deviceModel;
        public string processorType;
        public int memoryMB;
        public int cpuCores;

        /// <summary>
        /// Reads SystemInfo on every access: memoryMB comes from systemMemorySize in megabytes and
        /// cpuCores from processorCount.
        /// </summary>
        public static HardwareInfo Current
        {
            get
            {
                return new HardwareInfo
                {
                    gpuName = SystemInfo.graphicsDeviceName,
                    deviceModel = SystemInfo.deviceModel,
                    processorType = SystemInfo.processorType,
                    memoryMB = SystemInfo.systemMemorySize,
                    cpuCores = SystemInfo.processorCount,
                };
            }
        }

        /// <summary>
        /// DeviceModel and ProcessorType pick those strings; GpuName and any other field value fall
        /// through to gpuName.
        /// </summary>
        public string Get(RuleField field)
        {
            switch (field)
            {
                case RuleField.DeviceModel: return deviceModel;
                case RuleField.ProcessorType: return processorType;
                default: return gpuName;
            }
        }

        public override string ToString()
        {
            // Used as the final part of the startup log line, so every value a rule can test is
            // visible when tuning rules.
            return string.Format("GPU \"{0}\", model \"{1}\", CPU \"{2}\", {3} MB RAM, {4} cores",
                gpuName, deviceModel, processorType, memoryMB, cpuCores);
        }
    }

    /// <summary>
    /// One device rule. Rules are checked in order and the first match wins.
    ///
    /// The pattern is a regular expression, matched case-insensitively with
    /// <see cref="Regex.Match(string,string,RegexOptions)"/>. When a version check is set, the first
    /// capture group must parse as a number inside [minVersion, maxVersion]; for Apple GPU
    /// strings the generation is the group, for example <c>Apple A(\d+) Pro</c>.
    /// </summary>
    [Serializable]
    public class QualityTierRule
    {
        [Tooltip("Shown in the log when this rule decides the level.")]
        public string label;

        [Tooltip("Which hardware string the pattern is matched against.")]
        public RuleField field;

        [Tooltip("Case-insensitive regular expression. When a version check is set, the first capture group is read as the version number.")]
        public string pattern;

        [Tooltip("When above 0, the captured number must be at least this.")]
        public int minVersion;

        [Tooltip("When above 0, the captured number must be at most this.")]
        public int maxVersion;

        [Tooltip("When above 0, the device must report at least this much system RAM, in MB.")]
        public int minMemoryMB;

        [Tooltip("When above 0, the device must report at least this many CPU cores.")]
        public int minCpuCores;

        public RuleOutcome outcome;
        public bool enabled = true;

        /// <summary>
        /// Leaves every limit at 0, which turns it off, and enabled at its true initializer.
        /// </summary>
        public QualityTierRule()
        {
        }

        /// <summary>
        /// minMemoryMB and minCpuCores are not parameters here, so rules built this way never check
        /// RAM or cores.
        /// </summary>
        public QualityTierRule(string label, RuleField field, string pattern, RuleOutcome outcome,
            int minVersion = 0, int maxVersion = 0)
        {
            this.label = label;
            this.field = field;
            this.pattern = pattern;
            this.outcome = outcome;
            this.minVersion = minVersion;
            this.maxVersion = maxVersion;
        }

        public bool Matches(in HardwareInfo hardware)
        {
            // Disabled rules and empty patterns never match, so clearing a pattern in the
            // inspector switches a rule off.
            if (!enabled || string.IsNullOrEmpty(pattern))
            {
                return false;
            }

            Match match;
            try
            {
                // A null hardware string becomes empty, so any pattern that needs text simply
                // fails to match.
                string value = hardware.Get(field) ?? string.Empty;
                // Regex.Match searches anywhere in the string unless the pattern anchors with ^ or
                // $, so an unanchored pattern matches any name that contains it.
                match = Regex.Match(value, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            catch (ArgumentException)
            {
                // A bad pattern skips this rule instead of breaking startup.
                return false;
            }

            if (!match.Success)
            {
                return false;
            }

            if (minVersion > 0 || maxVersion > 0)
            {
                // Version checks need digits in the first capture group: a pattern with no group,
                // a group that took no part in the match, or a number beyond int range rejects the
                // rule.
                if (match.Groups.Count < 2 || !int.TryParse(match.Groups[1].Value, out int version))
                {
                    return false;
                }
                // Bounds are inclusive and each is off at 0. Example: minVersion 840 with
                // maxVersion 849 accepts 840 and 849 but rejects 850.
                if (minVersion > 0 && version < minVersion)
                {
                    return false;
                }
                if (maxVersion > 0 && version > maxVersion)
                {
                    return false;
                }
            }

            // These limits are checked after the pattern, so a device that fails them moves on to
            // later rules in the list rather than getting this rule's outcome.
            if (minMemoryMB > 0 && hardware.memoryMB < minMemoryMB)
            {
                return false;
            }
            if (minCpuCores > 0 && hardware.cpuCores < minCpuCores)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>Quality level names and the rules for one platform.</summary>
    [Serializable]
    public class PlatformTierConfig
    {
        public TierPlatform platform;

        [Tooltip("Quality level used for the High tier on this platform (matched by name).")]
        public string highQualityLevel;

        [Tooltip("Quality level used for the Low tier on this platform (matched by name).")]
        public string lowQualityLevel;

        [Tooltip("Used when no rule matches. Benchmark measures the GPU on first launch, so hardware released later is still classified.")]
        public RuleOutcome fallback = RuleOutcome.Benchmark;

        [Tooltip("A High result is lowered to Low when the device reports less system RAM than this, in MB. 0 turns the check off.")]
        public int minMemoryMBForHigh;

        [Tooltip("Checked top to bottom; the first rule that matches decides.")]
        public List<QualityTierRule> rules = new List<QualityTierRule>();

        [Tooltip("Benchmark score at or above which a device gets High. 0 means not calibrated yet, so benchmarked devices get Low.")]
        public float benchmarkHighThreshold;

        public RuleOutcome Evaluate(in HardwareInfo hardware, out QualityTierRule matchedRule)
        {
            // List order is the priority: the first match returns, so broad patterns must sit
            // below the narrower ones they overlap.
            for (int i = 0; i < rules.Count; i++)
            {
                QualityTierRule rule = rules[i];
                // Null entries, which an inspector list can hold, are skipped rather than
                // throwing.
                if (rule != null && rule.Matches(hardware))
                {
                    matchedRule = rule;
                    return rule.outcome;
                }
            }
            matchedRule = null;
            // With no match the platform fallback decides; its default, Benchmark, sends hardware
            // no rule knows to the speed test.
            return fallback;
        }
    }

    /// <summary>Edit <see cref="platforms"/> in this asset to change rules, level names, or thresholds.</summary>
    [CreateAssetMenu(menuName = "Rendering/Quality Tier Settings", fileName = "QualityTierSettings")]
    public class QualityTierSettings : ScriptableObject
    {
        public const string ResourcePath = "QualityTierSettings";

        /// <summary>Apply the recommended level when entering Play mode in the Editor. Off keeps the level selected in the Editor.</summary>
        [Tooltip("Apply the recommended level when entering Play mode in the Editor. Off keeps the level selected in the Editor.")]
        public bool applyInEditor;

        /// <summary>In development builds, run the benchmark even when a rule decides the level, so its score appears in the startup log for calibration.</summary>
        [Tooltip("In development builds, run the benchmark even when a rule decides the level, so its score appears in the startup log for calibration.")]
        public bool benchmarkAllDevicesInDevelopmentBuilds = true;

        /// <summary>Shader used by the GPU benchmark.</summary>
        [Tooltip("Shader used by the GPU benchmark.")]
        public Shader benchmarkShader;

        [Header("Platforms")]
        public List<PlatformTierConfig> platforms = CreateDefaultPlatforms();

        public PlatformTierConfig GetPlatform(TierPlatform platform)
        {
            // Returns the first config for the platform, or null; with duplicates, later entries
            // are never used.
            return platforms.Find(config => config != null && config.platform == platform);
        }

        [ContextMenu("Reset Platforms To Defaults")]
        private void ResetPlatformsToDefaults()
        {
            // Replaces the whole list, discarding any edited rules, level names and thresholds.
            platforms = CreateDefaultPlatforms();
        }

        /// <summary>
        /// The default configurations for every supported platform.
        /// </summary>
        public static List<PlatformTierConfig> CreateDefaultPlatforms()
        {
            // Windows and Linux share one builder, so their rules stay identical.
            return new List<PlatformTierConfig>
            {
                CreateAndroidDefaults(),
                CreateIOSDefaults(),
                CreateDesktopDefaults(TierPlatform.Windows),
                CreateMacDefaults(),
                CreateDesktopDefaults(TierPlatform.Linux),
            };
        }

        private static PlatformTierConfig CreateAndroidDefaults()
        {
            // The device-model rule comes first so those devices get High before any GPU rule. The
            // two numbered GPU patterns split on the captured number, with "[^0-9]*" skipping
            // non-digits after the name: 845 is benchmarked, 830 gets Low from the next rule, and
            // 850 passes neither and falls to later rules or the Benchmark fallback. The 10500 MB
            // floor then demotes any High on devices reporting less RAM.
            var config = new PlatformTierConfig
            {
                platform = TierPlatform.Android,
                highQualityLevel = "Mobile_High",
                lowQualityLevel = "Mobile_Low",
                minMemoryMBForHigh = 10500,
                rules = new List<QualityTierRule>
                {
                    new QualityTierRule("Galaxy S26 series", RuleField.DeviceModel, @"SM-S94\d", RuleOutcome.High),
                    new QualityTierRule("Adreno 840 (full or V Series)", RuleField.GpuName, @"Adreno[^0-9]*(\d+)",
                        RuleOutcome.Benchmark, minVersion: 840, maxVersion: 849),
                    new QualityTierRule("Adreno 830 and older", RuleField.GpuName, @"Adreno[^0-9]*(\d+)",
                        RuleOutcome.Low, maxVersion: 839),
                    new QualityTierRule("Xclipse 960 (Exynos 2600)", RuleField.GpuName, @"Xclipse[^0-9]*(\d+)",
                        RuleOutcome.High, minVersion: 960, maxVersion: 969),
                    new QualityTierRule("Xclipse 950 and older", RuleField.GpuName, @"Xclipse[^0-9]*(\d+)",
                        RuleOutcome.Low, maxVersion: 959),
                    new QualityTierRule("Mali-G1-Ultra (Dimensity 9500)", RuleField.GpuName, @"Mali-?G1-?Ultra", RuleOutcome.High),
                    new QualityTierRule("Mali / Immortalis G-series before G1", RuleField.GpuName,
                        @"(?:Mali|Immortalis)-G\d{2,3}\b", RuleOutcome.Low),
                    new QualityTierRule("PowerVR (e.g. Tensor G5)", RuleField.GpuName, "PowerVR", RuleOutcome.Low),
                    new QualityTierRule("Maleoon (Huawei Kirin)", RuleField.GpuName, "Maleoon", RuleOutcome.Low),
                },
            };
            return config;
        }

        private static PlatformTierConfig CreateIOSDefaults()
        {
            // Exact model identifiers are checked before GPU names, anchored with ^ and $ so a
            // longer identifier cannot match by prefix; the generic model rule reads the number
            // before the comma and gives Low up to 17. A Pro chip captured as 19 fails both min 20
            // and max 18 and also misses the " GPU" pattern, so it reaches the Benchmark fallback.
            // No RAM floor is set here.
            var config = new PlatformTierConfig
            {
                platform = TierPlatform.iOS,
                highQualityLevel = "Mobile_High",
                lowQualityLevel = "Mobile_Low",
                rules = new List<QualityTierRule>
                {
                    new QualityTierRule("iPhone 17 Pro / Pro Max", RuleField.DeviceModel, @"^iPhone18,[12]$", RuleOutcome.High),
                    new QualityTierRule("iPhone 17 / Air / 17e", RuleField.DeviceModel, @"^iPhone18,[3-5]$", RuleOutcome.Low),
                    new QualityTierRule("iPhone 16 and older", RuleField.DeviceModel, @"^iPhone(\d+),", RuleOutcome.Low, maxVersion: 17),
                    new QualityTierRule("iPad Pro (M4)", RuleField.DeviceModel, @"^iPad16,[3-6]$", RuleOutcome.High),
                    new QualityTierRule("A20 Pro and newer", RuleField.GpuName, @"Apple A(\d+) Pro", RuleOutcome.High, minVersion: 20),
                    new QualityTierRule("A18 Pro and older", RuleField.GpuName, @"Apple A(\d+) Pro", RuleOutcome.Low, maxVersion: 18),
                    new QualityTierRule("A19 and older (non-Pro)", RuleField.GpuName, @"Apple A(\d+) GPU", RuleOutcome.Low, maxVersion: 19),
                    new QualityTierRule("M1 to M3 iPads", RuleField.GpuName, @"Apple M(\d+)", RuleOutcome.Low, maxVersion: 3),
                },
            };
            return config;
        }

        /// <summary>Windows and Linux: NVIDIA RTX, AMD Radeon RX, Intel Arc.</summary>
        private static PlatformTierConfig CreateDesktopDefaults(TierPlatform platform)
        {
            // Laptop rules come before the desktop ones because "RTX (\d{4})" also matches laptop
            // names. Example: a laptop capturing 4060 fails the 4070 to 4099 band and gets Low
            // from the laptop catch-all, never reaching the desktop 4060 High rule. The exact 3060
            // Ti rule sits above the numeric ones because 3060 is below the 3070 band and would
            // otherwise get Low. In each group, High bands precede the wider Low band, so a
            // captured 6600 gets Low.
            var config = new PlatformTierConfig
            {
                platform = platform,
                highQualityLevel = "Desktop_High",
                lowQualityLevel = "Desktop_Low",
                rules = new List<QualityTierRule>
                {
                    new QualityTierRule("RTX 3080 Laptop and up", RuleField.GpuName, @"RTX (\d{4}).*Laptop", RuleOutcome.High, minVersion: 3080, maxVersion: 3099),
                    new QualityTierRule("RTX 4070 Laptop and up", RuleField.GpuName, @"RTX (\d{4}).*Laptop", RuleOutcome.High, minVersion: 4070, maxVersion: 4099),
                    new QualityTierRule("RTX 5070 Laptop and up", RuleField.GpuName, @"RTX (\d{4}).*Laptop", RuleOutcome.High, minVersion: 5070, maxVersion: 5099),
                    new QualityTierRule("Other RTX 20 to 50 series Laptop", RuleField.GpuName, @"RTX (\d{4}).*Laptop", RuleOutcome.Low, minVersion: 2000, maxVersion: 5099),
                    new QualityTierRule("RTX 3060 Ti", RuleField.GpuName, @"RTX 3060 Ti", RuleOutcome.High),
                    new QualityTierRule("RTX 2080 / Super / Ti", RuleField.GpuName, @"RTX (\d{4})", RuleOutcome.High, minVersion: 2080, maxVersion: 2099),
                    new QualityTierRule("RTX 3070 and up", RuleField.GpuName, @"RTX (\d{4})", RuleOutcome.High, minVersion: 3070, maxVersion: 3099),
                    new QualityTierRule("RTX 4060 and up", RuleField.GpuName, @"RTX (\d{4})", RuleOutcome.High, minVersion: 4060, maxVersion: 4099),
                    new QualityTierRule("RTX 5060 and up", RuleField.GpuName, @"RTX (\d{4})", RuleOutcome.High, minVersion: 5060, maxVersion: 5099),
                    new QualityTierRule("RTX 20 to 50 series below the bar", RuleField.GpuName, @"RTX (\d{4})", RuleOutcome.Low, minVersion: 2000, maxVersion: 5099),
                    new QualityTierRule("GTX / GT / MX GeForce", RuleField.GpuName, @"GeForce (?:GTX|GT |MX)", RuleOutcome.Low),

                    new QualityTierRule("Radeon RX 6700 XT and up", RuleField.GpuName, @"Radeon RX (\d{4})", RuleOutcome.High, minVersion: 6700, maxVersion: 6999),
                    new QualityTierRule("Radeon RX 7700 XT and up", RuleField.GpuName, @"Radeon RX (\d{4})", RuleOutcome.High, minVersion: 7700, maxVersion: 7999),
                    new QualityTierRule("Radeon RX 9060 XT and up", RuleField.GpuName, @"Radeon RX (\d{4})", RuleOutcome.High, minVersion: 9060, maxVersion: 9099),
                    new QualityTierRule("Radeon RX 5000 to 9000 below the bar", RuleField.GpuName, @"Radeon RX (\d{4})", RuleOutcome.Low, minVersion: 5000, maxVersion: 9099),
                    new QualityTierRule("Radeon RX 400 / 500 / Vega", RuleField.GpuName, @"Radeon (?:RX [45]\d{2}\b|RX Vega|Vega)", RuleOutcome.Low),
                    new QualityTierRule("Radeon integrated graphics", RuleField.GpuName, @"Radeon(?:\(TM\))? (?:\d{3}M\b|Graphics)", RuleOutcome.Low),

                    new QualityTierRule("Intel Arc B580", RuleField.GpuName, "Arc.*B580", RuleOutcome.High),
                    new QualityTierRule("Intel Arc A-series / B570", RuleField.GpuName, @"Arc.*(?:A\d{3}|B570)", RuleOutcome.Low),
                    new QualityTierRule("Intel integrated graphics", RuleField.GpuName, @"Intel.*(?:UHD|Iris|HD Graphics|Arc\(TM\) Graphics|Arc Graphics)", RuleOutcome.Low),
                    new QualityTierRule("Software renderer", RuleField.GpuName, "Basic Render|llvmpipe|SwiftShader", RuleOutcome.Low),
                },
            };
            return config;
        }

        private static PlatformTierConfig CreateMacDefaults()
        {
            // Each chip variant reads its own generation number. The base rule's lookahead rejects
            // a following digit or " Pro", " Max" or " Ultra", so backtracking cannot shorten a
            // two-digit number and variant names only match their own rules. Example: generation 5
            // Pro fails the Pro rule capped at 4 and the base rule, and with no later match
            // reaches the Benchmark fallback.
            var config = new PlatformTierConfig
            {
                platform = TierPlatform.macOS,
                highQualityLevel = "Desktop_High",
                lowQualityLevel = "Desktop_Low",
                rules = new List<QualityTierRule>
                {
                    new QualityTierRule("M2 Ultra and newer", RuleField.GpuName, @"Apple M(\d+) Ultra", RuleOutcome.High, minVersion: 2),
                    new QualityTierRule("M1 Ultra", RuleField.GpuName, @"Apple M(\d+) Ultra", RuleOutcome.Low, maxVersion: 1),
                    new QualityTierRule("M3 Max and newer", RuleField.GpuName, @"Apple M(\d+) Max", RuleOutcome.High, minVersion: 3),
                    new QualityTierRule("M1 / M2 Max", RuleField.GpuName, @"Apple M(\d+) Max", RuleOutcome.Low, maxVersion: 2),
                    new QualityTierRule("M1 to M4 Pro", RuleField.GpuName, @"Apple M(\d+) Pro", RuleOutcome.Low, maxVersion: 4),

                    new QualityTierRule("M1 to M6 (base)", RuleField.GpuName, @"Apple M(\d+)(?!\d| Pro| Max| Ultra)", RuleOutcome.Low, maxVersion: 6),
                    new QualityTierRule("Intel Mac GPUs", RuleField.GpuName, "Radeon Pro|Intel", RuleOutcome.Low),
                },
            };
            return config;
        }
    }
}
