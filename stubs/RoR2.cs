// Stands in for the game's own classes that the plug-in uses: purchasable interactables paid in Lunar Coins,
// the run and its drop lists, pickups, chat, language tokens, effects and the two game assets, which are
// blank placeholders.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    public enum CostTypeIndex { None, LunarCoin }

    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public sealed class Interactor : MonoBehaviour { }

    public sealed class NetworkUser : MonoBehaviour
    {
        public ulong lunarCoins;
    }

    public sealed class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }

    public sealed class Highlight : MonoBehaviour
    {
        public Renderer targetRenderer;
    }

    public static class Util
    {
        /// <summary>
        /// The NetworkUser is looked for on the given object itself here; in the game it is reached
        /// from a body through its master and player controller.
        /// </summary>
        public static NetworkUser LookUpBodyNetworkUser(GameObject bodyObject) =>
            bodyObject ? bodyObject.GetComponent<NetworkUser>() : null;
    }

    public sealed class PurchaseInteraction : NetworkBehaviour
    {
        public CostTypeIndex costType;
        public int cost;
        public string contextToken;
        public string NetworkdisplayNameToken;
        public UnityEvent<Interactor> onPurchase = new UnityEvent<Interactor>();

        public bool Networkavailable { get; private set; } = true;
        public int Networkcost { get => cost; set => cost = value; }

        public void SetAvailable(bool newAvailable) => Networkavailable = newAvailable;

        /// <summary>
        /// Only availability counts in this stub: a buyer short of coins still gets Available,
        /// where the game gives ConditionsNotMet for a cost they can't afford.
        /// </summary>
        public Interactability GetInteractability(Interactor activator) =>
            On.RoR2.PurchaseInteraction.RunGetInteractability(
                (self, a) => self.Networkavailable ? Interactability.Available : Interactability.Disabled,
                this, activator);

        public void OnInteractionBegin(Interactor activator) =>
            On.RoR2.PurchaseInteraction.RunOnInteractionBegin((self, a) => self.Purchase(a), this, activator);

        // Takes the price from the buyer and raises onPurchase.
        void Purchase(Interactor activator)
        {
            var user = Util.LookUpBodyNetworkUser(activator.gameObject);
            // No check that the buyer can pay comes first here, unlike the game, which starts no
            // purchase the buyer can't afford.
            if (costType == CostTypeIndex.LunarCoin && user) user.lunarCoins -= (ulong)cost;
            onPurchase.Invoke(activator);
        }
    }

    public sealed class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public readonly List<PickupIndex> availableTier1DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableTier2DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableTier3DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableVoidTier1DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableVoidTier2DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableVoidTier3DropList = new List<PickupIndex>();

        void Awake() => instance = this;

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public struct PickupIndex
    {
        public static readonly PickupIndex none = new PickupIndex(-1);

        public readonly int value;

        public PickupIndex(int value) => this.value = value;

        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override bool Equals(object obj) => obj is PickupIndex other && other == this;
        public override int GetHashCode() => value;
        public override string ToString() => "PickupIndex(" + value + ")";
    }

    // A thrown pickup: an object at the throw's origin that carries the pickup and its velocity.
    public sealed class PickupDropletController : MonoBehaviour
    {
        public PickupIndex pickupIndex;
        public Vector3 velocity;

        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity)
        {
            var droplet = new GameObject("PickupDroplet");
            droplet.transform.position = position;
            var controller = droplet.AddComponent<PickupDropletController>();
            controller.pickupIndex = pickupIndex;
            controller.velocity = velocity;
        }
    }

    public sealed class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation;
        public float scale;
        public Color color;
    }

    public static class EffectManager
    {
        // Effects are drawn by the game's renderer, which has no stand-in.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) { }
    }

    // The text of each language token, as players read it.
    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token) => strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class Chat
    {
        // Every line broadcast so far, resolved as clients read it.
        public static readonly List<string> log = new List<string>();

        public sealed class SimpleChatMessage
        {
            public string baseToken;
        }

        public static void SendBroadcastChat(SimpleChatMessage message)
        {
            // The message is resolved and printed at once here; the game sends it over the network
            // for each client to resolve.
            var line = Language.GetString(message.baseToken);
            log.Add(line);
            Console.WriteLine("[Chat] " + line);
        }
    }

    // Serves blank placeholders of the game assets that the plug-in loads; any other path is not found.
    public static class LegacyResourcesAPI
    {
        static readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();

        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (!assets.TryGetValue(path, out var asset))
            {
                if (path == "Prefabs/Effects/ShrineUseEffect") asset = GameObject.Prefab("ShrineUseEffect");
                else if (path == "Prefabs/NetworkedObjects/GenericPickup") asset = GenericPickup();
                else return null;
                assets[path] = asset;
            }
            return asset as T;
        }

        // The pickup's VoidSystem and LunarSystem, each with Loops holding a particle system.
        static GameObject GenericPickup()
        {
            var pickup = GameObject.Prefab("GenericPickup");
            foreach (var systemName in new[] { "VoidSystem", "LunarSystem" })
            {
                var system = new GameObject(systemName);
                system.transform.SetParent(pickup.transform, false);
                var loops = new GameObject("Loops");
                loops.transform.SetParent(system.transform, false);
                loops.AddComponent<ParticleSystem>();
                loops.AddComponent<ParticleSystemRenderer>();
            }
            return pickup;
        }
    }
}
