using System;
using System.Globalization;
using System.Reflection;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Beetle headbutts can flash, at the same chance and the same 2.5 times as everyone else's.
    // The authority rolls as the headbutt begins and carries the outcome in the overlap's crit and
    // proc mask, so every client shows the same hit. The flash speaks no character's line.
    internal static class BeetleBlackFlash
    {
        // The headbutt's chance scale when the console has not set a percent.
        internal const float ChanceScale = 1f;

        /// <summary>
        /// A console percent becomes a multiplier on the base chance, so Roll's Chance * scale
        /// gives that percent back. With Chance 1, a forced 5 gives scale 5 and a 5% roll. A zone
        /// still multiplies on top. Max keeps the divisor above zero.
        /// </summary>
        private static float Scale => forcedPercent >= 0f ? forcedPercent / Mathf.Max(0.01f, BlackFlash.Chance) : ChanceScale;

        // jjk_beetle_flash: the headbutt's chance for this session only, gone with the process. No
        // argument prints the current chance; a number is a percent; off or reset returns to the constant.
        internal static void CommandChance(ConCommandArgs args)
        {
            if (args.Count == 0)
            {
                Debug.Log("jjk_beetle_flash: beetle headbutts flash at " + (BlackFlash.Chance * Scale).ToString("0.#") +
                    "%" + (forcedPercent >= 0f ? " (set from the console)" : " (the constant)") + ". Give a percent to change it for this session, or off.");
                return;
            }
            // Trimmed and lowercased, so " OFF " counts as off.
            string given = args[0].Trim().ToLowerInvariant();
            if (given == "off" || given == "reset") { forcedPercent = -1f; Debug.Log("jjk_beetle_flash: back to the constant, " + BlackFlash.Chance.ToString("0.#") + "%."); return; }
            // Parsed in the invariant culture, so "2.5" reads the same on every locale. Unreadable
            // input leaves the current setting as it was.
            if (!float.TryParse(given, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float percent)) { Debug.Log("jjk_beetle_flash: give a percent (0 to 100) or off."); return; }
            // 150 becomes 100 and -3 becomes 0. A forced 0 is a set value meaning never flash,
            // unlike -1, which means unset.
            forcedPercent = Mathf.Clamp(percent, 0f, 100f);
            Debug.Log("jjk_beetle_flash: beetle headbutts flash at " + forcedPercent.ToString("0.#") + "% until off or the game closes.");
        }
        private static bool hooked;
        private static bool loggedMissingField;
        private static bool loggedRoll;
        private static bool loggedLanded;

        /// <summary>
        /// Read by reflection because the field is private. It is null when the game has no such
        /// field, and each roll then checks for that and stops.
        /// </summary>
        private static readonly FieldInfo attackField =
            typeof(EntityStates.BeetleMonster.HeadbuttState).GetField("attack", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Negative means no console percent; any value of 0 or more came from the console.
        /// </summary>
        private static float forcedPercent = -1f;

        internal static void Initialize()
        {
            // Guards against adding the hook twice, which would roll twice per headbutt.
            if (hooked) return;
            hooked = true;
            On.EntityStates.BeetleMonster.HeadbuttState.OnEnter += RollOnEnter;
            Plugin.Log.LogInfo("beetle black flash: hooked chance=" + BlackFlash.Chance.ToString("0.#") + "% " +
                "x" + BlackFlash.Multiplier.ToString("0.#") + " attackField=" + (attackField != null));
        }

        private static void RollOnEnter(On.EntityStates.BeetleMonster.HeadbuttState.orig_OnEnter original, EntityStates.BeetleMonster.HeadbuttState self)
        {
            // The game's OnEnter runs first; the attack is read from the state only after it
            // returns.
            original(self);
            EntityStateMachine machine = self.outer;
            // Only the authority rolls. Other clients learn the outcome from the crit flag and
            // proc mask the overlap carries.
            if (!machine || !Util.HasEffectiveAuthority(machine.gameObject)) return;
            CharacterBody body = machine.GetComponent<CharacterBody>();
            if (!body) return;
            if (attackField == null)
            {
                if (!loggedMissingField)
                {
                    loggedMissingField = true;
                    Plugin.Log.LogWarning("beetle black flash: HeadbuttState.attack not found, no beetle flashes");
                }
                return;
            }
            BlackFlash.Prepared flash = BlackFlash.Roll(Scale, body);
            if (!flash.Landed) return;
            OverlapAttack attack = attackField.GetValue(self) as OverlapAttack;
            if (attack == null) return;
            // Multiplied once per headbutt, e.g. 12 becomes 30 at x2.5.
            float baseDamage = attack.damage;
            attack.damage = baseDamage * flash.Multiplier;
            attack.isCrit = true;
            attack.procChainMask = flash.ProcMask;
            // The flash is shown once, at the first hit the overlap reports.
            OverlapAttack.ModifyOverlapInfoCallback previous = attack.modifyOutgoingOverlapInfoCallback;
            // Captured per headbutt, so an overlap reporting hits over several frames shows the
            // flash once.
            bool shown = false;
            attack.modifyOutgoingOverlapInfoCallback = hits =>
            {
                // Any callback already set still runs first.
                previous?.Invoke(hits);
                if (shown || hits == null || hits.Count == 0) return;
                shown = true;
                Vector3 point = hits[0].hitPosition;
                // A null character means no line is spoken.
                BlackFlash.Land(point, (string)null);
                BlackFlash.Landed(body, point);
                if (!loggedLanded)
                {
                    loggedLanded = true;
                    Plugin.Log.LogInfo("beetle black flash: landed at " + point);
                }
            };
            if (!loggedRoll)
            {
                loggedRoll = true;
                Plugin.Log.LogInfo("beetle black flash: " + body.GetDisplayName() + " rolled one, damage " +
                    baseDamage.ToString("0.#") + " -> " + attack.damage.ToString("0.#") + ", crit, sure proc");
            }
        }
    }
}
