using System;
using System.Collections.Generic;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;
using RoR2.UI;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Guide
{
    // Resolves guide targets on a HUD to rectangles in a guide layer's own space.  A drawn element is Visible, one that exists but is not drawn is Ghost,
    // and one that cannot be measured is Missing.  Also collects the HUD areas a guide must not cover.
    internal static class JujutsuGuideTargets
    {
        // The width of the right-hand column that the run info panel is checked against.
        private const float ColumnWidth = 380f;

        // Lookups can run per frame.  The run-panel read and the census of other mods' children are cached briefly; the caller still measures every
        // returned object on the current frame.
        private const float CeilingSeconds = 0.5f;
        private const float ForeignSeconds = 5f;

        // The smallest size or alpha that still counts as drawn.
        private const float Epsilon = 0.01f;

        /// <summary>
        /// Shared corner buffer: Measure and MeasureLocal fill it and Bound reads it straight
        /// after, and RunInfoBounds reuses it. Nothing may measure between filling and reading, so
        /// every lookup here must stay on one thread with no nesting.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];
        private static readonly List<Rect> scratch = new List<Rect>(32);
        private static readonly List<RectTransform> infoRects = new List<RectTransform>(64);

        // Adapter targets registered by id.  Callers hand over the ghost rectangle itself, and the live element, when it can still be found, is
        // authoritative over the ghost while it exists.
        private static readonly Dictionary<string, Registration> registrations = new Dictionary<string, Registration>(StringComparer.Ordinal);

        // One small cache per HUD; HUDs that are gone are dropped on the next lookup.
        private static readonly List<HudParts> huds = new List<HudParts>(2);

        /// <summary>
        /// Maps each target to the body it was last reported for. A new body for the same target
        /// lets reporting run again, and reportedNames then decides whether a line is actually
        /// written.
        /// </summary>
        private static readonly Dictionary<GuideTarget, GameObject> reportedFor = new Dictionary<GuideTarget, GameObject>();

        // Publish one diagnostic line per missing target and survivor, not one per nearly-empty HUD.  Skill icons and the buff display can appear late.
        private static readonly string[] skillNames = { "skill.Primary", "skill.Secondary", "skill.Utility", "skill.Special" };
        private static readonly string[] stripNames = { "strip.0", "strip.1", "strip.2", "strip.3", "strip.4", "strip.5", "strip.6", "strip.7" };
        private static readonly HashSet<string> reportedNames = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<GuideTarget> sharedTargets = new HashSet<GuideTarget>();
        private static readonly HashSet<GuideTarget> failedBuffs = new HashSet<GuideTarget>();

        // Following keyboard/pad fallback style means a gamepad player's strip keys are not the keyboard record.  Key the small label cache by both the
        // chosen binding and that effective device class.
        private static readonly KeyCode[] labelKeys = new KeyCode[4];
        private static readonly bool[] labelPads = new bool[4];
        private static readonly string[] labels = new string[4];

        private enum CornerSide { Either, Right, Left }

        private sealed class Registration
        {
            internal string Id;
            internal string Name;
            internal Func<HUD, RectTransform> Live;
            internal Func<HUD, bool> Visible;
            internal GuideGhost Ghost;
            internal bool Failed;
        }

        private sealed class HudParts
        {
            internal HUD Hud;
            internal int Id;
            internal RectTransform Cluster;
            internal RectTransform Scaler;
            internal RectTransform LeftCluster;
            internal RectTransform Inventory;
            internal RectTransform SprintKey;
            internal RectTransform InventoryKey;
            internal RectTransform[] SkillKeys = new RectTransform[0];
            internal bool KeysFound;
            internal readonly List<RectTransform> Foreign = new List<RectTransform>(4);
            internal readonly List<Graphic> ForeignGraphics = new List<Graphic>(4);
            internal readonly List<string> ForeignNames = new List<string>(4);
            internal int ClusterChildren = -1;
            internal int ScalerChildren = -1;
            internal float ForeignAt = -100f;
            internal readonly List<Transform> BuffChildren = new List<Transform>(8);
            internal readonly List<BuffIcon> BuffIcons = new List<BuffIcon>(8);
            internal RectTransform CeilingLayer;
            internal float CeilingAt = -100f;
            internal float CeilingBottom = float.PositiveInfinity;
            internal Rect RunPanel;
        }

        // Registers a live element and its ghost for an adapter target.  Re-registering the same id replaces the earlier descriptor.
        internal static void Register(string id, Func<HUD, RectTransform> live, Func<HUD, bool> visible, GuideGhost ghost)
        {
            if (string.IsNullOrEmpty(id))
            {
                Plugin.Log.LogWarning("guide: target register refused id=none reason=emptyId");
                return;                   // an id is the reconciliation key; without one the descriptor could never be found or overwritten
            }
            bool replacing = registrations.ContainsKey(id);
            // The "own." prefix is the name used in logs and obstacle names. The raw id is kept
            // for lookup.
            registrations[id] = new Registration { Id = id, Name = "own." + id, Live = live, Visible = visible, Ghost = ghost };
            if (!replacing)
            {
                Plugin.Log.LogInfo("guide: target registered id=" + id + (CleanId(id) ? string.Empty : " warning=badId"));
                // A replacement says nothing new, so only the first registration of an id is logged.
            }
        }

        // Measures a target on the given HUD.  Any failure is reported and treated as Missing.
        internal static GuideTargetState Resolve(HUD hud, RectTransform layer, GuideTarget target, out Rect inLayer)
        {
            inLayer = default;
            if (!hud || !layer || target == null)
                return GuideTargetState.Missing;

            try
            {
                GuideTargetState state = ResolveKind(hud, layer, target, out inLayer);
                if (state == GuideTargetState.Missing)
                    ReportMissing(hud, target, "notMeasured");
                return state;
            }
            catch (Exception ex)
            {
                inLayer = default;
                GuideBooks.Report("targets resolve kind=" + target.Kind, ex);
                return GuideTargetState.Missing;
            }
        }

        private static GuideTargetState ResolveKind(HUD hud, RectTransform layer, GuideTarget target, out Rect inLayer)
        {
            inLayer = default;
            HudParts parts = PartsFor(hud);
            switch (target.Kind)
            {
                case GuideTargetKind.Corner:
                    inLayer = Corner(hud, layer);
                    // A corner with no drawn element has no area and is Missing, never a Ghost.
                    return HasArea(inLayer) ? GuideTargetState.Visible : GuideTargetState.Missing;
                case GuideTargetKind.Skill:
                    return ResolveSkill(parts, layer, target, out inLayer);
                case GuideTargetKind.Equipment:
                    return ResolveEquipment(parts, layer, out inLayer);
                case GuideTargetKind.Sprint:
                    return ResolveVanilla(hud.sprintIcon ? hud.sprintIcon.transform as RectTransform : null, layer, out inLayer);
                case GuideTargetKind.Energy:
                    return ResolveEnergy(parts, layer, target, out inLayer);
                case GuideTargetKind.Strip:
                    return ResolveStrip(parts, layer, target, out inLayer);
                case GuideTargetKind.StripAll:
                    return ResolveStripAll(parts, layer, out inLayer);
                case GuideTargetKind.Stance:
                    return ResolveStance(parts, layer, out inLayer);
                case GuideTargetKind.Health:
                    return ResolveVanilla(hud.healthBar ? hud.healthBar.transform as RectTransform : null, layer, out inLayer);
                case GuideTargetKind.Level:
                    return ResolveVanilla(hud.levelText ? hud.levelText.transform as RectTransform : null, layer, out inLayer);
                case GuideTargetKind.Buff:
                    return ResolveBuff(parts, layer, target, out inLayer);
                case GuideTargetKind.ChantCaption:
                    return ResolveChant(parts, layer, out inLayer);
                case GuideTargetKind.Mahoraga:
                    return ResolveMahoraga(parts, layer, target, out inLayer);
                case GuideTargetKind.Registered:
                    return ResolveRegistered(parts, layer, target, out inLayer);
                default:
                    ReportMissing(hud, target, "kind");
                    return GuideTargetState.Missing;
            }
        }

        // Ids are expected to use only [a-z0-9.]; any other id is still registered but flagged in the log.
        private static bool CleanId(string id)
        {
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                // A character fails only when it is outside a to z, outside 0 to 9, and not a dot.
                // Upper-case letters are flagged.
                if (c < 'a' || c > 'z')
                    if (c < '0' || c > '9')
                        if (c != '.')
                            return false;
            }
            return true;
        }

        // Logs a missing target once per target, survivor body and reason-free identity.
        private static void ReportMissing(HUD hud, GuideTarget target, string reason)
        {
            if (target == null)
                return;
            GameObject body = hud ? hud.targetBodyObject : null;
            // One complaint per target and survivor is enough.  A multiplayer session has several HUDs whose skill icons or buff display can appear
            // late, and a target can legitimately stay unresolved on another survivor.
            if (reportedFor.TryGetValue(target, out GameObject reportedBody) && ReferenceEquals(reportedBody, body))
                return;
            reportedFor[target] = body;
            string identity = target.Name;
            string survivor = SurvivorOf(hud);
            // Deduplicates by name and survivor across all targets, so two targets with the same
            // Name on one survivor log only once.
            if (!reportedNames.Add(identity + "|" + survivor))
                return;
            Plugin.Log.LogWarning("guide: target missing id=" + identity + " survivor=" + survivor + " reason=" + reason);
        }

        private static void ReportShared(HUD hud, GuideTarget target, int matches, int skip)
        {
            // A target is considered for a shared-slot line at most once, whichever HUD or
            // survivor first hits it.
            if (!sharedTargets.Add(target))
                return;
            string identity = target.Name;
            string survivor = SurvivorOf(hud);
            if (!reportedNames.Add("shared|" + identity + "|" + survivor))
                return;
            Plugin.Log.LogInfo("guide: target shared id=" + identity + " slots=" + matches + (skip > 0 ? " took=secondFromRight" : " took=rightmost") + " survivor=" + survivor);
        }

        private static string SurvivorOf(HUD hud)
        {
            GameObject body = hud ? hud.targetBodyObject : null;
            CharacterBody identity = body ? body.GetComponent<CharacterBody>() : null;
            if (!identity)
                return "none";

            // Bodies the mod does not know are reported by their object name.
            JujutsuCharacter survivor = JujutsuCharacters.ForBody(identity);
            if (survivor == null || string.IsNullOrEmpty(survivor.Key))
                return identity.name;
            return survivor.Key;
        }

        private static HudParts PartsFor(HUD hud)
        {
            int id = hud.GetInstanceID();
            HudParts parts = null;
            // Walks backwards so RemoveAt does not skip the next entry. HUDs that have been
            // destroyed are pruned, and a match by instance id is kept.
            for (int i = huds.Count - 1; i >= 0; i--)
            {
                if (!huds[i].Hud)
                    huds.RemoveAt(i);
                else if (huds[i].Id == id)
                    parts = huds[i];
            }
            if (parts == null)
            {
                parts = new HudParts { Hud = hud, Id = id };
                huds.Add(parts);
            }
            Settle(parts);
            return parts;
        }

        // Rediscovers the HUD's vanilla clusters and key panels when they are missing or were destroyed.
        private static void Settle(HudParts parts)
        {
            HUD hud = parts.Hud;

            // While no scaler is known, for example when the cluster came from the energy bar
            // fallback, this rediscovery runs on every lookup.
            if (!parts.Cluster || !parts.Scaler)
            {
                SkillIcon first = FirstIcon(hud);
                RectTransform scaler = first && first.transform.parent
                    ? first.transform.parent as RectTransform : null;
                RectTransform cluster = scaler && scaler.parent
                    ? scaler.parent as RectTransform : null;

                if (!cluster)
                {
                    CursedEnergyBar bar = CursedEnergyBar.For(hud);
                    cluster = bar && bar.transform.parent
                        ? bar.transform.parent as RectTransform : null;
                }

                // A new cluster or scaler invalidates the key panels and the foreign census.
                // ClusterChildren = -1 can never match a real child count, so the next
                // RefreshForeign rebuilds.
                if (cluster != parts.Cluster || scaler != parts.Scaler)
                {
                    parts.Cluster = cluster;
                    parts.Scaler = scaler;
                    parts.KeysFound = false;
                    parts.ClusterChildren = -1;
                }
            }

            // The left cluster is the health bar's grandparent and is looked for only while a
            // health bar exists.
            if (!parts.LeftCluster && hud.healthBar)
            {
                Transform bar = hud.healthBar.transform.parent;
                parts.LeftCluster = bar ? bar.parent as RectTransform : null;
            }

            if (!parts.KeysFound && parts.Scaler)
            {
                // KeysFound is set before the search, so keys are looked for once per scaler. A
                // panel that is absent now is not looked for again until the scaler changes.
                parts.KeysFound = true;
                FindKeys(parts);
            }
        }

        private static SkillIcon FirstIcon(HUD hud)
        {
            SkillIcon[] icons = hud.skillIcons;
            if (icons == null) return null;
            for (int i = 0; i < icons.Length; i++)
                if (icons[i]) return icons[i];
            return null;
        }

        private static void FindKeys(HudParts parts)
        {
            HUD hud = parts.Hud;
            parts.Inventory = parts.Scaler.Find("InventoryCluster") as RectTransform;
            parts.InventoryKey = parts.Inventory ? parts.Inventory.Find("SkillBackgroundPanel") as RectTransform : null;
            parts.SprintKey = hud.sprintIcon ? hud.sprintIcon.transform.Find("KeyBackgroundPanel") as RectTransform : null;

            SkillIcon[] icons = hud.skillIcons;
            // SkillKeys is index-parallel to skillIcons, so CollectRight pairs them by array
            // index, not by skill slot.
            parts.SkillKeys = new RectTransform[icons != null ? icons.Length : 0];
            for (int i = 0; i < parts.SkillKeys.Length; i++)
                parts.SkillKeys[i] = icons[i] ? icons[i].transform.Find("SkillBackgroundPanel") as RectTransform : null;
        }

        // ---- Reconciliation input ------------------------------------------------

        // Every drawn HUD element a guide must not cover, in the layer's space, with one name per rectangle when names are asked for.
        internal static void Obstacles(HUD hud, RectTransform layer, List<Rect> into, List<string> names)
        {
            // names is cleared even when there is nowhere to collect into, so a caller never sees
            // names left over from an earlier call.
            if (names != null) names.Clear();
            if (into == null)
                return;

            into.Clear();
            if (!hud || !layer)
                return;

            try
            {
                HudParts parts = PartsFor(hud);

                CollectRight(parts, layer, into, names);
                CollectLeft(parts, layer, into, names);
                // Registered elements that sit under neither cluster, and have no cluster ghost,
                // are not obstacles.
                CollectRegistered(parts, layer, into, names, CornerSide.Either);
                CollectForeign(parts, layer, into, names, false);
            }
            catch (Exception ex)
            {
                GuideBooks.Report("targets obstacles", ex);
            }

            // Afterwards names always has exactly one entry per rectangle, padded with "obstacle"
            // or trimmed, even when collection stopped on an exception.
            if (names != null)
            {
                while (names.Count > into.Count) names.RemoveAt(names.Count - 1);
                while (names.Count < into.Count) names.Add("obstacle");
            }
        }

        // Overload for callers that do not need the obstacle names.
        internal static void Obstacles(HUD hud, RectTransform layer, List<Rect> into)
        {
            Obstacles(hud, layer, into, null);
        }

        // The bounds of the game mode's run info panel in the layer's space, or an empty rectangle when none is shown.
        internal static Rect RunPanel(HUD hud, RectTransform layer)
        {
            if (!hud || !layer)
                return default;

            try
            {
                HudParts parts = PartsFor(hud);
                ReadRunPanel(parts, layer);
                return parts.RunPanel;
            }
            catch (Exception ex)
            {
                GuideBooks.Report("targets runPanel", ex);
                return default;
            }
        }

        // ---- Corner ownership and clean-space ------------------------------------

        // The union of the right column's drawn elements, registered elements on the right, and other mods' graphics in the lower half of the layer.
        internal static Rect Corner(HUD hud, RectTransform layer)
        {
            if (!hud || !layer)
                return default;

            try
            {
                HudParts parts = PartsFor(hud);
                scratch.Clear();
                CollectRight(parts, layer, scratch, null);
                CollectRegistered(parts, layer, scratch, null, CornerSide.Right);
                // Only foreign graphics in the layer's lower half belong to the corner.
                CollectForeign(parts, layer, scratch, null, true);

                return UnionOf(scratch);
            }
            catch (Exception ex)
            {
                GuideBooks.Report("targets corner", ex);
                return default;
            }
        }

        internal static Rect LeftCorner(HUD hud, RectTransform layer)
        {
            if (!hud || !layer)
                return default;

            try
            {
                HudParts parts = PartsFor(hud);
                scratch.Clear();
                CollectLeft(parts, layer, scratch, null);
                CollectRegistered(parts, layer, scratch, null, CornerSide.Left);
                return UnionOf(scratch);
            }
            catch (Exception ex)
            {
                GuideBooks.Report("targets leftCorner", ex);
                return default;
            }
        }

        // The layer's top, lowered to the bottom of the run info panel when that panel reaches over the right column.
        internal static float Ceiling(HUD hud, RectTransform layer)
        {
            if (!layer)
                return 0f;
            // The layer's top in its own local space, which is also the answer when the HUD is
            // gone.
            float top = layer.rect.yMax;
            if (!hud)
                return top;

            try
            {
                HudParts parts = PartsFor(hud);
                ReadRunPanel(parts, layer);
                // CeilingBottom stays +infinity when the panel is absent or does not overlap, so
                // the layer top is returned.
                return Mathf.Min(top, parts.CeilingBottom);
            }
            catch (Exception ex)
            {
                GuideBooks.Report("targets ceiling", ex);
                return top;
            }
        }

        // The ratio of the vanilla cluster's scale to the layer's, or 1 when it cannot be measured or is not finite.
        internal static float CornerScale(HUD hud, RectTransform layer)
        {
            if (!hud || !layer)
                return 1f;

            try
            {
                HudParts parts = PartsFor(hud);
                RectTransform cluster = parts.Cluster;
                if (!cluster)
                    return 1f;

                float layerScale = Mathf.Abs(layer.lossyScale.x);
                float clusterScale = Mathf.Abs(cluster.lossyScale.x);
                // A zero scale would divide by zero, and a negative scale is already removed by
                // Abs.
                if (layerScale <= 0f || clusterScale <= 0f)
                    return 1f;

                float scale = clusterScale / layerScale;
                // Guards against overflow from tiny layer scales.
                return float.IsNaN(scale) || float.IsInfinity(scale) ? 1f : scale;
            }
            catch (Exception ex)
            {
                GuideBooks.Report("targets cornerScale", ex);
                return 1f;
            }
        }

        // ---- resolution ----------------------------------------------------------

        private static GuideTargetState ResolveSkill(HudParts parts, RectTransform layer, GuideTarget target, out Rect inLayer)
        {
            inLayer = default;
            // Rejects SkillSlot values below 0 and anything past Special before any icon lookup.
            if (target.Slot < 0 || target.Slot > SkillSlot.Special)
            {
                ReportMissing(parts.Hud, target, "slot");
                return GuideTargetState.Missing;
            }

            SkillIcon icon = IconFor(parts.Hud, target.Slot);
            return ResolveVanilla(icon ? icon.transform as RectTransform : null, layer, out inLayer);
        }

        // `skillIcons` is parallel to the slot arrays, but HUD also assigns `targetSkillSlot` explicitly; prefer that value and fall back to the array
        // index when no icon carries the slot.
        private static SkillIcon IconFor(HUD hud, SkillSlot slot)
        {
            SkillIcon[] icons = hud.skillIcons;
            if (icons == null)
                return null;

            // An icon's explicit targetSkillSlot wins over its array position.
            for (int i = 0; i < icons.Length; i++)
                if (icons[i] && icons[i].targetSkillSlot == slot)
                    return icons[i];

            int index = (int)slot;
            if (index < 0 || index >= icons.Length || !icons[index])
                return null;

            return icons[index];
        }

        private static GuideTargetState ResolveEquipment(HudParts parts, RectTransform layer, out Rect inLayer)
        {
            inLayer = default;
            EquipmentIcon[] icons = parts.Hud.equipmentIcons;
            // Only the first equipment icon is a target; the alternate slot is used only as an
            // obstacle.
            EquipmentIcon icon = icons != null && icons.Length > 0 ? icons[0] : null;
            if (!icon || !Measure(icon.transform as RectTransform, layer, out inLayer))
                return GuideTargetState.Missing;
            return Drawn(icon) ? GuideTargetState.Visible : GuideTargetState.Ghost;
        }

        private static GuideTargetState ResolveVanilla(RectTransform element, RectTransform layer, out Rect inLayer)
        {
            if (!Measure(element, layer, out inLayer))
            {
                inLayer = default;
                return GuideTargetState.Missing;
            }
            // Inactive elements still keep their layout rectangle, so they can be measured and are
            // returned as Ghost.
            return element.gameObject.activeInHierarchy ? GuideTargetState.Visible : GuideTargetState.Ghost;
        }

        // ---- the mod's own kit ---------------------------------------------------

        private static GuideTargetState ResolveEnergy(HudParts parts, RectTransform layer, GuideTarget target, out Rect inLayer)
        {
            inLayer = default;
            CursedEnergyBar bar = CursedEnergyBar.For(parts.Hud);
            if (!bar)
                return GuideTargetState.Missing;

            RectTransform element;
            bool drawn;
            switch (target.Part)
            {
                case GuideBarPart.Track:
                    element = bar.Track;
                    drawn = bar.Drawn;
                    break;
                case GuideBarPart.Value:
                    element = bar.Value;
                    drawn = bar.ValueDrawn;
                    break;
                case GuideBarPart.Caption:
                    element = bar.Caption;
                    drawn = bar.Drawn;
                    break;
                case GuideBarPart.DomainNotch:
                    element = bar.DomainNotch;
                    drawn = bar.DomainNotchDrawn;
                    break;
                default:
                    element = bar.Root;
                    drawn = bar.Drawn;
                    break;
            }

            if (!Measure(element, layer, out inLayer))
            {
                inLayer = default;
                return GuideTargetState.Missing;
            }

            // A caption target also covers the caption's Latin spelling.
            Rect latin;
            // The Latin caption is added only when it can be measured; otherwise the caption's own
            // rectangle stands alone.
            if (target.Part == GuideBarPart.Caption && Measure(bar.CaptionLatin, layer, out latin))
                inLayer = Union(inLayer, latin);

            // The bar's own drawn flag is not enough: an inactive bar object also makes the part a
            // Ghost.
            drawn = drawn && bar.gameObject.activeInHierarchy;
            return drawn ? GuideTargetState.Visible : GuideTargetState.Ghost;
        }

        private static GuideTargetState ResolveStrip(HudParts parts, RectTransform layer, GuideTarget target, out Rect inLayer)
        {
            inLayer = default;
            JujutsuSkillStrip strip = JujutsuSkillStrip.For(parts.Hud);
            if (!strip)
                return GuideTargetState.Missing;

            string label = StripLabel(target.Bind);
            if (label == null)
            {
                ReportMissing(parts.Hud, target, "notStripKey");
                return GuideTargetState.Missing;
            }

            // An undrawn or inactive strip has no slot to match, so a ghost is placed at the
            // rightmost slot position instead.
            if (!strip.Drawn || !strip.gameObject.activeInHierarchy)
            {
                return StripGhost(strip, layer, out inLayer) ? GuideTargetState.Ghost : GuideTargetState.Missing;
            }

            // When both side keys read the same label, the first side key takes the second slot from the right and the second side key the rightmost.
            int skip = target.Bind == GuideKey.Side1 && StripLabel(GuideKey.Side2) == label ? 1 : 0;
            int matches;
            RectTransform owner = strip.SlotDrawnWith(label, skip, out matches);
            if (!owner)
            {
                ReportMissing(parts.Hud, target, "noSlot");
                return GuideTargetState.Missing;
            }
            // The match count comes from the strip; more than one match is logged once per target.
            if (matches > 1) ReportShared(parts.Hud, target, matches, skip);
            if (!Measure(owner, layer, out inLayer))
            {
                inLayer = default;
                return GuideTargetState.Missing;
            }
            return GuideTargetState.Visible;
        }

        private static bool StripGhost(JujutsuSkillStrip strip, RectTransform layer, out Rect inLayer)
        {
            inLayer = default;
            RectTransform root = strip.Root;
            if (!root)
                return false;

            Rect local = root.rect;
            float slot = local.height;
            // Example: a root of 400 × 64 gives a ghost slot of 64 × 64 spanning x 336 to 400 at
            // the root's bottom, which is the rightmost slot position.
            return MeasureLocal(root, new Rect(local.xMax - slot, local.yMin, slot, slot), layer, out inLayer);
        }

        private static GuideTargetState ResolveStripAll(HudParts parts, RectTransform layer, out Rect inLayer)
        {
            inLayer = default;
            JujutsuSkillStrip strip = JujutsuSkillStrip.For(parts.Hud);
            if (!strip || !Measure(strip.Root, layer, out inLayer))
            {
                inLayer = default;
                return GuideTargetState.Missing;
            }
            return strip.Drawn && strip.gameObject.activeInHierarchy ? GuideTargetState.Visible : GuideTargetState.Ghost;
        }

        private static GuideTargetState ResolveStance(HudParts parts, RectTransform layer, out Rect inLayer)
        {
            inLayer = default;
            JujutsuStanceButton button = JujutsuStanceButton.For(parts.Hud);
            if (!button)
                return GuideTargetState.Missing;

            if (!Measure(button.Root, layer, out inLayer))
            {
                inLayer = default;
                return GuideTargetState.Missing;
            }
            return button.Drawn && button.gameObject.activeInHierarchy ? GuideTargetState.Visible : GuideTargetState.Ghost;
        }

        // ---- status rows and the ghost feed --------------------------------------

        private static GuideTargetState ResolveBuff(HudParts parts, RectTransform layer, GuideTarget target, out Rect inLayer)
        {
            inLayer = default;
            BuffDef def = BuffOf(target);
            if (!def)
            {
                ReportMissing(parts.Hud, target, "noBuffDef");
                return GuideTargetState.Missing;
            }

            BuffDisplay display = parts.Hud.buffDisplay;
            RectTransform row = display ? display.transform as RectTransform : null;
            if (!row)
                return GuideTargetState.Missing;

            bool measured = false;
            Rect last = default;
            int count = row.childCount;
            for (int i = 0; i < count; i++)
            {
                BuffIcon icon = IconAt(parts, row, i);
                if (!icon || !icon.gameObject.activeInHierarchy)
                    continue;

                Rect rect;
                if (!Measure(icon.rectTransform ? icon.rectTransform : icon.transform as RectTransform, layer, out rect))
                    continue;
                // A match counts only if it is active and measurable. Inactive icons of the same
                // buff fall through and the buff resolves as a Ghost.
                if (icon.buffDef == def)
                {
                    inLayer = rect;
                    return GuideTargetState.Visible;
                }
                // Tracks the icon with the largest right edge, not the last by child index, so the
                // row's layout order does not matter.
                if (!measured || rect.xMax > last.xMax) { last = rect; measured = true; }
            }

            if (measured)
            {
                // The buff is not shown yet: place its ghost just right of the row's last icon.
                inLayer = new Rect(last.xMax, last.yMin, last.width, last.height);
                return GuideTargetState.Ghost;
            }

            // No icon is shown at all: use a one-icon footprint at the start of the row, measured in the row's own space.
            Rect footprint = row.rect;
            // The icon is a square no larger than the row is tall. Example: iconWidth 32 and row
            // height 24 give 24. If iconWidth is unset, the row height is used. If both are zero
            // the footprint has no area and the result is Missing.
            float iconSize = Mathf.Min(display.iconWidth > 0f ? display.iconWidth : footprint.height, footprint.height > 0f ? footprint.height : display.iconWidth);
            return MeasureLocal(row, new Rect(footprint.xMin, footprint.yMin, iconSize, iconSize), layer, out inLayer) ? GuideTargetState.Ghost : GuideTargetState.Missing;
        }

        private static BuffDef BuffOf(GuideTarget target)
        {
            // A Buff getter that has thrown once is never called again for this target, which
            // avoids a report on every frame.
            if (target.Buff == null || failedBuffs.Contains(target))
                return null;
            try
            {
                return target.Buff();
            }
            catch (Exception ex)
            {
                failedBuffs.Add(target);
                GuideBooks.Report("target id=" + target.Name + " part=Buff", ex);
                return null;
            }
        }

        // The BuffIcon of each row child, cached and looked up again only when the child at that index changes.
        private static BuffIcon IconAt(HudParts parts, Transform row, int index)
        {
            // The cache lists only grow. Entries past the current childCount stay but are not read
            // until the row has that many children again.
            Transform child = row.GetChild(index);
            while (parts.BuffChildren.Count <= index)
            {
                parts.BuffChildren.Add(null);
                parts.BuffIcons.Add(null);
            }
            // The component is looked up again only when a different transform occupies this
            // index.
            if (parts.BuffChildren[index] != child)
            {
                parts.BuffChildren[index] = child;
                parts.BuffIcons[index] = child ? child.GetComponent<BuffIcon>() : null;
            }

            return parts.BuffIcons[index];
        }

        private static GuideTargetState ResolveChant(HudParts parts, RectTransform layer, out Rect inLayer)
        {
            inLayer = default;
            GojoChantCaption caption = GojoChantCaption.For(parts.Hud);
            if (!caption || !Measure(caption.Card, layer, out inLayer))
            {
                inLayer = default;
                return GuideTargetState.Missing;
            }
            return caption.Drawn && caption.gameObject.activeInHierarchy ? GuideTargetState.Visible : GuideTargetState.Ghost;
        }

        private static GuideTargetState ResolveMahoraga(HudParts parts, RectTransform layer, GuideTarget target, out Rect inLayer)
        {
            inLayer = default;
            MahoragaHud adapt = MahoragaHud.For(parts.Hud);
            if (!adapt)
            {
                ReportMissing(parts.Hud, target, "notBuilt");
                return GuideTargetState.Missing;
            }

            if (!Measure(adapt.Root, layer, out inLayer))
            {
                inLayer = default;
                return GuideTargetState.Missing;
            }
            return adapt.Drawn && adapt.gameObject.activeInHierarchy ? GuideTargetState.Visible : GuideTargetState.Ghost;
        }

        // ---- registered adapter targets -------------------------------------------

        // A mod-owned HUD element, addressed by the id it was registered under.  The element is found again on every call through the registered
        // finder; if it cannot be found and there is no ghost, the target stays Missing.
        private static GuideTargetState ResolveRegistered(HudParts parts, RectTransform layer, GuideTarget target, out Rect inLayer)
        {
            inLayer = default;
            if (string.IsNullOrEmpty(target.Id) || !registrations.TryGetValue(target.Id, out Registration entry))
            {
                ReportMissing(parts.Hud, target, "unregistered");
                return GuideTargetState.Missing;
            }

            RectTransform live;
            GuideTargetState state = Place(parts, layer, entry, out inLayer, out live);
            if (state == GuideTargetState.Missing)
                ReportMissing(parts.Hud, target, "noGhost");
            return state;
        }

        // The order of authority: live element, else ghost, else nothing.  A measurable live element outside the layer is used and is Visible while it
        // is shown; otherwise the ghost rectangle is used.  `live` is the element actually measured, or null when the ghost was used.
        private static GuideTargetState Place(HudParts parts, RectTransform layer, Registration entry, out Rect inLayer, out RectTransform live)
        {
            live = LiveOf(entry, parts.Hud);
            // A finder that returns something under the guide layer is ignored, so a target never
            // lands on the guide's own output, and the ghost is used instead.
            if (live && !Ours(live, layer) && Measure(live, layer, out inLayer))
                return ShownOf(entry, parts.Hud, live) ? GuideTargetState.Visible : GuideTargetState.Ghost;

            // Clearing live tells CollectRegistered that the rectangle came from the ghost, so it
            // is never counted as an obstacle.
            live = null;
            return GhostRect(parts, layer, entry.Ghost, out inLayer) ? GuideTargetState.Ghost : GuideTargetState.Missing;
        }

        // The live-element callbacks are the adapter's own code, so a throwing one is reported once and never asked again; the ghost is used instead.
        private static RectTransform LiveOf(Registration entry, HUD hud)
        {
            // Failed is shared by both callbacks. A visibility callback that throws also stops the
            // live finder from being asked, and from then on the registration resolves only
            // through its ghost.
            if (entry.Failed || entry.Live == null)
                return null;
            try
            {
                return entry.Live(hud);
            }
            catch (Exception ex)
            {
                entry.Failed = true;
                GuideBooks.Report("target id=" + entry.Name + " part=live", ex);
                return null;
            }
        }

        // Shown asks the mod's own visibility callback when it supplied one; otherwise only the element's activity is used.
        private static bool ShownOf(Registration entry, HUD hud, RectTransform live)
        {
            if (!live.gameObject.activeInHierarchy)
                return false;
            if (entry.Visible == null)
                return true;
            if (entry.Failed)
                return false;
            try
            {
                return entry.Visible(hud);
            }
            catch (Exception ex)
            {
                entry.Failed = true;
                GuideBooks.Report("target id=" + entry.Name + " part=visible", ex);
                return false;
            }
        }

        // A ghost is either offset from the layer's centre or from the vanilla cluster's bottom-right corner, measured through the cluster's transform.
        private static bool GhostRect(HudParts parts, RectTransform layer, GuideGhost ghost, out Rect inLayer)
        {
            inLayer = default;
            // The negated comparison also rejects NaN sizes, which a plain <= 0 test would let
            // through.
            if (!(ghost.Rect.width > 0f) || !(ghost.Rect.height > 0f))
                return false;  // unset and degenerate: there is nothing to place, which is the same as never having been told

            if (ghost.FromCentre)
            {
                Vector2 centre = layer.rect.center;
                // Centre-relative ghosts are already in layer units, so no transform is applied.
                inLayer = new Rect(centre.x + ghost.Rect.x, centre.y + ghost.Rect.y, ghost.Rect.width, ghost.Rect.height);
                return true;
            }

            RectTransform cluster = parts.Cluster;
            if (!cluster)
                return false;
            Rect local = cluster.rect;
            // The offset is taken from the cluster's bottom-right corner in the cluster's own
            // units. Negative x moves the ghost left into the cluster and positive y moves it up.
            // The result is then mapped into the layer.
            return MeasureLocal(cluster, new Rect(local.xMax + ghost.Rect.x, local.yMin + ghost.Rect.y, ghost.Rect.width, ghost.Rect.height), layer, out inLayer);
        }

        // ---- registered rows ------------------------------------------------------

        // Obstacles: the right column's own rows, found at the places they are actually laid out.
        private static void CollectRight(HudParts parts, RectTransform layer, List<Rect> into, List<string> names)
        {
            HUD hud = parts.Hud;
            SkillIcon[] icons = hud.skillIcons;
            if (icons != null)
            {
                for (int i = 0; i < icons.Length; i++)
                {
                    if (!icons[i] || !icons[i].gameObject.activeInHierarchy)
                        continue;
                    int slot = (int)icons[i].targetSkillSlot;
                    // The name comes from the icon's targetSkillSlot, while the key panel comes
                    // from the array index. Slots outside 0 to 3 are named "skill".
                    AddMark(into, names, slot >= 0 && slot < skillNames.Length ? skillNames[slot] : "skill", icons[i].transform as RectTransform, i < parts.SkillKeys.Length ? parts.SkillKeys[i] : null, layer);
                }
            }

            EquipmentIcon[] equipment = hud.equipmentIcons;
            if (equipment != null)
                for (int i = 0; i < equipment.Length; i++)
                    if (Drawn(equipment[i]))
                        AddMark(into, names, i == 0 ? "equipment" : "equipment.alt", equipment[i].transform as RectTransform, null, layer);
            if (hud.sprintIcon && hud.sprintIcon.gameObject.activeInHierarchy)
                AddMark(into, names, "sprint", hud.sprintIcon.transform as RectTransform, parts.SprintKey, layer);
            if (parts.Inventory && parts.Inventory.gameObject.activeInHierarchy)
                AddMark(into, names, "inventory", parts.Inventory, parts.InventoryKey, layer);

            CursedEnergyBar bar = CursedEnergyBar.For(hud);
            if (bar && bar.Drawn && bar.gameObject.activeInHierarchy)
                AddMark(into, names, "energy", bar.Root, null, layer);

            JujutsuSkillStrip strip = JujutsuSkillStrip.For(hud);
            if (strip && strip.Drawn && strip.gameObject.activeInHierarchy)
            {
                // Each live slot is its own obstacle: the slot with its name, gauge and clock.  One footprint is never ORed into neighbouring slots.
                int live = strip.LiveSlots;
                for (int i = 0; i < live; i++)
                {
                    bool fit = false;
                    Rect bounds = default;
                    Grow(ref bounds, ref fit, strip.SlotRect(i), layer);
                    Grow(ref bounds, ref fit, strip.SlotNameRect(i), layer);
                    Grow(ref bounds, ref fit, strip.SlotGaugeRect(i), layer);
                    Grow(ref bounds, ref fit, strip.SlotClockRect(i), layer);
                    // A slot where no part measured adds nothing. Slots past the eighth are all
                    // named "strip".
                    if (fit) Put(into, names, bounds, i < stripNames.Length ? stripNames[i] : "strip");
                }
            }

            JujutsuStanceButton stance = JujutsuStanceButton.For(hud);
            if (stance && stance.Drawn && stance.gameObject.activeInHierarchy)
            {
                bool fit = false;
                Rect bounds = default;
                Grow(ref bounds, ref fit, stance.Root, layer);
                Grow(ref bounds, ref fit, stance.BindRect, layer);
                Grow(ref bounds, ref fit, stance.LabelRect, layer);
                if (fit) Put(into, names, bounds, "stance");
            }
        }

        private static void CollectLeft(HudParts parts, RectTransform layer, List<Rect> into, List<string> names)
        {
            HUD hud = parts.Hud;
            AddActive(into, names, "health", hud.healthBar ? hud.healthBar.transform as RectTransform : null, layer);
            AddActive(into, names, "level", hud.levelText ? hud.levelText.transform as RectTransform : null, layer);
            AddActive(into, names, "experience", hud.expBar ? hud.expBar.transform as RectTransform : null, layer);

            BuffDisplay display = hud.buffDisplay;
            Transform row = display ? display.transform : null;
            if (row && row.gameObject.activeInHierarchy)
            {
                bool any = false;
                Rect bounds = default;
                int count = row.childCount;
                for (int i = 0; i < count; i++)
                {
                    BuffIcon icon = IconAt(parts, row, i);
                    if (icon && icon.gameObject.activeInHierarchy)
                        Grow(ref bounds, ref any, icon.rectTransform ? icon.rectTransform : icon.transform as RectTransform, layer);
                }
                // All active buff icons merge into one "buffs" obstacle. A row with none adds
                // nothing.
                if (any) Put(into, names, bounds, "buffs");
            }

            MahoragaHud adapt = MahoragaHud.For(hud);
            if (adapt && adapt.Drawn && adapt.gameObject.activeInHierarchy)
                AddMark(into, names, "mahoraga", adapt.Root, null, layer);
        }

        // Visible registered elements, sorted by side: left when under the left cluster, right when under the vanilla cluster or ghosted against it.
        private static void CollectRegistered(HudParts parts, RectTransform layer, List<Rect> into, List<string> names, CornerSide side)
        {
            foreach (Registration entry in registrations.Values)
            {
                Rect area;
                RectTransform live;
                // Only live elements that are Visible are obstacles. Ghosted or hidden
                // registrations, and any resolved through their ghost (live is null), are skipped.
                if (Place(parts, layer, entry, out area, out live) != GuideTargetState.Visible || !live)
                    continue;

                bool left = parts.LeftCluster && live.IsChildOf(parts.LeftCluster);
                bool right = !left && ((parts.Cluster && live.IsChildOf(parts.Cluster))
                    || (!entry.Ghost.FromCentre && entry.Ghost.Rect.width > 0f && entry.Ghost.Rect.height > 0f));
                if ((side == CornerSide.Left && left) || (side == CornerSide.Right && right) || (side == CornerSide.Either && (left || right)))
                    Put(into, names, area, entry.Name);
            }
        }

        // Graphics other mods placed directly under the vanilla clusters, counted while enabled, active and not transparent.
        private static void CollectForeign(HudParts parts, RectTransform layer, List<Rect> into, List<string> names, bool lowerHalfOnly)
        {
            RefreshForeign(parts);

            float middle = layer.rect.center.y;
            for (int i = 0; i < parts.Foreign.Count; i++)
            {
                RectTransform element = parts.Foreign[i];
                Graphic graphic = parts.ForeignGraphics[i];
                Rect area;
                // A foreign graphic counts only while enabled and active, outside the guide layer,
                // and with both its own alpha and inherited alpha above Epsilon.
                if (element && graphic && graphic.enabled && element.gameObject.activeInHierarchy
                    && !Ours(element, layer) && graphic.color.a > Epsilon && graphic.canvasRenderer.GetInheritedAlpha() > Epsilon
                    && Measure(element, layer, out area) && (!lowerHalfOnly || area.center.y <= middle))
                    Put(into, names, area, parts.ForeignNames[i]);
            }
        }

        // The census of foreign children is redone when a cluster's child count changes or after ForeignSeconds.
        private static void RefreshForeign(HudParts parts)
        {
            // An absent cluster or scaler counts as 0 children, so losing one also triggers a new
            // census.
            int cluster = parts.Cluster ? parts.Cluster.childCount : 0, scaler = parts.Scaler ? parts.Scaler.childCount : 0;
            float moment = Time.unscaledTime;
            // The cache is kept only while both child counts are unchanged and the clock has not
            // gone backwards. The fresh values ForeignAt = -100 and ClusterChildren = -1 make the
            // first call always take a census, even at time 0.
            if (cluster == parts.ClusterChildren && scaler == parts.ScalerChildren && moment >= parts.ForeignAt && moment - parts.ForeignAt < ForeignSeconds)
                return;

            parts.ClusterChildren = cluster;
            parts.ScalerChildren = scaler;
            parts.ForeignAt = moment;
            parts.Foreign.Clear();
            parts.ForeignGraphics.Clear();
            parts.ForeignNames.Clear();
            AddForeignChildren(parts, parts.Cluster);
            AddForeignChildren(parts, parts.Scaler);
        }

        private static void AddForeignChildren(HudParts parts, RectTransform parent)
        {
            if (!parent)
                return;

            int count = parent.childCount;
            for (int i = 0; i < count; i++)
            {
                RectTransform child = parent.GetChild(i) as RectTransform;
                // The scaler is itself a child of the cluster. It is skipped here because its own
                // children are walked separately.
                if (child && child != parts.Scaler && !Catalogued(parts, child))
                {
                    Graphic graphic = child.GetComponent<Graphic>();
                    if (graphic)
                    {
                        parts.Foreign.Add(child);
                        parts.ForeignGraphics.Add(graphic);
                        // The prefix keeps foreign names apart from the mod's own obstacle names.
                        parts.ForeignNames.Add("foreign:" + child.name);
                    }
                }
            }
        }

        // Children the right column already accounts for: vanilla icons and this mod's own bar, strip and stance button.
        private static bool Catalogued(HudParts parts, Transform child)
        {
            HUD hud = parts.Hud;
            if (child == parts.Inventory)
                return true;
            if (hud.sprintIcon && child == hud.sprintIcon.transform)
                return true;
            if (hud.skillIcons != null)
                for (int i = 0; i < hud.skillIcons.Length; i++)
                    if (hud.skillIcons[i] && child == hud.skillIcons[i].transform)
                        return true;
            if (hud.equipmentIcons != null)
                for (int i = 0; i < hud.equipmentIcons.Length; i++)
                    if (hud.equipmentIcons[i] && child == hud.equipmentIcons[i].transform)
                        return true;

            CursedEnergyBar bar = CursedEnergyBar.For(hud);
            JujutsuSkillStrip strip = JujutsuSkillStrip.For(hud);
            JujutsuStanceButton stance = JujutsuStanceButton.For(hud);
            return (bar && child == bar.transform) || (strip && child == strip.transform) || (stance && child == stance.transform);
        }

        // Re-reads the run info panel for this layer at most every CeilingSeconds, and lowers the ceiling when the panel overlaps the right column.
        private static void ReadRunPanel(HudParts parts, RectTransform layer)
        {
            float now = Time.unscaledTime;
            // A different layer, or a clock reading earlier than CeilingAt, forces a re-read.
            // CeilingAt starts at -100, so the first ask always reads, even at time 0.
            if (parts.CeilingLayer == layer && now >= parts.CeilingAt && now - parts.CeilingAt < CeilingSeconds)
                return;

            parts.CeilingLayer = layer;
            parts.CeilingAt = now;
            parts.RunPanel = default;
            parts.CeilingBottom = float.PositiveInfinity;
            Rect bounds;
            if (!RunInfoBounds(parts, layer, out bounds))
                return;

            parts.RunPanel = bounds;
            float leftEdge, rightEdge;
            ColumnSpan(parts, layer, out leftEdge, out rightEdge);
            // The overlap test is strict on both sides. For example, a cluster right edge of 1920
            // at scale 1 gives a column from 1540 to 1920, so a panel spanning 1500 to 1700 lowers
            // the ceiling to the panel's bottom, while a panel ending exactly at 1540 does not.
            if (bounds.xMax > leftEdge && bounds.xMin < rightEdge)
                parts.CeilingBottom = bounds.yMin;
        }

        private static bool RunInfoBounds(HudParts parts, RectTransform layer, out Rect panel)
        {
            panel = default;
            GameObject info = parts.Hud.gameModeUiInstance;
            if (!info || !info.activeInHierarchy)
                return false;                                // no game mode panel is shown

            // The combined footprint of every active transform under the panel.
            infoRects.Clear();
            // Inactive children are excluded, so the footprint covers only what is shown.
            info.GetComponentsInChildren(false, infoRects);
            float left = float.PositiveInfinity, bottom = float.PositiveInfinity, right = float.NegativeInfinity, top = float.NegativeInfinity;
            for (int i = 0; i < infoRects.Count; i++)
            {
                if (!infoRects[i])
                    continue;

                infoRects[i].GetWorldCorners(corners);
                for (int j = 0; j < 4; j++)
                {
                    Vector3 point = layer.InverseTransformPoint(corners[j]);
                    left = Mathf.Min(left, point.x);
                    bottom = Mathf.Min(bottom, point.y);
                    right = Mathf.Max(right, point.x);
                    top = Mathf.Max(top, point.y);
                }
            }
            infoRects.Clear();
            // If no transform was found, the bounds are still infinite and the panel is treated as
            // absent.
            if (float.IsInfinity(left) || float.IsInfinity(bottom) || float.IsInfinity(right) || float.IsInfinity(top)
                || float.IsNaN(left) || float.IsNaN(bottom) || float.IsNaN(right) || float.IsNaN(top)
                || !HasArea(Rect.MinMaxRect(left, bottom, right, top)))
                return false;
            panel = Rect.MinMaxRect(left, bottom, right, top);
            return true;
        }

        // The horizontal span the run panel competes with: ColumnWidth, scaled like the cluster, leftward from the cluster's right edge, else from the
        // layer's right edge.
        private static void ColumnSpan(HudParts parts, RectTransform layer, out float left, out float right)
        {
            Rect cluster;
            // Without a measurable cluster, the column is measured from the layer's right edge.
            right = Measure(parts.Cluster, layer, out cluster) ? cluster.xMax : layer.rect.xMax;
            // The clamp keeps the column between 304 (380 × 0.8) and 475 (380 × 1.25) layer units,
            // whatever the cluster's scale.
            float scale = Mathf.Clamp(CornerScale(parts.Hud, layer), 0.8f, 1.25f);
            left = right - ColumnWidth * scale;
        }

        // The label the strip shows for a binding, cached with its key and device class.
        private static string StripLabel(GuideKey bind)
        {
            ConfigEntry<KeyboardShortcut> entry;
            int index;
            switch (bind)
            {
                case GuideKey.Side1: entry = JujutsuConfig.SideSkill1Key; index = 0; break;
                case GuideKey.Side2: entry = JujutsuConfig.SideSkill2Key; index = 1; break;
                case GuideKey.Domain: entry = JujutsuConfig.DomainKey; index = 2; break;
                case GuideKey.Rct: entry = JujutsuConfig.RctKey; index = 3; break;
                default: return null;
            }
            // A missing config entry caches as KeyCode.None. Describe is still called with the
            // null entry.
            KeyCode key = entry != null ? entry.Value.MainKey : KeyCode.None;
            bool pad = JujutsuPad.IsGamepad;
            bool stale = labels[index] == null || labelKeys[index] != key || labelPads[index] != pad;
            // On a gamepad the label is re-read on every call. On a keyboard it is re-read only
            // when the key or device class changes, or when no label is cached (including when
            // Describe returned null).
            if (stale || pad)
            {
                // On a gamepad the label can change without the binding changing, so it is re-read on every ask.
                labelKeys[index] = key;
                labelPads[index] = pad;
                labels[index] = JujutsuInput.Describe(entry);
            }
            return labels[index];
        }

        // ---- check rules ---------------------------------------------------------

        private static bool Drawn(EquipmentIcon icon)
        {
            // An icon without a displayRoot counts as drawn on its own activity alone.
            return icon && icon.gameObject.activeInHierarchy && (!icon.displayRoot || icon.displayRoot.activeInHierarchy);
        }

        // Anything under the guide layer, including the layer itself.  A target may not resolve onto the guide's own output.
        private static bool Ours(Transform element, RectTransform layer)
        {
            // IsChildOf is true for the layer itself, so the layer also counts as ours.
            return element && layer && element.IsChildOf(layer);
        }

        // ---- geometry ------------------------------------------------------------

        // World corners straight into the layer's local space.
        private static bool Measure(RectTransform target, RectTransform layer, out Rect inLayer)
        {
            inLayer = default;
            if (!target || !layer)
                return false;

            target.GetWorldCorners(corners);
            return Bound(layer, out inLayer);
        }

        // A rectangle given in another transform's local space, measured into the layer's space.
        private static bool MeasureLocal(Transform space, Rect local, RectTransform layer, out Rect inLayer)
        {
            inLayer = default;
            if (!space || !layer)
                return false;

            // Corners are written in the same order GetWorldCorners uses: bottom-left, top-left,
            // top-right, bottom-right.
            corners[0] = space.TransformPoint(new Vector3(local.xMin, local.yMin, 0f));
            corners[1] = space.TransformPoint(new Vector3(local.xMin, local.yMax, 0f));
            corners[2] = space.TransformPoint(new Vector3(local.xMax, local.yMax, 0f));
            corners[3] = space.TransformPoint(new Vector3(local.xMax, local.yMin, 0f));
            return Bound(layer, out inLayer);
        }

        private static bool Bound(RectTransform layer, out Rect inLayer)
        {
            inLayer = default;
            float minX = float.PositiveInfinity, minY = float.PositiveInfinity, maxX = float.NegativeInfinity, maxY = float.NegativeInfinity;
            for (int i = 0; i < 4; i++)
            {
                Vector3 point = layer.InverseTransformPoint(corners[i]);
                // A single non-finite corner fails the whole measurement instead of producing an
                // infinite rectangle.
                if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsInfinity(point.x) || float.IsInfinity(point.y))
                    return false;
                minX = Mathf.Min(minX, point.x);
                minY = Mathf.Min(minY, point.y);
                maxX = Mathf.Max(maxX, point.x);
                maxY = Mathf.Max(maxY, point.y);
            }

            // The result is the axis-aligned box around the four corners, so a rotated element
            // yields its enclosing box.
            inLayer = Rect.MinMaxRect(minX, minY, maxX, maxY);
            return HasArea(inLayer);
        }

        private static bool HasArea(Rect rect)
        {
            // A collapsed rectangle is not a measurement.
            return rect.width > Epsilon && rect.height > Epsilon;
        }

        private static Rect Union(Rect a, Rect b)
        {
            return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin), Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }

        // Every returned rectangle is an obstacle, so OR-ing the corner area into one box is exactly right: they are the same corner.
        private static Rect UnionOf(List<Rect> rects)
        {
            bool any = false;
            Rect area = default;
            for (int i = 0; i < rects.Count; i++)
                if (HasArea(rects[i]))
                {
                    area = any ? Union(area, rects[i]) : rects[i];
                    any = true;
                }
            // The default rectangle means nothing with area was found.
            return any ? area : default;
        }

        private static void Grow(ref Rect into, ref bool any, RectTransform element, RectTransform layer)
        {
            Rect rect;
            // Elements under the guide layer never grow an obstacle.
            if (!element || Ours(element, layer) || !Measure(element, layer, out rect))
                return;
            into = any ? Union(into, rect) : rect;
            any = true;
        }

        // A mark: the element itself, and its key-background panel when that is active.
        private static void AddMark(List<Rect> into, List<string> names, string name, RectTransform mark, RectTransform key, RectTransform layer)
        {
            bool any = false;
            Rect area = default;
            Grow(ref area, ref any, mark, layer);
            // A key panel alone never makes a mark; the element itself must measure first.
            if (!any)
                return;
            if (key && key.gameObject.activeInHierarchy)
                Grow(ref area, ref any, key, layer);
            Put(into, names, area, name);
        }

        private static void AddActive(List<Rect> into, List<string> names, string name, RectTransform element, RectTransform layer)
        {
            if (element && element.gameObject.activeInHierarchy)
                AddMark(into, names, name, element, null, layer);
        }

        private static void Put(List<Rect> into, List<string> names, Rect rect, string name)
        {
            into.Add(rect);
            // A null name becomes "obstacle", which keeps the two lists aligned.
            names?.Add(name ?? "obstacle");
        }
    }
}
