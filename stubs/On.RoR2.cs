// Stands in for the generated hook events of the game's PurchaseInteraction: each added hook wraps the ones
// added before it, with the game's own method innermost.
using System.Collections.Generic;
using RoR2;
using Self = RoR2.PurchaseInteraction;

namespace On.RoR2
{
    public static class PurchaseInteraction
    {
        public delegate Interactability orig_GetInteractability(Self self, Interactor activator);
        public delegate Interactability hook_GetInteractability(
            orig_GetInteractability orig, Self self, Interactor activator);
        public delegate void orig_OnInteractionBegin(Self self, Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, Self self, Interactor activator);

        static readonly List<hook_GetInteractability> getInteractability = new List<hook_GetInteractability>();
        static readonly List<hook_OnInteractionBegin> onInteractionBegin = new List<hook_OnInteractionBegin>();

        public static event hook_GetInteractability GetInteractability
        {
            add => getInteractability.Add(value);
            remove => getInteractability.Remove(value);
        }

        public static event hook_OnInteractionBegin OnInteractionBegin
        {
            add => onInteractionBegin.Add(value);
            remove => onInteractionBegin.Remove(value);
        }

        internal static Interactability RunGetInteractability(
            orig_GetInteractability body, Self self, Interactor activator)
        {
            foreach (var hook in getInteractability)
            {
                var inner = body;
                body = (s, a) => hook(inner, s, a);
            }
            return body(self, activator);
        }

        internal static void RunOnInteractionBegin(orig_OnInteractionBegin body, Self self, Interactor activator)
        {
            foreach (var hook in onInteractionBegin)
            {
                var inner = body;
                body = (s, a) => hook(inner, s, a);
            }
            body(self, activator);
        }
    }
}
