// Job B10: the quality tier chosen at startup from the shipped settings asset, and the rules it rests on: the
// command-line override, the ordered device rules, the RAM floor and the cached GPU benchmark with its threshold.
using System;
using System.Diagnostics;
using System.IO;
using QualityTiers;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class QualityTierTests
    {
        static void ForgetBenchmark()
        {
            PlayerPrefs.SetString("QualityTiers.BenchmarkKey", "");
            PlayerPrefs.Save();
        }

        static HardwareInfo Device(string gpu, int memoryMB = 16384, string model = "PC") =>
            new HardwareInfo { gpuName = gpu, deviceModel = model, processorType = "CPU", memoryMB = memoryMB, cpuCores = 8 };

        static TierDecision Decide(QualityTierSettings settings, TierPlatform platform, HardwareInfo device) =>
            QualityTierSelector.Decide(settings, settings.GetPlatform(platform), in device);

        [Fact]
        public void B10_TheCourtyardStartsOnTheTierTheShippedSettingsChoose()
        {
            ForgetBenchmark();
            World.Scene("Courtyard");
            Assert.NotNull(QualityTierSelector.Settings);
            Assert.Equal(TierPlatform.Linux, QualityTierSelector.Config.platform);
            Assert.Equal("no rule matched, benchmark failed", QualityTierSelector.Recommendation.Value.reason);
            Assert.Equal("Desktop_Low", QualityTierSelector.CurrentLevelName);
        }

        [Fact]
        public void TheCommandLineOverrideDecidesBeforeAnyRule()
        {
            string player = Path.Combine(AppContext.BaseDirectory, "Player.dll");
            var start = new ProcessStartInfo("dotnet", "\"" + player + "\" Courtyard --frames 1 -- -quality-tier HIGH")
            {
                RedirectStandardOutput = true,
            };
            using Process run = Process.Start(start);
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            Assert.Contains("[QualityTiers] Linux: Desktop_High (-quality-tier on the command line).", output);
        }

        [Fact]
        public void RulesDecideInOrderAndTheRamFloorDemotesHigh()
        {
            var settings = ScriptableObject.CreateInstance<QualityTierSettings>();
            Assert.Equal(Tier.High, Decide(settings, TierPlatform.Linux, Device("NVIDIA GeForce RTX 4070 Laptop GPU")).tier);
            TierDecision laptop = Decide(settings, TierPlatform.Linux, Device("NVIDIA GeForce RTX 4060 Laptop GPU"));
            Assert.Equal(Tier.Low, laptop.tier);
            Assert.Equal("rule \"Other RTX 20 to 50 series Laptop\"", laptop.reason);
            Assert.Equal(Tier.High, Decide(settings, TierPlatform.Linux, Device("NVIDIA GeForce RTX 4060")).tier);
            Assert.Equal(Tier.High, Decide(settings, TierPlatform.Windows, Device("NVIDIA GeForce RTX 3060 Ti")).tier);
            Assert.Equal(Tier.Low, Decide(settings, TierPlatform.Linux, Device("AMD Radeon RX 6600 XT")).tier);
            Assert.Equal(Tier.Low, Decide(settings, TierPlatform.Linux, Device("llvmpipe (LLVM 15.0.7, 256 bits)")).tier);
            Assert.Equal(Tier.Low, Decide(settings, TierPlatform.Android, Device("Adreno (TM) 830", 16384)).tier);

            TierDecision galaxy = Decide(settings, TierPlatform.Android, Device("Adreno (TM) 840", 8192, "SM-S948B"));
            Assert.Equal(Tier.Low, galaxy.tier);
            Assert.Equal("rule \"Galaxy S26 series\", but 8192 MB RAM is below 10500 MB", galaxy.reason);
            Assert.Equal(Tier.High, Decide(settings, TierPlatform.Android, Device("Adreno (TM) 840", 12288, "SM-S948B")).tier);
        }

        [Fact]
        public void AnUnknownGpuIsBenchmarkedOnceAndTheThresholdDecides()
        {
            ForgetBenchmark();
            var settings = ScriptableObject.CreateInstance<QualityTierSettings>();
            HardwareInfo unknown = Device("Stand-in OpenGL Renderer");
            TierDecision failed = Decide(settings, TierPlatform.Linux, unknown);
            Assert.Equal(Tier.Low, failed.tier);
            Assert.Equal("no rule matched, benchmark failed", failed.reason);
            Assert.Equal("", PlayerPrefs.GetString("QualityTiers.BenchmarkKey"));

            settings.benchmarkShader = Shader.Find("Hidden/QualityTierBenchmark");
            TierDecision uncalibrated = Decide(settings, TierPlatform.Linux, unknown);
            float score = uncalibrated.benchmarkScore;
            Assert.True(score > 0f && !float.IsInfinity(score));
            Assert.Equal(Tier.Low, uncalibrated.tier);
            Assert.EndsWith("(no threshold set)", uncalibrated.reason);
            Assert.Equal(score, PlayerPrefs.GetFloat("QualityTiers.BenchmarkScore", 0f));

            settings.GetPlatform(TierPlatform.Linux).benchmarkHighThreshold = score;
            TierDecision fast = Decide(settings, TierPlatform.Linux, unknown);
            Assert.Equal(Tier.High, fast.tier);
            Assert.Equal(score, fast.benchmarkScore);
            settings.GetPlatform(TierPlatform.Linux).benchmarkHighThreshold = score * 2f;
            Assert.Equal(Tier.Low, Decide(settings, TierPlatform.Linux, unknown).tier);
            ForgetBenchmark();
        }
    }
}
