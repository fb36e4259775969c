using System;
using System.IO;
using System.Linq;
using BeggarAndBouncer;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// The engine stand-in is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeggarAndBouncer.Tests
{
    // Each test loads the plug-in as the example host does, from no config file, and reads the log it prints.
    public sealed class JobTests : IDisposable
    {
        const string ConfigPath = "BepInEx/config/com.welmetro.beggarandbouncer.cfg";

        readonly TextWriter console = Console.Out;
        readonly StringWriter log = new StringWriter();

        public JobTests()
        {
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            NetworkServer.active = true;
            Console.SetOut(log);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            Object.Destroy(Host.Loader);
            SceneManager.LoadScene("title");
        }

        static void WriteConfig(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, text);
        }

        static void EnterWithPlugin()
        {
            Host.LoadPlugin();
            Host.EnterBazaar();
            Host.Wait(3f);
        }

        static string[] PrefabNames() => Resources.FindObjectsOfTypeAll<GooberMarker>()
            .Where(m => !m.gameObject.scene.IsValid()).Select(m => m.name).ToArray();

        [Fact]
        public void LoadBindsNineSettingsRewritesEarlierDefaultsAndBuildsPrefabs()
        {
            WriteConfig("[Beggar]\nOrdinaryWinChance = 0.25\nCostMultiplier = 1.5\n");
            var before = PrefabNames();

            Host.LoadPlugin();

            var text = File.ReadAllText(ConfigPath);
            Assert.Equal(9, text.Split('\n').Count(line => line.Contains(" = ")));
            Assert.Contains("OrdinaryWinChance = 0.05\n", text);
            Assert.Contains("CostMultiplier = 2\n", text);
            Assert.Equal(new[] { "BB_Beggar_Interactable", "BB_Bouncer_Interactable" },
                PrefabNames().Skip(before.Length));
        }

        [Fact]
        public void LookHighlightsTheStatueBesideEachAndPlaysItsPickupAura()
        {
            EnterWithPlugin();
            Host.Wait(0.5f);

            foreach (var (beggar, statue, system) in new[] {
                (true, Host.BeggarStatue, "VoidSystem/Loops for Beggar"),
                (false, Host.BouncerStatue, "LunarSystem/Loops for Bouncer") })
            {
                var aura = Host.Find(beggar).transform.Find("GooberAura");
                Assert.Equal(statue, Host.Find(beggar).GetComponent<Highlight>().targetRenderer.transform.position);
                Assert.NotNull(aura.GetComponent<Light>());
                Assert.All(aura.Find("PickupStyleAura").gameObject.GetComponentsInChildren<ParticleSystem>(true),
                    particles => Assert.True(particles.isPlaying));
                Assert.Contains("Installed " + system + " (particle systems=1)", log.ToString());
            }
        }
    }
}
