// The example host: does the part of the mod loader and the game for the plug-in over the stand-ins in stubs/.
// It loads the plug-in, starts a run with a player, and reads the player's commands from standard input.
using System;
using System.Globalization;
using System.Linq;
using BeggarAndBouncer;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class Host
{
    // Where the game's Bazaar has its two statues.
    public static readonly Vector3 BeggarStatue = new Vector3(-57.21f, -24.94f, -0.89f);
    public static readonly Vector3 BouncerStatue = new Vector3(-73.66f, -24.94f, 8.61f);

    public static GameObject Loader;
    public static GameObject Barrier;

    public static void Main()
    {
        NetworkServer.active = true;
        LoadPlugin();
        NewRun(false);
        var player = NewPlayer(0);
        for (string line; (line = Console.ReadLine()) != null;)
        {
            Console.WriteLine("> " + line);
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words.FirstOrDefault())
            {
                case "coins" when words.Length == 2 && ulong.TryParse(words[1], out var coins):
                    player.GetComponent<NetworkUser>().lunarCoins = coins;
                    break;
                case "enter":
                    EnterBazaar();
                    break;
                case "leave":
                    SceneManager.LoadScene("moon");
                    break;
                case "wait" when words.Length == 2
                                 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds):
                    Wait(seconds);
                    break;
                case "beggar":
                case "bouncer":
                    Use(words[0] == "beggar", player);
                    break;
                case "run" when words.Length == 1 || words[1] == "void":
                    NewRun(words.Length == 2);
                    break;
                default:
                    Console.WriteLine("Commands: coins N, enter, leave, wait S, beggar, bouncer, run, run void");
                    continue;
            }
            Show(player);
        }
    }

    // As the mod loader does: Plugin goes on an object that is kept across scenes.
    public static Plugin LoadPlugin()
    {
        Loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(Loader);
        return Loader.AddComponent<Plugin>();
    }

    // A new run, with a few pickups in each tier and, with voidTiers, in the void tiers too.
    public static Run NewRun(bool voidTiers)
    {
        if (Run.instance) Object.Destroy(Run.instance.gameObject);
        var go = new GameObject("Run");
        Object.DontDestroyOnLoad(go);
        var run = go.AddComponent<Run>();
        run.availableTier1DropList.AddRange(Pickups(1, 3));
        run.availableTier2DropList.AddRange(Pickups(11, 2));
        run.availableTier3DropList.AddRange(Pickups(21, 1));
        if (voidTiers)
        {
            run.availableVoidTier1DropList.AddRange(Pickups(31, 2));
            run.availableVoidTier2DropList.AddRange(Pickups(41, 1));
        }
        return run;
    }

    static PickupIndex[] Pickups(int first, int count) =>
        Enumerable.Range(first, count).Select(i => new PickupIndex(i)).ToArray();

    public static Interactor NewPlayer(ulong lunarCoins)
    {
        var body = new GameObject("PlayerBody");
        Object.DontDestroyOnLoad(body);
        body.AddComponent<NetworkUser>().lunarCoins = lunarCoins;
        return body.AddComponent<Interactor>();
    }

    // Loads the Bazaar with what the game has there: the barrier under SceneInfo and the two statues.
    public static void EnterBazaar()
    {
        SceneManager.LoadScene("bazaar");
        Barrier = new GameObject("KickOutOfShop");
        Barrier.transform.SetParent(new GameObject("SceneInfo").transform, false);
        foreach (var position in new[] { BeggarStatue, BouncerStatue })
        {
            var statue = new GameObject("mdlNewtStatue");
            statue.transform.position = position;
            statue.AddComponent<MeshRenderer>();
        }
    }

    // Frames of 0.1 s.
    public static void Wait(float seconds)
    {
        for (int frame = 0; frame < Math.Round(seconds / 0.1f); frame++) Engine.Tick(0.1f);
    }

    public static PurchaseInteraction[] Interactables() => Resources.FindObjectsOfTypeAll<GooberMarker>()
        .Where(m => m.gameObject.scene == SceneManager.GetActiveScene())
        .Select(m => m.GetComponent<PurchaseInteraction>()).ToArray();

    public static PurchaseInteraction Find(bool beggar) =>
        Interactables().FirstOrDefault(pi => pi.GetComponent<GooberMarker>().isBeggar == beggar);

    // As the game's interactor does: the interaction begins only when it is Available.
    public static Interactability Use(bool beggar, Interactor player)
    {
        var target = Find(beggar);
        if (!target)
        {
            Console.WriteLine("There is nobody to use here.");
            return Interactability.Disabled;
        }
        var interactability = target.GetInteractability(player);
        Console.WriteLine(Language.GetString(target.NetworkdisplayNameToken) + ": " + interactability);
        if (interactability == Interactability.Available) target.OnInteractionBegin(player);
        return interactability;
    }

    static void Show(Interactor player)
    {
        Console.WriteLine("  Lunar Coins: " + player.GetComponent<NetworkUser>().lunarCoins);
        foreach (var pi in Interactables())
            Console.WriteLine("  " + Language.GetString(pi.NetworkdisplayNameToken) + ": " + pi.cost + " coins, "
                              + (pi.Networkavailable ? "available" : "unavailable"));
        Console.WriteLine("  barrier: " + (!Barrier ? "none" : Barrier.activeSelf ? "up" : "down"));
        foreach (var droplet in Resources.FindObjectsOfTypeAll<PickupDropletController>())
            Console.WriteLine("  droplet: " + droplet.pickupIndex + " thrown at " + droplet.velocity);
    }
}
