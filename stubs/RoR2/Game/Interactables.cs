// Stand-in for Risk of Rain 2's interactables: IInteractable/Interactor/InteractionDriver, EntityLocator, purchases and chests, the teleporter, pickups and droplets, the chest scanner pulse, InstanceTracker, Glyphs.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public interface IInteractable
    {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
        bool ShouldIgnoreSpherecastForInteractibility(Interactor activator);
        bool ShouldShowOnScanner();
        bool ShouldProximityHighlight();
    }

    public static class InstanceTracker
    {
        private static class Store<T> { public static readonly List<T> list = new List<T>(); }
        public static void Add<T>(T instance) where T : MonoBehaviour { if (instance && !Store<T>.list.Contains(instance)) Store<T>.list.Add(instance); }
        public static void Remove<T>(T instance) where T : MonoBehaviour => Store<T>.list.Remove(instance);
        public static List<T> GetInstancesList<T>() where T : MonoBehaviour { Store<T>.list.RemoveAll(x => !x); return Store<T>.list; }
    }

    public class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }

    public class Interactor : MonoBehaviour
    {
        public float maxInteractionDistance = 3f;

        public static IInteractable InteractableOf(GameObject go)
        {
            if (!go) return null;
            EntityLocator locator = go.GetComponent<EntityLocator>();
            GameObject entity = locator && locator.entity ? locator.entity : go;
            foreach (MonoBehaviour b in entity.GetComponents<MonoBehaviour>()) if (b is IInteractable i && b.enabled) return i;
            return null;
        }

        // The nearest available interactable within reach of the body (its colliders or its position).
        public GameObject FindBestInteractableObject(Ray raycastRay, float maxRaycastDistance, Vector3 overlapPosition, float overlapRadius)
        {
            // raycastRay, maxRaycastDistance and ShouldIgnoreSpherecastForInteractibility are
            // ignored here. Every active IInteractable in the scene is ranked by the distance from
            // overlapPosition to its transform, with no physics queries as in the game. For
            // example, with overlapRadius 3 and maxInteractionDistance 3, anything within 6 units
            // qualifies and the closest one wins.
            GameObject best = null;
            float bestDistance = float.MaxValue;
            foreach (MonoBehaviour b in FindObjectsOfType<MonoBehaviour>())
            {
                if (!(b is IInteractable i) || !b.isActiveAndEnabled) continue;
                if (i.GetInteractability(this) == Interactability.Disabled) continue;
                float d = Vector3.Distance(overlapPosition, b.transform.position);
                if (d <= overlapRadius + maxInteractionDistance && d < bestDistance) { best = b.gameObject; bestDistance = d; }
            }
            return best;
        }

        public void PerformInteraction(GameObject interactableObject)
        {
            IInteractable i = InteractableOf(interactableObject);
            if (i == null || i.GetInteractability(this) != Interactability.Available) return;
            i.OnInteractionBegin(this);
        }
    }

    // Reads the body's interact button and uses the best interactable in reach.
    public class InteractionDriver : MonoBehaviour
    {
        public Interactor interactor;
        public InputBankTest inputBank;
        public GameObject currentInteractable;
        private void Awake() { interactor = GetComponent<Interactor>(); inputBank = GetComponent<InputBankTest>(); }
        private void FixedUpdate()
        {
            if (!interactor || !inputBank || !inputBank.interact.justPressed) return;
            currentInteractable = interactor.FindBestInteractableObject(inputBank.GetAimRay(), 10f, transform.position, interactor.maxInteractionDistance);
            if (currentInteractable) interactor.PerformInteraction(currentInteractable);
        }
    }

    public class PurchaseInteraction : NetworkBehaviour, IInteractable
    {
        public string contextToken = "";
        public bool available = true;
        public int cost;

        public string GetContextString(Interactor activator) => Language.GetString(contextToken) + (cost > 0 ? " ($" + cost + ")" : "");
        public Interactability GetInteractability(Interactor activator)
        {
            if (!available) return Interactability.Disabled;
            if (cost > 0)
            {
                CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
                if (!body || !body.master || body.master.money < (uint)cost) return Interactability.ConditionsNotMet;
            }
            return Interactability.Available;
        }
        public void OnInteractionBegin(Interactor activator)
        {
            if (GetInteractability(activator) != Interactability.Available) return;
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            if (cost > 0 && body && body.master) body.master.money -= (uint)cost;
            // Only a ChestBehavior on the same object reacts to a purchase. The onPurchase event
            // of the game's PurchaseInteraction does not exist here, so other purchasables just
            // take the money.
            ChestBehavior chest = GetComponent<ChestBehavior>();
            if (chest) { available = false; chest.Open(); }
        }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => available;
        public bool ShouldProximityHighlight() => true;
    }

    // The stage's teleporter: the interact key starts its holdout zone.
    public class TeleporterInteraction : NetworkBehaviour, IInteractable
    {
        public HoldoutZoneController holdoutZoneController;

        public string GetContextString(Interactor activator) => "Activate Teleporter";
        public Interactability GetInteractability(Interactor activator) => holdoutZoneController && !holdoutZoneController.enabled ? Interactability.Available : Interactability.Disabled;
        public void OnInteractionBegin(Interactor activator)
        {
            holdoutZoneController.enabled = true;
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            Chat.AddMessage((body ? body.GetDisplayName() : "Someone") + " activated the Teleporter.");
        }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => true;
        public bool ShouldProximityHighlight() => true;
    }

    public class ChestBehavior : NetworkBehaviour
    {
        public bool opened;
        public void Open()
        {
            if (opened) return;
            opened = true;
            // The pickup is drawn uniformly from every index in PickupCatalog, with no drop table
            // or tier weighting as the game's chests use.
            if (PickupCatalog.pickupCount > 0)
                PickupDropletController.CreatePickupDroplet(new PickupIndex(UnityEngine.Random.Range(0, PickupCatalog.pickupCount)), transform.position + Vector3.up * 1.5f, Vector3.up * 20f + transform.forward * 2f);
        }
    }

    public class GenericPickupController : NetworkBehaviour, IInteractable
    {
        public PickupIndex pickupIndex = PickupIndex.none;
        public bool consumed;
        public float pickupRadius = 1.5f;

        public static GenericPickupController CreatePickup(PickupIndex pickup, Vector3 position)
        {
            var go = new GameObject("GenericPickup");
            go.transform.position = position;
            var c = go.AddComponent<GenericPickupController>();
            c.pickupIndex = pickup;
            PickupDef def = pickup.pickupDef;
            if (def != null) go.name = "GenericPickup (" + def.internalName + ")";
            return c;
        }

        public string GetContextString(Interactor activator) => "Pick up " + Language.GetString(pickupIndex.pickupDef?.nameToken);
        public Interactability GetInteractability(Interactor activator) => consumed ? Interactability.Disabled : Interactability.Available;
        public void OnInteractionBegin(Interactor activator) { CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null; if (body) AttemptGrant(body); }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => !consumed;
        public bool ShouldProximityHighlight() => true;

        // Items are picked up by walking over them; equipment by interacting.
        private void FixedUpdate()
        {
            // Only bodies of PlayerCharacterMasterController instances are checked, by
            // foot-to-center distance against pickupRadius plus body radius, rather than through a
            // trigger collider. Equipment pickups have ItemIndex.None and so are skipped here,
            // leaving them to OnInteractionBegin.
            if (consumed || !NetworkServer.active || pickupIndex.itemIndex == ItemIndex.None) return;
            foreach (PlayerCharacterMasterController p in PlayerCharacterMasterController.instances)
            {
                CharacterBody body = p ? p.body : null;
                if (body && Vector3.Distance(body.footPosition, transform.position) <= pickupRadius + body.radius) { AttemptGrant(body); return; }
            }
        }

        public void AttemptGrant(CharacterBody body)
        {
            if (consumed || !body || !body.inventory) return;
            PickupDef def = pickupIndex.pickupDef;
            if (def == null) return;
            consumed = true;
            if (def.itemIndex != ItemIndex.None) body.inventory.GiveItem(def.itemIndex, 1);
            else if (def.equipmentIndex != EquipmentIndex.None) body.inventory.SetEquipmentIndex(def.equipmentIndex);
            foreach (NetworkUser u in NetworkUser.readOnlyInstancesList)
                if (u && u.GetCurrentBody() == body) u.localUser?.userProfile?.DiscoverPickup(pickupIndex);
            Chat.AddMessage(body.GetDisplayName() + " picked up " + Language.GetString(def.nameToken));
            Destroy(gameObject);
        }
    }

    public class PickupDropletController : NetworkBehaviour
    {
        public PickupIndex pickupIndex = PickupIndex.none;
        public Vector3 velocity;
        private bool landed;

        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity)
        {
            var go = new GameObject("PickupDroplet");
            go.transform.position = position;
            var d = go.AddComponent<PickupDropletController>();
            d.pickupIndex = pickupIndex;
            d.velocity = velocity;
        }

        // Falls under gravity through bodies and triggers; on the world's ground it becomes a pickup.
        private void FixedUpdate()
        {
            if (landed) return;
            float dt = Time.fixedDeltaTime;
            velocity += Physics.gravity * dt;
            Vector3 next = transform.position + velocity * dt;
            // Landing needs either the next step to reach y ≤ 0, which acts as a floor even with
            // no ground collider, or a world-layer hit straight below while falling. The ray
            // length is at least 0.05, for example 0.4 when falling at 20 units per second with a
            // 0.02 second step. The game's droplet uses a Rigidbody and collision callbacks
            // instead of this manual integration.
            if (next.y <= 0f || (velocity.y < 0f && Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, Mathf.Max(0.05f, -velocity.y * dt), LayerIndex.world.mask, QueryTriggerInteraction.Ignore)))
            {
                landed = true;
                Vector3 ground = new Vector3(next.x, Mathf.Max(0f, next.y), next.z);
                GenericPickupController.CreatePickup(pickupIndex, ground);
                Destroy(gameObject);
                return;
            }
            transform.position = next;
        }
    }

    public class ChestRevealer : NetworkBehaviour
    {
        public float radius = 100f;
        public float revealDuration = 10f;
        public float pulseTravelSpeed = 15f;
        public GameObject pulseEffectPrefab;
        public float pulseEffectScale = 1f;
        public static readonly List<GameObject> lastRevealed = new List<GameObject>();
        public static event Action<GameObject, float> onRevealed;

        // Marks every interactable in the radius that shows on the scanner, as the pulse passes it.
        public void Pulse()
        {
            Vector3 origin = transform.position;
            if (pulseEffectPrefab)
            {
                GameObject fx = Instantiate(pulseEffectPrefab, origin, Quaternion.identity);
                fx.transform.localScale = Vector3.one * (pulseEffectScale * radius);
                Destroy(fx, Mathf.Max(0.1f, radius / Mathf.Max(1f, pulseTravelSpeed)));
            }
            lastRevealed.Clear();
            // Every matching interactable in the radius is revealed in this one call, all with the
            // same duration. pulseTravelSpeed only sets how long the effect object lives, for
            // example radius 100 at speed 15 gives about 6.7 seconds, whereas the game staggers
            // each reveal by its distance from the origin.
            foreach (MonoBehaviour b in FindObjectsOfType<MonoBehaviour>())
            {
                if (!(b is IInteractable i) || !b.isActiveAndEnabled || !i.ShouldShowOnScanner()) continue;
                if (Vector3.Distance(origin, b.transform.position) > radius) continue;
                if (lastRevealed.Contains(b.gameObject)) continue;
                lastRevealed.Add(b.gameObject);
                onRevealed?.Invoke(b.gameObject, revealDuration);
            }
        }
    }

    public static class Glyphs
    {
        // The key the action is bound to for the given input source, from the player's Rewired maps.
        public static string GetGlyphString(UI.MPEventSystem eventSystem, string actionName, Rewired.AxisRange axisRange, UI.MPEventSystem.InputSource currentInputSource, bool useLanguageGlyph = true)
        {
            Rewired.Player player = eventSystem ? eventSystem.player : null;
            Rewired.InputAction action = Rewired.ReInput.mapping.GetAction(actionName);
            if (player == null || action == null) return "UNKNOWN";
            foreach (Rewired.ControllerMap map in player.controllers.maps.allMaps)
            {
                // Only maps of category 0 are searched, and useLanguageGlyph is ignored. The
                // result is a plain key name, or one of the short forms below, where the game
                // returns glyph markup for the key.
                if (currentInputSource == UI.MPEventSystem.InputSource.Gamepad ? map.controllerType != Rewired.ControllerType.Joystick : map.controllerType == Rewired.ControllerType.Joystick) continue;
                if (map.categoryId != 0) continue;
                foreach (Rewired.ActionElementMap e in map.elementMaps)
                {
                    if (e.actionId != action.id) continue;
                    if (axisRange != Rewired.AxisRange.Full && e.axisRange != axisRange) continue;
                    switch (e.elementIdentifierName)
                    {
                        case "Left Mouse Button": return "M1";
                        case "Right Mouse Button": return "M2";
                        case "Mouse Button 3": return "M3";
                        case "Left Shift": return "Shift";
                        case "Left Control": return "Ctrl";
                        default: return e.elementIdentifierName;
                    }
                }
            }
            return "[" + action.descriptiveName + "]";
        }
    }

    public static class NetworkModCompatibilityHelper
    {
        private static IEnumerable<string> list = new string[0];
        public static IEnumerable<string> networkModList { get => list; set => list = value ?? new string[0]; }
    }
}
