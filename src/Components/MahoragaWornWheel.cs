using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// The adaptation wheel a ring holder can choose to wear. Damage from each distinct source
    /// builds pressure; once enough has built up the wheel turns, reducing further damage from
    /// that source, and each turn earned heals the wearer by a small fraction of their health.
    /// </summary>
    internal sealed class MahoragaWornWheel : MonoBehaviour
    {
        /// First adaptation charge from scratch is 7.5% of the wearer's health.
        internal const float PressureFirstTurn = 0.075f;

        /// Each adaptation after that needs 20% more than the one before it.
        internal const float PressureGrowth = 1.2f;
        /// <summary>
        /// Familiarity pressure per second between hits from one source, counted up to
        /// FamiliarityWindow seconds, so at most 0.02 per hit.
        /// </summary>
        internal const float FamiliarityPerSecond = 0.01f;
        internal const float FamiliarityWindow = 2f;
        /// <summary>
        /// Seconds that must pass after a turn before the same source can turn again.
        /// </summary>
        internal const float TurnCooldown = 1.5f;
        /// <summary>
        /// Turns compound: each keeps 90% of what remained, rather than adding 10% flat.
        /// </summary>
        internal const float ReductionPerTurn = 0.10f;
        internal const int MaximumTurnsPerSource = 4;

        // Each ring beyond the first divides the pressure a turn needs by a further quarter;
        // a lone ring pays exactly the base pressure.
        internal const float PressureStackShare = 0.25f;

        // Each ring beyond the first rewards one more turn, up to ten in all.
        internal const int RewardedTurnsPerStack = 1;
        internal const int MaximumRewardedTurns = 8;
        /// <summary>
        /// Fraction of health healed per rewarded turn: 12% across 8 turns, 15% across 10.
        /// </summary>
        internal const float HealPerTurn = 0.015f;
        private const int SourceMemory = 32;
        /// <summary>
        /// Seconds a holder must wait between honoured flips.
        /// </summary>
        internal const float FlipLockout = 6f;
        /// <summary>
        /// The source key that means a hit has no attributable origin.
        /// </summary>
        private const int UnownedAndUnnamed = -1;

        private CharacterBody body;
        private HealthComponent health;
        private readonly Dictionary<int, Source> sources = new Dictionary<int, Source>();
        private static bool reportedStack;
        private int rings = 1;
        private float pendingHeal;

        /// <summary>
        /// Lets Absorb skip the component lookup entirely while no wheel exists anywhere.
        /// </summary>
        internal static readonly List<MahoragaWornWheel> Living = new List<MahoragaWornWheel>();

        // Who chose to wear it, kept apart from the item itself: the item's function stays gated
        // on having the ring, so a choice outlives a body death and is dropped only when the ring
        // is lost. Players are keyed by their network user, anything else by its master.
        // Held only on the server, which alone applies it.
        private static readonly Dictionary<Object, bool> chosen = new Dictionary<Object, bool>();

        // Per holder, so one wearer's lockout does not hold up another's.
        private static readonly Dictionary<Object, float> nextFlip = new Dictionary<Object, float>();
        private static bool reportedKey;

        /// <summary>
        /// What four full adaptations are worth, and the ceiling this works toward: the
        /// reduction is 1 - 0.9^turns, so 34.4%.
        /// </summary>
        internal static float GreatestReduction
        {
            get { return 1f - Mathf.Pow(1f - ReductionPerTurn, MaximumTurnsPerSource); }
        }

        internal static float PressureForTurn(int earned)
        {
            return PressureFirstTurn * Mathf.Pow(PressureGrowth, earned);
        }

        /// <summary>
        /// The cost of the next adaptation with rings worn. A lone ring pays exactly the base
        /// pressure; each ring beyond divides it by a further quarter.
        /// </summary>
        internal static float PressureForTurn(int earned, int rings)
        {
            // Two rings divide by 1.25, so the first turn needs 6% instead of 7.5%. Three rings
            // divide by 1.5, so it needs 5%.
            return PressureForTurn(earned) / (1f + PressureStackShare * Mathf.Max(0, rings - 1));
        }

        /// <summary>How many turns are rewarded with rings worn: 8 alone, one more per extra ring, at most 10.</summary>
        internal static int RewardedTurnsFor(int rings)
        {
            // One ring gives 8, two give 9, and three or more give 10.
            return Mathf.Min(
                MaximumRewardedTurns + RewardedTurnsPerStack * Mathf.Max(0, rings - 1),
                10);
        }

        internal static int RingsOf(CharacterBody holder)
        {
            if (!holder || !holder.inventory || !MahoragaItem.Def)
            {
                return 1;
            }

            // Always at least 1, even with no ring or no item definition, so stack maths never
            // sees zero.
            return Mathf.Max(1, holder.inventory.GetItemCountEffective(MahoragaItem.Def));
        }

        /// <summary>
        /// The pressure behind the whole wheel: four turns cost 7.5 + 9 + 10.8 + 12.96,
        /// roughly 40.3% of one full health bar.
        /// </summary>
        internal static float PressureForFullAdaptation
        {
            get
            {
                float total = 0f;
                for (int turn = 0; turn < MaximumTurnsPerSource; turn++)
                {
                    total += PressureForTurn(turn);
                }

                return total;
            }
        }

        internal int Turns { get; private set; }

        internal static int TurnsOf(CharacterBody candidate)
        {
            if (!candidate || !MahoragaBuffs.WornTurn)
            {
                return 0;
            }

            return candidate.GetBuffCount(MahoragaBuffs.WornTurn);
        }

        /// <summary>
        /// Read from the buff, not the component, so clients without the component still see it.
        /// </summary>
        internal static bool IsWorn(CharacterBody candidate)
        {
            return candidate && MahoragaBuffs.Worn && candidate.HasBuff(MahoragaBuffs.Worn);
        }

        private static Object KeyFor(CharacterBody holder)
        {
            CharacterMaster master = holder ? holder.master : null;
            if (!master)
            {
                // Without a master there is nothing to key the choice on, so Set and Forget do
                // nothing.
                return null;
            }

            PlayerCharacterMasterController players = master.playerCharacterMasterController;
            NetworkUser user = players ? players.networkUser : null;
            // Logged once per process, for whichever holder comes first.
            if (!reportedKey)
            {
                reportedKey = true;
                Plugin.Log.LogInfo(
                    "wheel: choice key=" + (user
                        ? "network-user survives=stage"
                        : "master survives=death stage=unverified"));
            }

            // Players are keyed by their network user, anything else by its master.
            return user ? (Object)user : master;
        }

        /// <summary>Whether the wheel would draw for them. Stable across the instance a death destroys.</summary>
        internal static bool Chose(CharacterBody holder)
        {
            Object key = KeyFor(holder);
            bool worn;
            // A holder with no key, or no record, counts as not wearing.
            return key && chosen.TryGetValue(key, out worn) && worn;
        }

        /// <summary>
        /// Authoritative: record the choice and put the buff on or off. Idempotent, and refused
        /// inside the flip lockout so the buff's own timer cost cannot be ground away by toggling.
        /// </summary>
        internal static bool Set(CharacterBody holder, bool worn)
        {
            if (!NetworkServer.active || !holder)
            {
                return false;
            }

            Object key = KeyFor(holder);
            if (!key)
            {
                return false; // nobody to remember
            }

            // Drop records whose key is gone before looking this one up.
            Sweep();

            bool current;
            // A request that matches the current state returns early and does not start a lockout.
            if (chosen.TryGetValue(key, out current) && current == worn)
            {
                return false;
            }

            float ready;
            // The lockout is per key and lasts FlipLockout seconds from the last honoured flip.
            if (nextFlip.TryGetValue(key, out ready) && Time.time < ready)
            {
                return false;
            }

            chosen[key] = worn;
            nextFlip[key] = Time.time + FlipLockout;
            Plugin.Log.LogInfo("wheel: " + (worn ? "taken" : "returned")
                + " holder=" + holder.GetDisplayName()
                + (worn
                    ? " perTurn=" + ReductionPerTurn.ToString("P0") + " ceiling=" + GreatestReduction.ToString("P1") + " start=0"
                    : " mahoraga=called learned=reset"));

            MahoragaLanguage.Announce(worn ? "CODEX_MAHORAGA_WHEEL_TAKEN" : "CODEX_MAHORAGA_WHEEL_RETURNED");
            return true;
        }

        /// <summary>A request from the wearer; Set decides whether it is honoured.</summary>
        internal static bool Toggle(CharacterBody holder)
        {
            return Set(holder, !Chose(holder));
        }

        /// <summary>The ring is gone. The choice is not remembered past it — it begins anew with it.</summary>
        internal static void Forget(CharacterBody holder)
        {
            Object key = KeyFor(holder);
            if (!key)
            {
                return;
            }

            if (chosen.Remove(key))
            {
                Plugin.Log.LogInfo("wheel: choice forgotten ring=gone holder="
                    + (holder ? holder.GetDisplayName() : "null"));
            }

            nextFlip.Remove(key);
        }

        /// <summary>Drop remembered choices whose key has been destroyed.</summary>
        private static void Sweep()
        {
            List<Object> stale = null;
            foreach (KeyValuePair<Object, bool> held in chosen)
            {
                // Keys are Unity objects, so a destroyed user or master tests false here even
                // though the dictionary still holds it.
                if (!held.Key)
                {
                    (stale ?? (stale = new List<Object>())).Add(held.Key);
                }
            }

            if (stale == null)
            {
                return;
            }

            for (int i = 0; i < stale.Count; i++)
            {
                chosen.Remove(stale[i]);
                nextFlip.Remove(stale[i]);
            }
        }

        /// <summary>The server owns the wheel's existence so clients never disagree about the reduction.</summary>
        internal static void Apply(CharacterBody holder, bool worn, int rings = 1)
        {
            if (!NetworkServer.active || !holder)
            {
                return;
            }

            MahoragaWornWheel wheel = holder.GetComponent<MahoragaWornWheel>();
            // Adds or removes the component only when it disagrees with worn. Destroying it runs
            // OnDisable, which clears the buffs.
            if (worn != (wheel != null))
            {
                if (!worn)
                {
                    Destroy(wheel);
                    return;
                }

                wheel = holder.gameObject.AddComponent<MahoragaWornWheel>();
            }

            if (wheel)
            {
                // Stack acts only when the ring count changes.
                wheel.Stack(rings);
            }
        }

        private void Stack(int count)
        {
            // The ring count is held at 1 or more. When it is unchanged, nothing happens.
            count = Mathf.Max(1, count);
            if (count == rings)
            {
                return;
            }

            rings = count;
            // The stack report is logged once per process, and only once more than one ring is
            // worn.
            if (!reportedStack && rings > 1)
            {
                reportedStack = true;
                Plugin.Log.LogInfo("Worn wheel stack: " + (body ? body.GetDisplayName() : "null")
                    + " rings=" + rings + " firstTurn=" + PressureForTurn(0, rings).ToString("P1")
                    + " heals=" + RewardedTurnsFor(rings) + " ceiling=" + GreatestReduction.ToString("P1"));
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            health = GetComponent<HealthComponent>();
        }

        private void OnEnable()
        {
            if (!Living.Contains(this))
            {
                Living.Add(this);
            }

            Mark(1);
        }

        private void OnDisable()
        {
            Living.Remove(this);
            Mark(0);
        }

        private void Mark(int count)
        {
            if (!NetworkServer.active || !body)
            {
                return;
            }

            // The buffs are the replicated record. IsWorn and TurnsOf read them because Apply adds
            // this component only on the server.
            if (MahoragaBuffs.Worn)
            {
                body.SetBuffCount(MahoragaBuffs.Worn.buffIndex, count);
            }

            // Learning belongs to the life that earned it.
            if (MahoragaBuffs.WornTurn && count == 0)
            {
                // Clearing the turn buffs on disable matches the component's own Turns, which are
                // lost when it is destroyed.
                body.SetBuffCount(MahoragaBuffs.WornTurn.buffIndex, 0);
            }
        }

        /// <summary>
        /// Called before damage lands. Returns the fraction of the hit the wheel takes off,
        /// learning from the hit as it goes.
        /// </summary>
        internal static float Absorb(CharacterBody victim, DamageInfo damageInfo)
        {
            if (Living.Count == 0 || !victim || damageInfo == null)
            {
                return 0f;
            }

            MahoragaWornWheel wheel = victim.GetComponent<MahoragaWornWheel>();
            return wheel ? wheel.Learn(damageInfo) : 0f;
        }

        private float Learn(DamageInfo damageInfo)
        {
            // No learning and no reduction while dead or invulnerable, so hits that would do
            // nothing cannot build pressure.
            if (!health || !health.alive || health.godMode
                || (RoR2Content.Buffs.HiddenInvincibility && body && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)))
            {
                return 0f;
            }

            int source = MahoragaAdaptation.KeyFor(damageInfo);
            // Hits that cannot be attributed, and the wearer's own hits, never teach the wheel and
            // are never reduced.
            if (source == UnownedAndUnnamed || damageInfo.attacker == gameObject)
            {
                return 0f;
            }

            Source remembered;
            if (!sources.TryGetValue(source, out remembered))
            {
                // Makes room before the new source is added, so at most SourceMemory sources are
                // held. The one seen least recently is evicted, together with its earned turns.
                Forget();
                remembered = new Source { LastSeen = Time.fixedTime };
                sources[source] = remembered;
            }

            // Whatever reduction has been earned is already in force for this hit.
            float reduction = 1f - Mathf.Pow(1f - ReductionPerTurn, remembered.Turns);
            float age = Time.fixedTime - remembered.LastSeen;
            remembered.LastSeen = Time.fixedTime;

            float full = body && body.healthComponent
                ? body.healthComponent.fullCombinedHealth
                : 0f;
            // A source already at its cap keeps its full reduction but stops gathering pressure.
            if (full <= 0f || remembered.Turns >= MaximumTurnsPerSource)
            {
                return reduction;
            }

            // Pressure is measured in fractions of full combined health, plus up to
            // FamiliarityWindow seconds of familiarity since this source last hit. Example: a hit
            // of 5% health arriving 3 s after the last one adds 0.05 + 2 × 0.01 = 0.07. A new
            // source's first hit adds no familiarity, since LastSeen was just set to now.
            remembered.Pressure += damageInfo.damage / full
                + Mathf.Min(age, FamiliarityWindow) * FamiliarityPerSecond;
            // Pressure keeps building during the cooldown; only the turn itself waits.
            if (Time.fixedTime < remembered.NextTurn)
            {
                return reduction;
            }

            float needed = PressureForTurn(remembered.Turns, rings);
            if (remembered.Pressure < needed)
            {
                return reduction;
            }

            // The turn earned here first counts on the next hit, because this hit's reduction was
            // taken above from the old count.
            remembered.Turns++;
            remembered.NextTurn = Time.fixedTime + TurnCooldown;
            // Extra pressure carries forward but cannot bank a whole turn while waiting.
            remembered.Pressure = Mathf.Min(remembered.Pressure - needed, 0.5f * PressureForTurn(remembered.Turns, rings));
            Adapt();
            return reduction;
        }

        private void Adapt()
        {
            // Rewarded turns are counted across all sources together, while each source has its
            // own cap of four. Once the reward cap is reached, sources still adapt but no longer
            // heal or add buffs.
            if (Turns >= RewardedTurnsFor(rings))
            {
                return;
            }

            Turns++;
            if (MahoragaBuffs.WornTurn && body)
            {
                body.AddBuff(MahoragaBuffs.WornTurn);
            }

            // The heal is queued rather than applied here, because Learn runs before the hit's
            // damage lands. FixedUpdate pays it on the server.
            pendingHeal += HealPerTurn;
            Plugin.Log.LogInfo("wheel: turned holder=" + (body ? body.GetDisplayName() : "null")
                + " turns=" + Turns + " ceiling=" + GreatestReduction.ToString("P1"));
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || pendingHeal <= 0f)
            {
                return;
            }

            // Cleared before healing so a queued amount is never applied twice. If the wearer is
            // dead by now, the heal is dropped rather than kept.
            float amount = pendingHeal;
            pendingHeal = 0f;
            if (health && health.alive)
            {
                health.HealFraction(amount, default(ProcChainMask));
            }
        }

        private void Forget()
        {
            if (sources.Count < SourceMemory)
            {
                return;
            }

            int stalest = 0;
            float oldestSeen = float.MaxValue;
            foreach (KeyValuePair<int, Source> held in sources)
            {
                if (held.Value.LastSeen < oldestSeen)
                {
                    oldestSeen = held.Value.LastSeen;
                    stalest = held.Key;
                }
            }

            sources.Remove(stalest);
        }

        /// <summary>Jumps straight to a wheel value for validation without fabricating many hits.</summary>
        internal void ForceTurns(int wanted)
        {
            // Clamped to the current reward cap. The break guards against Adapt refusing, which
            // would otherwise loop forever.
            wanted = Mathf.Clamp(wanted, 0, RewardedTurnsFor(rings));
            while (Turns < wanted)
            {
                int before = Turns;
                Adapt();
                if (Turns == before)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Asks to flip the holder's choice: decided directly on the server, sent there as a
        /// message from a client.
        /// </summary>
        internal static void Request(CharacterBody holder)
        {
            if (!holder)
            {
                return;
            }

            // On a host the toggle is decided in place, without a message.
            if (NetworkServer.active)
            {
                Toggle(holder);
                return;
            }

            // Clients cannot decide; the body's netId is sent and the server looks it up.
            new MahoragaWheelMessage(holder.netId).Send(NetworkDestination.Server);
        }

        internal static void ApplyReported(NetworkInstanceId bodyId)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            GameObject found = Util.FindNetworkObject(bodyId);
            CharacterBody holder = found ? found.GetComponent<CharacterBody>() : null;
            if (!holder)
            {
                return;
            }

            // Only a holder of the ring may flip it.
            if (!MahoragaItem.Def || !holder.inventory || holder.inventory.GetItemCount(MahoragaItem.Def) <= 0)
            {
                return;
            }

            Toggle(holder);
        }

        internal static void Initialize()
        {
            NetworkingAPI.RegisterMessageType<MahoragaWheelMessage>();
            CharacterBody.onBodyStartGlobal += OnBodyStart;

            // Choices last across deaths and stages, but not into a new run.
            Run.onRunStartGlobal += _ =>
            {
                // Clearing both tables at run start is what keeps choices from carrying into a new
                // run.
                chosen.Clear();
                nextFlip.Clear();
            };
            Plugin.Log.LogInfo("wheel: armed ceiling=" + GreatestReduction.ToString("P1")
                + " " + "fullAt=" + PressureForFullAdaptation.ToString("P0"));
        }

        private static void OnBodyStart(CharacterBody started)
        {
            // Only player bodies get the wheel's visual and key.
            if (started && started.isPlayerControlled && JujutsuExpansion.Enabled)
            {
                Sight.Ensure(started);
            }
        }

        /// <summary>
        /// The local side of a player's wheel: draws a spinning halo above the head while the
        /// wheel is worn, and sends a toggle request when the wheel key is pressed.
        /// </summary>
        internal sealed class Sight : MonoBehaviour
        {
            private const float Diameter = 0.6f;
            private const float FallbackLift = 2.2f;

            /// <summary>Air left between the top of the skull and the wheel.</summary>
            private const float Clearance = 0.09f;

            /// <summary>The skull reaches this multiple of the head bone's height above the feet.</summary>
            private const float CrownOverHead = 1.168f;

            /// <summary>Lift above the feet, as a multiple of the core's height, when no head is found.</summary>
            private const float CoreToCrown = 1.45f;

            /// <summary>
            /// Points the holder's forward axis straight up.
            /// </summary>
            private static readonly Quaternion Halo = Quaternion.LookRotation(Vector3.up, Vector3.forward);
            private static readonly HashSet<string> reportedLift = new HashSet<string>();

            private CharacterBody body;
            private Transform holder;
            private GameObject wheel;
            private MahoragaWheelModel.Spin spin;
            private string headSource = "nothing";
            private Transform headBone;
            private float gap;
            private bool ridesHead;
            private float lift;
            private bool wasDown;
            private bool blind;

            internal static void Ensure(CharacterBody holder)
            {
                if (holder && !holder.GetComponent<Sight>())
                {
                    holder.gameObject.AddComponent<Sight>();
                }
            }

            private void Awake()
            {
                body = GetComponent<CharacterBody>();
            }

            private void OnEnable()
            {
                // Placed after the animator has written this frame's pose, which is what holds it
                // steady on the moving head rather than one frame behind.
                Application.onBeforeRender += Place;
            }

            private void OnDisable()
            {
                Application.onBeforeRender -= Place;
                Drop();
            }

            private Transform FindHead()
            {
                Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
                if (!model)
                {
                    return null;
                }

                // The rig's head bone by name first, then the child locator, then common bone names.
                Transform head = FindBone(model, "mixamorig:Head");
                if (head)
                {
                    headSource = "rig:" + head.name;
                    return head;
                }

                ChildLocator locator = model.GetComponent<ChildLocator>();
                if (locator)
                {
                    head = locator.FindChild("head") ?? locator.FindChild("Head");
                    if (head)
                    {
                        headSource = "childlocator";
                    }
                }

                if (!head)
                {
                    // Falls back to a depth-first search of the model for a few common head bone
                    // names.
                    head = FindBone(model, "Head") ?? FindBone(model, "head.x");
                    if (head)
                    {
                        headSource = "bone:" + head.name;
                    }
                }

                return head;
            }

            // Depth-first search of the hierarchy for a transform with this name.
            private static Transform FindBone(Transform root, string name)
            {
                if (root.name == name)
                {
                    return root;
                }

                for (int i = 0; i < root.childCount; i++)
                {
                    Transform hit = FindBone(root.GetChild(i), name);
                    if (hit)
                    {
                        return hit;
                    }
                }

                return null;
            }

            private void Update()
            {
                if (!body || !body.isPlayerControlled || !Util.HasEffectiveAuthority(gameObject)
                    || JujutsuConfig.WheelKey == null)
                {
                    // Reset while not in control, so a key already held on regaining control is
                    // not read as a fresh press.
                    wasDown = false;
                    return;
                }

                bool down = JujutsuInput.GetKey(JujutsuConfig.WheelKey);
                // Acts only on the press edge, so holding the key sends one request.
                bool pressed = down && !wasDown;
                wasDown = down;
                // Local pre-check only; the server decides again.
                if (!pressed || !MahoragaItem.Def || !body.inventory
                    || body.inventory.GetItemCount(MahoragaItem.Def) <= 0)
                {
                    return;
                }

                MahoragaWornWheel.Request(body);
            }

            private void LateUpdate()
            {
                if (blind)
                {
                    return;
                }

                try
                {
                    Draw();
                }
                catch (System.Exception error)
                {
                    // After the first failure this component stops drawing for good. Place checks
                    // the same flag because its render hook stays subscribed.
                    blind = true;
                    Drop();
                    MahoragaFx.Fail("Mahoraga's worn wheel", error);
                }
            }

            private void Draw()
            {
                if (!body || !IsWorn(body))
                {
                    Drop();
                    return;
                }

                if (!wheel && !Raise())
                {
                    return;
                }

                // If the head bone went away, look for it again; until then Place uses the estimate.
                if (ridesHead && !headBone)
                {
                    headBone = FindHead();
                }

                if (spin)
                {
                    // 30°/s with no turns, rising 26°/s per turn, to 290°/s at ten.
                    spin.DegreesPerSecond = 30f + 26f * TurnsOf(body);
                }

                Place();
            }

            /// <summary>
            /// Every frame, so the wheel holds still while the wearer walks: the holder's position
            /// is written after the animator has posed the skeleton that frame.
            /// </summary>
            private void Place()
            {
                if (blind || !holder || !body)
                {
                    return;
                }

                try
                {
                    // Rides the head bone when there is one; otherwise it is lifted from the feet
                    // by the estimate.
                    holder.position = headBone
                        ? headBone.position + Vector3.up * gap
                        : body.footPosition + Vector3.up * lift;
                }
                catch (System.Exception error)
                {
                    blind = true;
                    Drop();
                    MahoragaFx.Fail("Mahoraga's worn wheel", error);
                }
            }

            /// <summary>
            /// Stands it on the model's own head when it can be found; estimates from the core's
            /// height only for bodies whose head cannot be located at all.
            /// </summary>
            private bool Raise()
            {
                float core = body.corePosition.y - body.footPosition.y;
                headBone = FindHead();
                float top = headBone ? headBone.position.y - body.footPosition.y : 0f;

                // A head within a tenth of a metre of the feet is not a usable head.
                if (top <= 0.10f)
                {
                    headBone = null;
                    top = 0f;
                }

                ridesHead = headBone;
                // Example: a head bone 1.5 m above the feet gives 1.5 × 0.168 + 0.09 ≈ 0.34 m of
                // gap, so the wheel rides at about 1.84 m.
                gap = top * (CrownOverHead - 1f) + Clearance;
                // Example: a core 1.0 m above the feet gives a lift of 1.45 + 0.09 = 1.54 m. Cores
                // within 0.10 m of the feet fall back to 2.2 m.
                lift = core > 0.10f
                    ? core * CoreToCrown + Clearance
                    : FallbackLift;

                holder = new GameObject("MahoragaWornWheel").transform;
                holder.rotation = Halo;
                wheel = MahoragaWheelModel.Draw(holder, Diameter);
                if (!wheel)
                {
                    // Without the mesh there is nothing to carry.
                    Destroy(holder.gameObject);
                    holder = null;
                    // Stops further attempts, so a failed mesh is not rebuilt every frame.
                    blind = true;
                    Plugin.Log.LogWarning("worn wheel: draw failed reduction=ok key=ok readout=ok");
                    return false;
                }

                spin = wheel.AddComponent<MahoragaWheelModel.Spin>();

                // Once per body name rather than once per spawn.
                string bodyName = body.GetDisplayName();
                // The set is static, so each name is reported once per process.
                if (reportedLift.Add(bodyName))
                {
                    Plugin.Log.LogInfo("worn wheel: halo who=" + bodyName
                        + " diameter=" + Diameter.ToString("0.00") + "m "
                        + (ridesHead
                            ? "mode=head gap=" + gap.ToString("0.00") + "m"
                                + " headHeight=" + top.ToString("0.00") + "m"
                                + " via=" + headSource
                                + " skull=" + (top * (CrownOverHead - 1f)).ToString("0.00") + "m"
                                + " clearance=" + Clearance.ToString("0.00") + "m"
                                + " ride=" + (top + gap).ToString("0.00") + "m"
                                + " place=onBeforeRender"
                            : "mode=estimate lift=" + lift.ToString("0.00") + "m"
                                + " core=" + core.ToString("0.00") + "m"
                                + " head=none"));
                }

                return true;
            }

            private void Drop()
            {
                if (holder)
                {
                    Destroy(holder.gameObject);
                }

                holder = null;
                wheel = null;
                spin = null;
                headBone = null;
                // Reset so the next Raise searches for the head again.
                ridesHead = false;
            }
        }

        /// <summary>
        /// Times are in fixedTime. Pressure is in fractions of full combined health. Turns run from
        /// 0 to MaximumTurnsPerSource.
        /// </summary>
        private sealed class Source
        {
            internal int Turns;
            internal float Pressure;
            internal float NextTurn;
            internal float LastSeen;
        }
    }

    /// <summary>
    /// Asks the server to flip a body's wheel, carrying the body's own NetworkInstanceId.
    /// </summary>
    public sealed class MahoragaWheelMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;

        /// <summary>
        /// The receiving side builds the message with this constructor before Deserialize fills it.
        /// </summary>
        public MahoragaWheelMessage()
        {
        }

        public MahoragaWheelMessage(NetworkInstanceId bodyId)
        {
            this.bodyId = bodyId;
        }

        public void Serialize(NetworkWriter writer)
        {
            // Must write exactly what Deserialize reads, in the same order.
            writer.Write(bodyId);
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
        }

        public void OnReceived()
        {
            MahoragaWornWheel.ApplyReported(bodyId);
        }
    }
}
