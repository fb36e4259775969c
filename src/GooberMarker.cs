/*
 * Unity component for a purchasable object: it forwards purchases to the plugin and, if it is not
 * the beggar, asks the plugin for a client pardon whenever its display token equals the pardon
 * token. At start and then every two seconds, it retries pointing its highlight at the nearest
 * statue renderer and installing a pickup aura.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Events;

namespace BeggarAndBouncer
{
    public sealed class GooberMarker : MonoBehaviour
    {
        public bool isBeggar;
        public Vector3 statuePosition;

        PurchaseInteraction interaction;
        float retry;
        int auraInstallAttempts;

        void Start()
        {
            interaction = GetComponent<PurchaseInteraction>();
            if (interaction)
                interaction.onPurchase.AddListener(OnPurchased);
            AttachHighlight();
            TryInitAura();
        }

        void TryInitAura()
        {
            // At most ten install attempts are made; a success sets the counter to 10 so later
            // retries return at once.
            if (auraInstallAttempts >= 10)
                return;
            auraInstallAttempts++;
            if (Plugin.TryInstallPickupAura(gameObject, isBeggar))
                auraInstallAttempts = 10;
        }

        void OnPurchased(Interactor activator)
        {
            if (Plugin.Instance && interaction)
                Plugin.Instance.OnGooberPurchased(isBeggar, interaction, activator);
        }

        void Update()
        {
            // This is checked every frame, so the pardon call repeats for as long as the token
            // matches.
            if (interaction && !isBeggar &&
                interaction.NetworkdisplayNameToken == Plugin.PardonToken && Plugin.Instance)
            {
                Plugin.Instance.ApplyClientPardon();
            }

            retry += Time.deltaTime;
            if (retry >= 2f)
            {
                retry = 0f;
                AttachHighlight();
                TryInitAura();
            }
        }

        void AttachHighlight()
        {
            Highlight hl = GetComponent<Highlight>();
            // Returns when there is no Highlight or a renderer is already set, so an assigned
            // target is never replaced and later retries do nothing.
            if (!hl || hl.targetRenderer)
                return;

            Renderer r = Plugin.FindNearestStatueRenderer(statuePosition);
            if (r)
                hl.targetRenderer = r;
        }
    }
}
