/*
 * The tests drive the plug-in through a scripted host. Each test builds a player holding 1000
 * lunar coins and a run, may write a config file, then loads the plug-in and enters the Bazaar. It
 * then checks spawned interactables, prices, coins, chat lines and the captured console output.
 * The constructor resets the config, server flag, chat log and console target. Dispose undoes
 * these and loads the title scene, so no scene or object state reaches the next test. The helpers
 * wrap repeated sequences: loading then entering, leaving then re-entering, and reading numbered
 * dialogue strings.
 */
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

        /// <summary>
        /// The field is read before the constructor redirects the console, so it still holds the
        /// real writer that Dispose puts back.
        /// </summary>
        readonly TextWriter console = Console.Out;
        readonly StringWriter log = new StringWriter();
        /// <summary>
        /// The 1000 coins are what the Bouncer test counts down from: paying its price of 10 leaves
        /// 990.
        /// </summary>
        readonly Interactor player = Host.NewPlayer(1000);
        /// <summary>
        /// Passing false gives a run whose ordinary tier lists hold Beggar rewards. The Beggar test
        /// later builds a run with true to check the void lists.
        /// </summary>
        readonly Run run = Host.NewRun(false);

        public JobTests()
        {
            // Deleting the file makes the plug-in bind its defaults unless the test has just
            // written its own settings.
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            // The client test sets this to false partway through to check the client path.
            NetworkServer.active = true;
            Chat.log.Clear();
            // Redirecting the console into the StringWriter lets tests search the plug-in's log
            // text with log.ToString().
            Console.SetOut(log);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            Object.Destroy(Host.Loader);
            Object.Destroy(player.gameObject);
            Object.Destroy(Run.instance.gameObject);
            SceneManager.LoadScene("title");
        }

        /// <summary>
        /// This reads and writes the lunar coin balance on the player's NetworkUser, so tests can
        /// set a balance and check what a use charged.
        /// </summary>
        ulong Coins
        {
            get => player.GetComponent<NetworkUser>().lunarCoins;
            set => player.GetComponent<NetworkUser>().lunarCoins = value;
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
            // The spawn test shows no pair at 2.4 s after entering, so three seconds is waited to
            // get past the spawn.
            Host.Wait(3f);
        }

        static void Revisit()
        {
            // Leaving for the moon scene ends the visit, so the next entry spawns a new pair and
            // per-visit limits start over.
            SceneManager.LoadScene("moon");
            Host.EnterBazaar();
            Host.Wait(3f);
        }

        static PickupDropletController[] Droplets() => Resources.FindObjectsOfTypeAll<PickupDropletController>();

        /// <summary>
        /// This turns a prefix and a count into the strings for prefix_0 through prefix_{count-1};
        /// for example, ("BB_GIFT", 5) reads BB_GIFT_0 to BB_GIFT_4.
        /// </summary>
        static string[] Lines(string prefix, int count) =>
            Enumerable.Range(0, count).Select(i => Language.GetString(prefix + "_" + i)).ToArray();

        /// <summary>
        /// A marker whose object lies in no valid scene is a prefab rather than a placed instance.
        /// </summary>
        static string[] PrefabNames() => Resources.FindObjectsOfTypeAll<GooberMarker>()
            .Where(m => !m.gameObject.scene.IsValid()).Select(m => m.name).ToArray();

        [Fact]
        public void LoadBindsNineSettingsRewritesEarlierDefaultsAndBuildsPrefabs()
        {
            // Both values differ from the defaults, and the load must overwrite them: 0.25 becomes
            // 0.05 and 1.5 becomes 2.
            WriteConfig("[Beggar]\nOrdinaryWinChance = 0.25\nCostMultiplier = 1.5\n");
            var before = PrefabNames();

            Host.LoadPlugin();

            var text = File.ReadAllText(ConfigPath);
            // Each line containing " = " counts as one bound setting, and there must be nine.
            Assert.Equal(9, text.Split('\n').Count(line => line.Contains(" = ")));
            Assert.Contains("OrdinaryWinChance = 0.05\n", text);
            Assert.Contains("CostMultiplier = 2\n", text);
            // Skipping the prefabs that existed before the load compares only the two this load
            // created.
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
                // The highlight's renderer stands at the statue itself, while the interactable
                // floats 1.25 units above it.
                Assert.Equal(statue, Host.Find(beggar).GetComponent<Highlight>().targetRenderer.transform.position);
                Assert.NotNull(aura.GetComponent<Light>());
                Assert.All(aura.Find("PickupStyleAura").gameObject.GetComponentsInChildren<ParticleSystem>(true),
                    particles => Assert.True(particles.isPlaying));
                Assert.Contains("Installed " + system + " (particle systems=1)", log.ToString());
            }
        }

        [Fact]
        public void BazaarVisitSpawnsThePairOnceAtItsStatuesAndAfreshAfterComingBack()
        {
            Host.LoadPlugin();
            Host.EnterBazaar();
            Host.Wait(2.4f);
            // At 2.4 s the pair has not spawned yet.
            Assert.Empty(Host.Interactables());
            // By 5 s the start-up check of the open scene has run too, and must not spawn a second pair.
            Host.Wait(2.6f);
            Assert.Equal(2, Host.Interactables().Length);
            var beggar = Host.Find(true);
            Assert.Equal(Host.BeggarStatue + Vector3.up * 1.25f, beggar.transform.position);
            Assert.Equal(Host.BouncerStatue + Vector3.up * 1.25f, Host.Find(false).transform.position);
            // A fresh visit prices the Beggar at 1 coin and the Bouncer at 10.
            Assert.Equal((1, 10), (beggar.cost, Host.Find(false).cost));
            // Using the Beggar raises its price, so the cost of 1 after coming back shows that the
            // new instance starts over.
            Host.Use(true, player);

            SceneManager.LoadScene("moon");
            Host.Wait(5f);
            Assert.Empty(Host.Interactables());

            Host.EnterBazaar();
            Host.Wait(3f);
            Assert.NotSame(beggar, Host.Find(true));
            Assert.Equal(1, Host.Find(true).cost);

            // The plug-in loaded inside an open Bazaar spawns the pair too.
            Object.Destroy(Host.Loader);
            // Here the Bazaar is entered before the plug-in loads, so the spawn must come from its
            // check of the scene already open.
            Host.EnterBazaar();
            Host.LoadPlugin();
            Host.Wait(5f);
            Assert.Equal(2, Host.Interactables().Length);
        }

        [Fact]
        public void LunarCoinGateRefusesAPlayerWhoCannotPayAndChargesOneWhoCan()
        {
            EnterWithPlugin();
            var beggar = Host.Find(true);
            // With no coins the Beggar reports ConditionsNotMet. Forcing the interaction anyway
            // leaves coins at 0 and cost at 1, and posts no chat line.
            Coins = 0;
            Assert.Equal(Interactability.ConditionsNotMet, beggar.GetInteractability(player));
            beggar.OnInteractionBegin(player);
            Assert.Equal((0ul, 1), (Coins, beggar.cost));
            Assert.Empty(Chat.log);

            Coins = 5;
            Assert.Equal(Interactability.Available, Host.Use(true, player));
            // One coin is paid and the price doubles from 1 to 2.
            Assert.Equal((4ul, 2), (Coins, beggar.cost));
        }

        [Fact]
        public void BeggarRaisesItsPriceThrowsOnTheGuaranteedGambleAndStopsAtTheLimit()
        {
            // A zero win chance makes attempt 1 lose, and the guarantee makes attempt 2 drop an
            // item. The limit of 3 disables the Beggar after the third use.
            WriteConfig("[Beggar]\nOrdinaryWinChance = 0\nGuaranteeEveryAttempts = 2\nMaxAttemptsPerVisit = 3\n"
                        + "[Debug]\nVerboseLogging = true\n");
            EnterWithPlugin();
            var beggar = Host.Find(true);
            var prices = Enumerable.Range(0, 3).Select(_ =>
            {
                int price = beggar.cost;
                Host.Use(true, player);
                return price;
            }).ToList();

            // The price doubles after each use: 1, 2, 4.
            Assert.Equal(new[] { 1, 2, 4 }, prices);
            Assert.Contains("Beggar attempt 1 lost.", log.ToString());
            var droplet = Assert.Single(Droplets());
            Assert.Contains(droplet.pickupIndex, run.availableTier1DropList
                .Concat(run.availableTier2DropList).Concat(run.availableTier3DropList));
            // The droplet is thrown upward and toward negative x.
            Assert.True(droplet.velocity.y > 0f && droplet.velocity.x < 0f);
            Assert.Equal(Interactability.Disabled, beggar.GetInteractability(player));

            // In this run the guaranteed reward must come from the void tier lists.
            var voidRun = Host.NewRun(true);
            Revisit();
            Host.Use(true, player);
            Host.Use(true, player);
            Assert.Contains(Assert.Single(Droplets()).pickupIndex, voidRun.availableVoidTier1DropList
                .Concat(voidRun.availableVoidTier2DropList).Concat(voidRun.availableVoidTier3DropList));

            // With these lists emptied, the guaranteed second use drops nothing and logs that the
            // pools were empty.
            voidRun.availableVoidTier1DropList.Clear();
            voidRun.availableVoidTier2DropList.Clear();
            voidRun.availableTier1DropList.Clear();
            voidRun.availableTier2DropList.Clear();
            voidRun.availableTier3DropList.Clear();
            Revisit();
            Host.Use(true, player);
            Host.Use(true, player);
            Assert.Empty(Droplets());
            Assert.Contains("all reward pools were empty", log.ToString());
        }

        [Fact]
        public void BouncerTakesTheBarrierDownOnceAVisitForARisingPriceThatANewRunResets()
        {
            EnterWithPlugin();
            var bouncer = Host.Find(false);
            // Paying 10 coins turns the barrier off and shows the display name as "The Bouncer
            // (Paid)".
            Assert.Equal(Interactability.Available, Host.Use(false, player));
            Assert.False(Host.Barrier.activeSelf);
            Assert.Equal("The Bouncer (Paid)", Language.GetString(bouncer.NetworkdisplayNameToken));
            Assert.Equal(990ul, Coins);
            // A second interaction in the same visit charges nothing.
            bouncer.OnInteractionBegin(player);
            Assert.Equal(990ul, Coins);

            Revisit();
            // On the next visit the price rises to 25, and a new run brings it back to 10.
            Assert.Equal(25, Host.Find(false).cost);
            Host.NewRun(false);
            Revisit();
            Assert.Equal(10, Host.Find(false).cost);

            SceneManager.LoadScene("moon");
            Host.EnterBazaar();
            // Destroying the barrier before the spawn makes the plug-in log the missing object and
            // leave the Bouncer disabled.
            Object.Destroy(Host.Barrier);
            Host.Wait(3f);
            Assert.Contains("SceneInfo/KickOutOfShop not found. Pardon will not be offered.", log.ToString());
            Assert.Equal(Interactability.Disabled, Host.Use(false, player));
        }

        [Fact]
        public void ClientTakesItsOwnBarrierDownWhenItSeesThePaidBouncer()
        {
            EnterWithPlugin();
            Host.Use(false, player);
            // In client mode, a reactivated barrier is taken down again within 0.1 s because the
            // Bouncer is already paid.
            NetworkServer.active = false;
            Host.Barrier.SetActive(true);
            Host.Wait(0.1f);
            Assert.False(Host.Barrier.activeSelf);
        }

        [Fact]
        public void DialogueBroadcastsALineForEachPaidUseUnlessFlavorTextIsOff()
        {
            WriteConfig("[Beggar]\nOrdinaryWinChance = 0\nGuaranteeEveryAttempts = 2\n");
            EnterWithPlugin();
            Host.Use(true, player);
            Host.Use(true, player);
            Host.Use(false, player);
            // Each of the three paid uses posts one line: thanks for the lost attempt, a gift line
            // for the guaranteed win, and a pardon line for the Bouncer.
            Assert.Equal(3, Chat.log.Count);
            Assert.Contains(Chat.log[0], Lines("BB_THANKS", 6));
            Assert.Contains(Chat.log[1], Lines("BB_GIFT", 5));
            Assert.Contains(Chat.log[2], Lines("BB_PARDON", 5));

            Object.Destroy(Host.Loader);
            // With flavor text off, a paid use posts nothing to chat.
            WriteConfig("[Dialogue]\nEnableFlavorText = false\n");
            Chat.log.Clear();
            EnterWithPlugin();
            Host.Use(true, player);
            Assert.Empty(Chat.log);
        }
    }
}
