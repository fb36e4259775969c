/*
 * Adds two Lunar Coin purchase interactables to the Bazaar scene: one sells gambles whose price
 * rises each attempt and that may drop an item, the other, once per visit, deactivates the scene's
 * KickOutOfShop object. Awake binds the config, registers language tokens, builds both prefabs and
 * hooks PurchaseInteraction so that marked interactables refuse players short of lunar coins. A
 * scene-load handler and a delayed startup coroutine spawn the pair on the server. Update resets
 * the per-run pardon count, drops the spawned references after leaving the Bazaar, and every 0.3
 * seconds sets availability. OnGooberPurchased routes purchases to the beggar or bouncer handler,
 * which reprice through CalculateCost.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace BeggarAndBouncer
{
    /// <summary>
    /// The R2API prefab and language modules must load first because Awake calls PrefabAPI and
    /// LanguageAPI directly.
    /// </summary>
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInPlugin(Guid, "The Beggar & The Bouncer", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.welmetro.beggarandbouncer";
        public const string Version = "0.2.9";

        /// <summary>
        /// Set in Awake; the static helpers log through it and check it before each use, since they
        /// can run when no instance has been assigned.
        /// </summary>
        internal static Plugin Instance;

        /// <summary>
        /// Doubles as state: the bouncer's display token is switched to this value on purchase, and
        /// Update compares against it on every peer to hide the barrier locally.
        /// </summary>
        internal const string PardonToken = "BB_BOUNCER_PARDONED";
        private const string BouncerTitle = "BB_BOUNCER_TITLE";
        private const string BeggarTitle = "BB_BEGGAR_TITLE";
        /// <summary>
        /// Spawn anchor for the beggar (raised 1.25 units at spawn); also the droplet origin and
        /// one end of the throw direction in ProcessBeggarPurchase.
        /// </summary>
        static readonly Vector3 BeggarPosition =
            new Vector3(-57.21f, -24.94f, -0.89f);
        static readonly Vector3 BouncerPosition =
            new Vector3(-73.66f, -24.94f, 8.61f);

        /// <summary>
        /// Entries are read at each use rather than cached, so a changed value applies from the
        /// next spawn or purchase.
        /// </summary>
        ConfigEntry<int> beggarBase;
        ConfigEntry<int> beggarLimit;
        ConfigEntry<int> guaranteedEvery;
        ConfigEntry<int> bouncerBase;
        ConfigEntry<float> beggarMultiplier;
        ConfigEntry<float> bouncerMultiplier;
        ConfigEntry<float> winChance;
        ConfigEntry<bool> detailedLogging;
        ConfigEntry<bool> enableFlavorText;

        /// <summary>
        /// Built once in Awake; they stay null if construction threw, and SpawnWhenReady then logs
        /// and gives up.
        /// </summary>
        GameObject beggarPrefab;
        GameObject bouncerPrefab;
        /// <summary>
        /// Live instances for the current Bazaar visit; while either is set, SpawnWhenReady will
        /// not spawn another pair, and Update clears both after the scene is left.
        /// </summary>
        PurchaseInteraction beggar;
        PurchaseInteraction bouncer;
        /// <summary>
        /// The SceneInfo/KickOutOfShop object; while it is active and no pardon was bought this
        /// visit, the bouncer is offered.
        /// </summary>
        GameObject kickOutShop;

        /// <summary>
        /// Reset at each spawn; it is the exponent of the beggar price, the counter for guaranteed
        /// wins and the value checked against the attempt limit.
        /// </summary>
        int gamblesThisVisit;
        /// <summary>
        /// Reset only when Run.instance changes, so bouncer prices keep climbing across Bazaar
        /// visits within one run.
        /// </summary>
        int pardonsThisRun;
        Run lastRun;
        bool pardonedThisVisit;
        /// <summary>
        /// Accumulates frame time so the availability checks in Update run about every 0.3 seconds
        /// instead of every frame.
        /// </summary>
        float updateClock;
        /// <summary>
        /// Remembers whether the previous Update was in the Bazaar, so references are cleared once
        /// on the transition out.
        /// </summary>
        bool seenBazaar;

        /// <summary>
        /// Filled by RegisterLines with generated token names that AnnounceRandomLine picks from.
        /// </summary>
        string[] beggarThanksTokens;
        string[] beggarGiftsTokens;
        string[] bouncerPardonTokens;

        void Awake()
        {
            Instance = this;

            beggarBase = Config.Bind("Beggar", "StartingCost", 1,
                "Lunar Coins for the first gamble.");
            beggarMultiplier = Config.Bind("Beggar", "CostMultiplier", 2f,
                "Each gamble costs ceil(start * multiplier^previousAttempts).");
            beggarLimit = Config.Bind("Beggar", "MaxAttemptsPerVisit", 15,
                "Shared maximum gambles each visit to the Bazaar.");
            guaranteedEvery = Config.Bind("Beggar", "GuaranteeEveryAttempts", 5,
                "Guarantee a reward on every Nth attempt. 0 disables guarantees.");
            winChance = Config.Bind("Beggar", "OrdinaryWinChance", 0.05f,
                "Chance of receiving a reward on non-guaranteed gambles, 0 to 1.");

            bouncerBase = Config.Bind("Bouncer", "StartingPardonCost", 10,
                "Lunar Coins required for the first pardon.");
            bouncerMultiplier = Config.Bind("Bouncer", "PardonCostMultiplier", 2.5f,
                "Each successive pardon costs ceil(start * multiplier^previousPardons).");

            detailedLogging = Config.Bind("Debug", "VerboseLogging", false,
                "Extra interaction and prize logging.");
            enableFlavorText = Config.Bind("Dialogue", "EnableFlavorText", true,
                "Broadcast character dialogue after successful Lunar Coin purchases.");

            // Any stored odds approximately equal to 0.25, 0.15 or 0.10 are rewritten to 0.05;
            // Mathf.Approximately avoids exact float comparison against values read back from the
            // config file.
            if (Mathf.Approximately(winChance.Value, 0.25f)
                || Mathf.Approximately(winChance.Value, 0.15f)
                || Mathf.Approximately(winChance.Value, 0.10f))
            {
                winChance.Value = 0.05f;
                Logger.LogInfo("[BeggarBouncer] Migrated prior default gamble odds to 5%.");
            }

            // A stored multiplier of 1.5 is likewise rewritten to 2.
            if (Mathf.Approximately(beggarMultiplier.Value, 1.5f))
            {
                beggarMultiplier.Value = 2f;
                Logger.LogInfo("[BeggarBouncer] Migrated prior default Beggar cost multiplier to 2x.");
            }

            // Title and context tokens are referenced by MakePrefab; the pardon token replaces the
            // bouncer's title after purchase.
            LanguageAPI.Add(BeggarTitle, "The Beggar");
            LanguageAPI.Add("BB_BEGGAR_CONTEXT", "Gamble with the Beggar");
            LanguageAPI.Add(BouncerTitle, "The Bouncer");
            LanguageAPI.Add("BB_BOUNCER_CONTEXT", "Bribe the Bouncer");
            LanguageAPI.Add(PardonToken, "The Bouncer (Paid)");
            LanguageAPI.Add("BB_BEGGAR_EMPTY", "The Beggar has nothing left to offer");

            // With six lines this yields tokens BB_THANKS_0 through BB_THANKS_5.
            beggarThanksTokens = RegisterLines("BB_THANKS", new[] {
                "The Beggar: Oh, how kind! Thank you!",
                "The Beggar: Thank you, stranger! Maybe one day I'll have enough to get past that fellow over there.",
                "The Beggar: The big one won't let me inside. Says I don't have enough coins. Can you imagine?",
                "The Beggar: Oh, another coin! Don't tell the Bouncer. He'll probably want it.",
                "The Beggar: The blue fellow says I'm not welcome. I don't think I've done anything wrong...",
                "The Beggar: Another coin? You're too generous!"
            });

            beggarGiftsTokens = RegisterLines("BB_GIFT", new[] {
                "The Beggar: Found this near that purple portal down below. Don't know what it does, but it's yours!",
                "The Beggar: The Bouncer wouldn't take this as payment. Maybe you'll find a use for it.",
                "The Beggar: I went exploring down below. Found something strange. Here, take it!",
                "The Beggar: Those purple things give me the creeps. This one followed me home!",
                "The Beggar: They won't let me sell these inside, so I suppose you can have one."
            });

            bouncerPardonTokens = RegisterLines("BB_PARDON", new[] {
                "The Bouncer: The boss says you're allowed back in. Behave yourself this time.",
                "The Bouncer: You're lucky the boss is feeling generous. Don't push it.",
                "The Bouncer: You're back in. Keep your weapons to yourself this time.",
                "The Bouncer: You're back in. And no, your little friend over there still isn't welcome.",
                "The Bouncer: Consider this your final warning. Again."
            });

            // Prefabs are built before the hooks are installed; if building fails the hooks are
            // still added but nothing carries the marker for them to act on.
            TryBuildPrefabs();

            // These hooks see every PurchaseInteraction in the game; both handlers defer to the
            // original unless the object carries a GooberMarker.
            On.RoR2.PurchaseInteraction.GetInteractability +=
                GooberGetInteractability;
            On.RoR2.PurchaseInteraction.OnInteractionBegin +=
                GooberOnInteractionBegin;
            // sceneLoaded fires only for later loads, so the coroutine covers a Bazaar that is
            // already active when the plugin wakes.
            SceneManager.sceneLoaded += OnSceneLoaded;
            StartCoroutine(InitializeExistingScene());

            Logger.LogInfo("[BeggarBouncer] v" + Version + " loaded. Registered entrance interaction prefabs.");
        }

        /// <summary>
        /// Removes exactly the delegates added in Awake so no hook outlives the plugin.
        /// </summary>
        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            On.RoR2.PurchaseInteraction.GetInteractability -=
                GooberGetInteractability;
            On.RoR2.PurchaseInteraction.OnInteractionBegin -=
                GooberOnInteractionBegin;
        }

        /// <summary>
        /// Starts from the game's own verdict and only ever narrows it: a marked, available
        /// interactable whose cost exceeds the activator's lunar coins becomes ConditionsNotMet.
        /// For example, cost 4 with 3 coins yields ConditionsNotMet, while 4 coins leaves the
        /// original result.
        /// </summary>
        static Interactability GooberGetInteractability(
            On.RoR2.PurchaseInteraction.orig_GetInteractability orig,
            PurchaseInteraction self,
            Interactor activator)
        {
            var result = orig(self, activator);
            // Results already refused, destroyed or unavailable interactables, and missing
            // activators pass through unchanged.
            if (result == Interactability.ConditionsNotMet || !self || !self.Networkavailable
                || !activator)
            {
                return result;
            }

            if (!self.GetComponent<GooberMarker>()) return result;
            var user = Util.LookUpBodyNetworkUser(activator.gameObject);
            if (!user) return result;
            // Clamping to zero before the cast keeps a negative cost from wrapping to a huge
            // ulong.
            if (user.lunarCoins < (ulong)Math.Max(0, self.cost))
            {
                return Interactability.ConditionsNotMet;
            }

            return result;
        }

        /// <summary>
        /// Server-side repeat of the coin check: for a marked interactable that is unavailable, has
        /// no activator, or costs more than the buyer holds, the original is never called, so the
        /// purchase does not proceed. Clients and unmarked interactables always reach the original.
        /// </summary>
        static void GooberOnInteractionBegin(
            On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig,
            PurchaseInteraction self,
            Interactor activator)
        {
            if (NetworkServer.active && self && self.GetComponent<GooberMarker>())
            {
                if (!self.Networkavailable || !activator) return;
                var user = Util.LookUpBodyNetworkUser(activator.gameObject);
                if (!user || user.lunarCoins < (ulong)Math.Max(0, self.cost))
                {
                    return;
                }
            }

            orig(self, activator);
        }

        /// <summary>
        /// Produces one token per line as prefix_index and registers its text; for example, BB_GIFT
        /// with five lines gives BB_GIFT_0 through BB_GIFT_4, in the same order as the lines.
        /// </summary>
        static string[] RegisterLines(string prefix, string[] lines)
        {
            var tokens = new string[lines.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                tokens[i] = prefix + "_" + i;
                LanguageAPI.Add(tokens[i], lines[i]);
            }

            return tokens;
        }

        /// <summary>
        /// Only the server sends, and the broadcast carries a token rather than text, so each
        /// client shows the line in its registered language. The integer Random.Range excludes its
        /// upper bound, giving indices 0 to Length-1.
        /// </summary>
        void AnnounceRandomLine(string[] tokens)
        {
            if (!NetworkServer.active || !enableFlavorText.Value
                || tokens == null || tokens.Length == 0)
            {
                return;
            }

            Chat.SendBroadcastChat(new Chat.SimpleChatMessage {
                baseToken = tokens[UnityEngine.Random.Range(0, tokens.Length)]
            });
        }

        /// <summary>
        /// Both prefabs share one try block; if the beggar prefab throws, the bouncer prefab is
        /// never attempted and both stay null.
        /// </summary>
        void TryBuildPrefabs()
        {
            try
            {
                beggarPrefab = MakePrefab("BB_Beggar_Interactable", true,
                    new Color(0.63f, 0.23f, 0.96f));
                bouncerPrefab = MakePrefab("BB_Bouncer_Interactable", false,
                    new Color(0.22f, 0.58f, 1f));
            }
            catch (Exception e)
            {
                Logger.LogError("[BeggarBouncer] Prefab construction failed: " + e);
            }
        }

        /// <summary>
        /// Assembles an empty networked prefab with a Lunar Coin PurchaseInteraction, a trigger
        /// sphere child, a point-light child, a Highlight and a GooberMarker carrying the role and
        /// statue position. The cost of 1 is a placeholder overwritten with the computed price in
        /// SpawnGoober.
        /// </summary>
        GameObject MakePrefab(string name, bool isBeggar, Color color)
        {
            var prefab = PrefabAPI.CreateEmptyPrefab(name);

            var pi = prefab.AddComponent<PurchaseInteraction>();
            pi.costType = GetLunarCoinCostType();
            pi.cost = 1;
            pi.contextToken = isBeggar
                ? "BB_BEGGAR_CONTEXT"
                : "BB_BOUNCER_CONTEXT";
            pi.NetworkdisplayNameToken = isBeggar
                ? BeggarTitle
                : BouncerTitle;

            // The root has no collider, so this trigger is what interaction detection hits; the
            // EntityLocator points the hit back at the root so the PurchaseInteraction is found.
            var triggerObj = new GameObject("GooberInteractionTrigger");
            triggerObj.transform.SetParent(prefab.transform, false);
            var trigger = triggerObj.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 1.8f;
            triggerObj.AddComponent<EntityLocator>().entity = prefab;

            // TryInstallPickupAura finds this child by the exact name GooberAura, so renaming it
            // disables the particle aura.
            var auraObj = new GameObject("GooberAura");
            auraObj.transform.SetParent(prefab.transform, false);
            auraObj.transform.localPosition = Vector3.down * 2.3f;
            var light = auraObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 6.5f;
            light.intensity = 4f;
            light.color = color;

            prefab.AddComponent<Highlight>();
            var marker = prefab.AddComponent<GooberMarker>();
            marker.isBeggar = isBeggar;
            marker.statuePosition = isBeggar
                ? BeggarPosition
                : BouncerPosition;

            return prefab;
        }

        /// <summary>
        /// Looks the enum value up by name; the exception lands in TryBuildPrefabs' catch and
        /// leaves the prefabs null.
        /// </summary>
        CostTypeIndex GetLunarCoinCostType()
        {
            if (Enum.TryParse("LunarCoin", out CostTypeIndex value)) return value;
            throw new InvalidOperationException(
                "CostTypeIndex.LunarCoin is missing in this game version.");
        }

        /// <summary>
        /// The 2 second wait lets the already loaded scene settle before the Bazaar check and spawn
        /// attempt.
        /// </summary>
        IEnumerator InitializeExistingScene()
        {
            yield return new WaitForSeconds(2f);
            if (IsBazaar()) yield return SpawnWhenReady();
        }

        /// <summary>
        /// Matches any scene whose name contains bazaar, ignoring case.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name.IndexOf("bazaar",
                    StringComparison.OrdinalIgnoreCase) < 0) return;
            StartCoroutine(SpawnWhenReady());
        }

        /// <summary>
        /// Waits 2.5 seconds, then spawns only on the server and only while still in the Bazaar.
        /// The beggar starts at the base price (zero previous uses); the bouncer is priced by
        /// pardons already bought this run, e.g. base 10, multiplier 2.5 and one earlier pardon
        /// gives ceil(25) = 25.
        /// </summary>
        IEnumerator SpawnWhenReady()
        {
            yield return new WaitForSeconds(2.5f);
            if (!IsBazaar() || !NetworkServer.active) yield break;

            // When both the startup coroutine and the scene-load handler reach this point,
            // whichever runs second sees the first pair and stops.
            if (beggar || bouncer) yield break;

            if (!beggarPrefab || !bouncerPrefab)
            {
                Logger.LogError("[BeggarBouncer] Interactable prefabs weren't initialized.");
                yield break;
            }

            // Visit state is reset here, at spawn, rather than when the Bazaar is left.
            gamblesThisVisit = 0;
            pardonedThisVisit = false;
            kickOutShop = FindKickOutObject();
            if (!kickOutShop)
                Logger.LogWarning(
                    "[BeggarBouncer] SceneInfo/KickOutOfShop not found. Pardon will not be offered.");

            beggar = SpawnGoober(
                beggarPrefab,
                BeggarPosition,
                CalculateCost(beggarBase.Value, beggarMultiplier.Value, 0));

            bouncer = SpawnGoober(
                bouncerPrefab,
                BouncerPosition,
                CalculateCost(bouncerBase.Value, bouncerMultiplier.Value, pardonsThisRun));

            Logger.LogInfo("[BeggarBouncer] Spawned Beggar=" + (beggar != null)
                           + " Bouncer=" + (bouncer != null)
                           + " sealed=" + (kickOutShop && kickOutShop.activeSelf)
                           + ". Visit gambling counter reset.");
        }

        /// <summary>
        /// Places the instance 1.25 units above the anchor and sets the networked cost and
        /// availability before NetworkServer.Spawn, so clients receive the initial state with the
        /// spawn. On any exception it logs and returns null, which the caller reports as false.
        /// </summary>
        PurchaseInteraction SpawnGoober(
            GameObject prefab,
            Vector3 statuePos,
            int price)
        {
            try
            {
                var go = Instantiate(
                    prefab,
                    statuePos + Vector3.up * 1.25f,
                    Quaternion.identity);

                var pi = go.GetComponent<PurchaseInteraction>();
                pi.Networkcost = price;
                pi.SetAvailable(true);

                NetworkServer.Spawn(go);
                return pi;
            }
            catch (Exception e)
            {
                Logger.LogError("[BeggarBouncer] Spawn failed: " + e);
                return null;
            }
        }

        static bool IsBazaar()
        {
            var scene = SceneManager.GetActiveScene();
            return scene.IsValid() && scene.name.IndexOf(
                "bazaar", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets, so
        /// inactive barriers are found and the scene check filters out assets. The first matching
        /// transform wins.
        /// </summary>
        static GameObject FindKickOutObject()
        {
            var active = SceneManager.GetActiveScene();
            foreach (var transform in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (transform
                    && transform.gameObject.scene == active
                    && transform.name == "KickOutOfShop"
                    && transform.parent
                    && transform.parent.name == "SceneInfo")
                {
                    return transform.gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Run.instance is compared every frame, so entering a new run or leaving a run (null)
        /// resets the pardon count to zero.
        /// </summary>
        void Update()
        {
            if (Run.instance != lastRun)
            {
                lastRun = Run.instance;
                pardonsThisRun = 0;

                if (Run.instance)
                {
                    Logger.LogInfo("[BeggarBouncer] New run; pardon escalation reset.");
                }
            }

            // Outside the Bazaar only the references are dropped; counters are reset on the next
            // spawn.
            if (!IsBazaar())
            {
                if (seenBazaar)
                {
                    beggar = null;
                    bouncer = null;
                    kickOutShop = null;
                }
                seenBazaar = false;
                return;
            }
            seenBazaar = true;

            updateClock += Time.deltaTime;
            if (updateClock < 0.3f) return;
            updateClock = 0f;

            // Reacquired here because the lookup can miss at spawn time, and clients never run
            // SpawnWhenReady.
            if (!kickOutShop) kickOutShop = FindKickOutObject();

            // Clients enforce the purchased state.
            if (bouncer
                && bouncer.NetworkdisplayNameToken == PardonToken
                && kickOutShop
                && kickOutShop.activeSelf)
            {
                // Runs on every peer, not just the server, so a client that receives the bouncer's
                // changed display token hides its own copy of the barrier.
                kickOutShop.SetActive(false);
            }

            if (!NetworkServer.active) return;

            if (bouncer)
            {
                // Bouncer is offered only while the barrier is up and no pardon was bought this
                // visit; once the barrier is off, it stays unavailable.
                bool canPay = kickOutShop && kickOutShop.activeSelf
                              && !pardonedThisVisit;
                bouncer.SetAvailable(canPay);
            }

            if (beggar)
            {
                // A limit of zero or below is treated as 1, so at least one gamble is always
                // offered per visit.
                beggar.SetAvailable(gamblesThisVisit
                                    < Math.Max(1, beggarLimit.Value));
            }
        }

        /// <summary>
        /// Local counterpart to the Update check: hides the barrier on whichever peer calls it,
        /// with no server check and no counters changed.
        /// </summary>
        internal void ApplyClientPardon()
        {
            if (!IsBazaar()) return;
            if (!kickOutShop) kickOutShop = FindKickOutObject();
            if (kickOutShop && kickOutShop.activeSelf)
                kickOutShop.SetActive(false);
        }

        /// <summary>
        /// Server-only entry point for completed purchases; handler exceptions are logged here so
        /// they do not propagate to the caller.
        /// </summary>
        internal void OnGooberPurchased(
            bool isBeggar,
            PurchaseInteraction interaction,
            Interactor buyer)
        {
            if (!NetworkServer.active) return;
            try
            {
                if (isBeggar) ProcessBeggarPurchase(interaction);
                else ProcessBouncerPurchase(interaction);
            }
            catch (Exception e)
            {
                Logger.LogError("[BeggarBouncer] Purchase handler failed: " + e);
            }
        }

        /// <summary>
        /// Refuses a second pardon in the same visit or a purchase with no active barrier.
        /// Otherwise it records the pardon, raises the run count that prices the next bouncer,
        /// switches the display token clients watch, withdraws the bouncer and deactivates the
        /// barrier on the server before the effect and chat line.
        /// </summary>
        void ProcessBouncerPurchase(PurchaseInteraction pi)
        {
            if (pardonedThisVisit) return;

            if (!kickOutShop || !kickOutShop.activeSelf)
            {
                Logger.LogWarning("[BeggarBouncer] Bouncer purchase occurred without an active kickout barrier.");
                return;
            }

            pardonedThisVisit = true;
            pardonsThisRun++;

            // Disable local controls and interaction. Do not reset Newt's
            // network hostility and do not touch hurtboxes.
            pi.NetworkdisplayNameToken = PardonToken;
            pi.SetAvailable(false);
            kickOutShop.SetActive(false);

            Logger.LogInfo("[BeggarBouncer] Bouncer PAID. Barrier deactivated, Newt's hurtbox and hostility left untouched. Pardons this run="
                           + pardonsThisRun);

            PlayUseEffect(pi.transform.position,
                          new Color(0.22f, 0.58f, 1f));

            AnnounceRandomLine(bouncerPardonTokens);
        }


        /// <summary>
        /// Counts the attempt, decides a win, drops an item toward the bouncer if one can be
        /// rolled, then reprices or withdraws the beggar. With defaults (base 1, multiplier 2,
        /// limit 15, guarantee every 5) prices run 1, 2, 4, 8 up to 16384 for attempt 15, and
        /// attempts 5, 10 and 15 always win.
        /// </summary>
        void ProcessBeggarPurchase(PurchaseInteraction pi)
        {
            int max = Math.Max(1, beggarLimit.Value);
            // Caps attempts even when the availability check in Update has not yet caught up.
            if (gamblesThisVisit >= max) return;

            gamblesThisVisit++;

            // Any value of zero or below disables guarantees; otherwise attempt n is guaranteed
            // when n is a multiple of the setting.
            bool guaranteed = guaranteedEvery.Value > 0
                              && gamblesThisVisit % guaranteedEvery.Value == 0;

            // Odds are clamped to 0..1, so at 0 only guaranteed attempts win.
            bool won = guaranteed
                       || UnityEngine.Random.value
                       < Mathf.Clamp01(winChance.Value);
            bool gaveItem = false;

            if (won)
            {
                var item = RollItem();
                if (item != PickupIndex.none)
                {
                    // The droplet starts 2 units above the beggar, nudged 0.4 toward the bouncer,
                    // and is thrown along that direction with an upward push of 10.
                    var towardBouncer = (BouncerPosition
                                         - BeggarPosition).normalized;
                    var origin = BeggarPosition
                                 + Vector3.up * 2f
                                 + towardBouncer * 0.4f;

                    // Eject toward the other statue and upward.
                    PickupDropletController.CreatePickupDroplet(
                        item,
                        origin,
                        towardBouncer * 9f + Vector3.up * 10f);

                    gaveItem = true;
                    Logger.LogInfo("[BeggarBouncer] Beggar attempt "
                                   + gamblesThisVisit
                                   + " WIN (guaranteed=" + guaranteed
                                   + ") pickup=" + item);
                }
                else
                {
                    Logger.LogWarning(
                        "[BeggarBouncer] Beggar succeeded but all reward pools were empty.");
                }
            }
            else if (detailedLogging.Value)
            {
                Logger.LogInfo("[BeggarBouncer] Beggar attempt "
                               + gamblesThisVisit + " lost.");
            }

            PlayUseEffect(pi.transform.position,
                          new Color(0.63f, 0.23f, 0.96f));

            // A gift line needs an actual drop; a win with empty pools still gets a thanks line.
            AnnounceRandomLine(gaveItem ? beggarGiftsTokens : beggarThanksTokens);

            // Checked after the increment, so the attempt that reaches the limit withdraws the
            // beggar and skips repricing.
            if (gamblesThisVisit >= max)
            {
                pi.SetAvailable(false);
                return;
            }

            // The count of attempts made so far becomes the exponent for the next price.
            pi.Networkcost = CalculateCost(
                beggarBase.Value,
                beggarMultiplier.Value,
                gamblesThisVisit);
        }

        /// <summary>
        /// If any void drop list has entries, all three tiers come from the void lists; otherwise
        /// the normal tier lists are used. A 60/30/10 roll picks a tier, and an empty tier falls
        /// back to the first non-empty one in tier order, returning PickupIndex.none only when all
        /// three are empty or there is no run.
        /// </summary>
        static PickupIndex RollItem()
        {
            var run = Run.instance;
            if (!run) return PickupIndex.none;

            var void1 = run.availableVoidTier1DropList;
            var void2 = run.availableVoidTier2DropList;
            var void3 = run.availableVoidTier3DropList;

            bool useVoid = (void1 != null && void1.Count > 0)
                           || (void2 != null && void2.Count > 0)
                           || (void3 != null && void3.Count > 0);

            var tier1 = useVoid ? void1 : run.availableTier1DropList;
            var tier2 = useVoid ? void2 : run.availableTier2DropList;
            var tier3 = useVoid ? void3 : run.availableTier3DropList;

            // 60 / 30 / 10 rarity distribution with automatic pool fallback.
            int roll = UnityEngine.Random.Range(0, 100);
            // Rolls 0-59 pick tier 1, 60-89 tier 2, 90-99 tier 3; e.g. a roll of 75 selects tier
            // 2, and if that list is empty, tier 1 is tried first.
            var selected = roll < 60 ? tier1 : roll < 90 ? tier2 : tier3;
            if (selected == null || selected.Count == 0)
                selected = new[] { tier1, tier2, tier3 }
                    .FirstOrDefault(x => x != null && x.Count > 0);

            return selected != null && selected.Count > 0
                ? selected[UnityEngine.Random.Range(0, selected.Count)]
                : PickupIndex.none;
        }

        /// <summary>
        /// Computes ceil(start * multiplier^uses) with start raised to at least 1, multiplier to at
        /// least 1 and uses to at least 0, so prices never fall. Example: base 10, multiplier 2.5,
        /// two uses gives 62.5, rounded up to 63. Results that overflow int, such as 2^40, return
        /// int.MaxValue.
        /// </summary>
        static int CalculateCost(
            int startingCost,
            float multiplier,
            int previousUses)
        {
            double raw = Math.Max(1, startingCost)
                         * Math.Pow(Math.Max(1f, multiplier),
                                    Math.Max(0, previousUses));
            if (double.IsInfinity(raw) || double.IsNaN(raw) || raw > int.MaxValue)
                return int.MaxValue;
            return Math.Max(1, (int)Math.Ceiling(raw));
        }

        /// <summary>
        /// Loads the shrine effect on each call and spawns it with network transmission; any
        /// failure is swallowed so a cosmetic problem cannot interrupt purchase handling.
        /// </summary>
        static void PlayUseEffect(Vector3 pos, Color color)
        {
            try
            {
                var prefab = LegacyResourcesAPI.Load<GameObject>(
                    "Prefabs/Effects/ShrineUseEffect");
                if (prefab)
                {
                    EffectManager.SpawnEffect(prefab, new EffectData {
                        origin = pos,
                        rotation = Quaternion.identity,
                        scale = 1.6f,
                        color = color
                    }, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Cache for the pickup prefab; the checked flag is set on the first lookup, so a failed
        /// search is not retried and later calls return null.
        /// </summary>
        static GameObject pickupVisualSource;
        static bool pickupSourceChecked;

        /// <summary>
        /// Tries the legacy resource paths in order, then reaches the Addressables API through
        /// reflection and blocks on WaitForCompletion, so the result is available synchronously.
        /// </summary>
        static GameObject GetPickupVisualSource()
        {
            if (pickupVisualSource) return pickupVisualSource;
            if (pickupSourceChecked) return null;
            pickupSourceChecked = true;

            // Synchronous Legacy API first.
            string[] names = {
                "Prefabs/NetworkedObjects/GenericPickup",
                "Prefabs/GenericPickup"
            };

            foreach (var name in names)
            {
                try
                {
                    pickupVisualSource = LegacyResourcesAPI
                        .Load<GameObject>(name);
                    if (pickupVisualSource)
                    {
                        if (Instance)
                            Instance.Logger.LogInfo(
                                "[BeggarBouncer] Visual prefab: " + name);
                        return pickupVisualSource;
                    }
                }
                catch (Exception e)
                {
                    if (Instance)
                        Instance.Logger.LogWarning(
                            "[BeggarBouncer] Pickup prefab load: "
                            + e.Message);
                }
            }

            // Fall back to the Addressables runtime loaded by the game.
            try
            {
                // The assembly-qualified lookup is tried first; if it fails, every loaded assembly
                // is scanned for the type by its full name.
                var addressablesType = Type.GetType(
                    "UnityEngine.AddressableAssets.Addressables, Unity.Addressables",
                    false)
                    ?? AppDomain.CurrentDomain.GetAssemblies()
                        .Select(a => a.GetType(
                            "UnityEngine.AddressableAssets.Addressables",
                            false))
                        .FirstOrDefault(t => t != null);

                if (addressablesType != null)
                {
                    // Picks the generic overload taking a single object key, the one that accepts
                    // the string address below.
                    var loadAsync = addressablesType.GetMethods(
                            BindingFlags.Public | BindingFlags.Static)
                        .FirstOrDefault(m =>
                            m.Name == "LoadAssetAsync"
                            && m.IsGenericMethodDefinition
                            && m.GetParameters().Length == 1
                            && m.GetParameters()[0].ParameterType == typeof(object));

                    if (loadAsync != null)
                    {
                        var generic = loadAsync.MakeGenericMethod(
                            typeof(GameObject));
                        object handle = generic.Invoke(
                            null,
                            new object[] {
                                "RoR2/Base/Common/GenericPickup.prefab"
                            });

                        // WaitForCompletion blocks until the asset is loaded; the as-cast yields
                        // null for a non-GameObject result.
                        pickupVisualSource = handle.GetType()
                            .GetMethod("WaitForCompletion",
                                       Type.EmptyTypes)
                            .Invoke(handle, null) as GameObject;

                        if (pickupVisualSource)
                        {
                            if (Instance)
                                Instance.Logger.LogInfo(
                                    "[BeggarBouncer] Visual prefab: "
                                    + "RoR2/Base/Common/GenericPickup.prefab");
                            return pickupVisualSource;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Instance)
                    Instance.Logger.LogWarning(
                        "[BeggarBouncer] Addressables pickup lookup failed: "
                        + e.Message);
            }

            if (Instance)
                Instance.Logger.LogWarning(
                    "[BeggarBouncer] Cannot find GenericPickup visual prefab. Retaining colored lights only.");
            return null;
        }

        /// <summary>
        /// Searches all descendants, inactive ones included, for the first transform with the given
        /// name that has a direct child named Loops.
        /// </summary>
        static Transform FindPickupLoops(
            GameObject source,
            string systemName)
        {
            foreach (var transform in source.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name != systemName) continue;
                var loops = transform.Find("Loops");
                if (loops) return loops;
            }
            return null;
        }

        /// <summary>
        /// Clones the pickup's VoidSystem loops for the beggar or LunarSystem loops for the bouncer
        /// under the GooberAura child as PickupStyleAura. Returns true when installed or already
        /// present, so repeated calls add nothing; returns false when the root, aura child, source
        /// prefab or loops are missing, or on any exception.
        /// </summary>
        internal static bool TryInstallPickupAura(
            GameObject root,
            bool isBeggar)
        {
            if (!root) return false;
            var auraRoot = root.transform.Find("GooberAura");
            if (!auraRoot) return false;
            if (auraRoot.Find("PickupStyleAura")) return true;

            try
            {
                var source = GetPickupVisualSource();
                if (!source) return false;

                string systemName = isBeggar ? "VoidSystem" : "LunarSystem";
                var loops = FindPickupLoops(source, systemName);
                if (!loops)
                {
                    if (Instance)
                        Instance.Logger.LogWarning(
                            "[BeggarBouncer] " + systemName
                            + "/Loops not found in GenericPickup. Colored light retained.");
                    return false;
                }

                var aura = UnityEngine.Object.Instantiate(
                    loops.gameObject, auraRoot, false);
                aura.name = "PickupStyleAura";
                aura.transform.localPosition = Vector3.zero;
                aura.transform.localRotation = Quaternion.identity;
                // Increase root scale instead of editing the particle settings.
                aura.transform.localScale = new Vector3(4.25f, 4.75f, 4.25f);

                // Use only the particle systems, not a live pickup.
                foreach (var mb in aura.GetComponentsInChildren<MonoBehaviour>(true))
                    mb.enabled = false;
                // Colliders are turned off as well so the clone only renders.
                foreach (var collider in aura.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;
                // Ensure every cloned child is visible.
                foreach (var transform in aura.GetComponentsInChildren<Transform>(true))
                    transform.gameObject.SetActive(true);

                // Counts only systems actually started; skipped unsupported-shader systems are
                // left out of the logged total.
                int started = 0;
                foreach (var system in aura.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Skip systems whose shader is unsupported on this client.
                    var renderer = system.GetComponent<ParticleSystemRenderer>();
                    if (renderer && renderer.sharedMaterial
                        && renderer.sharedMaterial.shader
                        && !renderer.sharedMaterial.shader.isSupported)
                    {
                        renderer.enabled = false;
                        continue;
                    }

                    // Looping keeps the aura alive, and Hierarchy scaling lets the enlarged root
                    // scale set above act on the particles; Clear then Play restarts each system
                    // from empty.
                    var main = system.main;
                    main.loop = true;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    system.Clear(true);
                    system.Play(true);
                    started++;
                }

                if (Instance)
                    Instance.Logger.LogInfo("[BeggarBouncer] Installed " + systemName
                        + "/Loops for " + (isBeggar ? "Beggar" : "Bouncer")
                        + " (particle systems=" + started + ").");
                return true;
            }
            catch (Exception e)
            {
                if (Instance)
                    Instance.Logger.LogWarning(
                        "[BeggarBouncer] Exact pickup aura failed; colored light retained: "
                        + e);
                return false;
            }
        }

        /// <summary>
        /// Scans every renderer in the active scene, inactive ones included, named mdlNewtStatue
        /// and returns the closest one strictly within 4 units. For statues at 3 and 3.5 units the
        /// 3-unit one wins; one at exactly 4 units is ignored, and null means none was close
        /// enough.
        /// </summary>
        internal static Renderer FindNearestStatueRenderer(
            Vector3 position)
        {
            var active = SceneManager.GetActiveScene();
            Renderer best = null;
            float bestDistance = 4.0f;

            foreach (var renderer in Resources
                         .FindObjectsOfTypeAll<Renderer>())
            {
                if (!renderer
                    || renderer.gameObject.scene != active
                    || renderer.gameObject.name != "mdlNewtStatue")
                {
                    continue;
                }

                float distance = Vector3.Distance(
                    position,
                    renderer.transform.position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = renderer;
                }
            }

            return best;
        }
    }
}
